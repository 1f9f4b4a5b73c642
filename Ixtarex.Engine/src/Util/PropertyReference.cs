using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Util
{
	/// <summary>
	/// A live reference to a property reached from an object through a chain of member names,
	/// e.g. Health then Max for "Health.Max". Each read or write walks the chain again from
	/// Instance, so it follows the current values. A write into a member of a struct is written
	/// back through the chain, so "Position.X" changes the Position of Instance.
	/// </summary>
	public class PropertyReference
	{
		private readonly FieldOrPropertyInfo[] members;

		private PropertyReference(object instance, FieldOrPropertyInfo[] members)
		{
			Instance = instance;
			this.members = members;
		}

		/// <summary>
		/// Resolves the names against the declared member types, starting from the runtime type of
		/// instance. Returns null if instance is null, no name is given, or a name matches no
		/// property or field.
		/// </summary>
		public static PropertyReference FromNames(object instance, IEnumerable<string> names)
		{
			if (instance == null || names == null)
				return null;

			var members = new List<FieldOrPropertyInfo>();
			var type = instance.GetType();
			foreach (var name in names)
			{
				var member = type.GetBaseProperty(name);
				if (member == null)
					return null;
				members.Add(member);
				type = member.FieldOrPropertyType;
			}

			if (members.Count == 0)
				return null;

			return new PropertyReference(instance, members.ToArray());
		}

		/// <summary>
		/// The object the chain starts from.
		/// </summary>
		public object Instance { get; private set; }

		/// <summary>
		/// The member names joined with dots, e.g. "Health.Max".
		/// </summary>
		public string Name
		{
			get { return string.Join(".", members.Select(x => x.Name)); }
		}

		/// <summary>
		/// The declared type of the last member.
		/// </summary>
		public Type PropertyType
		{
			get { return members[members.Length - 1].FieldOrPropertyType; }
		}

		/// <summary>
		/// True when every object along the chain currently exists, so the last member can be
		/// read and written; false when an intermediate value is null.
		/// </summary>
		public bool IsResolved
		{
			get { return GetContainers() != null; }
		}

		/// <summary>
		/// The current value of the last member, read on its current container.
		/// </summary>
		public object GetLocalValue()
		{
			var containers = GetContainers();
			if (containers == null)
				throw new InvalidOperationException("The property " + Name + " cannot be reached: a value along its path is null.");

			return members[members.Length - 1].GetValue(containers[containers.Length - 1]);
		}

		public void SetValue(object value)
		{
			var containers = GetContainers();
			if (containers == null)
				throw new InvalidOperationException("The property " + Name + " cannot be reached: a value along its path is null.");

			var last = members.Length - 1;
			members[last].SetValue(containers[last], value);

			// A struct read from a member is a copy; write each changed copy back to its owner.
			for (var i = last; i > 0 && containers[i].GetType().IsValueType; i--)
				members[i - 1].SetValue(containers[i - 1], containers[i]);
		}

		public T[] GetCustomAttributes<T>(bool inherit) where T : Attribute
		{
			return members[members.Length - 1].MemberInfo.GetCustomAttributes(typeof(T), inherit).OfType<T>().ToArray();
		}

		/// <summary>
		/// containers[i] is the object that holds members[i]; null if one of them is null.
		/// </summary>
		private object[] GetContainers()
		{
			var containers = new object[members.Length];
			var current = Instance;
			for (var i = 0; i < members.Length; i++)
			{
				if (current == null)
					return null;
				containers[i] = current;
				if (i < members.Length - 1)
					current = members[i].GetValue(current);
			}
			return containers;
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
