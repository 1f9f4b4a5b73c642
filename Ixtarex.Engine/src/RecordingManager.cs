/*
 * Forwards recording control to the native engine. This covers support and state queries, start
 * and stop calls, and the battle-recording helpers. The wrappers keep no state of their own, so
 * each query reflects whatever the native side holds when it is made. Native code reports back
 * through the four delegate types declared at the top, which callers register with the
 * SetCallsFromNativeToManaged methods before recording starts.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    public class RecordingManager
    {
        /// <summary>
        /// These delegate types are handed to native code as function pointers. Their parameter
        /// lists must match what the native side calls with.
        /// </summary>
        public delegate void ErrorCodeFunction(Int32 errorCode);

        public delegate void RecordingStartedSuccessfullFunction();

        public delegate void StartRecordingFunction();

        public delegate void StopRecordingFunction();

        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool RecordingManager_IsSupported();
        public static bool IsSupported()
        {
            return RecordingManager_IsSupported();
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool RecordingManager_IsRecording();
        public static bool IsRecording()
        {
            return RecordingManager_IsRecording();
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool RecordingManager_IsRecordNextBattle();
        public static bool IsRecordNextBattle()
        {
            return RecordingManager_IsRecordNextBattle();
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern void RecordingManager_StartRecording();
        public static void StartRecording()
        {
            RecordingManager_StartRecording();
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern void RecordingManager_StartRecordingWithMicro();
        public static void StartRecordingWithMicro()
        {
            RecordingManager_StartRecordingWithMicro();
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern void RecordingManager_StopRecording();
        public static void StopRecording()
        {
            RecordingManager_StopRecording();
        }
        /// <summary>
        /// The bool argument is marshalled as a single byte because of UnmanagedType.U1.
        /// </summary>
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern void RecordingManager_TryStartRecordBattle([MarshalAs(UnmanagedType.U1)] bool isLivePVP);
        public static void TryStartRecordBattle([MarshalAs(UnmanagedType.U1)] bool isLivePVP)
        {
            RecordingManager_TryStartRecordBattle(isLivePVP);
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern void RecordingManager_TryStopRecordBattle();
        public static void TryStopRecordBattle()
        {
            RecordingManager_TryStopRecordBattle();
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern void RecordingManager_ToggleRecordNextBattle();
        public static void ToggleRecordNextBattle()
        {
            RecordingManager_ToggleRecordNextBattle();
        }
        /// <summary>
        /// The marshaller gives native code a pointer bound to each delegate instance, but this
        /// wrapper keeps no reference to them. Callers must hold the delegates alive for as long as
        /// native code may call them, or the GC can collect them and leave the pointers invalid.
        /// </summary>
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern void RecordingManager_SetCallsFromNativeToManaged(RecordingManager.ErrorCodeFunction errorCodeFunction, RecordingManager.RecordingStartedSuccessfullFunction recordingStartedSuccessfullFunction);
        public static void SetCallsFromNativeToManaged(RecordingManager.ErrorCodeFunction errorCodeFunction, RecordingManager.RecordingStartedSuccessfullFunction recordingStartedSuccessfullFunction)
        {
            RecordingManager_SetCallsFromNativeToManaged(errorCodeFunction, recordingStartedSuccessfullFunction);
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern void RecordingManager_SetCallsFromNativeToManagedOnStartRecording(RecordingManager.StartRecordingFunction startRecordingFunction);
        /// <summary>
        /// The same lifetime rule applies: keep a reference to the delegate passed here for as long
        /// as native code may call it.
        /// </summary>
        public static void SetCallsFromNativeToManagedOnStartRecording(RecordingManager.StartRecordingFunction startRecordingFunction)
        {
            RecordingManager_SetCallsFromNativeToManagedOnStartRecording(startRecordingFunction);
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern void RecordingManager_SetCallsFromNativeToManagedOnStopRecording(RecordingManager.StopRecordingFunction stopRecordingFunction);
        public static void SetCallsFromNativeToManagedOnStopRecording(RecordingManager.StopRecordingFunction stopRecordingFunction)
        {
            RecordingManager_SetCallsFromNativeToManagedOnStopRecording(stopRecordingFunction);
        }
    }
}
