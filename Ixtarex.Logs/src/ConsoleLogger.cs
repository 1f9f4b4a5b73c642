using System;

namespace Ixtarex.Logs
{
    /// <summary>
    /// Log &amp; output messages to <see cref="Console"/>
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        /// <summary>
        /// This method is called automatically each time a log message is written.<br/>
        /// A new <see cref="LogEntry"/> is given as parameter.
        /// </summary>
        /// <param name="entry">The new <see cref="LogEntry"/>.</param>
        public void EntryAdded(LogEntry entry)
        {
            // Uses the default formatting of DateTime and LogLevel, so the text depends on the
            // current culture and prints the enum name, for example "Warning".
            Console.WriteLine(string.Format("[{0}] {1}: {2}", entry.Time, entry.Level, entry.Message));
        }
    }
}
