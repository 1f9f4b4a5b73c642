using System;

namespace Ixtarex
{
    /// <summary>
    /// A wait that a script yields: it is polled until its condition returns a value other than
    /// default(T) (for bool: true), which is then kept as the result.
    /// </summary>
    public class WaitCommand<T>
    {
        readonly Func<T> condition;

        public bool IsCompleted { get; private set; }
        public T Result { get; private set; }

        public WaitCommand(Func<T> condition)
        {
            this.condition = condition;
        }

        /// <summary>
        /// Asks the condition once unless already complete; returns IsCompleted.
        /// </summary>
        public bool Poll()
        {
            if (!IsCompleted)
            {
                var value = condition();
                if (!Equals(value, default(T)))
                {
                    Result = value;
                    IsCompleted = true;
                }
            }
            return IsCompleted;
        }
    }
}
