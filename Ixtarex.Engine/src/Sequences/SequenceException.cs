using System;
using System.Runtime.Serialization;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// A sequence could not be loaded or failed while running.
    /// </summary>
    [Serializable]
    public class SequenceException : Exception
    {
        public SequenceException() { }
        public SequenceException(string message) : base(message) { }
        public SequenceException(string message, Exception inner) : base(message, inner) { }
        protected SequenceException(
          SerializationInfo info,
          StreamingContext context)
            : base(info, context) { }
    }
}
