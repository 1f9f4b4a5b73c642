/*
 * Holds the trigger type, forced cash amount, credential type and credential UID of an inventory
 * event. Init sets all four at once, because the setters are private and the struct declares no
 * constructor.
 */
using Ixtarex.Engine;
using Ixtarex.Sequences;

namespace Game
{
    internal struct PendingInventoryEventArgs
    {
        public void Init(GameTrackingManagerComponent.InventoryTriggerType triggerType, int forceCash, int credentialType, string credentialUID)
        {
            TriggerType = triggerType;
            ForceCash = forceCash;
            CredentialType = credentialType;
            CredentialUID = credentialUID;
        }

        public GameTrackingManagerComponent.InventoryTriggerType TriggerType { get; private set; }
        public int ForceCash { get; private set; }
        public int CredentialType { get; private set; }
        public string CredentialUID { get; private set; }
    }
}
