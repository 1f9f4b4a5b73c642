using System.Diagnostics;

namespace Ixtarex.Logs
{
    /// <summary>
    /// Logger that checks whether a <see cref="Debugger"/> is attached for each entry; it writes no output.
    /// </summary>
    /// <remarks>
    /// See <see cref="Debugger.IsAttached"/> for more details.
    /// </remarks>
    public class DebugLogger : ILogger
    {
        /// <summary>
        /// This method is called automatically each time a log message is written.<br/>
        /// A new <see cref="LogEntry"/> is given as parameter.
        /// </summary>
        /// <param name="entry">The new <see cref="LogEntry"/>.</param>
        public void EntryAdded(LogEntry entry)
        {
            // The body is empty, so this logger's only effect is reading Debugger.IsAttached;
            // adding it to the settings changes nothing that is written.
            if (Debugger.IsAttached)
            {
            }
        }
    }
}
