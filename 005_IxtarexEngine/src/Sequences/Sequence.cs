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

        /// <summary>
        /// Full path of the file the sequence was read from.
        /// </summary>
        public string SourcePath { get; private set; }

        public DebugContext DebugContext { get; private set; }

        public bool IsDisposed { get; private set; }

        public event EventHandler<InstanceEventArgs> BreakpointReached;

        public Sequence(string sourcePath, DebugContext debugContext)
        {
            SourcePath = sourcePath;
            DebugContext = debugContext;
        }

        /// <summary>
        /// Called by the part of the sequence that holds a breakpoint when play reaches it.
        /// </summary>
        public void OnBreakpointReached(object instance)
        {
            var handler = BreakpointReached;
            if (handler != null)
                handler(this, new InstanceEventArgs(instance));
        }

        public void Dispose()
        {
            BreakpointReached = null;
            DebugContext = null;
            IsDisposed = true;
        }
    }
}
