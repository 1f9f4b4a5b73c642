using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ixtarex.Util
{
	/// <summary>
	/// Reflection helpers. Members are collected class by class from the type up to object, so
	/// private members of base classes are included and a member hidden with "new" in a derived
	/// class comes before the base member of the same name.
	/// </summary>
	public static class MoreReflection
	{
		private const BindingFlags AllDeclared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

		/// <summary>
		/// Every property and field of the type and its base classes, whatever its visibility,
		/// static or not; properties before fields on each class, derived classes first.
		/// </summary>
		public static IEnumerable<FieldOrPropertyInfo> GetAllProperties(Type type)
		{
			return GetFieldsOrProperties(type, AllDeclared & ~BindingFlags.DeclaredOnly);
		}

		/// <summary>
		/// The properties and fields that match bindingFlags. Without DeclaredOnly, base classes
		/// are searched too, private members included.
		/// </summary>
		public static IEnumerable<FieldOrPropertyInfo> GetFieldsOrProperties(this Type type, BindingFlags bindingFlags)
		{
			var declaredOnly = (bindingFlags & BindingFlags.DeclaredOnly) != 0;
			var flags = bindingFlags | BindingFlags.DeclaredOnly;

			for (var current = type; current != null; current = current.BaseType)
			{
				foreach (var property in current.GetProperties(flags))
					yield return new FieldOrPropertyInfo(property);
				foreach (var field in current.GetFields(flags))
					yield return new FieldOrPropertyInfo(field);

				if (declaredOnly)
					break;
			}
		}

		/// <summary>
		/// The property, or else the field, named name on the type or the nearest base class that
		/// declares it; null if there is none. Unlike Type.GetProperty this never fails on a
		/// property that a derived class hides.
		/// </summary>
		public static FieldOrPropertyInfo GetBaseProperty(this Type type, string name)
		{
			for (var current = type; current != null; current = current.BaseType)
			{
				var property = current.GetProperties(AllDeclared).FirstOrDefault(x => x.Name == name && x.GetIndexParameters().Length == 0);
				if (property != null)
					return new FieldOrPropertyInfo(property);

				var field = current.GetField(name, AllDeclared);
				if (field != null)
					return new FieldOrPropertyInfo(field);
			}
			return null;
		}

		/// <summary>
		/// True if type is baseType or derives from it (or implements it, for an interface). An
		/// open generic baseType such as List&lt;&gt; matches any of its constructions.
		/// </summary>
		public static bool InheritsFrom(this Type type, Type baseType)
		{
			if (type == null || baseType == null)
				return false;

			if (baseType.IsAssignableFrom(type))
				return true;

			if (baseType.IsGenericTypeDefinition)
			{
				if (baseType.IsInterface)
					return ImplementsInterface(type, baseType);

				for (var current = type; current != null; current = current.BaseType)
				{
					if (current.IsGenericType && current.GetGenericTypeDefinition() == baseType)
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// True if type is the interface or implements it. An open generic interface such as
		/// IList&lt;&gt; matches any of its constructions.
		/// </summary>
		public static bool ImplementsInterface(this Type type, Type interfaceType)
		{
			if (type == null || interfaceType == null)
				return false;

			if (type == interfaceType || (interfaceType.IsGenericTypeDefinition && type.IsGenericType && type.GetGenericTypeDefinition() == interfaceType))
				return true;

			foreach (var implemented in type.GetInterfaces())
			{
				if (implemented == interfaceType)
					return true;
				if (interfaceType.IsGenericTypeDefinition && implemented.IsGenericType && implemented.GetGenericTypeDefinition() == interfaceType)
					return true;
			}
			return false;
		}
	}
}
