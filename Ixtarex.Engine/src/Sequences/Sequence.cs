using System;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// A loaded sequence. DebugContext is set only for a sequence loaded for debugging;
    /// BreakpointReached tells the host and the owning component that play stopped at a breakpoint.
    /// </summary>
    public class Sequence : IDisposable
    {
        /// <summary>
        /// The running game, set by GameApplication while it is alive and cleared when it is
        /// disposed.
        /// </summary>
        public static IGame GameInterface { get; set; }

        public DebugContext DebugContext { get; private set; }

        public bool IsDisposed { get; private set; }

        public event EventHandler<InstanceEventArgs> BreakpointReached;

        public Sequence(DebugContext debugContext)
        {
            DebugContext = debugContext;
        }

        public void Dispose()
        {
            BreakpointReached = null;
            DebugContext = null;
            IsDisposed = true;
        }
    }
}
