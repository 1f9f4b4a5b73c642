/*
 * Pushes and pops named profiling events on the game application's debugger. Because of the
 * Conditional attribute, calls compile away unless ENABLE_LOGGER is defined.
 */
using System.Diagnostics;
using JsonFx.Json;
using Ixtarex;

namespace Ixtarex.Engine
{
    public class Profiler
    {
        [Conditional("ENABLE_LOGGER")]
        public static void PushEvent(string eventName)
        {
            GameApplication.Instance.TALROLINDebuggerPushEvent(eventName);
        }

        [Conditional("ENABLE_LOGGER")]
        public static void PopEvent()
        {
            GameApplication.Instance.TALROLINDebuggerPopEvent();
        }
    }
}
