/*
 * Wraps a native animator object in a managed component. The constructor creates the native
 * instance and keeps its pointer, and every later call forwards that pointer to an exported native
 * function. Setting PackageFile loads or unloads a package and clears the state machine. Setting
 * Character rebuilds the root context on the owning GameObject and re-applies the state machine,
 * and activation hands over the GameObject's native pointer. Variables are set by resolving a name
 * to an index with GetVariableIndex, then passing that index to a typed setter, and disposal or
 * finalization destroys the native object once.
 */
using System;
using System.Runtime.InteropServices;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	[Component("Graphics/Animation/Animator", false)]
	public class AnimatorComponent : Component, IDisposable, INativeReference
	{
		private string packageFile;
		private string stateMachine;
		private string character;

		/// <summary>
		/// Native animator pointer. It is IntPtr.Zero before construction and after CloseHandle,
		/// and every wrapper passes it to native code without checking it.
		/// </summary>
		[DoNotSerialize]
		private IntPtr self;
		/// <summary>
		/// Set after the first Dispose2 body runs, so later explicit disposals and the finalizer do
		/// nothing.
		/// </summary>
		private bool disposed;

		[DllImport("nativeengine", EntryPoint = "AnimatorComponent_Destruct", CallingConvention = CallingConvention.Cdecl)]
		private static extern void AnimatorComponent_Destruct(IntPtr self);

		[DllImport("nativeengine", EntryPoint = "AnimatorComponent_Construct", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr AnimatorComponent_Construct();

		[DllImport("nativeengine", EntryPoint = "AnimatorComponent_LoadAnimationPackage", CallingConvention = CallingConvention.Cdecl)]
		private static extern void AnimatorComponent_LoadAnimationPackage(IntPtr self, string packagePath);

		[DllImport("nativeengine", EntryPoint = "AnimatorComponent_UnloadAnimationPackage", CallingConvention = CallingConvention.Cdecl)]
		private static extern void AnimatorComponent_UnloadAnimationPackage(IntPtr self);

		[DllImport("nativeengine", EntryPoint = "AnimatorComponent_CreateRootContext", CallingConvention = CallingConvention.Cdecl)]
		private static extern void AnimatorComponent_CreateRootContext(IntPtr self, IntPtr gameObject, string actorName);

		[DllImport("nativeengine", EntryPoint = "AnimatorComponent_ResetRootContext", CallingConvention = CallingConvention.Cdecl)]
		private static extern void AnimatorComponent_ResetRootContext(IntPtr self);

		[DllImport("nativeengine", EntryPoint = "AnimatorComponent_SetStateMachine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void AnimatorComponent_SetStateMachine(IntPtr self, string stateMachine);

		[DllImport("nativeengine", EntryPoint = "AnimatorComponent_Activate_private", CallingConvention = CallingConvention.Cdecl)]
		private static extern void AnimatorComponent_Activate_private(IntPtr self, IntPtr gameObject);

		[DllImport("nativeengine", EntryPoint = "AnimatorComponent_Deactivate_private", CallingConvention = CallingConvention.Cdecl)]
		private static extern void AnimatorComponent_Deactivate_private(IntPtr self);

		[DllImport("nativeengine", EntryPoint = "AnimatorComponent_GetVariableIndex", CallingConvention = CallingConvention.Cdecl)]
		private static extern int AnimatorComponent_GetVariableIndex(IntPtr self, string variableName);

		[DllImport("nativeengine", EntryPoint = "AnimatorComponent_SetBoolValue", CallingConvention = CallingConvention.Cdecl)]
		private static extern void AnimatorComponent_SetBoolValue(IntPtr self, int variableIndex, [MarshalAs(UnmanagedType.U1)] bool value);

		[DllImport("nativeengine", EntryPoint = "AnimatorComponent_SetIntValue", CallingConvention = CallingConvention.Cdecl)]
		private static extern void AnimatorComponent_SetIntValue(IntPtr self, int variableIndex, int value);

		[DllImport("nativeengine", EntryPoint = "AnimatorComponent_SetFloatValue", CallingConvention = CallingConvention.Cdecl)]
		private static extern void AnimatorComponent_SetFloatValue(IntPtr self, int variableIndex, float value);

		[DllImport("nativeengine", EntryPoint = "AnimatorComponent_SetVector3Value", CallingConvention = CallingConvention.Cdecl)]
		private static extern void AnimatorComponent_SetVector3Value(IntPtr self, int variableIndex, IntPtr value);

		/// <summary>
		/// Creates the native object only; no package is loaded until PackageFile or
		/// LoadAnimationPackage is used.
		/// </summary>
		public AnimatorComponent()
		{
			ConstructNative();
		}
		
		/// <summary>
		/// Loads the package straight after construction. It skips the existence check PackageFile
		/// performs and does not store the path in packageFile.
		/// </summary>
		public AnimatorComponent(string animatorPackagePath)
		{
			ConstructNative();
			LoadAnimationPackage(animatorPackagePath);
		}
		
		[FileName("3d", "*.bdae")]
		public string PackageFile
		{
			get
			{
				return this.packageFile;
			}
			set
			{
				if (this.packageFile != value)
				{
					this.packageFile = value;
					// The state machine is cleared before the package is swapped. Because the
					// StateMachine setter always calls native code, an empty name is sent even if
					// it was already empty.
					this.StateMachine = "";
					if (string.IsNullOrEmpty(this.packageFile))
					{
						this.UnloadAnimationPackage();
					}
					else
					{
						// Checked before the native load. When it throws, packageFile already
						// holds the new path and the state machine is already cleared.
						if (!TalrolinStream.Exists(this.packageFile))
						{
							throw new global::System.IO.FileNotFoundException(this.packageFile);
						}
						
						this.LoadAnimationPackage(this.packageFile);
					}
				}
			}
		}

		public string StateMachine
		{
			get
			{
				return this.stateMachine;
			}
			set
			{
				if (this.stateMachine != value)
				{
					this.stateMachine = value;
				}
				
				// Sent to native code on every assignment, not only on change, so assigning the
				// same name applies it again.
				this.SetStateMachine(this.stateMachine);
			}
		}

		public string Character
		{
			get
			{
				return this.character;
			}
			set
			{
				if (this.character != value)
				{
					// The old root context is reset before a new one is built from the owning
					// GameObject's native pointer. Reading Self through a null GameObject throws
					// NullReferenceException.
					this.ResetRootContext();
					this.character = value;
					this.CreateRootContext(((INativeReference)this.GameObject).Self, value);
					// The new context receives the stored state machine name. A null name skips
					// this step, while the empty string set by PackageFile is still sent.
					if (this.stateMachine != null)
					{
						this.SetStateMachine(this.stateMachine);
					}
				}
			}
		}
		
		public override void OnActivate()
		{
			// Native activation needs the GameObject's pointer, while OnDeactivate passes only the
			// animator's own pointer.
			this.Activate_private(((INativeReference)this.GameObject).Self);
		}

		public override void OnDeactivate()
		{
			this.Deactivate_private();
		}

		[DoNotSerialize]
		IntPtr INativeReference.Self
		{
			get
			{
				return this.self;
			}
		}

		/// <summary>
		/// Raised only by explicit disposal, before the native object is destroyed; the finalizer
		/// path never raises it.
		/// </summary>
		protected event Action Disposing;

		protected void InitSelf(IntPtr _self)
		{
			this.self = _self;
		}

		private void CloseHandle()
		{
			// Zeroing the pointer after Destruct keeps a second call from destroying the same
			// native object twice.
			if (this.self != IntPtr.Zero)
			{
				AnimatorComponent_Destruct(this.self);
				this.self = IntPtr.Zero;
			}
		}

		void IDisposable.Dispose()
		{
			this.Dispose2(true);
			// Suppresses finalization after cleanup, so the finalizer does not repeat it; the
			// public Dispose routes here.
			GC.SuppressFinalize(this);
		}

		public void Dispose()
		{
			((IDisposable)this).Dispose();
		}

		/// <summary>
		/// disposing is true from Dispose and false from the finalizer. Only the true path runs
		/// Disposing handlers, since managed objects they touch may already be finalized.
		/// </summary>
		protected virtual void Dispose2(bool disposing)
		{
			if (!this.disposed)
			{
				if (disposing)
				{
					// Copying the event to a local before the null check means a handler removed
					// between check and call cannot cause a null invocation.
					Action handler = this.Disposing;
					if (handler != null)
					{
						handler();
					}
				}

				this.CloseHandle();
				this.disposed = true;
			}
		}

		~AnimatorComponent()
		{
			this.Dispose2(false);
		}

		/// <summary>
		/// Virtual, so a subclass can create its own native object. It runs from the constructors,
		/// before any subclass constructor body.
		/// </summary>
		protected virtual void ConstructNative()
		{
			this.InitSelf(AnimatorComponent_Construct());
		}

		public void LoadAnimationPackage(string packagePath)
		{
			AnimatorComponent_LoadAnimationPackage(((INativeReference)this).Self, packagePath);
		}

		public void UnloadAnimationPackage()
		{
			AnimatorComponent_UnloadAnimationPackage(((INativeReference)this).Self);
		}

		public void CreateRootContext(IntPtr gameObject, string actorName)
		{
			AnimatorComponent_CreateRootContext(((INativeReference)this).Self, gameObject, actorName);
		}

		public void ResetRootContext()
		{
			AnimatorComponent_ResetRootContext(((INativeReference)this).Self);
		}

		public void SetStateMachine(string stateMachine)
		{
			AnimatorComponent_SetStateMachine(((INativeReference)this).Self, stateMachine);
		}

		protected void Activate_private(IntPtr gameObject)
		{
			AnimatorComponent_Activate_private(((INativeReference)this).Self, gameObject);
		}

		protected void Deactivate_private()
		{
			AnimatorComponent_Deactivate_private(((INativeReference)this).Self);
		}

		/// <summary>
		/// Resolves a name to the index that the typed setters take; they accept only the index,
		/// never a name.
		/// </summary>
		public int GetVariableIndex(string variableName)
		{
			return AnimatorComponent_GetVariableIndex(((INativeReference)this).Self, variableName);
		}

		/// <summary>
		/// The bool crosses to native code as a single byte (U1).
		/// </summary>
		public void SetBoolValue(int variableIndex, [MarshalAs(UnmanagedType.U1)] bool value)
		{
			AnimatorComponent_SetBoolValue(((INativeReference)this).Self, variableIndex, value);
		}

		public void SetIntValue(int variableIndex, int value)
		{
			AnimatorComponent_SetIntValue(((INativeReference)this).Self, variableIndex, value);
		}

		public void SetFloatValue(int variableIndex, float value)
		{
			AnimatorComponent_SetFloatValue(((INativeReference)this).Self, variableIndex, value);
		}

		public unsafe void SetVector3Value(int variableIndex, Vector3 value)
		{
			// Points at the by-value parameter on this method's stack, so the pointer is valid
			// only for the duration of the native call.
			IntPtr value0 = new IntPtr(&value);
			AnimatorComponent_SetVector3Value(((INativeReference)this).Self, variableIndex, value0);
		}
	}
}
