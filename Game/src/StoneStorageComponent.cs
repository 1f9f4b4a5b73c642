/*
 * Stone variant of ResourceStorageComponent. Type always reports Stone and ignores writes, while
 * Capacity only forwards to the base property so it can carry the storage display attribute.
 */
using Ixtarex.Engine;


namespace Game
{
    [Component("Game Specific/Resources/Stone Storage")]
    [KeepInHeadlessMode(true)]
    class StoneStorageComponent : ResourceStorageComponent
    {
        public override ResourcesComponent.ResourceType Type
        {
            get { return ResourcesComponent.ResourceType.Stone; }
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
