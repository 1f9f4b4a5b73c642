using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Ixtarex.Engine
{
    public static class ApplicationArguments
    {
        /// <summary>
        /// Parses application arguments, in the form of a struct that's passed as a generic parameter.
        /// </summary>
        /// <typeparam name="T">
        /// The struct that defines the arguments the application should support.
        /// Fields should be named the same as the arguments, case is insensitive.
        /// Bool fields will be labelled as 'true' when they are in the argument string.
        /// Enum fields will be parsed using Enum.Parse.
        /// All other fields will get the data in the next argument slot (newline separated), 
        /// will be retrieved using the "Parse" function on the type (if it exists) or as a string if not.
        /// The exceptions are int and string, which will not use parse, for performance.
        /// </typeparam>
        /// <param name="arguments">The string that needs to be passed to this file</param>
        /// <returns></returns>
        public static T Parse<T>(string arguments)
            where T : struct
        {
            // The struct is boxed once so every SetValue writes into the same copy. Setting fields
            // on an unboxed struct would change only a temporary.
            object ret = default(T);


            // There is one argument per line. Outer newlines are trimmed so they don't produce
            // empty first or last entries.
            string args = arguments.Trim(new char[] { '\n' });
            string[] argsplit = args.Split(new char[] { '\n' }).ToArray();

            //put the raw args in field Args.
            FieldInfo argsfi = typeof(T).GetField("Args", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            // An optional field named Args (any case) receives every raw line, flags and values
            // alike.
            if (argsfi != null)
            {
                argsfi.SetValue(ret, argsplit);
            }

            for (int x = 0; x < argsplit.Length; ++x)
            {
                string argument = argsplit[x];
                // Lines without a leading "-" are skipped unless they were taken as a value. An
                // unknown flag is ignored, and its would-be value is then scanned as an ordinary
                // line.
                if (argument.StartsWith("-"))
                {
                    argument = argument.Substring(1);
                    FieldInfo fi = typeof(T).GetField(argument, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                    if (fi != null)
                    {
                        // A bool flag takes no value. Its presence sets true, and its absence
                        // leaves the default false.
                        if (fi.FieldType == typeof(bool))
                        {
                            fi.SetValue(ret, true);
                        }
                        else
                        {
                            // Every other type takes the next line as its value, even if that line
                            // starts with "-". A flag on the last line throws.
                            ++x;
                            if (x == argsplit.Length)
                            {
                                throw new ArgumentException("Need to set a value for " + argument);
                            }
                            string val = argsplit[x];
                            if (fi.FieldType.IsEnum)
                            {
                                object o;
                                try
                                {
                                    o = Enum.Parse(fi.FieldType, val);
                                }
                                catch
                                {
                                    throw new ArgumentException("Cannot parse enum value " + val + " for argument " + argument);
                                }
                                fi.SetValue(ret, o);
                            }
                            else if (fi.FieldType == typeof(int) || fi.FieldType == typeof(int?))
                            {
                                // Int32.Parse throws FormatException or OverflowException on bad
                                // input. For int? the boxed int is stored into the nullable field.
                                object value = Int32.Parse(val, CultureInfo.InvariantCulture);
                                fi.SetValue(ret, value);
                            }
                            else
                            {
                                var method = fi.FieldType.GetMethod("Parse", new Type[] { typeof(string) });
                                if (method != null)
                                {
                                    // Parse is invoked as a static method with the raw line as its
                                    // only argument.
                                    fi.SetValue(ret, method.Invoke(null, new object[] { val }));
                                }
                                else
                                {
                                    // Types without a public Parse, string included, receive the
                                    // raw line unchanged.
                                    fi.SetValue(ret, val);
                                }
                            }
                        }
                    }
                }
            }
            // Unboxing returns a copy holding every field set above.
            return (T)ret;
        }
    }
}
