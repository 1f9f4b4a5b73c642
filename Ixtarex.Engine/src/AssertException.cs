/*
 * Defines a serializable exception with the standard four constructors; the protected one rebuilds
 * an instance from SerializationInfo when the exception is deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace Ixtarex.Engine
{
    [Serializable]
    public class AssertException : Exception
    {
        public AssertException() { }
        public AssertException(string message) : base(message) { }
        public AssertException(string message, Exception inner) : base(message, inner) { }
        protected AssertException(
          SerializationInfo info,
          StreamingContext context)
            : base(info, context) { }
    }
}
