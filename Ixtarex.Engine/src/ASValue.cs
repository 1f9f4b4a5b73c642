/*
 * Wraps a handle to a native dynamic value that holds null, a bool, a number, a string, an array
 * or a string-keyed dictionary, and converts managed objects into it and back. SetObject walks a
 * managed object recursively. It resets the value, picks a branch by exact runtime type and fills
 * arrays and dictionaries through one reused scratch child wrapper. GetObject walks the other way:
 * it reads the native type tag and builds scalars, lists, arrays, dictionaries or property-filled
 * objects, steered by an optional Type hint or a per-index Type[] hint. Each child returned by the
 * element getters is a new wrapper whose Dispose destructs its handle, so the conversion loops
 * release children with using or finally.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Ixtarex.Engine
{
	public class ASValue : IDisposable, INativeReference
	{
		/// <summary>
		/// Passed to each child wrapper and ASCharacter this object creates. Its handle also goes
		/// to the native constructor when no handle is supplied.
		/// </summary>
		private MenuComponent owner;
		
		/// <summary>
		/// With a non-zero nativeSelf the wrapper adopts that existing handle. With the default
		/// zero pointer it asks the native side to construct a fresh value tied to the owner's
		/// handle. Either way, this wrapper's Dispose destructs the handle.
		/// </summary>
		public ASValue(MenuComponent owner, IntPtr nativeSelf = default(IntPtr))
		{
			this.owner = owner;
			if (nativeSelf != default(IntPtr))
				InitSelf(nativeSelf);
			else
				ConstructNative(((INativeReference)owner).Self);
		}

		/// <summary>
		/// Chains to the constructing overload so a fresh native value exists before SetObject
		/// fills it. A null obj leaves that value null.
		/// </summary>
		public ASValue(MenuComponent owner, object obj)
			: this(owner, default(IntPtr))
		{
			SetObject(obj);
		}

		#region Array
		/// <summary>
		/// Wraps the native element handle in a new ASValue that the caller must dispose, because
		/// disposing it destructs that handle.
		/// </summary>
		public ASValue GetArrayElement(int i)
		{
			return new ASValue(owner, GetArrayElement_private(i));
		}

		/// <summary>
		/// Only the element's handle is passed, so the element wrapper stays the caller's to
		/// dispose. SetObject reuses one wrapper for every index.
		/// </summary>
		public void SetArrayElement(int i, ASValue element)
		{			
			SetArrayElement_private(i, ((INativeReference)element).Self);
		}
		#endregion
		
		#region Dictionary
		/// <summary>
		/// Same ownership rule as GetArrayElement: the returned wrapper is the caller's to dispose.
		/// </summary>
		public ASValue GetDictionaryElement(string key)
		{
			return new ASValue(owner, GetDictionaryElement_private(key));
		}

		public void SetDictionaryElement(string key, ASValue element)
		{
			SetDictionaryElement_private(key, ((INativeReference)element).Self);
		}
		#endregion

		#region Character
		public void SetCharacter(ASCharacter value)
		{
			SetCharacter_private(((INativeReference)value).Self);
		}

		/// <summary>
		/// Wraps the native character handle with this value's owner.
		/// </summary>
		public ASCharacter GetCharacter()
		{
			return new ASCharacter(owner, GetCharacter_private());
		}
		#endregion

		#region Utils
		public void SetObject(object obj)
		{
			// Resetting first means a null obj leaves the value null, and a reused scratch element
			// starts each item from null.
			SetAsNull();
			if(obj == null)
				return;
			
			Type type = obj.GetType();
			// Checks use exact type equality, so subclasses and other numeric types such as double
			// or long skip these branches and fall to the list or dictionary branches below.
			if(type == typeof(bool))
				SetBool((bool)obj);
			else if(type == typeof(int))
				SetInt((int)obj);
			else if(type == typeof(uint))
				SetUInt((uint)obj);
			else if (type == typeof(float))
				SetFloat((float)obj);
			else if (type == typeof(string))
				SetString((string)obj);
			else if (type == typeof(ASCharacter))
				SetCharacter((ASCharacter)obj);
			else if(typeof(IList).IsAssignableFrom(type))
			{
				// One scratch child is refilled for each item; finally disposes it once the try is
				// entered.
				ASValue element = new ASValue(owner);
				try
				{
					SetAsArray();
					IList list = (IList)obj;
					// Nested lists recurse through element.SetObject, so a List<int[]> becomes an
					// array of arrays. Example: new[] {1, 2} sets index 0 to int 1 and index 1 to
					// int 2.
					for(int i = 0; i < list.Count; i++)
					{
						element.SetObject(list[i]);
						SetArrayElement(i, element);
					}
				}
				finally
				{	if(element != null)
						((IDisposable)element).Dispose();
				}
			}
			else
			{
				// Anything that is not a listed scalar, an ASCharacter or an IList lands here and
				// becomes a string-keyed dictionary.
				ASValue element = new ASValue(owner);
				try
				{ 
					SetAsDictionary();
					IDictionary dictionary = obj as IDictionary;
					if (dictionary != null)
					{
						// The foreach casts each key to string, so a dictionary with a non-string
						// key throws InvalidCastException at that key.
						foreach(string key in dictionary.Keys)
						{
							element.SetObject(dictionary[key]);
							SetDictionaryElement(key, element);
						}
					}
					else
					{
						// For other objects, each public property becomes an entry keyed by its
						// name, with its value converted recursively.
						PropertyInfo[] members = type.GetProperties();
						foreach (PropertyInfo member in members)
						{
							element.SetObject(member.GetValue(obj));
							SetDictionaryElement(member.Name, element);
						}
					}
				}
				finally
				{
					if(element != null)
						((IDisposable)element).Dispose();	
				}
			}
		}
		public object GetObject(object typeOrTypes)
		{
			// Accepts either a single Type or a Type[] that gives one hint per array index.
			// typeof(object) counts as no hint, so the untyped defaults below apply.
			Type type = typeOrTypes as Type;
			if (type == typeof(object))
				type = null;
			Type[] types = typeOrTypes as Type[];	
			
			InternalType internalType = GetInternalType();
			// A scalar hint converts through the matching getter even when the native type
			// differs. For example, a Number holding 3 with hint int returns boxed int 3 instead
			// of 3f. A Null value with a scalar hint also goes through the getter rather than
			// returning null. Unlisted hint types fall through to the switch.
			if (type != null)
				if (internalType == InternalType.Null ||
					internalType == InternalType.Bool ||
					internalType == InternalType.Number ||
					internalType == InternalType.String)
				{
					if (type == typeof(bool))
						return GetBool();
					else if (type == typeof(int))
						return GetInt();
					else if (type == typeof(uint))
						return GetUInt();
					else if (type == typeof(float))
						return GetFloat();
					else if (type == typeof(string))
						return GetString();
				}
			switch (internalType)
			{
				case InternalType.Null:
					return null;
				case InternalType.Bool:
					return GetBool();
				// Without a hint, every number comes back as a boxed float.
				case InternalType.Number:
					return GetFloat();
				case InternalType.String:
					return GetString();
				case InternalType.Array:
					{
						int length = GetArraySize();
						IList result = null;
						Type elementType = null;
						// An array hint is allocated at full length with its element type. Another
						// IList type is created by its parameterless constructor, taking its
						// element hint from the first generic argument when it is generic. Without
						// an IList hint, an object[] is built.
						if (type != null && typeof(IList).IsAssignableFrom(type))
						{
							if (typeof(Array).IsAssignableFrom(type))
							{
								elementType = type.GetElementType();
								result = Array.CreateInstance(elementType, length);
							}
							else
							{
								if (type.IsGenericType)
									elementType = type.GetGenericArguments()[0];
								result = ((IList)Activator.CreateInstance(type));
							}
						}
						else
							result = new object[length];
						for (int i = 0; i < length; i++)
						{
							// Each child wrapper is disposed after its value is read, which
							// releases its native handle.
							using (ASValue element = GetArrayElement(i))
							{
								// With a Type[] hint, index i uses types[i] and indexes past its
								// end get no hint. Example: types {int, string} over [1, "a",
								// true] yields object[] {1, "a", true}.
								if (types != null)
									elementType = i < types.Length ? types[i] : null;
								object item = element.GetObject(elementType);
								// Arrays and object[] are fixed size and are filled by index.
								// Growable lists start empty and are appended to.
								if (result.IsFixedSize)
									result[i] = item;
								else
									result.Add(item);
							}
						}
						return result;
					}
				case InternalType.Dictionary:
					object obj;
					// An ASCharacter hint returns the character wrapper instead of reading keys.
					if (type == typeof(ASCharacter))
						obj = GetCharacter();
					else
					{
						// Without a hint the result is a Dictionary<string, object>, whose value
						// type object acts as no hint for the children.
						obj = type == null ? new Dictionary<string, object>() : Activator.CreateInstance(type);
						IDictionary dictionary;
						// For dictionaries, the value hint is the second generic argument. For
						// other types, dictionary stays null and entries are written to properties
						// instead.
						Type elementType = (dictionary = (obj as IDictionary)) == null ? null : dictionary.GetType().GetGenericArguments()[1];
						int count = GetDictionaryKeyCount();
						// Keys are read by index from 0 to count - 1.
						for (int i = 0; i < count; i++)
						{
							string key = GetDictionaryKey(i);
							using (ASValue element = GetDictionaryElement(key))
								if ((object)dictionary != null)
									dictionary[key] = element.GetObject(elementType);
								else
								{
									// Each key must name a public property on the hinted type,
									// whose property type becomes the hint for the child value.
									PropertyInfo member = type.GetProperty(key);
									member.SetValue(obj, element.GetObject(member.PropertyType));
								}
						}
					}
					return obj;
				default:
					return null;
			}
		}

		/// <summary>
		/// Casting to object selects the general overload; without the cast this call would bind to
		/// itself.
		/// </summary>
		public object GetObject(Type type = null)
		{
			return GetObject((object)type);
		}

		/// <summary>
		/// Casting the Type[] to object leaves the single-type hint null, so an array value is
		/// built as object[] and this cast holds. A Null value yields null.
		/// </summary>
		public object[] GetObjectArray(Type[] types = null)
		{
			return (object[])GetObject((object)types);
		}
		#endregion
		
		#region Native
		[DoNotSerialize]
		IntPtr INativeReference.Self { get { return self; } }
		/// <summary>
		/// Raised only by an explicit Dispose, before the handle is destroyed, never from the
		/// finalizer.
		/// </summary>
		protected event Action Disposing;
		protected void InitSelf(IntPtr _self)
		{
			self = _self;
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void ASValue_Destruct(IntPtr self);
		/// <summary>
		/// Zeroing the field after destruction keeps a second call from destroying the handle
		/// twice.
		/// </summary>
		private void CloseHandle()
		{
			if(self != IntPtr.Zero)
			{
				ASValue_Destruct(self);
				self = IntPtr.Zero;
			}
		}
		/// <summary>
		/// Finalization is suppressed after cleanup because the handle is already released.
		/// </summary>
		void IDisposable.Dispose()
		{
			Dispose2(true);
			GC.SuppressFinalize(this);
		}
		public void Dispose()
		{
			((IDisposable)this).Dispose();
		}
		bool disposed = false;
		/// <summary>
		/// The disposed flag turns repeated calls into no-ops. Only explicit disposal raises
		/// Disposing, since during finalization other managed objects may already be finalized. The
		/// native handle is released on both paths.
		/// </summary>
		protected virtual void Dispose2(bool disposing)
		{
			if(!disposed)
			{
				if(disposing)
				{
					if(this.Disposing != null)
						this.Disposing();
				}
				CloseHandle();
				disposed = true;
			}
		}
		~ASValue()
		{
			Dispose2(false);
		}
		#endregion
		
		#region Public interface
		
		/// <summary>
		/// Returned directly by the native call, so these numeric values must match the native
		/// side's type tags, with Null as 0.
		/// </summary>
		public enum InternalType
		{
			Null = 0,
			Bool,
			Number,
			String,
			Array,
			Dictionary
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr ASValue_Construct(IntPtr owner);
		/// <summary>
		/// Virtual so a derived type can create its own native object. It runs from the base
		/// constructor, before any derived constructor body.
		/// </summary>
		protected virtual void ConstructNative(IntPtr owner)
		{
			InitSelf(ASValue_Construct(owner));
		}
		
		/// <summary>
		/// The native handle; zero means not yet constructed or already released.
		/// </summary>
		[DoNotSerialize]
		private IntPtr self;
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern InternalType ASValue_GetInternalType(IntPtr self);
		public InternalType GetInternalType()
		{
			return ASValue_GetInternalType(((INativeReference)this).Self);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void ASValue_SetAsNull(IntPtr self);
		public void SetAsNull()
		{
			ASValue_SetAsNull(((INativeReference)this).Self);
		}
		
		/// <summary>
		/// U1 marshals the bool as one byte instead of the default four-byte Win32 BOOL.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void ASValue_SetBool(IntPtr self, [MarshalAs(UnmanagedType.U1)]bool value);
		public void SetBool([MarshalAs(UnmanagedType.U1)]bool value)
		{
			ASValue_SetBool(((INativeReference)this).Self, value);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return : MarshalAs(UnmanagedType.U1)]
		static extern bool ASValue_GetBool(IntPtr self);
		public bool GetBool()
		{
			return ASValue_GetBool(((INativeReference)this).Self);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void ASValue_SetInt(IntPtr self, int value);
		public void SetInt(int value)
		{
			ASValue_SetInt(((INativeReference)this).Self, value);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern int ASValue_GetInt(IntPtr self);
		public int GetInt()
		{
			return ASValue_GetInt(((INativeReference)this).Self);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void ASValue_SetUInt(IntPtr self, uint value);
		public void SetUInt(uint value)
		{
			ASValue_SetUInt(((INativeReference)this).Self, value);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern uint ASValue_GetUInt(IntPtr self);
		public uint GetUInt()
		{
			return ASValue_GetUInt(((INativeReference)this).Self);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void ASValue_SetFloat(IntPtr self, float value);
		public void SetFloat(float value)
		{
			ASValue_SetFloat(((INativeReference)this).Self, value);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern float ASValue_GetFloat(IntPtr self);
		public float GetFloat()
		{
			return ASValue_GetFloat(((INativeReference)this).Self);
		}
		
		/// <summary>
		/// With no CharSet given, the string is marshaled as ANSI, matching the ANSI reads in
		/// GetString and GetDictionaryKey.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void ASValue_SetString(IntPtr self, string value);
		public void SetString(string value)
		{
			ASValue_SetString(((INativeReference)this).Self, value);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr ASValue_GetString(IntPtr self);
		public string GetString()
		{
			string _retval = null;
			// PtrToStringAnsi copies up to the terminating null into a managed string and returns
			// null for a zero pointer. The native pointer is not released here.
			_retval = Marshal.PtrToStringAnsi(ASValue_GetString(((INativeReference)this).Self));
			return _retval;
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void ASValue_SetAsArray(IntPtr self);
		public void SetAsArray()
		{
			ASValue_SetAsArray(((INativeReference)this).Self);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void ASValue_SetArrayElement_private(IntPtr self, int index, IntPtr value);
		protected void SetArrayElement_private(int index, IntPtr value)
		{
			ASValue_SetArrayElement_private(((INativeReference)this).Self, index, value);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr ASValue_GetArrayElement_private(IntPtr self, int index);
		/// <summary>
		/// Returns a raw handle. GetArrayElement wraps it so that disposing the wrapper destructs
		/// it.
		/// </summary>
		protected IntPtr GetArrayElement_private(int index)
		{
			return ASValue_GetArrayElement_private(((INativeReference)this).Self, index);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern int ASValue_GetArraySize(IntPtr self);
		public int GetArraySize()
		{
			return ASValue_GetArraySize(((INativeReference)this).Self);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void ASValue_SetAsDictionary(IntPtr self);
		public void SetAsDictionary()
		{
			ASValue_SetAsDictionary(((INativeReference)this).Self);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void ASValue_SetDictionaryElement_private(IntPtr self, string key, IntPtr value);
		protected void SetDictionaryElement_private(string key, IntPtr value)
		{
			ASValue_SetDictionaryElement_private(((INativeReference)this).Self, key, value);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr ASValue_GetDictionaryElement_private(IntPtr self, string key);
		protected IntPtr GetDictionaryElement_private(string key)
		{
			return ASValue_GetDictionaryElement_private(((INativeReference)this).Self, key);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern int ASValue_GetDictionaryKeyCount(IntPtr self);
		public int GetDictionaryKeyCount()
		{
			return ASValue_GetDictionaryKeyCount(((INativeReference)this).Self);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr ASValue_GetDictionaryKey(IntPtr self, int index);
		/// <summary>
		/// Valid indexes run from 0 to GetDictionaryKeyCount() - 1.
		/// </summary>
		public string GetDictionaryKey(int index)
		{
			return Marshal.PtrToStringAnsi(ASValue_GetDictionaryKey(((INativeReference)this).Self, index));
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void ASValue_SetCharacter_private(IntPtr self, IntPtr value);
		protected void SetCharacter_private(IntPtr value)
		{
			ASValue_SetCharacter_private(((INativeReference)this).Self, value);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr ASValue_GetCharacter_private(IntPtr self);
		protected IntPtr GetCharacter_private()
		{
			return ASValue_GetCharacter_private(((INativeReference)this).Self);
		}
		#endregion
	}
}
