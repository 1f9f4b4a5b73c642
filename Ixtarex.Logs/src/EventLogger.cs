using System;

namespace Ixtarex.Logs
{
    /// <summary>
    /// Logger that trigger events (<see cref="Fatal"/>, <see cref="Error"/>, <see cref="Warning"/>, <see cref="Info"/>, <see cref="Debug"/>) each time a new <see cref="LogEntry"/> is added.
    /// </summary>
    public class EventLogger : ILogger
    {
        /// <summary>
        /// This method is called automatically each time a log message is written.<br/>
        /// A new <see cref="LogEntry"/> is given as parameter.
        /// </summary>
        /// <param name="entry">The new <see cref="LogEntry"/>.</param>
        public void EntryAdded(LogEntry entry)
        {
            // call the correct event
            if (entry.Level == LogLevel.Fatal)
            {
                // Each event is tested for null before the call because raising an event with no
                // subscribers would throw a NullReferenceException.
                if (Fatal != null) Fatal(entry);
            }
            else if (entry.Level == LogLevel.Error)
            {
                if (Error != null) Error(entry);
            }
            else if (entry.Level == LogLevel.Warning)
            {
                if (Warning != null) Warning(entry);
            }
            else if (entry.Level == LogLevel.Info)
            {
                if (Info != null) Info(entry);
            }
            else if (entry.Level == LogLevel.Debug)
            {
                // Entries of level None, Server or LivePVP match no branch here and reach only the
                // Any event below.
                if (Debug != null) Debug(entry);
            }

            // call the any event
            if (Any != null) Any(entry);
        }

        /// <summary>
        /// The event triggered each time a log with <see cref="LogLevel.Fatal"/> level is added.
        /// </summary>
        public event Action<LogEntry> Fatal;

        /// <summary>
        /// The event triggered each time a log with <see cref="LogLevel.Error"/> level is added.
        /// </summary>
        public event Action<LogEntry> Error;

        /// <summary>
        /// The event triggered each time a log with <see cref="LogLevel.Warning"/> level is added.
        /// </summary>
        public event Action<LogEntry> Warning;

        /// <summary>
        /// The event triggered each time a log with <see cref="LogLevel.Info"/> level is added.
        /// </summary>
        public event Action<LogEntry> Info;

        /// <summary>
        /// The event triggered each time a log with <see cref="LogLevel.Debug"/> level is added.
        /// </summary>
        public event Action<LogEntry> Debug;

        /// <summary>
        /// The event triggered each time a log is added.
        /// </summary>
        public event Action<LogEntry> Any;
    }
}
