// Stands in for: Mono.Android's Java.Lang.Object (the managed peer of a java.lang.Object).
using System;
using System.Reflection;
using Android.Runtime;

namespace Java.Lang
{
	[Register("java/lang/Object", DoNotGenerateAcw = true)]
	public class Object : IJavaObject
	{
		static IntPtr java_class_handle;
		static IntPtr id_ctor;

		IntPtr handle;

		/// <summary>Makes a new Java object for this peer (for a managed subclass, one that calls back into it).</summary>
		public Object()
		{
			if (GetType() != typeof(Object)) {
				SetHandle(JNIEnv.StartCreateInstance(GetType(), "()V"), JniHandleOwnership.TransferLocalRef);
				JNIEnv.FinishCreateInstance(Handle, "()V");
				return;
			}
			IntPtr cls = JNIEnv.FindClass("java/lang/Object", ref java_class_handle);
			if (id_ctor == IntPtr.Zero)
				id_ctor = JNIEnv.GetMethodID(cls, "<init>", "()V");
			SetHandle(JNIEnv.StartCreateInstance(cls, id_ctor), JniHandleOwnership.TransferLocalRef);
			JNIEnv.FinishCreateInstance(Handle, cls, id_ctor);
		}

		/// <summary>Wraps an existing Java object; transfer says whether the reference is taken over or copied.</summary>
		public Object(IntPtr handle, JniHandleOwnership transfer)
		{
			SetHandle(handle, transfer);
		}

		public IntPtr Handle {
			get { return handle; }
		}

		protected virtual IntPtr ThresholdClass {
			get { return JNIEnv.FindClass("java/lang/Object", ref java_class_handle); }
		}

		protected virtual Type ThresholdType {
			get { return typeof(Object); }
		}

		/// <summary>Sets the Java peer of this wrapper and records the wrapper as the peer of that Java object.</summary>
		protected void SetHandle(IntPtr value, JniHandleOwnership transfer)
		{
			if (value == IntPtr.Zero) {
				handle = IntPtr.Zero;
				return;
			}
			handle = transfer == JniHandleOwnership.DoNotTransfer ? JNIEnv.NewGlobalRef(value) : value;
			JavaVM.SetPeer(JavaVM.Resolve(handle), this);
		}

		public static T GetObject<T>(IntPtr jnienv, IntPtr handle, JniHandleOwnership transfer) where T : class, IJavaObject
		{
			return GetObject<T>(handle, transfer);
		}

		/// <summary>
		/// The managed peer of a Java object: the existing one when there is one, else a new wrapper of the
		/// type mapped to the object's Java class (or of T, or of T's Invoker for an interface).
		/// </summary>
		public static T GetObject<T>(IntPtr handle, JniHandleOwnership transfer) where T : class, IJavaObject
		{
			return (T) (object) GetObject(handle, transfer, typeof(T));
		}

		internal static IJavaObject GetObject(IntPtr handle, JniHandleOwnership transfer, Type type)
		{
			if (handle == IntPtr.Zero)
				return null;
			object javaObject = JavaVM.Resolve(handle);
			Object peer = JavaVM.GetPeer(javaObject);
			if (peer != null && type.IsInstanceOfType(peer)) {
				if (transfer != JniHandleOwnership.DoNotTransfer)
					JNIEnv.DeleteLocalRef(handle);
				return peer;
			}
			JavaClass cls = JavaVM.ClassOf(javaObject);
			Type mapped = cls == null ? null : TypeManager.GetJavaToManagedType(cls.Name);
			Type wrapper = mapped != null && type.IsAssignableFrom(mapped) && !mapped.IsAbstract ? mapped
				: type.IsInterface || type.IsAbstract ? type.Assembly.GetType(type.FullName + "Invoker", true)
				: type;
			return (IJavaObject) Activator.CreateInstance(wrapper, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
				null, new object[] { handle, transfer }, null);
		}

		/// <summary>Lets go of the Java peer.</summary>
		public void Dispose()
		{
			JNIEnv.DeleteGlobalRef(handle);
			handle = IntPtr.Zero;
		}
	}
}
