// Stands in for: Mono.Android's Android.Runtime.TypeManager (maps Java class names to managed types).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Android.Runtime
{
	public static class TypeManager
	{
		static readonly object sync = new object();
		static readonly Dictionary<string, Converter<string, Type>[]> packageLookups = new Dictionary<string, Converter<string, Type>[]>();
		static readonly Dictionary<string, Type> registered = new Dictionary<string, Type>();

		/// <summary>Registers, per Java package ("com/example"), the lookups that give the managed type of a Java class name.</summary>
		public static void RegisterPackages(string[] packages, Converter<string, Type>[] lookups)
		{
			if (packages.Length != lookups.Length)
				throw new ArgumentException("packages and lookups differ in length");
			lock (sync) {
				for (int i = 0; i < packages.Length; i++) {
					packageLookups.TryGetValue(packages[i], out Converter<string, Type>[] known);
					Converter<string, Type>[] all = new Converter<string, Type>[(known?.Length ?? 0) + 1];
					known?.CopyTo(all, 0);
					all[all.Length - 1] = lookups[i];
					packageLookups[packages[i]] = all;
				}
			}
		}

		/// <summary>
		/// Managed type name of javaType in a mapping table whose entries read "java/Type:Managed.Type, Assembly";
		/// null when the table has no entry for it.
		/// </summary>
		public static string LookupTypeMapping(string[] mappings, string javaType)
		{
			string prefix = javaType + ":";
			foreach (string mapping in mappings) {
				if (mapping.StartsWith(prefix, StringComparison.Ordinal))
					return mapping.Substring(prefix.Length);
			}
			return null;
		}

		/// <summary>Managed type bound to a Java class: from the registered packages, else by the Register attribute of a loaded type.</summary>
		public static Type GetJavaToManagedType(string javaType)
		{
			int slash = javaType.LastIndexOf('/');
			string package = slash < 0 ? "" : javaType.Substring(0, slash);
			Converter<string, Type>[] lookups;
			lock (sync)
				packageLookups.TryGetValue(package, out lookups);
			foreach (Converter<string, Type> lookup in lookups ?? Array.Empty<Converter<string, Type>>()) {
				Type type = lookup(javaType);
				if (type != null)
					return type;
			}
			lock (sync) {
				if (registered.TryGetValue(javaType, out Type known))
					return known;
				foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
					Type[] types;
					try {
						types = assembly.GetTypes();
					} catch (ReflectionTypeLoadException e) {
						types = e.Types;
					}
					foreach (Type type in types) {
						RegisterAttribute attr = type?.GetCustomAttribute<RegisterAttribute>(false);
						if (attr != null && attr.Name == javaType && !type.IsInterface) {
							registered[javaType] = type;
							return type;
						}
					}
				}
			}
			return null;
		}
	}
}
