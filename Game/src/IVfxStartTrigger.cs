/*
 * Contract with a single TriggerStart call for starting an effect.
 */
namespace Game
{
    interface IVfxStartTrigger
    {
        void TriggerStart();
    }
}
