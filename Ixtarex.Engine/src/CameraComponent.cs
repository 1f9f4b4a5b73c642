/*
 * Wraps a native camera scene node and adds managed helpers that move and turn the owning
 * GameObject. Most properties forward straight to native getters and setters with no managed copy,
 * so every read asks native code for the current value. Move shifts the transform along camera
 * axes, SetYawPitch replaces the local rotation, and Orbit moves the position on a sphere.
 * Screen/world conversions pass pointers to stack copies of their arguments and to a zeroed result
 * that native code fills.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	[Component("Graphics/Camera", false)]
	public class CameraComponent : SceneNodeComponent
	{
		[DllImport("nativeengine", EntryPoint = "CameraComponent_Construct", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr CameraComponent_Construct();

		[DllImport("nativeengine", EntryPoint = "CameraComponent_SetNear", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CameraComponent_SetNear(IntPtr self, float value);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_GetNear", CallingConvention = CallingConvention.Cdecl)]
		private static extern float CameraComponent_GetNear(IntPtr self);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_SetFar", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CameraComponent_SetFar(IntPtr self, float value);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_GetFar", CallingConvention = CallingConvention.Cdecl)]
		private static extern float CameraComponent_GetFar(IntPtr self);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_GetAspectRatio", CallingConvention = CallingConvention.Cdecl)]
		private static extern float CameraComponent_GetAspectRatio(IntPtr self);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_SetFOVMode", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CameraComponent_SetFOVMode(IntPtr self, CameraComponent.FOVModeType value);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_GetFOVMode", CallingConvention = CallingConvention.Cdecl)]
		private static extern CameraComponent.FOVModeType CameraComponent_GetFOVMode(IntPtr self);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_SetFOV_private", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CameraComponent_SetFOV_private(IntPtr self, float value);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_GetFOV_private", CallingConvention = CallingConvention.Cdecl)]
		private static extern float CameraComponent_GetFOV_private(IntPtr self);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_SetClear", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CameraComponent_SetClear(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool value);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_GetClear", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool CameraComponent_GetClear(IntPtr self);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_SetClearColor", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CameraComponent_SetClearColor(IntPtr self, IntPtr value);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_GetClearColor", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CameraComponent_GetClearColor(IntPtr self, IntPtr ret);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_SetIsOrthogonal", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CameraComponent_SetIsOrthogonal(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool value);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_GetIsOrthogonal", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool CameraComponent_GetIsOrthogonal(IntPtr self);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_SetMagnification", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CameraComponent_SetMagnification(IntPtr self, float value);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_GetMagnification", CallingConvention = CallingConvention.Cdecl)]
		private static extern float CameraComponent_GetMagnification(IntPtr self);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_ScreenToWorld", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CameraComponent_ScreenToWorld(IntPtr self, IntPtr screenPosition, IntPtr ret);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_ScreenRatioToWorld", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CameraComponent_ScreenRatioToWorld(IntPtr self, IntPtr screenRatio, IntPtr ret);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_ScreenToWorld0", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CameraComponent_ScreenToWorld0(IntPtr self, IntPtr screenPosition, IntPtr screenSize, IntPtr ret);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_WorldToScreen", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CameraComponent_WorldToScreen(IntPtr self, IntPtr worldPosition, IntPtr screenSize, IntPtr ret);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_WorldToScreenRatio", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CameraComponent_WorldToScreenRatio(IntPtr self, IntPtr worldPosition, IntPtr ret);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_GetFrontVector", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CameraComponent_GetFrontVector(IntPtr self, IntPtr ret);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_WorldToScreenRatio0", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CameraComponent_WorldToScreenRatio0(IntPtr self, IntPtr worldPosition, IntPtr screenDisplacement, IntPtr ret);

		[DllImport("nativeengine", EntryPoint = "CameraComponent_GetFrustumWidth", CallingConvention = CallingConvention.Cdecl)]
		private static extern float CameraComponent_GetFrustumWidth(IntPtr self, IntPtr pos);

		public CameraComponent()
			: this(IntPtr.Zero)
		{
		}
		
		public CameraComponent(IntPtr sceneNode)
			: base(sceneNode)
		{
		}
		
		/// <summary>
		/// right, up and forward are distances along the camera's own axes. They are rotated into
		/// world space by its world rotation, then added to LocalPosition.
		/// </summary>
		public void Move(float right, float up, float forward, bool lockPlane = false)
		{
			Quaternion rot = this.GameObject.WorldRotation;
			
			// First applies the shortest turn that brings the camera's up onto world up, so
			// forward and right stay level. A camera pitched 30° down moving forward 1 travels 1
			// horizontally instead of also dropping 0.5.
			if (lockPlane)
			{
				Vector3 up2 = rot * Vector3.Up;
				rot = Quaternion.FromToRotation(up2, Vector3.Up) * rot;
			}
			
			Vector3 disp = rot * (Vector3.Right * right + Vector3.Up * up + Vector3.Front * forward);
			this.GameObject.LocalPosition += disp;
		}
		
		public void SetYawPitch(Angle yaw, Angle pitch)
		{
			// Builds the rotation from yaw and pitch alone, replacing the whole local rotation, so
			// any roll is dropped.
			this.GameObject.LocalRotation = Quaternion.FromYawPitch(yaw, pitch);
		}
		
		public void Orbit(Vector3 aroundPoint, Angle yaw, Angle pitch)
		{
			// Moves only the position and keeps the distance to aroundPoint; the camera's rotation
			// is left as it was.
			Vector3 cpos = this.GameObject.WorldPosition - aroundPoint;
			float radius = cpos.Length;
			// The offset becomes spherical angles: yaw is measured in the XZ plane from +X toward
			// +Z, and pitch is the elevation above the horizontal distance d.
			Angle cyaw = GameMath.Atan2(cpos.Z, cpos.X);
			float d = GameMath.Sqrt(cpos.X * cpos.X + cpos.Z * cpos.Z);
			Angle cpitch = GameMath.Atan2(cpos.Y, d);
			
			cyaw += yaw;
			cpitch += pitch;
			// Pitch is brought near zero, then limited to ±85°, so the orbit never reaches
			// straight above or below the point; 80° plus 10° stops at 85°.
			cpitch = cpitch.Normalize(AngleNormalizeMode.AroundZero);
			cpitch = cpitch.Clamp(Angle.FromDegrees(-85f), Angle.FromDegrees(85f));
			// Rebuilds the unit offset from the angles. With the camera at (10,0,0) from the point
			// and yaw +90°, cyaw goes from 0° to 90° and the new offset is (0,0,10).
			float cx = GameMath.Cos(cyaw) * GameMath.Cos(cpitch);
			float cz = GameMath.Sin(cyaw) * GameMath.Cos(cpitch);
			float cy = GameMath.Sin(cpitch);
			
			this.GameObject.WorldPosition = aroundPoint + new Vector3(cx, cy, cz) * radius;
		}
		
		public Angle FOV
		{
			get
			{
				// Native code holds the angle as radians, and this property converts both ways.
				return Angle.FromRadians(this.FOV_private);
			}
			set
			{
				this.FOV_private = value.Radians;
			}
		}
		
		public void LookAt_Broken(Vector3 point, Vector3 up)
		{
			// Turns the camera by the shortest rotation carrying its current world front onto the
			// direction toward point, applied on top of the current world rotation.
			Vector3 v = this.GameObject.WorldRotation * Vector3.Front;
			Quaternion q = Quaternion.FromToRotation(v, (point - this.GameObject.WorldPosition).GetNormalized());
			
			this.GameObject.WorldRotation = q * this.GameObject.WorldRotation;
		}
		
		public bool Main
		{
			get
			{
				// True only when attached to a scene whose MainCamera is this one. Assigning
				// false, or assigning without a scene, changes nothing.
				return this.Scene != null && this.Scene.MainCamera == this;
			}
			set
			{
				if (value && this.Scene != null)
				{
					this.Scene.MainCamera = this;
				}
			}
		}
		
		protected override void ConstructNative()
		{
			// Creates a camera native object in place of the base one and stores it through
			// InitSelf.
			this.InitSelf(CameraComponent_Construct());
		}
		
		public unsafe Line3 ScreenToWorld(Vector2 screenPosition)
		{
			// The result line starts zeroed and native code fills it through ret0. The argument
			// goes as a pointer to this method's stack copy.
			Line3 ret = new Line3();
			IntPtr screenPosition0 = new IntPtr(&screenPosition);
			IntPtr ret0 = new IntPtr(&ret);
			CameraComponent_ScreenToWorld(((INativeReference)this).Self, screenPosition0, ret0);
			return ret;
		}
		
		public unsafe Line3 ScreenRatioToWorld(Vector2 screenRatio)
		{
			Line3 ret = new Line3();
			IntPtr screenRatio0 = new IntPtr(&screenRatio);
			IntPtr ret0 = new IntPtr(&ret);
			CameraComponent_ScreenRatioToWorld(((INativeReference)this).Self, screenRatio0, ret0);
			return ret;
		}
		
		/// <summary>
		/// Uses its own native entry point, which also receives an explicit screen size.
		/// </summary>
		public unsafe Line3 ScreenToWorld(Vector2 screenPosition, Vector2 screenSize)
		{
			Line3 ret = new Line3();
			IntPtr screenPosition0 = new IntPtr(&screenPosition);
			IntPtr screenSize1 = new IntPtr(&screenSize);
			IntPtr ret2 = new IntPtr(&ret);
			CameraComponent_ScreenToWorld0(((INativeReference)this).Self, screenPosition0, screenSize1, ret2);
			return ret;
		}

		/// <summary>
		/// Returns screen coordinates for the given screen size; WorldToScreenRatio takes no size.
		/// </summary>
		public unsafe Vector2 WorldToScreen(Vector3 worldPosition, Vector2 screenSize)
		{
			Vector2 ret = new Vector2();
			IntPtr worldPosition0 = new IntPtr(&worldPosition);
			IntPtr screenSize1 = new IntPtr(&screenSize);
			IntPtr ret2 = new IntPtr(&ret);
			CameraComponent_WorldToScreen(((INativeReference)this).Self, worldPosition0, screenSize1, ret2);
			return ret;
		}
		
		public unsafe Vector2 WorldToScreenRatio(Vector3 worldPosition)
		{
			Vector2 ret = new Vector2();
			IntPtr worldPosition0 = new IntPtr(&worldPosition);
			IntPtr ret0 = new IntPtr(&ret);
			CameraComponent_WorldToScreenRatio(((INativeReference)this).Self, worldPosition0, ret0);
			return ret;
		}
		
		public unsafe Vector3 GetFrontVector()
		{
			Vector3 ret = new Vector3();
			IntPtr ret0 = new IntPtr(&ret);
			CameraComponent_GetFrontVector(((INativeReference)this).Self, ret0);
			return ret;
		}
		
		/// <summary>
		/// Overload with its own entry point that also passes a screenDisplacement vector.
		/// </summary>
		public unsafe Vector2 WorldToScreenRatio(Vector3 worldPosition, Vector2 screenDisplacement)
		{
			Vector2 ret = new Vector2();
			IntPtr worldPosition0 = new IntPtr(&worldPosition);
			IntPtr screenDisplacement1 = new IntPtr(&screenDisplacement);
			IntPtr ret2 = new IntPtr(&ret);
			CameraComponent_WorldToScreenRatio0(((INativeReference)this).Self, worldPosition0, screenDisplacement1, ret2);
			return ret;
		}
		
		public unsafe float GetFrustumWidth(Vector3 pos)
		{
			// pos is passed by address, and native code returns the width directly as a float.
			IntPtr pos0 = new IntPtr(&pos);
			return CameraComponent_GetFrustumWidth(((INativeReference)this).Self, pos0);
		}
		
		public CameraComponent.FOVModeType FOVMode
		{
		    // The enum crosses the native boundary as is, so FOVModeType values must keep their
		    // numbers.
		    get { return CameraComponent_GetFOVMode(((INativeReference)this).Self); }
		    set { CameraComponent_SetFOVMode(((INativeReference)this).Self, value); }
		}
		
		public float Far
		{
		    get { return CameraComponent_GetFar(((INativeReference)this).Self); }
		    set { CameraComponent_SetFar(((INativeReference)this).Self, value); }
		}
		
		public bool Clear
		{
		    get { return CameraComponent_GetClear(((INativeReference)this).Self); }
		    set { CameraComponent_SetClear(((INativeReference)this).Self, value); }
		}
		
		public float Magnification
		{
		    get { return CameraComponent_GetMagnification(((INativeReference)this).Self); }
		    set { CameraComponent_SetMagnification(((INativeReference)this).Self, value); }
		}
		
		public float Near
		{
		    get { return CameraComponent_GetNear(((INativeReference)this).Self); }
		    set { CameraComponent_SetNear(((INativeReference)this).Self, value); }
		}
		
		public bool IsOrthogonal
		{
		    get { return CameraComponent_GetIsOrthogonal(((INativeReference)this).Self); }
		    set { CameraComponent_SetIsOrthogonal(((INativeReference)this).Self, value); }
		}
		
		public float AspectRatio
		{
			get
			{
				// Read-only; only native code supplies the value.
				return CameraComponent_GetAspectRatio(((INativeReference)this).Self);
			}
		}
		
		public unsafe Color ClearColor
		{
		    // The getter fills a zeroed Color through its address, and the setter passes the
		    // address of its value copy.
		    get { Color color = new Color(); IntPtr ptr = new IntPtr(&color); CameraComponent_GetClearColor(((INativeReference)this).Self, ptr); return color; }
		    set { IntPtr ptr = new IntPtr(&value); CameraComponent_SetClearColor(((INativeReference)this).Self, ptr); }
		}

		protected float FOV_private
		{
		    // Raw radians as native code stores them; FOV wraps this as an Angle.
		    get { return CameraComponent_GetFOV_private(((INativeReference)this).Self); }
		    set { CameraComponent_SetFOV_private(((INativeReference)this).Self, value); }
		}

		public enum FOVModeType
		{
			/// <summary>
			/// Horizontal is 0 and Vertical is 1; these numbers are what native code receives.
			/// </summary>
			Horizontal = 0,
			Vertical = 1,
		}
	}
}
