using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Ixtarex.Logs;

namespace Ixtarex
{
    /// <summary>
    /// A category used to group all logs of this category.<br/>
    /// A category can be created from a string : <br/>
    /// <code>
    /// LogCategory CATEGORY_DATABASE = (LogCategory)"Database";
    /// LogCategory CATEGORY_SERVER = new LogCategory("Server");
    /// </code>
    /// </summary>
    public struct LogCategory
    {
        /// <summary>
        /// Create a new LogCategory from the string name.
        /// </summary>
        /// <param name="name"></param>
        public LogCategory(string name) : this()
        {
            // The struct constructor has to chain to this() because an auto-property's backing
            // field must be assigned before the property setter can be used.
            this.Name = name;
        }

        /// <summary>
        /// Create a new LogCategory from the string name.
        /// </summary>
        /// <param name="name"></param>
        public static explicit operator LogCategory(string name)
        {
            // This conversion is explicit, so a plain string never turns into a category silently;
            // callers must write (LogCategory)"Name".
            return new LogCategory(name);
        }

        /// <summary>
        /// Get the name of the category.
        /// </summary>
        public string Name { get; private set; }
    }

    /// <summary>
    /// A class used to pass an attached object to all loggers.
    /// </summary>
    public struct LogData
    {
        /// <summary>
        /// Create a new LogData from an object.
        /// </summary>
        /// <param name="data">The object that will be attached to the log.</param>
        public LogData(object data) : this()
        {
            // Chains to this() for the same reason as LogCategory: the auto-property setter needs
            // a fully assigned struct.
            this.Data = data;
        }

        /// <summary>
        /// Get the attached data.
        /// </summary>
        public object Data { get; private set; }
    }

    /// <summary>
    /// User-friendly interface to log messages to <strong>Console</strong>, <strong>Stream</strong>, ...<br/>
    /// This is the main class to work with logger. For convenience, functions and variables are defined as static, so you can start using it without creating any instance.<br/>
    /// Usage example :
    /// <code>
    /// // global settings
    /// Log.Settings.StackTraceEnabled = true;                  // enable stack trace generation for each log entry
    /// Log.Settings.AddLogger(new ConsoleLogger());            // Log messages to console
    /// Log.Settings.AddLogger(new SysLogLogger());             // Log messages to syslog UDP forwarder (syslog on unix)
    /// Log.Settings.AddLogger(new StreamLogger(new StreamWriter("myfile.txt"))); // Log messages to a file
    ///
    /// // simple logging
    /// Log.Debug("Starting application");          // to be used for debugging applications
    /// Log.Info("Connected to host");              // to display informations messages
    /// Log.Warning("Database table is empty");     // to be notified when something might be an error
    /// Log.Error("Invalid parameter received");    // to be notified when an error happened
    ///
    /// // format support
    /// int age = 27, size = 164;
    /// Log.Debug("Age is {0} and size is {1}", age, size);    // Format string is supported
    /// </code>
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Log settings manager.<br/>
        /// This is where you can enable/disable stack trace, add new loggers, ...
        /// </summary>
        public static LogSettings Settings { get; private set; }
        /// <summary>
        /// Runs once, before the first use of Log. Settings and the level list must exist before
        /// any logging call or filter call touches them.
        /// </summary>
        static Log()
        {
            // initialize/create settings
            Settings = new LogSettings();
            // Stack traces are off by default because building one for every entry is expensive.
            Settings.StackTraceEnabled = false;
            // The list starts empty, and an empty list lets no entry through; on other platforms
            // nothing is logged until a level is enabled.
            enabledLogLevel = new List<LogLevel>();
            // Only the two Windows platform ids turn every level on at start-up; Unix and other
            // platforms keep the empty filter.
            if(System.Environment.OSVersion.Platform == PlatformID.Win32Windows || System.Environment.OSVersion.Platform == PlatformID.Win32NT) 
            {
                // This is not conditional, so it runs even in builds without ENABLE_LOGGER.
                EnableAllLogCategoryFilter();
            }
        }

        /// <summary>
        /// Enables all types of log
        /// </summary>
        public static void EnableAllLogCategoryFilter()
        {
            // The list is cleared first so that calling this twice does not leave duplicate levels
            // behind.
            enabledLogLevel.Clear();
            // Enum.GetValues also returns None, Server and LivePVP, so every defined level, None
            // included, ends up enabled.
            foreach (LogLevel enumValue in Enum.GetValues(typeof(LogLevel)))
            {
                enabledLogLevel.Add(enumValue);
            }
        }

        /// <summary>
        /// Disables all types of log
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
        /// </summary>
        [Conditional("ENABLE_LOGGER")]
        public static void DisableAllLogCategoryFilter()
        {
			// After this no level passes the filter in AddEntry, so every call is dropped until a
			// level is enabled again.
			enabledLogLevel.Clear();
        }

        /// <summary>
        /// Enables a specific type of log in <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
        /// </summary>
        /// <param name="level">A level of log from <see cref="LogLevel"/>.</param>
        [Conditional("ENABLE_LOGGER")]
        public static void EnableLogCategory(LogLevel level)
        {
            // The Contains check keeps each level in the list at most once, which lets a single
            // Remove in DisableLogCategory turn it off again.
            if (!enabledLogLevel.Contains(level)) enabledLogLevel.Add(level);
        }

        /// <summary>
        /// Disable a specific type of log in <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
        /// </summary>
        /// <param name="level">A level of log from <see cref="LogLevel"/>.</param>
        [Conditional("ENABLE_LOGGER")]
        public static void DisableLogCategory(LogLevel level)
        {
            // List.Remove deletes only the first match. This is enough because the add paths never
            // store duplicates.
            if (enabledLogLevel.Contains(level)) enabledLogLevel.Remove(level);
        }

        /// <summary>
        /// Enables each log type defined in <paramref name="categories" /> (others are left unchanged)
        ///  Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
        /// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
        /// </summary>
        /// <param name="categories">A list (space separated) of log type from <see cref="LogLevel"/>.</param>
        [Conditional("ENABLE_LOGGER")]
        public static void SetLogCategoryFilter(string categories)
        {
            // Splitting on a single space turns two spaces in a row into an empty token; that
            // token and any unknown word map to None, and None is then enabled.
            string[] theCategories = categories.Split(' ');
            
            // Levels that are already enabled and not named in the string stay enabled; this call
            // only adds.
            foreach(string category in theCategories)
            {
                // A null categories string throws a NullReferenceException at the Split above,
                // before this line is reached.
                LogLevel level = GetLogLevelFromString(category);
                // Skipped when the level is already present, so repeated names such as "error
                // error" add it only once.
                if (!enabledLogLevel.Contains(level)) enabledLogLevel.Add(level);
            }
        }

        /// <summary>
        /// Matching ignores case, so "WARNING" and "warning" both return LogLevel.Warning; an
        /// unknown word returns None, never an exception. A null argument throws at ToLower.
        /// </summary>
        public static LogLevel GetLogLevelFromString(string level)
        {
            // ToLower uses the current culture, so under some cultures a name containing "i" may
            // not match its enum name.
            string check = level.ToLower();
            foreach (LogLevel enumValue in Enum.GetValues(typeof(LogLevel)))
            {
                if(enumValue.ToString().ToLower() == check)
                    return enumValue;
            }

            // None is also what GetValues yields for the text "none", so callers cannot tell a bad
            // name from "none".
            return LogLevel.None;
        }


		/// <summary>
		/// This list is the whole level filter. It is a plain List, so changing it while another
		/// thread logs is unsynchronised.
		/// </summary>
		private static List<LogLevel> enabledLogLevel;
		
		/// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Fatal"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Fatal is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Fatal(string message, params object[] args)
        {
		    // The category and data are null for this overload. Every Fatal overload passes
		    // through the same private AddEntry, and the level filter is applied only there.
		    AddEntry(message, null, null, LogLevel.Fatal, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Fatal"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Fatal is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <typeparam name="T">The type used to filter log message (see <see cref="Type.FullName"/>).</typeparam>
        /// <param name="message">The message of the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Fatal<T>(string message, params object[] args)
        {
            // Passes typeof(T) as the attached data; the category stays null, so the type is
            // carried as an object rather than as a category name.
            AddEntry(message, null, typeof(T), LogLevel.Fatal, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Fatal"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Fatal is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="category">A <see cref="LogCategory"/> used to classify logs.</param>
        /// <param name="data">A <see cref="LogData"/> attached to the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Fatal(string message, LogCategory category, LogData data, params object[] args)
        {
            // A default LogCategory has a null Name and a default LogData has null Data, so
            // default struct values behave like the shorter overloads.
            AddEntry(message, category.Name, data.Data, LogLevel.Fatal, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Fatal"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Fatal is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="data">A <see cref="LogData"/> attached to the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Fatal(string message, LogData data, params object[] args)
        {
            AddEntry(message, null, data.Data, LogLevel.Fatal, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Fatal"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Fatal is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="category">A <see cref="LogCategory"/> used to classify logs.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Fatal(string message, LogCategory category, params object[] args)
        {
            AddEntry(message, category.Name, null, LogLevel.Fatal, args);
        }
		
		 /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Error"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Error is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Error(string message, params object[] args)
        {
            // Same shape as the Fatal overloads; only the level differs.
            AddEntry(message, null, null, LogLevel.Error, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Error"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Error is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <typeparam name="T">The type used to filter log message (see <see cref="Type.FullName"/>).</typeparam>
        /// <param name="message">The message of the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Error<T>(string message, params object[] args)
        {
            // The Type object travels in LogEntry.Data, not in Category.
            AddEntry(message, null, typeof(T), LogLevel.Error, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Error"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Error is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="category">A <see cref="LogCategory"/> used to classify logs.</param>
        /// <param name="data">A <see cref="LogData"/> attached to the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Error(string message, LogCategory category, LogData data, params object[] args)
        {
            AddEntry(message, category.Name, data.Data, LogLevel.Error, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Error"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Error is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="data">A <see cref="LogData"/> attached to the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Error(string message, LogData data, params object[] args)
        {
            AddEntry(message, null, data.Data, LogLevel.Error, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Error"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Error is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="category">A <see cref="LogCategory"/> used to classify logs.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Error(string message, LogCategory category, params object[] args)
        {
            AddEntry(message, category.Name, null, LogLevel.Error, args);
        }
		
		/// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Warning"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Warning is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Warning(string message, params object[] args)
        {
            // If the message fails to format, the level stays Warning, since the fallback in
            // AddEntry only lowers the levels after Warning (Info, Debug, Server, LivePVP).
            AddEntry(message, null, null, LogLevel.Warning, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Warning"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Warning is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <typeparam name="T">The type used to filter log message (see <see cref="Type.FullName"/>).</typeparam>
        /// <param name="message">The message of the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Warning<T>(string message, params object[] args)
        {
            // The Type object travels in LogEntry.Data.
            AddEntry(message, null, typeof(T), LogLevel.Warning, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Warning"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Warning is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="category">A <see cref="LogCategory"/> used to classify logs.</param>
        /// <param name="data">A <see cref="LogData"/> attached to the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Warning(string message, LogCategory category, LogData data, params object[] args)
        {
            AddEntry(message, category.Name, data.Data, LogLevel.Warning, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Warning"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Warning is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="data">A <see cref="LogData"/> attached to the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Warning(string message, LogData data, params object[] args)
        {
            AddEntry(message, null, data.Data, LogLevel.Warning, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Warning"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Warning is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="category">A <see cref="LogCategory"/> used to classify logs.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Warning(string message, LogCategory category, params object[] args)
        {
            AddEntry(message, category.Name, null, LogLevel.Warning, args);
        }
		
		 /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Info"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Info is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Info(string message, params object[] args)
        {
            // Info comes after Warning in the enum, so a format failure lowers Info to
            // Warning.
            AddEntry(message, null, null, LogLevel.Info, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Info"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Info is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <typeparam name="T">The type used to filter log message (see <see cref="Type.FullName"/>).</typeparam>
        /// <param name="message">The message of the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Info<T>(string message, params object[] args)
        {
            AddEntry(message, null, typeof(T), LogLevel.Info, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Info"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Info is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="category">A <see cref="LogCategory"/> used to classify logs.</param>
        /// <param name="data">A <see cref="LogData"/> attached to the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Info(string message, LogCategory category, LogData data, params object[] args)
        {
            AddEntry(message, category.Name, data.Data, LogLevel.Info, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Info"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Info is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="data">A <see cref="LogData"/> attached to the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Info(string message, LogData data, params object[] args)
        {
            AddEntry(message, null, data.Data, LogLevel.Info, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Info"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Info is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="category">A <see cref="LogCategory"/> used to classify logs.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Info(string message, LogCategory category, params object[] args)
        {
            AddEntry(message, category.Name, null, LogLevel.Info, args);
        }
		
		/// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Debug"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Debug is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Debug(string message, params object[] args)
        {
            // Debug has a higher enum value than Warning, so the format fallback lowers it to
            // Warning.
            AddEntry(message, null, null, LogLevel.Debug, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Debug"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Debug is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <typeparam name="T">The type used to filter log message (see <see cref="Type.FullName"/>).</typeparam>
        /// <param name="message">The message of the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Debug<T>(string message, params object[] args)
        {
            AddEntry(message, null, typeof(T), LogLevel.Debug, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Debug"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Debug is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="category">A <see cref="LogCategory"/> used to classify logs.</param>
        /// <param name="data">A <see cref="LogData"/> attached to the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Debug(string message, LogCategory category, LogData data, params object[] args)
        {
            AddEntry(message, category.Name, data.Data, LogLevel.Debug, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Debug"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Debug is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="data">A <see cref="LogData"/> attached to the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Debug(string message,  LogData data, params object[] args)
        {
            AddEntry(message, null, data.Data, LogLevel.Debug, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Debug"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Debug is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="category">A <see cref="LogCategory"/> used to classify logs.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Debug(string message, LogCategory category, params object[] args)
        {
            AddEntry(message, category.Name, null, LogLevel.Debug, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Server"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Server is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Server(string message, params object[] args)
        {
            // Server has no branch of its own in EventLogger and maps to Information in
            // SysLogLogger.
            AddEntry(message, null, null, LogLevel.Server, args);
		}

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Server"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Server is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <typeparam name="T">The type used to filter log message (see <see cref="Type.FullName"/>).</typeparam>
        /// <param name="message">The message of the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Server<T>(string message, params object[] args)
        {
            AddEntry(message, null, typeof(T), LogLevel.Server, args);
        }
		
		/// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Server"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Server is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="category">A <see cref="LogCategory"/> used to classify logs.</param>
        /// <param name="data">A <see cref="LogData"/> attached to the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Server(string message, LogCategory category, LogData data, params object[] args)
        {
            AddEntry(message, category.Name, data.Data, LogLevel.Server, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Server"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Server is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="data">A <see cref="LogData"/> attached to the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Server(string message, LogData data, params object[] args)
        {
            AddEntry(message, null, data.Data, LogLevel.Server, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.Server"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
		/// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
		/// If LogLevel.Server is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="category">A <see cref="LogCategory"/> used to classify logs.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void Server(string message, LogCategory category, params object[] args)
        {
            AddEntry(message, category.Name, null, LogLevel.Server, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.LivePVP"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
        /// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
        /// If LogLevel.LivePVP is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void LivePVP(string message, params object[] args)
        {
            // LivePVP has no branch of its own in EventLogger and maps to Information in
            // SysLogLogger.
            AddEntry(message, null, null, LogLevel.LivePVP, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.LivePVP"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
        /// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
        /// If LogLevel.LivePVP is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <typeparam name="T">The type used to filter log message (see <see cref="Type.FullName"/>).</typeparam>
        /// <param name="message">The message of the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void LivePVP<T>(string message, params object[] args)
        {
            AddEntry(message, null, typeof(T), LogLevel.LivePVP, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.LivePVP"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
        /// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
        /// If LogLevel.LivePVP is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="category">A <see cref="LogCategory"/> used to classify logs.</param>
        /// <param name="data">A <see cref="LogData"/> attached to the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void LivePVP(string message, LogCategory category, LogData data, params object[] args)
        {
            AddEntry(message, category.Name, data.Data, LogLevel.LivePVP, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.LivePVP"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
        /// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
        /// If LogLevel.LivePVP is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="data">A <see cref="LogData"/> attached to the log.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void LivePVP(string message, LogData data, params object[] args)
        {
            AddEntry(message, null, data.Data, LogLevel.LivePVP, args);
        }

        /// <summary>
        /// Adds a new log entry of level <see cref="LogLevel.LivePVP"/> to <see cref="Settings"/>.<br/>
        /// Method is not compiled if compilation symbol "ENABLE_LOGGER" is not specify in project.
        /// "ENABLE_LOGGER" set in ixtarex-torque project for Release and Master mode
        /// If LogLevel.LivePVP is not in enabledLogLevel this method does nothing
        /// </summary>
        /// <param name="message">The message of the log.</param>
        /// <param name="category">A <see cref="LogCategory"/> used to classify logs.</param>
        /// <param name="args">Optional parameters used to format the message (see <see cref="string.Format(string, object[])"/>).</param>
        [Conditional("ENABLE_LOGGER")]
        public static void LivePVP(string message, LogCategory category, params object[] args)
        {
            AddEntry(message, category.Name, null, LogLevel.LivePVP, args);
        }

        /// <summary>
        /// Add a raw LogEntry to log output method (console, stream, syslog, ...)
        /// </summary>
        /// <param name="level"></param>
        /// <param name="message"></param>
        /// <param name="category"></param>
        /// <param name="data"></param>
        [Conditional("ENABLE_LOGGER")]
        public static void AddEntry(LogLevel level, string message, string category = null, object data = null)
        {
            // The message is used as given, with no string.Format, so braces in it are kept
            // literally and never throw.
            LogEntry entry = new LogEntry(level, message, category, Settings.StackTraceEnabled, data);
            AddEntry(entry);
        }

        /// <summary>
        /// Parameter order differs from the public AddEntry; here the level comes after the
        /// category and data.
        /// </summary>
        private static void AddEntry(string message, string category, object data,  LogLevel level, object[] args)
        {
            // format
            string formattedMessage;
            // string.Format throws ArgumentNullException for a null message, and this handler does
            // not catch that.
            try
            {
                // With an empty args array, a message that contains braces such as "{0}" throws
                // FormatException here.
                formattedMessage = string.Format(message, args);
            }
            catch (FormatException)
            {
                // The original text is kept unformatted inside the fallback message so the bad
                // format string can still be seen.
                formattedMessage = "Format exception while logging '" + message + "'";
                // Levels with a higher enum value than Warning (Info, Debug, Server, LivePVP) are
                // lowered to Warning. Fatal and Error keep their level because their values are
                // lower. For example Debug (5) becomes Warning (3).
                level = level > LogLevel.Warning ? LogLevel.Warning : level;
            }

            // create log entry
            LogEntry entry = new LogEntry(level, formattedMessage, category, Settings.StackTraceEnabled, data);

            // append it
            AddEntry(entry);
        }

        /// <summary>
        /// The entry is built, and its formatting and stack trace are paid for, even when its level
        /// is filtered out here.
        /// </summary>
        private static void AddEntry(LogEntry entry)
        {
            // append it
            foreach (ILogger logger in Settings.Loggers)
                if(enabledLogLevel.Contains(entry.Level))
                    logger.EntryAdded(entry);
        }
    }
}
