/*
 * Exposes one shared read-only value, 60, as NbSeconds.
 */
using Ixtarex.Engine;

namespace Game
{
    public static class SmallTimer
    {
        public static readonly int NbSeconds = 60;
    }
}
