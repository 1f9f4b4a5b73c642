using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Logs
{
    /// <summary>
    /// Defines the log settings : stack trace enabling flag, log enable/disable, logger management, ...
    /// </summary>
    public class LogSettings
    {
        /// <summary>
        /// The list of loggers.
        /// </summary>
        List<ILogger> loggers;

        /// <summary>
        /// The default EventLogger.
        /// </summary>
        private EventLogger eventLogger;

        // internal ctor
        internal LogSettings()
        {
            // The loggers are called in the order they were added, and the EventLogger is always
            // first.
            loggers = new List<ILogger>();
            eventLogger = new EventLogger();
            // The built-in EventLogger is registered here and can never be removed, so Events
            // always receives entries that pass the filter.
            loggers.Add(eventLogger);
        }

        /// <summary>
        /// Enable or Disable the stack trace generation.<br/>
        /// As stack trace generation can be expensive, it should always be disabled in release.<br/>
        /// Exemple : <code>
        /// Log.Settings.StackTraceEnabled = false; // stack trace disabled
        /// Log.Settings.StackTraceEnabled = true;  // stack trace enabled
        /// </code>
        /// </summary>
        public bool StackTraceEnabled { get; set; }

        /// <summary>
        /// Add a new <see cref="ILogger"/> to the log system.<br/>
        /// All new logger need to inherit from <see cref="ILogger"/> and be added to the log system using this function.
        /// </summary>
        /// <param name="logger"></param>
        public void AddLogger(ILogger logger)
        {
            // Contains uses the logger's Equals method, so the same instance is never registered
            // twice and never gets an entry twice.
            if (!loggers.Contains(logger))
                loggers.Add(logger);
        }

        /// <summary>
        /// Remove an existing <see cref="ILogger"/> previously added to the log system by <see cref="AddLogger(ILogger)"/>.
        /// </summary>
        /// <param name="logger"></param>
        public void RemoveLogger(ILogger logger)
        {
            // The eventLogger guard makes removing Events a silent no-op.
            if (loggers.Contains(logger) && logger != eventLogger)
                loggers.Remove(logger);
        }

        /// <summary>
        /// The default <see cref="EventLogger"/>.
        /// </summary>
        public EventLogger Events { get { return eventLogger; } }

        /// <summary>
        /// Get the list of logger.
        /// </summary>
        internal IEnumerable<ILogger> Loggers { get { return this.loggers; } }
    }
}
