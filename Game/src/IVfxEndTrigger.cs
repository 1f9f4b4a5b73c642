/*
 * Lets VfxHandlerComponent.Remove end an effect instead of destroying it outright.
 */
namespace Game
{
    interface IVfxEndTrigger
    {
        void TriggerEnd();
    }
}
