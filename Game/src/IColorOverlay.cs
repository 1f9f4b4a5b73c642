/*
 * Contract for a timed color overlay: additive color, multiplier and alpha, with start, update,
 * fade-out, stop and completion.
 */
using Ixtarex.Engine;

namespace Game
{
    public interface IColorOverlay
    {
        Color ColorAdd { get; }
        Vector3 ColorMult { get; }
        float Alpha { get; }
        void Start();
        void Update(float dt);
        void FadeOut();
        void Stop();
        bool IsDone { get; }
    }
}
