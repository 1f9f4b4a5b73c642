// Stands in for: Mono.Android's Android.Runtime.JNIEnv (the JNI calls a binding makes). Each call is carried
// out by the Java VM stand-in (JavaVM.cs) on the replacement Java classes in JavaClasses/.
using System;

namespace Android.Runtime
{
	/// <summary>
	/// Only the JNI calls listed here exist; Mono.Android's JNIEnv has many more, such as field
	/// access, arrays and the other primitive return types.
	/// </summary>
	public static unsafe class JNIEnv
	{
		// ---- classes, methods, objects ----

		/// <summary>Class reference of a Java class, looked up once and kept in cachedJniClassHandle.</summary>
		public static IntPtr FindClass(string classname, ref IntPtr cachedJniClassHandle)
		{
			if (cachedJniClassHandle != IntPtr.Zero)
				return cachedJniClassHandle;
			cachedJniClassHandle = JavaVM.NewRef(JavaVM.FindClass(classname));
			return cachedJniClassHandle;
		}

		public static IntPtr GetMethodID(IntPtr kls, string name, string signature)
		{
			return JavaVM.GetMethodID(ClassOf(kls), name, signature, false);
		}

		public static IntPtr GetStaticMethodID(IntPtr jclass, string name, string signature)
		{
			return JavaVM.GetMethodID(ClassOf(jclass), name, signature, true);
		}

		static JavaClass ClassOf(IntPtr jclass)
		{
			return JavaVM.Resolve(jclass) as JavaClass ?? throw new ArgumentException("not a class reference", nameof(jclass));
		}

		/// <summary>Allocates the Java object of a bound class; its constructor runs in FinishCreateInstance.</summary>
		public static IntPtr StartCreateInstance(IntPtr jclass, IntPtr constructorId, JValue* constructorParameters)
		{
			return JavaVM.NewRef(System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(ClassOf(jclass).Type));
		}

		public static IntPtr StartCreateInstance(IntPtr jclass, IntPtr constructorId)
		{
			return StartCreateInstance(jclass, constructorId, null);
		}

		/// <summary>
		/// Allocates the Java peer of a managed type: an object of the Java class that its nearest bound base
		/// type names. Java calls of methods the managed type overrides or implements reach the managed code.
		/// </summary>
		public static IntPtr StartCreateInstance(Type type, string jniCtorSignature, JValue* constructorParameters)
		{
			return JavaVM.NewRef(System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(JavaVM.ClassOf(type).Type));
		}

		public static IntPtr StartCreateInstance(Type type, string jniCtorSignature)
		{
			return StartCreateInstance(type, jniCtorSignature, null);
		}

		/// <summary>Runs the Java constructor on the object that StartCreateInstance allocated.</summary>
		public static void FinishCreateInstance(IntPtr instance, IntPtr jclass, IntPtr constructorId, JValue* constructorParameters)
		{
			JavaMethod ctor = JavaVM.Method(constructorId);
			JavaVM.Invoke(JavaVM.Resolve(instance), ctor, JavaVM.ReadArgs(ctor.Signature, constructorParameters), false);
		}

		public static void FinishCreateInstance(IntPtr instance, IntPtr jclass, IntPtr constructorId)
		{
			FinishCreateInstance(instance, jclass, constructorId, null);
		}

		public static void FinishCreateInstance(IntPtr instance, string jniCtorSignature, JValue* constructorParameters)
		{
			object target = JavaVM.Resolve(instance);
			JavaClass cls = JavaVM.ClassOf(target);
			JavaMethod ctor = JavaVM.Method(JavaVM.GetMethodID(cls, "<init>", jniCtorSignature, false));
			JavaVM.Invoke(target, ctor, JavaVM.ReadArgs(jniCtorSignature, constructorParameters), false);
		}

		public static void FinishCreateInstance(IntPtr instance, string jniCtorSignature)
		{
			FinishCreateInstance(instance, jniCtorSignature, null);
		}

		// ---- references and strings ----

		public static void DeleteLocalRef(IntPtr jobject)
		{
			JavaVM.DeleteRef(jobject);
		}

		public static void DeleteGlobalRef(IntPtr jobject)
		{
			JavaVM.DeleteRef(jobject);
		}

		public static IntPtr NewGlobalRef(IntPtr jobject)
		{
			return JavaVM.NewRef(JavaVM.Resolve(jobject));
		}

		/// <summary>A new local reference to the Java peer of value, handed to Java as a return value.</summary>
		public static IntPtr ToLocalJniHandle(IJavaObject value)
		{
			return value == null ? IntPtr.Zero : JavaVM.NewRef(JavaVM.Resolve(value.Handle));
		}

		public static IntPtr NewString(string text)
		{
			return JavaVM.NewRef(text);
		}

		public static string GetString(IntPtr value, JniHandleOwnership transfer)
		{
			string text = (string) JavaVM.Resolve(value);
			if (transfer != JniHandleOwnership.DoNotTransfer)
				JavaVM.DeleteRef(value);
			return text;
		}

		// ---- calls ----

		static object Call(IntPtr jobject, IntPtr jmethod, JValue* parms, bool isVirtual)
		{
			JavaMethod method = JavaVM.Method(jmethod);
			object target = JavaVM.Resolve(jobject) ?? throw new NullReferenceException("java.lang.NullPointerException: " + method.Name);
			return JavaVM.Invoke(target, method, JavaVM.ReadArgs(method.Signature, parms), isVirtual);
		}

		static object CallStatic(IntPtr jclass, IntPtr jmethod, JValue* parms)
		{
			// The jclass argument is not used; the method ID alone picks the static method that
			// runs.
			JavaMethod method = JavaVM.Method(jmethod);
			return JavaVM.Invoke(null, method, JavaVM.ReadArgs(method.Signature, parms), false);
		}

		public static void CallVoidMethod(IntPtr jobject, IntPtr jmethod, JValue* parms) { Call(jobject, jmethod, parms, true); }
		public static void CallVoidMethod(IntPtr jobject, IntPtr jmethod) { Call(jobject, jmethod, null, true); }
		public static bool CallBooleanMethod(IntPtr jobject, IntPtr jmethod, JValue* parms) { return (bool) Call(jobject, jmethod, parms, true); }
		public static bool CallBooleanMethod(IntPtr jobject, IntPtr jmethod) { return (bool) Call(jobject, jmethod, null, true); }
		/// <summary>
		/// Only the overload without arguments exists for int calls here; Mono.Android's JNIEnv
		/// also has one taking a JValue* of arguments.
		/// </summary>
		public static int CallIntMethod(IntPtr jobject, IntPtr jmethod) { return (int) Call(jobject, jmethod, null, true); }
		public static long CallLongMethod(IntPtr jobject, IntPtr jmethod, JValue* parms) { return (long) Call(jobject, jmethod, parms, true); }
		public static long CallLongMethod(IntPtr jobject, IntPtr jmethod) { return (long) Call(jobject, jmethod, null, true); }
		public static IntPtr CallObjectMethod(IntPtr jobject, IntPtr jmethod, JValue* parms) { return JavaVM.NewRef(Call(jobject, jmethod, parms, true)); }
		public static IntPtr CallObjectMethod(IntPtr jobject, IntPtr jmethod) { return JavaVM.NewRef(Call(jobject, jmethod, null, true)); }

		/// <summary>
		/// The jclass argument is ignored: the method ID alone chooses the code run, with virtual
		/// dispatch turned off, whereas JNI's nonvirtual calls run the implementation that the
		/// given class has.
		/// </summary>
		public static void CallNonvirtualVoidMethod(IntPtr jobject, IntPtr jclass, IntPtr jmethod, JValue* parms) { Call(jobject, jmethod, parms, false); }
		public static void CallNonvirtualVoidMethod(IntPtr jobject, IntPtr jclass, IntPtr jmethod) { Call(jobject, jmethod, null, false); }
		public static bool CallNonvirtualBooleanMethod(IntPtr jobject, IntPtr jclass, IntPtr jmethod, JValue* parms) { return (bool) Call(jobject, jmethod, parms, false); }
		public static bool CallNonvirtualBooleanMethod(IntPtr jobject, IntPtr jclass, IntPtr jmethod) { return (bool) Call(jobject, jmethod, null, false); }
		public static int CallNonvirtualIntMethod(IntPtr jobject, IntPtr jclass, IntPtr jmethod) { return (int) Call(jobject, jmethod, null, false); }
		public static long CallNonvirtualLongMethod(IntPtr jobject, IntPtr jclass, IntPtr jmethod, JValue* parms) { return (long) Call(jobject, jmethod, parms, false); }
		public static long CallNonvirtualLongMethod(IntPtr jobject, IntPtr jclass, IntPtr jmethod) { return (long) Call(jobject, jmethod, null, false); }
		public static IntPtr CallNonvirtualObjectMethod(IntPtr jobject, IntPtr jclass, IntPtr jmethod, JValue* parms) { return JavaVM.NewRef(Call(jobject, jmethod, parms, false)); }
		public static IntPtr CallNonvirtualObjectMethod(IntPtr jobject, IntPtr jclass, IntPtr jmethod) { return JavaVM.NewRef(Call(jobject, jmethod, null, false)); }

		public static IntPtr CallStaticObjectMethod(IntPtr jclass, IntPtr jmethod, JValue* parms) { return JavaVM.NewRef(CallStatic(jclass, jmethod, parms)); }
		public static IntPtr CallStaticObjectMethod(IntPtr jclass, IntPtr jmethod) { return JavaVM.NewRef(CallStatic(jclass, jmethod, null)); }
	}
}
