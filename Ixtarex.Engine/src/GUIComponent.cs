using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Debug overlay drawn by the native engine: text labels and selectable lists, addressed by the
	/// id returned when they are added. The overlay is shown while the component is active.
	/// </summary>
	[Component("Global Components/GUI", true)]
	public class GUIComponent : Component, IDisposable, INativeReference
	{
		/// <summary>
		/// Called with the index of the line picked in a list.
		/// </summary>
		public delegate void OnSelected(int index);

		[DoNotSerialize]
		private IntPtr self;
		private bool disposed;

		/// <summary>
		/// Selection callbacks by list id, kept here so the delegates handed to native code stay
		/// reachable while their list exists.
		/// </summary>
		private readonly Dictionary<int, OnSelected> listCallbacks = new Dictionary<int, OnSelected>();

		public GUIComponent()
		{
			ConstructNative();
		}

		public override void OnActivate()
		{
			base.OnActivate();
			GUIComponent_SetVisible(self, true);
		}

		public override void OnDeactivate()
		{
			base.OnDeactivate();
			GUIComponent_SetVisible(self, false);
		}

		/// <summary>
		/// Adds a label and returns its id, or -1 when the native overlay could not add it.
		/// </summary>
		public int AddLabel(string text)
		{
			return GUIComponent_AddLabel(self, text ?? "");
		}

		public void UpdateLabel(int id, string text, float scale, Color textColor, Color backgroundColor)
		{
			if (id < 0)
				return;
			GUIComponent_UpdateLabel(self, id, text ?? "", scale, ref textColor, ref backgroundColor);
		}

		public void RemoveLabel(int id)
		{
			if (id < 0)
				return;
			GUIComponent_RemoveLabel(self, id);
		}

		/// <summary>
		/// Adds a list of lines under a title and returns its id, or -1 when the native overlay
		/// could not add it.
		/// </summary>
		public int AddList(string title, OnSelected onSelected, string[] lines, int columns)
		{
			lines = lines ?? new string[0];
			int id = GUIComponent_AddList(self, title ?? "", onSelected, lines, lines.Length, columns);
			if (id >= 0)
				listCallbacks[id] = onSelected;
			return id;
		}

		public void UpdateList(int id, string title, OnSelected onSelected, string[] lines, int columns)
		{
			if (id < 0)
				return;
			lines = lines ?? new string[0];
			listCallbacks[id] = onSelected;
			GUIComponent_UpdateList(self, id, title ?? "", onSelected, lines, lines.Length, columns);
		}

		#region native
		[DoNotSerialize]
		IntPtr INativeReference.Self
		{
			get { return self; }
		}

		protected event Action Disposing;

		protected void InitSelf(IntPtr _self)
		{
			self = _self;
		}

		protected virtual void ConstructNative()
		{
			InitSelf(GUIComponent_Construct());
		}

		void CloseHandle()
		{
			if (self != IntPtr.Zero)
			{
				GUIComponent_Destruct(self);
				self = IntPtr.Zero;
			}
		}

		void IDisposable.Dispose()
		{
			Dispose2(true);
			GC.SuppressFinalize(this);
		}

		public void Dispose()
		{
			((IDisposable)this).Dispose();
		}

		protected virtual void Dispose2(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					var handler = Disposing;
					if (handler != null)
						handler();
				}
				CloseHandle();
				listCallbacks.Clear();
				disposed = true;
			}
		}

		~GUIComponent()
		{
			Dispose2(false);
		}
		#endregion

		#region imports
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr GUIComponent_Construct();

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void GUIComponent_Destruct(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void GUIComponent_SetVisible(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool visible);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern int GUIComponent_AddLabel(IntPtr self, string text);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void GUIComponent_UpdateLabel(IntPtr self, int id, string text, float scale, ref Color textColor, ref Color backgroundColor);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void GUIComponent_RemoveLabel(IntPtr self, int id);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern int GUIComponent_AddList(IntPtr self, string title, OnSelected onSelected, string[] lines, int lineCount, int columns);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void GUIComponent_UpdateList(IntPtr self, int id, string title, OnSelected onSelected, string[] lines, int lineCount, int columns);
		#endregion
	}
}
