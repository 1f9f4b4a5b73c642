using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// Finds the members marked [Scriptable] on a type and its bases, public or not, and reaches them
    /// by name. What is found for a type is cached until ClearAllCaches, which the scene calls
    /// before a level loads.
    /// </summary>
    public class SequenceReflection
    {
        static readonly SequenceReflection instance = new SequenceReflection();

        public static SequenceReflection Instance
        {
            get { return instance; }
        }

        const BindingFlags DeclaredMembers = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Instance | BindingFlags.Static;

        readonly Dictionary<Type, Dictionary<string, MemberInfo[]>> membersByType = new Dictionary<Type, Dictionary<string, MemberInfo[]>>();
        readonly object sync = new object();

        /// <summary>
        /// The [Scriptable] members of <paramref name="type"/> by name; overloads share one entry.
        /// A member declared again lower in the hierarchy (override or new) is listed once, as
        /// the most derived declaration.
        /// </summary>
        public IDictionary<string, MemberInfo[]> GetScriptableMembers(Type type)
        {
            lock (sync)
            {
                Dictionary<string, MemberInfo[]> members;
                if (!membersByType.TryGetValue(type, out members))
                {
                    members = Collect(type);
                    membersByType[type] = members;
                }
                return members;
            }
        }

        /// <summary>
        /// The [Scriptable] members called <paramref name="name"/>; empty when there are none.
        /// </summary>
        public MemberInfo[] GetMembers(Type type, string name)
        {
            MemberInfo[] found;
            return GetScriptableMembers(type).TryGetValue(name, out found) ? found : new MemberInfo[0];
        }

        /// <summary>
        /// Calls the [Scriptable] method <paramref name="name"/> of <paramref name="target"/> with
        /// the first overload that takes as many parameters as given and to whose types the
        /// arguments convert.
        /// </summary>
        /// <exception cref="SequenceException">No such overload is scriptable.</exception>
        public object Invoke(object target, string name, params object[] args)
        {
            args = args ?? new object[0];
            foreach (var method in GetMembers(target.GetType(), name).OfType<MethodInfo>())
            {
                var parameters = method.GetParameters();
                if (parameters.Length != args.Length)
                    continue;

                var converted = new object[args.Length];
                int i = 0;
                while (i < args.Length && TryConvert(args[i], parameters[i].ParameterType, out converted[i]))
                    i++;
                if (i == args.Length)
                    return method.Invoke(target, converted);
            }
            throw new SequenceException("No scriptable method " + name + " taking " + args.Length + " argument(s) on " + target.GetType().FullName);
        }

        /// <summary>
        /// Reads the [Scriptable] property or field <paramref name="name"/>.
        /// </summary>
        /// <exception cref="SequenceException">No such property or field is scriptable.</exception>
        public object GetValue(object target, string name)
        {
            var member = FindValueMember(target, name);
            var property = member as PropertyInfo;
            return property != null ? property.GetValue(target, null) : ((FieldInfo)member).GetValue(target);
        }

        /// <summary>
        /// Writes the [Scriptable] property or field <paramref name="name"/>, converting the value to
        /// its type.
        /// </summary>
        /// <exception cref="SequenceException">No such property or field is scriptable, or the value does not convert.</exception>
        public void SetValue(object target, string name, object value)
        {
            var member = FindValueMember(target, name);
            var property = member as PropertyInfo;
            var type = property != null ? property.PropertyType : ((FieldInfo)member).FieldType;

            object converted;
            if (!TryConvert(value, type, out converted))
                throw new SequenceException("Cannot set " + name + " of " + target.GetType().FullName + " to " + value);

            if (property != null)
                property.SetValue(target, converted, null);
            else
                ((FieldInfo)member).SetValue(target, converted);
        }

        public void ClearAllCaches()
        {
            lock (sync)
            {
                membersByType.Clear();
            }
        }

        MemberInfo FindValueMember(object target, string name)
        {
            var member = GetMembers(target.GetType(), name).FirstOrDefault(m => m is PropertyInfo || m is FieldInfo);
            if (member == null)
                throw new SequenceException("No scriptable property or field " + name + " on " + target.GetType().FullName);
            return member;
        }

        static Dictionary<string, MemberInfo[]> Collect(Type type)
        {
            var found = new List<MemberInfo>();
            var seen = new HashSet<string>();
            for (var t = type; t != null; t = t.BaseType)
            {
                foreach (var member in t.GetMembers(DeclaredMembers))
                {
                    if (!Attribute.IsDefined(member, typeof(ScriptableAttribute), true))
                        continue;
                    if (seen.Add(Signature(member)))
                        found.Add(member);
                }
            }
            return found.GroupBy(m => m.Name).ToDictionary(g => g.Key, g => g.ToArray());
        }

        static string Signature(MemberInfo member)
        {
            var method = member as MethodBase;
            if (method == null)
                return member.Name;
            return member.Name + "(" + string.Join(",", method.GetParameters().Select(p => p.ParameterType.FullName)) + ")";
        }

        /// <summary>
        /// Passes values that already fit; converts enums from their name or number and other
        /// convertible values (numbers, strings, bools) with the invariant culture. Null fits
        /// reference and nullable types only.
        /// </summary>
        internal static bool TryConvert(object value, Type type, out object result)
        {
            result = value;
            if (value == null)
                return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
            if (type.IsInstanceOfType(value))
                return true;

            var target = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                if (target.IsEnum)
                {
                    var text = value as string;
                    result = text != null ? Enum.Parse(target, text, true) : Enum.ToObject(target, value);
                    return true;
                }
                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                {
                    result = Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (FormatException) { }
            catch (InvalidCastException) { }
            catch (OverflowException) { }
            catch (ArgumentException) { }

            result = null;
            return false;
        }
    }
}
