using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Ixtarex.Util
{
	/// <summary>
	/// Creates instances by type where Activator.CreateInstance falls short: non-public
	/// constructors are used too, strings and value types need no constructor, a class without a
	/// parameterless constructor is still created (uninitialized) when no arguments are given, and
	/// an exception thrown by the constructor reaches the caller as itself, not wrapped.
	/// </summary>
	public static class SuperActivator
	{
		private const BindingFlags ConstructorFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		public static object CreateInstance(Type type, params object[] args)
		{
			if (type == null)
				throw new ArgumentNullException("type");

			if (args == null)
				args = new object[0];

			if (args.Length == 0)
			{
				if (type == typeof(string))
					return string.Empty;
				if (type.IsValueType)
					return Activator.CreateInstance(type);
				if (type.IsArray)
					return Array.CreateInstance(type.GetElementType(), 0);
			}

			try
			{
				return Activator.CreateInstance(type, ConstructorFlags, null, args, null);
			}
			catch (MissingMethodException)
			{
				if (args.Length != 0 || type.IsAbstract || type.IsInterface)
					throw;
				return RuntimeHelpers.GetUninitializedObject(type);
			}
			catch (TargetInvocationException e)
			{
				if (e.InnerException == null)
					throw;
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			}
		}
	}
}
