using System;
using System.Linq;
using System.Reflection;

namespace Ixtarex.Util
{
	/// <summary>
	/// One view over a field or a property, so code that reads and writes members (templates,
	/// serializers, synchronization) needs no separate paths for the two kinds.
	/// </summary>
	public class FieldOrPropertyInfo
	{
		private readonly FieldInfo fieldInfo;
		private readonly PropertyInfo propertyInfo;

		public FieldOrPropertyInfo(FieldInfo fieldInfo)
		{
			if (fieldInfo == null)
				throw new ArgumentNullException("fieldInfo");
			this.fieldInfo = fieldInfo;
		}

		public FieldOrPropertyInfo(PropertyInfo propertyInfo)
		{
			if (propertyInfo == null)
				throw new ArgumentNullException("propertyInfo");
			this.propertyInfo = propertyInfo;
		}

		public MemberInfo MemberInfo
		{
			get { return (MemberInfo)propertyInfo ?? fieldInfo; }
		}

		public string Name
		{
			get { return MemberInfo.Name; }
		}

		public Type FieldOrPropertyType
		{
			get { return propertyInfo != null ? propertyInfo.PropertyType : fieldInfo.FieldType; }
		}

		public bool IsProperty
		{
			get { return propertyInfo != null; }
		}

		public bool IsStatic
		{
			get
			{
				if (fieldInfo != null)
					return fieldInfo.IsStatic;
				var accessor = propertyInfo.GetGetMethod(true) ?? propertyInfo.GetSetMethod(true);
				return accessor != null && accessor.IsStatic;
			}
		}

		/// <summary>
		/// True for a public field, or a property with a public getter.
		/// </summary>
		public bool IsGetPublic
		{
			get
			{
				if (fieldInfo != null)
					return fieldInfo.IsPublic;
				var getter = propertyInfo.GetGetMethod(true);
				return getter != null && getter.IsPublic;
			}
		}

		/// <summary>
		/// True when a value can be stored: a property with a setter of any visibility, or a field
		/// that is neither readonly nor const.
		/// </summary>
		public bool Settable
		{
			get
			{
				if (fieldInfo != null)
					return !fieldInfo.IsInitOnly && !fieldInfo.IsLiteral;
				return propertyInfo.GetSetMethod(true) != null;
			}
		}

		/// <summary>
		/// True for an indexer such as a list's "Item", which needs arguments to read.
		/// </summary>
		public bool IsIndexedProperty
		{
			get { return propertyInfo != null && propertyInfo.GetIndexParameters().Length > 0; }
		}

		public object GetValue(object obj)
		{
			if (fieldInfo != null)
				return fieldInfo.GetValue(obj);
			return propertyInfo.GetValue(obj, null);
		}

		public void SetValue(object obj, object value)
		{
			if (fieldInfo != null)
				fieldInfo.SetValue(obj, value);
			else
				propertyInfo.SetValue(obj, value, null);
		}

		public T GetCustomAttribute<T>() where T : Attribute
		{
			return GetCustomAttributes<T>().FirstOrDefault();
		}

		public T[] GetCustomAttributes<T>() where T : Attribute
		{
			return MemberInfo.GetCustomAttributes(typeof(T), true).OfType<T>().ToArray();
		}

		public override bool Equals(object obj)
		{
			var other = obj as FieldOrPropertyInfo;
			return other != null && MemberInfo.Equals(other.MemberInfo);
		}

		public override int GetHashCode()
		{
			return MemberInfo.GetHashCode();
		}

		public override string ToString()
		{
			return FieldOrPropertyType.Name + " " + Name;
		}
	}
}
