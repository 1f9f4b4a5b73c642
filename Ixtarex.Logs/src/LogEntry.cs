using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Ixtarex.Logs
{
    /// <summary>
    /// A structure to represent a log entry.
    /// </summary>
    public struct LogEntry
    {
        /// <summary>
        /// Message level : Fatal/Error/Warning/Info/Debug.
        /// </summary>
        public LogLevel Level;
        /// <summary>
        /// Description of the log.
        /// </summary>
        public string Message;
        /// <summary>
        /// Stack trace of the current thread at the time of the log.
        /// </summary>
        public string StackTrace;
        /// <summary>
        /// A category used to group all logs of the same type.
        /// </summary>
        public string Category;
        /// <summary>
        /// The time of the log.
        /// </summary>
        public DateTime Time;
        /// <summary>
        /// A custom data attached to the log.
        /// </summary>
        public object Data;

        // ctor
        /// <summary>
        /// Create a new log entry.
        /// </summary>
        /// <param name="level">Message level.</param>
        /// <param name="message">Message description.</param>
        /// <param name="category">Message category.</param>
        /// <param name="stackTraceEnabled">flag to generate stack trace.</param>
        /// <param name="data">data to attach to the log.</param>
        public LogEntry(LogLevel level, string message, string category, bool stackTraceEnabled = false, object data = null)
        {
            // Fields are set in the constructor; as a struct, a default LogEntry has level None
            // and null strings.
            this.Level = level;
            this.Message = message;
            this.Category = category;
            // Passing 3 as skip has no effect, because GetStackTrace ignores the value; the trace
            // includes the logging frames.
            this.StackTrace = stackTraceEnabled ? GetStackTrace(3) : null;
            // The time is taken when the entry is built, which is local time, not UTC.
            this.Time = DateTime.Now;
            this.Data = data;
        }

        /// <summary>
        /// The skip argument is never used, so the full Environment.StackTrace is returned.
        /// </summary>
        private static string GetStackTrace(int skip)
        {
            return Environment.StackTrace;
        }
    }
}
