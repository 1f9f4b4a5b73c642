/*
 * Routes log entries from Ixtarex.Logs to three outputs: syslog, a device log and a QA component
 * inside the running scene, each implementing ILogger through EntryAdded. The syslog and device
 * loggers are native object wrappers with the same run-once dispose pattern, while the actual
 * writing goes through static native functions. GameLog registers and unregisters the loggers with
 * Ixtarex.Log.Settings, and its methods compile away unless ENABLE_LOGGER is defined.
 */
using System;
using System.Runtime.InteropServices;

using CallingConvention=System.Runtime.InteropServices.CallingConvention;

using Ixtarex.Logs;

namespace Ixtarex.Engine {
// This is a native object wrapper.
public class SyslogLogger: ILogger, IDisposable, INativeReference {

    /// <summary>
    /// This counter is shared by every SyslogLogger instance. EntryAdded prefixes each message with
    /// it and then increments it, so the first entry carries 0.
    /// </summary>
    static int sequence;

    [DoNotSerialize]
    IntPtr self;

    protected event Action Disposing;

    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    static extern void SyslogLogger_Destruct(IntPtr self);

    bool disposed;

    protected void InitSelf(IntPtr _self) {
        self = _self;
    }

    void CloseHandle() {
        if(self == IntPtr.Zero) return;
        SyslogLogger_Destruct(self);
        self = IntPtr.Zero;
    }

    void IDisposable.Dispose()
    {
        Dispose2(true);
        System.GC.SuppressFinalize(this);
    }
    public void Dispose()
    {
        ((IDisposable)this).Dispose();
    }

    protected virtual void Dispose2(bool disposing)
    {
        if(disposed) return;
        if (disposing) {
            var ev = Disposing;
            if(ev != null) ev();
        }
        CloseHandle();
        disposed=true;
    }

    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr SyslogLogger_Construct();

    ~SyslogLogger()
    {
        Dispose2(false);
    }

    public SyslogLogger()
    {
        ConstructNative();
        // Syslog is opened right after the native object exists, so every instance reopens it with
        // the same fixed identifier.
        OpenSyslog ("siege_1916");
    }


    protected virtual void ConstructNative()
    {
        InitSelf(SyslogLogger_Construct());
    }

    [DoNotSerialize]
    IntPtr INativeReference.Self { get { return self; } }


	// Statics
	[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
	static extern void SyslogLogger_OpenSyslog (string ident);

	[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
	static extern void SyslogLogger_Syslog (int priority, string log);

	public static void OpenSyslog (string ident) {
		SyslogLogger_OpenSyslog (ident);
	}


	public static void Syslog (int priority, string log) {
		SyslogLogger_Syslog (priority, log);
	}


    // ILogger implementation
    public void EntryAdded(LogEntry entry) {
        string text = entry.Message;

        // For component exceptions, the exception's string form is appended on a new line after
        // the message.
        if(entry.Data is ComponentExceptionInfo) text = text + "\n" + ((ComponentExceptionInfo)entry.Data).Exception;
        // The log level's numeric value is passed as the syslog priority, and each line reads
        // sequence, time, then text.
        Syslog((int)entry.Level, string.Format("{0} [{1}] {2}", sequence, entry.Time, text));
        sequence++;
    }
}

// This is a native object wrapper.
public class DeviceLogger: ILogger, IDisposable, INativeReference {
    [DoNotSerialize]
    IntPtr self;

    protected event Action Disposing;

    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    static extern void DeviceLogger_Destruct(IntPtr self);

    bool disposed;

    protected void InitSelf(IntPtr _self) {
        self = _self;
    }

    /// <summary>
    /// Nothing in this class calls InitSelf, so unless a subclass does, the pointer stays zero and
    /// this returns without a native call.
    /// </summary>
    void CloseHandle() {
        if(self == IntPtr.Zero) return;
        DeviceLogger_Destruct(self);
        self = IntPtr.Zero;
    }

    void IDisposable.Dispose()
    {
        Dispose2(true);
        System.GC.SuppressFinalize(this);
    }
    public void Dispose()
    {
        ((IDisposable)this).Dispose();
    }

    protected virtual void Dispose2(bool disposing)
    {
        if(disposed) return;
        if (disposing) {
            var ev = Disposing;
            if(ev != null) ev();
        }
        CloseHandle();
        disposed=true;
    }

    ~DeviceLogger()
    {
        Dispose2(false);
    }


    [DoNotSerialize]
    IntPtr INativeReference.Self { get { return self; } }


	// Statics
	[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
	static extern void DeviceLogger_Log(string log);

	public static void Log(string log) {
		DeviceLogger_Log(log);
	}

    // ILogger implementation
    public void EntryAdded(LogEntry entry) {
        // Fatal entries are skipped, and all other levels go to the device log as time, level and
        // message.
        if(entry.Level != LogLevel.Fatal) {
            DeviceLogger.Log(string.Format("[{0}] {1}: {2}", entry.Time, entry.Level, entry.Message));
        }
    }
}

// QA has requested that Log output is copied into the Scene.
public class QAAutomationLogger : Ixtarex.Logs.ILogger
{
    public void EntryAdded(Ixtarex.Logs.LogEntry entry)
    {
        // Entries are dropped while no application or scene exists, or before the scene's QA
        // component is created.
        if(GameApplication.Instance != null && GameApplication.Instance.Scene != null)
        {
            QAAutomationComponent comp = GameApplication.Instance.Scene.GetGlobalComponent<QAAutomationComponent>();

            if(comp != null && comp.Created)
            {
                string log = string.Format("[{0}] {1}: {2}", entry.Time, entry.Level, entry.Message);
                comp.AddLogMsg(log);
            }
        }
    }
}

internal static class GameLog {

    static Ixtarex.Logs.ConsoleLogger consoleLogger;
    static DeviceLogger deviceLogger = null;
    static Ixtarex.Engine.SyslogLogger syslogLogger = null;
    static QAAutomationLogger qaLogger = null;

    /// <summary>
    /// Because of Conditional, calls to this method are removed at compile time unless
    /// ENABLE_LOGGER is defined where it is called.
    /// </summary>
    [System.Diagnostics.Conditional("ENABLE_LOGGER")]
    public static void AddLoggers() {
        consoleLogger = new Ixtarex.Logs.ConsoleLogger();
        Ixtarex.Log.Settings.AddLogger(consoleLogger);
        deviceLogger = new DeviceLogger();
        // Only the console, device and QA loggers are created and registered here.
        Ixtarex.Log.Settings.AddLogger(deviceLogger);

        qaLogger = new QAAutomationLogger();
        Ixtarex.Log.Settings.AddLogger(qaLogger);
    }

    [System.Diagnostics.Conditional("ENABLE_LOGGER")]
    public static void RemoveLoggers() {
        Ixtarex.Log.Settings.RemoveLogger(consoleLogger);
        Ixtarex.Log.Settings.RemoveLogger(qaLogger);
        // The null check skips the syslog logger when that field was never assigned.
        if(syslogLogger!=null) Ixtarex.Log.Settings.RemoveLogger(syslogLogger);
    }
}
}
