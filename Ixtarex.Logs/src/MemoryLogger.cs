using System;
using System.Collections.Generic;

namespace Ixtarex.Logs
{
    /// <summary>
    /// Log &amp; Store messages to array in memory
    /// </summary>
    public class MemoryLogger : ILogger
    {
        /// <summary>
        /// The list grows without limit; nothing in this class ever removes entries.
        /// </summary>
        private List<LogEntry> entries;

        /// <summary>
        /// Create an Memory
        /// </summary>
        public MemoryLogger()
        {
            // Entries are kept in the order they arrive.
            entries = new List<LogEntry>();
        }

        /// <summary>
        /// This method is called automatically each time a log message is written.<br/>
        /// A new <see cref="LogEntry"/> is given as parameter.
        /// </summary>
        /// <param name="entry">The new <see cref="LogEntry"/>.</param>
        public void EntryAdded(LogEntry entry)
        {
            // A plain List, so adding from several threads at once is unsynchronised.
            entries.Add(entry);
        }

        /// <summary>
        /// List of <see cref="LogEntry"/> stored in memory
        /// </summary>
        public IEnumerable<LogEntry> Entries
        {
            get
            {
                // This returns the live list itself, so enumerating it while an entry is being
                // added throws InvalidOperationException.
                return this.entries;
            }
        }
    }
}
