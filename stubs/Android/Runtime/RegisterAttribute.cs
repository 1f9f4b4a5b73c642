// Stands in for: Mono.Android's Android.Runtime.RegisterAttribute (ties a managed type or member to its Java name and JNI signature).
using System;

namespace Android.Runtime
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public sealed class RegisterAttribute : Attribute
	{
		public RegisterAttribute(string name)
		{
			Name = name;
		}

		public RegisterAttribute(string name, string signature, string connector)
		{
			Name = name;
			Signature = signature;
		}

		/// <summary>Java class path (for types), Java member name (for members).</summary>
		public string Name { get; }

		/// <summary>JNI signature of a method, such as "(I)V".</summary>
		public string Signature { get; }

		/// <summary>True when the Java class already exists, so no Java callable wrapper is made for the type:
		/// calls on its objects go to that Java class.</summary>
		public bool DoNotGenerateAcw { get; set; }
	}
}
