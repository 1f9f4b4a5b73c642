using System;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// The debugger's side of a sequence loaded for debugging: it asks play to continue past a
    /// breakpoint, or to take a single step.
    /// </summary>
    public class DebugContext
    {
        public event EventHandler Continue;
        public event EventHandler Step;

        public void OnContinue()
        {
            var handler = Continue;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
