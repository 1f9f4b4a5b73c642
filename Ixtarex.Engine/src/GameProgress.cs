using System;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Wrapper class for IProgress<typeparamref name="T"/> that takes a simple action for a constructor delegate.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ActionProgress<T> : IProgress<T>
    {
        System.Action<T> action;

        /// <summary>
        /// A null action is stored as is and makes Report throw NullReferenceException.
        /// </summary>
        public ActionProgress(System.Action<T> action)
        {
            this.action = action;
        }

        /// <summary>
        /// Redirects to the constructed action.
        /// </summary>
        /// <param name="value"></param>
        public void Report(T value)
        {
            // This runs synchronously on the reporting thread. Nothing is posted to a captured
            // synchronization context.
            action(value);
        }
    }

    /// <summary>
    /// Progress that scales and offsets the floats it receives and sends them to the parent IProgress.
    /// </summary>
    public partial class ChildProgress : ActionProgress<float>
    {
        /// <summary>
        /// Reports offset + value * scale to the parent for each value reported here.
        /// </summary>
        public ChildProgress(IProgress<float> parent, float offset, float scale)
            : base(value => parent.Report(offset + value * scale))
        {
        }

        /// <summary>
        /// Creates a child process if a parent exists, or just returns null if not.
        /// This function is useful for performance, because it is sometimes heavy to create
        /// progress objects where you don't really need them (when parent is null).
        /// Just send the result of this function when creating progress.
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="offset"></param>
        /// <param name="scale"></param>
        /// <returns></returns>
        public static IProgress<float> FromParent(IProgress<float> parent, float offset, float scale)
        {
            // Null is returned on purpose. Whoever receives this progress must null-check it
            // before calling Report.
            if (parent == null)
            {
                return null;
            }

            return new ChildProgress(parent, offset, scale);
        }
    }
}

namespace MonoTouch
{
    /// <summary>
    /// Marks methods handed to native code as callbacks. The type argument is accepted and
    /// discarded.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : System.Attribute
    {
        public MonoPInvokeCallbackAttribute(System.Type type)
        {
        }
    }
}
