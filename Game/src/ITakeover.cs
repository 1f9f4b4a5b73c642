/*
 * Reports takeover eligibility and gets or sets the object's defensive side flag.
 */
namespace Game
{
    interface ITakeover
    {
        bool CanBeTakenOver { get; }

        bool IsDefensive { get; set; }
    }
}
