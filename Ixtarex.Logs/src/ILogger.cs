namespace Ixtarex.Logs
{
    /// <summary>
    /// Defines the log level of a <see cref="LogEntry"/>.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Log.AddEntry lowers levels above Warning by comparing these numbers, so the order of the
        /// values is significant.
        /// </summary>
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 3,
        Info = 4,
        Debug = 5,
        /// <summary>
        /// Server and LivePVP come after Debug, so they compare as less severe than Debug.
        /// </summary>
        Server = 6,
        LivePVP = 7
    }

    /// <summary>
    /// Defines the methods that all logger must implement to correctly work using standard log system.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// This method is called automatically each time a log message is written.<br/>
        /// A new <see cref="LogEntry"/> is given as parameter.
        /// </summary>
        /// <param name="entry">The new <see cref="LogEntry"/>.</param>
        void EntryAdded(LogEntry entry);
    }
}
