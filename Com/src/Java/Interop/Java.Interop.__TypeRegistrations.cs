/*
 * Registers Java package mappings with TypeManager, here with both lists empty, and resolves a
 * managed Type from a mapping table, returning null when no mapping exists.
 */
using System;
using Android.Runtime;

namespace Java.Interop {
	partial class __TypeRegistrations {

		public static void RegisterPackages ()
		{
			TypeManager.RegisterPackages (
					new string[]{
					},
					new Converter<string, Type>[]{
					});
		}

		static Type Lookup (string[] mappings, string javaType)
		{
			string managedType = TypeManager.LookupTypeMapping (mappings, javaType);
			if (managedType == null)
				return null;
			return Type.GetType (managedType);
		}
	}
}
