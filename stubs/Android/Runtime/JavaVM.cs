// Stands in for: the Java VM behind JNI. Java objects are managed objects of the replacement classes in
// JavaClasses/ (each marked with the Java class name it replaces, and its methods with their Java name and
// JNI signature); JNI references, class references and method IDs are handles into the tables kept here.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Android.Runtime
{
	/// <summary>Marks a replacement of a Java class with its JNI name, such as "android/os/Bundle".</summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false)]
	internal sealed class JavaClassAttribute : Attribute
	{
		public JavaClassAttribute(string name) { Name = name; }
		public string Name { get; }
	}

	/// <summary>Marks a method or constructor ("&lt;init&gt;") of a replacement with its Java name and JNI signature.</summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor, AllowMultiple = false)]
	internal sealed class JavaMethodAttribute : Attribute
	{
		public JavaMethodAttribute(string name, string signature) { Name = name; Signature = signature; }
		public string Name { get; }
		public string Signature { get; }
	}

	internal sealed class JavaClass
	{
		public string Name;
		public Type Type;
	}

	internal sealed class JavaMethod
	{
		public JavaClass Class;
		public string Name;
		public string Signature;
		public MethodBase Target;
	}

	internal static unsafe class JavaVM
	{
		static readonly object sync = new object();
		static readonly Dictionary<IntPtr, object> refs = new Dictionary<IntPtr, object>();
		static long lastRef;
		static readonly List<JavaMethod> methods = new List<JavaMethod>();
		static readonly Dictionary<string, IntPtr> methodIds = new Dictionary<string, IntPtr>();
		static Dictionary<string, JavaClass> classes;
		// A Java object keeps its managed peer alive, as a global reference does on Android.
		static readonly ConditionalWeakTable<object, Java.Lang.Object> peers = new ConditionalWeakTable<object, Java.Lang.Object>();

		// ---- references ----

		public static IntPtr NewRef(object value)
		{
			if (value == null)
				return IntPtr.Zero;
			lock (sync) {
				IntPtr handle = new IntPtr(++lastRef);
				refs.Add(handle, value);
				return handle;
			}
		}

		public static object Resolve(IntPtr handle)
		{
			if (handle == IntPtr.Zero)
				return null;
			lock (sync) {
				if (refs.TryGetValue(handle, out object value))
					return value;
			}
			throw new InvalidOperationException("JNI reference 0x" + handle.ToString("x") + " is not valid (deleted or never made).");
		}

		public static void DeleteRef(IntPtr handle)
		{
			if (handle == IntPtr.Zero)
				return;
			lock (sync)
				refs.Remove(handle);
		}

		// ---- peers (managed wrappers of Java objects) ----

		public static void SetPeer(object javaObject, Java.Lang.Object peer)
		{
			lock (sync) {
				peers.Remove(javaObject);
				peers.Add(javaObject, peer);
			}
		}

		public static Java.Lang.Object GetPeer(object javaObject)
		{
			if (javaObject == null || javaObject is string)
				return null;
			lock (sync) {
				if (peers.TryGetValue(javaObject, out Java.Lang.Object peer))
					return peer;
			}
			return null;
		}

		// ---- classes and methods ----

		static Dictionary<string, JavaClass> Classes {
			get {
				lock (sync) {
					if (classes == null) {
						classes = new Dictionary<string, JavaClass>();
						foreach (Type type in typeof(JavaVM).Assembly.GetTypes()) {
							JavaClassAttribute attr = type.GetCustomAttribute<JavaClassAttribute>(false);
							if (attr != null)
								classes.Add(attr.Name, new JavaClass { Name = attr.Name, Type = type });
						}
					}
					return classes;
				}
			}
		}

		public static JavaClass FindClass(string name)
		{
			if (Classes.TryGetValue(name, out JavaClass cls))
				return cls;
			throw new TypeLoadException("java.lang.NoClassDefFoundError: " + name);
		}

		/// <summary>Java class of a Java object: the nearest replacement class in its type's hierarchy.</summary>
		public static JavaClass ClassOf(object javaObject)
		{
			for (Type type = javaObject?.GetType(); type != null; type = type.BaseType) {
				JavaClassAttribute attr = type.GetCustomAttribute<JavaClassAttribute>(false);
				if (attr != null)
					return FindClass(attr.Name);
			}
			return null;
		}

		/// <summary>Java class that a managed type's peer is an instance of: its nearest base bound to an existing Java class.</summary>
		public static JavaClass ClassOf(Type managedType)
		{
			for (Type type = managedType; type != null; type = type.BaseType) {
				RegisterAttribute attr = type.GetCustomAttribute<RegisterAttribute>(false);
				if (attr != null && attr.DoNotGenerateAcw)
					return FindClass(attr.Name);
			}
			return FindClass("java/lang/Object");
		}

		public static IntPtr GetMethodID(JavaClass cls, string name, string signature, bool isStatic)
		{
			string key = cls.Name + "." + name + signature + (isStatic ? " static" : "");
			lock (sync) {
				if (methodIds.TryGetValue(key, out IntPtr known))
					return known;
			}
			BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | (isStatic ? BindingFlags.Static : BindingFlags.Instance);
			IEnumerable<MethodBase> candidates = name == "<init>"
				? (IEnumerable<MethodBase>) cls.Type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
				: cls.Type.GetMethods(flags | BindingFlags.FlattenHierarchy);
			foreach (MethodBase candidate in candidates) {
				JavaMethodAttribute attr = candidate.GetCustomAttribute<JavaMethodAttribute>(true);
				if (attr == null || attr.Name != name || attr.Signature != signature)
					continue;
				lock (sync) {
					methods.Add(new JavaMethod { Class = cls, Name = name, Signature = signature, Target = candidate });
					IntPtr id = new IntPtr(methods.Count);
					methodIds[key] = id;
					return id;
				}
			}
			throw new MissingMethodException("java.lang.NoSuchMethodError: " + cls.Name + "." + name + signature);
		}

		public static JavaMethod Method(IntPtr id)
		{
			lock (sync) {
				int index = (int) id - 1;
				if (index < 0 || index >= methods.Count)
					throw new InvalidOperationException("JNI method ID 0x" + id.ToString("x") + " is not valid.");
				return methods[index];
			}
		}

		// ---- calls ----

		/// <summary>Managed values of the JNI arguments, read by the parameter types of the signature.</summary>
		public static object[] ReadArgs(string signature, JValue* args)
		{
			List<object> values = new List<object>();
			int i = 1;
			while (signature[i] != ')') {
				JValue arg = args[values.Count];
				char kind = signature[i];
				switch (kind) {
				case 'Z': values.Add(arg.z); break;
				case 'I': values.Add(arg.i); break;
				case 'J': values.Add(arg.j); break;
				case 'D': values.Add(arg.d); break;
				case 'L':
				case '[': values.Add(Resolve(arg.l)); break;
				default: throw new NotSupportedException("JNI argument type '" + kind + "' in " + signature);
				}
				while (signature[i] == '[')
					i++;
				i = signature[i] == 'L' ? signature.IndexOf(';', i) + 1 : i + 1;
			}
			return values.ToArray();
		}

		/// <summary>
		/// Runs a Java method. A virtual call on the peer of a managed type that overrides or implements the
		/// method (a Java callable wrapper) reaches the managed code, as Java would; other calls run the replacement.
		/// </summary>
		public static object Invoke(object target, JavaMethod method, object[] args, bool isVirtual)
		{
			if (isVirtual && target != null) {
				Java.Lang.Object peer = GetPeer(target);
				MethodInfo managed = peer == null ? null : FindManagedImplementation(peer.GetType(), method.Name, method.Signature);
				if (managed != null)
					return InvokeManaged(peer, managed, args);
			}
			try {
				if (method.Target is ConstructorInfo ctor)
					return ctor.Invoke(target, args);
				return method.Target.Invoke(method.Target.IsStatic ? null : target, args);
			} catch (TargetInvocationException e) {
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			}
		}

		/// <summary>For the replacement classes: calls a Java method on a Java object by name and signature.</summary>
		public static object Call(object target, string name, string signature, params object[] args)
		{
			JavaClass cls = ClassOf(target);
			Java.Lang.Object peer = GetPeer(target);
			MethodInfo managed = peer == null ? null : FindManagedImplementation(peer.GetType(), name, signature);
			if (managed != null)
				return InvokeManaged(peer, managed, args);
			if (cls == null)
				throw new MissingMethodException("java.lang.NoSuchMethodError: " + name + signature);
			return Invoke(target, Method(GetMethodID(cls, name, signature, false)), args, false);
		}

		static bool IsBound(Type type)
		{
			RegisterAttribute attr = type.GetCustomAttribute<RegisterAttribute>(false);
			return attr != null && attr.DoNotGenerateAcw;
		}

		static bool Matches(MethodInfo method, string name, string signature)
		{
			RegisterAttribute attr = method.GetCustomAttribute<RegisterAttribute>(false);
			return attr != null && attr.Name == name && attr.Signature == signature;
		}

		/// <summary>The managed method of a user type (not a binding) that a Java call of name+signature reaches.</summary>
		static MethodInfo FindManagedImplementation(Type type, string name, string signature)
		{
			if (IsBound(type))
				return null;
			foreach (Type iface in type.GetInterfaces()) {
				foreach (MethodInfo declared in iface.GetMethods()) {
					if (!Matches(declared, name, signature))
						continue;
					InterfaceMapping map = type.GetInterfaceMap(iface);
					int index = Array.IndexOf(map.InterfaceMethods, declared);
					return map.TargetMethods[index];
				}
			}
			foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) {
				if (!IsBound(method.DeclaringType) && Matches(method.GetBaseDefinition(), name, signature))
					return method;
			}
			return null;
		}

		static object InvokeManaged(Java.Lang.Object peer, MethodInfo method, object[] args)
		{
			ParameterInfo[] parameters = method.GetParameters();
			object[] values = new object[args.Length];
			for (int k = 0; k < args.Length; k++) {
				Type wanted = parameters[k].ParameterType;
				values[k] = args[k] != null && typeof(IJavaObject).IsAssignableFrom(wanted) && !wanted.IsInstanceOfType(args[k])
					? Java.Lang.Object.GetObject(NewRef(args[k]), JniHandleOwnership.TransferLocalRef, wanted)
					: args[k];
			}
			object result;
			try {
				result = method.Invoke(peer, values);
			} catch (TargetInvocationException e) {
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			}
			return result is IJavaObject javaObject ? Resolve(javaObject.Handle) : result;
		}
	}
}
