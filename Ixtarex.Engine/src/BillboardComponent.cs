/*
 * Wraps a native billboard scene node. The default constructor passes a zero scene node to the
 * base, and the ConstructNative override makes the native object a billboard. Type and Orientation
 * cross to native as plain ints: their getters read native code each time, and their setters write
 * both the field and native code. Front and Up are copied in and out through pointers to stack
 * Vector3 values that native code reads or fills during the call.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	[Component("Graphics/Billboard", false)]
	public class BillboardComponent : SceneNodeComponent
	{
		private BillboardComponent.TypeEnum type = TypeEnum.Free;
		private BillboardOrientation orientation = BillboardOrientation.ParallelToCameraAxis;

		[DllImport("nativeengine", EntryPoint = "BillboardComponent_Construct", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr BillboardComponent_Construct();

		[DllImport("nativeengine", EntryPoint = "BillboardComponent_GetBillboardType", CallingConvention = CallingConvention.Cdecl)]
		private static extern int BillboardComponent_GetBillboardType(IntPtr self);

		[DllImport("nativeengine", EntryPoint = "BillboardComponent_SetBillboardType", CallingConvention = CallingConvention.Cdecl)]
		private static extern void BillboardComponent_SetBillboardType(IntPtr self, int type);

		[DllImport("nativeengine", EntryPoint = "BillboardComponent_GetBillboardOrientation", CallingConvention = CallingConvention.Cdecl)]
		private static extern int BillboardComponent_GetBillboardOrientation(IntPtr self);

		[DllImport("nativeengine", EntryPoint = "BillboardComponent_SetBillboardOrientation", CallingConvention = CallingConvention.Cdecl)]
		private static extern void BillboardComponent_SetBillboardOrientation(IntPtr self, int orientation);

		[DllImport("nativeengine", EntryPoint = "BillboardComponent_GetFront", CallingConvention = CallingConvention.Cdecl)]
		private static extern void BillboardComponent_GetFront(IntPtr self, IntPtr ret);

		[DllImport("nativeengine", EntryPoint = "BillboardComponent_SetFront", CallingConvention = CallingConvention.Cdecl)]
		private static extern void BillboardComponent_SetFront(IntPtr self, IntPtr front);

		[DllImport("nativeengine", EntryPoint = "BillboardComponent_GetUp", CallingConvention = CallingConvention.Cdecl)]
		private static extern void BillboardComponent_GetUp(IntPtr self, IntPtr ret);

		[DllImport("nativeengine", EntryPoint = "BillboardComponent_SetUp", CallingConvention = CallingConvention.Cdecl)]
		private static extern void BillboardComponent_SetUp(IntPtr self, IntPtr up);
		
		public BillboardComponent()
			: this(IntPtr.Zero)
		{
		}
		
		/// <summary>
		/// Forwards the scene node pointer to the base; the default constructor uses IntPtr.Zero.
		/// </summary>
		public BillboardComponent(IntPtr sceneNode)
			: base(sceneNode)
		{
		}
		
		protected override void ConstructNative()
		{
			// Creates a billboard native object in place of the base one and stores its handle
			// through InitSelf.
			this.InitSelf(BillboardComponent_Construct());
		}
		
		public int GetBillboardType()
		{
			return BillboardComponent_GetBillboardType(((INativeReference)this).Self);
		}
		
		public void SetBillboardType(int type)
		{
			BillboardComponent_SetBillboardType(((INativeReference)this).Self, type);
		}
		
		public int GetBillboardOrientation()
		{
			return BillboardComponent_GetBillboardOrientation(((INativeReference)this).Self);
		}
		
		public void SetBillboardOrientation(int orientation)
		{
			BillboardComponent_SetBillboardOrientation(((INativeReference)this).Self, orientation);
		}
		
		public BillboardComponent.TypeEnum Type
		{
			get
			{
				// The cast does not validate: a native value outside TypeEnum still converts, so 5
				// returns (TypeEnum)5.
				return (BillboardComponent.TypeEnum)this.GetBillboardType();
			}
			set
			{
				this.type = value;
				// The enum's number is what native code receives.
				this.SetBillboardType((int)value);
			}
		}

		public BillboardOrientation Orientation
		{
			get
			{
				return (BillboardOrientation)this.GetBillboardOrientation();
			}
			set
			{
				this.orientation = value;
				this.SetBillboardOrientation((int)value);
			}
		}
		
		public unsafe Vector3 Front
		{
			get
			{
				// The local starts as a zero vector, and native code writes the front into it
				// through its address; the getter returns that copy.
				Vector3 var = new Vector3();
				IntPtr ret = new IntPtr(&var);
				BillboardComponent_GetFront(((INativeReference)this).Self, ret);
				return var;
			}
			set
			{
				// Passes the address of the setter's value copy, which is valid only during the
				// call.
				IntPtr front = new IntPtr(&value);
				BillboardComponent_SetFront(((INativeReference)this).Self, front);
			}
		}
		
		public unsafe Vector3 Up
		{
			get
			{
				// Same fill-through-address pattern as Front.
				Vector3 var = new Vector3();
				IntPtr ret = new IntPtr(&var);
				BillboardComponent_GetUp(((INativeReference)this).Self, ret);
				return var;
			}
			set
			{
				IntPtr up = new IntPtr(&value);
				BillboardComponent_SetUp(((INativeReference)this).Self, up);
			}
		}

		/// <summary>
		/// These numbers are what SetBillboardType sends, so renumbering changes the native type
		/// chosen.
		/// </summary>
		public enum TypeEnum
		{
			None = 0,
			Free = 1,
			UpOnly = 2,
		}
	}
}
