/*
 * Toggles looping and jumps an effect straight into its loop animation.
 */
namespace Game
{
    interface IVfxLoopable
    {
        bool LoopEnabled { set; }
        void PlayLoopAnim();
    }
}
