using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Ixtarex.Engine
{
    public static class Util
    {
        /// <summary>
        /// Assertion: a boolean value that is always true. 
        /// If it's not true, this is a bug.
        /// </summary>
        /// <param name="test"></param>
        /// <param name="text"></param>
        [Conditional("DEBUG")]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Assert(bool test, string text = null)
        {
            if (!test)
            {
                if (!string.IsNullOrWhiteSpace(text))
                {
                }
            }
        }

        /// <summary>
        /// Assertion: a boolean value that is always true. 
        /// If it's not true, this is a bug.
        /// </summary>
        /// <typeparam name="T">The type of exception to throw</typeparam>
        /// <param name="test">Whether the test passed</param>
        /// <param name="text">Additional text for the exception</param>
        [Conditional("DEBUG")]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Assert<T>(bool test, string text = "")
            where T : Exception
        {
            // Calls to this method, including evaluation of their arguments, are removed unless
            // DEBUG is defined.
            if (!test)
            {
                // T needs a public constructor taking one string, or Activator throws
                // MissingMethodException instead of T.
                throw (T)Activator.CreateInstance(typeof(T), text);
            }
        }
    }
}
