using System;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// Names the part of a sequence that an event concerns, e.g. where a breakpoint was reached.
    /// </summary>
    public class InstanceEventArgs : EventArgs
    {
        public object Instance { get; private set; }

        public InstanceEventArgs(object instance)
        {
            Instance = instance;
        }
    }
}
