using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// A sequence block that calls one [Scriptable] method of a target. Parameters of type EventOut
    /// are not given by the sequence: the block passes its own outputs, one per such parameter and
    /// named after it, and the method triggers them when its work is over (e.g. a popup closed), so
    /// the sequence goes on from there.
    /// </summary>
    public class MethodBlock
    {
        public object Target { get; private set; }
        public string MethodName { get; private set; }

        readonly Dictionary<string, EventOut> outputs = new Dictionary<string, EventOut>();

        public MethodBlock(object target, string methodName)
        {
            Target = target;
            MethodName = methodName;
        }

        /// <summary>
        /// The output passed for the EventOut parameter <paramref name="name"/>, made on first use.
        /// </summary>
        public EventOut GetOutput(string name)
        {
            EventOut output;
            if (!outputs.TryGetValue(name, out output))
            {
                output = new EventOut(name);
                outputs[name] = output;
            }
            return output;
        }

        /// <summary>
        /// Calls the first overload whose parameters other than EventOut take
        /// <paramref name="inputs"/>, in order.
        /// </summary>
        /// <exception cref="SequenceException">No such overload is scriptable.</exception>
        public object Call(params object[] inputs)
        {
            inputs = inputs ?? new object[0];
            var methods = SequenceReflection.Instance.GetMembers(Target.GetType(), MethodName).OfType<MethodInfo>();
            foreach (var method in methods)
            {
                var parameters = method.GetParameters();
                if (parameters.Count(p => p.ParameterType != typeof(EventOut)) != inputs.Length)
                    continue;

                var args = new object[parameters.Length];
                int next = 0;
                bool fits = true;
                for (int i = 0; i < parameters.Length && fits; i++)
                {
                    if (parameters[i].ParameterType == typeof(EventOut))
                        args[i] = GetOutput(parameters[i].Name);
                    else
                        fits = SequenceReflection.TryConvert(inputs[next++], parameters[i].ParameterType, out args[i]);
                }
                if (fits)
                    return method.Invoke(Target, args);
            }
            throw new SequenceException("No scriptable method " + MethodName + " taking " + inputs.Length + " input(s) on " + Target.GetType().FullName);
        }

        /// <summary>
        /// An output of a block. The called method keeps it and calls Trigger when the block's
        /// sequence should go on; each call raises Triggered once.
        /// </summary>
        public class EventOut
        {
            public string Name { get; private set; }

            public event EventHandler Triggered;

            public EventOut(string name)
            {
                Name = name;
            }

            public void Trigger()
            {
                var handler = Triggered;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            }
        }
    }
}
