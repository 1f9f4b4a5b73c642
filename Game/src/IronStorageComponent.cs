/*
 * Iron variant of ResourceStorageComponent. Type is fixed to Iron and writes to it are ignored.
 * Capacity just forwards to the base property so it can carry the storage display attribute.
 */
using Ixtarex.Engine;


namespace Game
{
    [Component("Game Specific/Resources/Iron Storage")]
    [KeepInHeadlessMode(true)]
    class IronStorageComponent : ResourceStorageComponent
    {
        public override ResourcesComponent.ResourceType Type
        {
            get { return ResourcesComponent.ResourceType.Iron; }
            set { }
        }

        [DisplayableParameter(ParameterHandlerComponent.Selectors.Storage)]
        public override int Capacity
        {
            get { return base.Capacity; }
            set { base.Capacity = value; }
        }
    }
}
