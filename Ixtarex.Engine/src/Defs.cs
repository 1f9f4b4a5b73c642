using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ixtarex.Engine
{
	/// <summary>
		/// Draw different debug primitive shapes.
		/// </summary>
		public class DrawDebug : global::System.IDisposable, global::Ixtarex.Engine.INativeReference
		{
			[global::System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention=global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
			private static extern void DrawDebug_Destruct(global::System.IntPtr self);
			
			[global::System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention=global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
			private static extern void DrawDebug_DrawPoint(global::System.IntPtr point, global::System.IntPtr color);
			
			[global::System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention=global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
			private static extern void DrawDebug_DrawLine(global::System.IntPtr line, global::System.IntPtr color);
			
			[global::System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention=global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
			private static extern void DrawDebug_DrawLine0(global::System.IntPtr start, global::System.IntPtr end, global::System.IntPtr color);
			
			[global::System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention=global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
			private static extern void DrawDebug_DrawLine1(global::System.IntPtr start, global::System.IntPtr dir, float length, global::System.IntPtr color);
			
			[global::System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention=global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
			private static extern void DrawDebug_DrawAABB(global::System.IntPtr min, global::System.IntPtr max, global::System.IntPtr color);
			
			
			
			
			
			[DoNotSerialize]
			global::System.IntPtr global::Ixtarex.Engine.INativeReference.Self
			{
				get{return self;}
			}
			[DoNotSerialize]
			private global::System.IntPtr self;
			
			protected event global::System.Action Disposing;
			
			private bool disposed;
			
			/// <summary>
			/// The wrapper takes ownership of the handle. It is passed to DrawDebug_Destruct on
			/// dispose or finalization.
			/// </summary>
			protected void InitSelf(global::System.IntPtr _self)
			{
				self = _self;
				
			}
			
			
			
			private void CloseHandle()
			{
				if(self != global::System.IntPtr.Zero)
				{
					// Zeroing self afterwards ensures the native destructor runs at most once.
					DrawDebug_Destruct(self);
					self = global::System.IntPtr.Zero;
				}
				
				
				
				
			}
			
			void global::System.IDisposable.Dispose()
			{
				Dispose2(true);
				// Called after cleanup so the finalizer does not run again for a handle that is
				// already released.
				GC.SuppressFinalize(this);
			}
			
			public void Dispose()
			{
				((global::System.IDisposable)this).Dispose();
			}
			
			protected virtual void Dispose2(bool disposing)
			{
				if(!disposed)
				{
					// Disposing subscribers are invoked only on an explicit Dispose, never from
					// the finalizer.
					if(disposing)
					{
						var disposingFunc = Disposing;
						if(disposingFunc != null)
							disposingFunc();
						
					}
					CloseHandle();
					
					disposed = true;
				}
			}
			
			~DrawDebug()
			{
				// The finalizer path releases the native handle but skips the Disposing event.
				Dispose2(false);
			}
			
			/// <summary>
				/// Draws a point.
				/// </summary>
				public static unsafe void DrawPoint(global::Ixtarex.Engine.Vector3 point, global::Ixtarex.Engine.Color color)
            {
            	// This is the address of the by-value parameter's stack copy, valid only for the
            	// length of the native call. The native side must not keep the pointer. Vector3,
            	// Line3 and Color must match the native memory layout.
            	global::System.IntPtr native_point = (global::System.IntPtr)(&point);
				
				global::System.IntPtr native_color = (global::System.IntPtr)(&color);
				
				DrawDebug_DrawPoint(native_point, native_color);
            }
            
            /// <summary>
				/// Draws a line.
				/// </summary>
				public static unsafe void DrawLine(global::Ixtarex.Engine.Line3 line, global::Ixtarex.Engine.Color color)
            {
            	global::System.IntPtr native_line = (global::System.IntPtr)(&line);
				
				global::System.IntPtr native_color = (global::System.IntPtr)(&color);
				
				DrawDebug_DrawLine(native_line, native_color);
            }
            
            /// <summary>
				/// Draws a line.
				/// </summary>
				public static unsafe void DrawLine(global::Ixtarex.Engine.Vector3 start, global::Ixtarex.Engine.Vector3 end, global::Ixtarex.Engine.Color color)
            {
            	global::System.IntPtr native_start = (global::System.IntPtr)(&start);
				
				global::System.IntPtr native_end = (global::System.IntPtr)(&end);
				
				global::System.IntPtr native_color = (global::System.IntPtr)(&color);
				
				DrawDebug_DrawLine0(native_start, native_end, native_color);
            }
            
            /// <summary>
				/// Draws a line.
				/// </summary>
				public static unsafe void DrawLine(global::Ixtarex.Engine.Vector3 start, global::Ixtarex.Engine.Vector3 dir, float length, global::Ixtarex.Engine.Color color)
            {
            	global::System.IntPtr native_start = (global::System.IntPtr)(&start);
				
				global::System.IntPtr native_dir = (global::System.IntPtr)(&dir);
				
				
				
				global::System.IntPtr native_color = (global::System.IntPtr)(&color);
				
				// Length is passed by value. Only the struct arguments go by address.
				DrawDebug_DrawLine1(native_start, native_dir, length, native_color);
            }
            
            /// <summary>
				/// Draws an axis aligned bounding box.
				/// </summary>
				public static unsafe void DrawAABB(global::Ixtarex.Engine.Vector3 min, global::Ixtarex.Engine.Vector3 max, global::Ixtarex.Engine.Color color)
            {
            	global::System.IntPtr native_min = (global::System.IntPtr)(&min);
				
				global::System.IntPtr native_max = (global::System.IntPtr)(&max);
				
				global::System.IntPtr native_color = (global::System.IntPtr)(&color);
				
				DrawDebug_DrawAABB(native_min, native_max, native_color);
            }
			

		}

}

namespace Ixtarex.Engine
{
	using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;

	/// <summary>
/// Time is stored in milliseconds.
/// </summary>
public struct Time : IComparable<Time>, IEquatable<Time>
{
	/// <summary>
	/// A float has a 24-bit mantissa. Above 16,777,216 ms (about 4.66 hours), adjacent values are
	/// more than 1 ms apart, so small additions may be lost.
	/// </summary>
	private float milliseconds;
	
	/// <summary>
	/// Standard static factory methods for constructing time instances
	/// with different time units.
	/// </summary>
	public static Time FromMilliseconds(float milliseconds)
	{
		return new Time(milliseconds);
	}
	
	public static Time FromSeconds(float seconds)
	{
		return new Time(seconds * 1000f);
	}
	
	public static Time FromMinutes(float minutes)
	{
		return new Time(minutes * 60f * 1000f);
	}
	
	public static Time FromHours(float hours)
	{
		return new Time(hours * 60f * 60f * 1000f);
	}
	
	public static Time FromDays(float days)
	{
		// Example: 1.5 days = 1.5 * 86,400,000 = 129,600,000 ms.
		return new Time(days * 24f * 60f * 60f * 1000f);
	}
	
	/// <summary>
	/// Construct a Time from milliseconds internally
	/// </summary>
	private Time(float milliseconds)
	{
		this.milliseconds = milliseconds;
	}
	
	/// <summary>
	/// Add operator.
	/// </summary>
	public static Time operator +(Time a, Time b)
	{
		return new Time(a.milliseconds + b.milliseconds);
	}
	
	/// <summary>
	/// Subtract operator.
	/// </summary>
	public static Time operator -(Time a, Time b)
	{
		return new Time(a.milliseconds - b.milliseconds);
	}
	
	/// <summary>
	/// Multiply operator.
	/// </summary>
	public static Time operator *(Time a, float b)
	{
		return new Time(b * a.milliseconds);
	}
	
	/// <summary>
	/// Multiply operator.
	/// </summary>
	public static Time operator *(float a, Time b)
	{
		return new Time(a * b.milliseconds);
	}
	
	/// <summary>
	/// Divide operator.
	/// </summary>
	public static Time operator /(Time a, float b)
	{
		return new Time(a.milliseconds / b);
	}
	
	/// <summary>
	/// Divide operator.
	/// </summary>
	public static float operator /(Time a, Time b)
	{
		// Ratio of two durations, so the result has no unit. A zero divisor gives infinity or NaN
		// under float rules rather than throwing.
		return a.milliseconds / b.milliseconds;
	}
	
	/// <summary>
	/// Unitary negation.
	/// </summary>
	public static Time operator -(Time a)
	{
		return new Time(-a.milliseconds);
	}
	
	/// <summary>
	/// Greater than comparison operator.
	/// </summary>
	public static bool operator >(Time a, Time b)
	{
		return a.milliseconds > b.milliseconds;
	}
	
	/// <summary>
	/// Less than comparison operator.
	/// </summary>
	public static bool operator <(Time a, Time b)
	{
		return a.milliseconds < b.milliseconds;
	}
	
	/// <summary>
	/// Greater than or equal comparison operator.
	/// </summary>
	public static bool operator >=(Time a, Time b)
	{
		return a.milliseconds >= b.milliseconds;
	}
	
	/// <summary>
	/// Less than or equal comparison operator.
	/// </summary>
	public static bool operator <=(Time a, Time b)
	{
		return a.milliseconds <= b.milliseconds;
	}
	
	/// <summary>
	/// Equality comparison operator.
	/// </summary>
	public static bool operator ==(Time a, Time b)
	{
		return a.milliseconds == b.milliseconds;
	}
	
	/// <summary>
	/// Inequality comparison operator.
	/// </summary>
	public static bool operator !=(Time a, Time b)
	{
		return a.milliseconds != b.milliseconds;
	}
	
	public int CompareTo(Time other)
	{
		// Compares the stored milliseconds directly, consistent with the comparison operators.
		return milliseconds.CompareTo(other.milliseconds);
	}
	
	/// <summary>
	/// Object.Equals override.
	/// </summary>
	public override bool Equals(object other)
	{
		return other is Time && this == (Time)other;
	}
	
	/// <summary>
	/// Object.GetHashCode override.
	/// </summary>
	public override int GetHashCode()
	{
		return milliseconds.GetHashCode();
	}
	
	/// <summary>
	/// Object.ToString override
	/// </summary>
	public override string ToString()
	{
		return milliseconds.ToString() + " ms";
	}
	
	public bool Equals(Time other)
	{
		return this == other;
	}
	
	public static Time Zero = FromMilliseconds(0f);
	
	/// <summary>
	/// A property to read the time as a time in days.
	/// </summary>
	public float Days
	{
		get
		{
			// Multiplies by the reciprocal of 86,400,000 ms per day.
			return milliseconds * (1f / (24f * 60f * 60f * 1000f));
		}
	}
	
	/// <summary>
	/// A property to read the time as a time in hours.
	/// </summary>
	public float Hours
	{
		get
		{
			return milliseconds * (1f / (60f * 60f * 1000f));
		}
	}
	
	/// <summary>
	/// A property to read the time as a time in minutes.
	/// </summary>
	public float Minutes
	{
		get
		{
			return milliseconds * (1f / (60f * 1000f));
		}
	}
	
	/// <summary>
	/// A property to read the time as a time in seconds.
	/// </summary>
	public float Seconds
	{
		get
		{
			return milliseconds * 0.001f;
		}
	}
	
	/// <summary>
	/// A property to read the time as a time in milliseconds.
	/// </summary>
	public float Milliseconds
	{
		get
		{
			return milliseconds;
		}
	}
}
}

namespace Ixtarex.Engine
{
	using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;

	/// <summary>
/// A list-like structure for holding one element for each coordinate in a 2D grid field.
/// </summary>
/// <remarks>Grid fields may be sparse: unset elements read as default(T).
/// Setting an element outside the bounds grows the field, and clearing an element
/// on its edge trims it, unless the SizeLocked property is set.
/// </remarks>
public class GridField<T> : System.Collections.Generic.IEnumerable<T>
{
	/// <summary>
	/// Create a copy of this GridField.
	/// </summary>
	public GridField<T> Copy()
	{
		// The array is cloned, so reference-type elements are shared with the original.
		// SizeLocked, the update flags and the event handlers are not copied.
		return new GridField<T>()
		{
			data = this.data == null ? null : (T[])this.data.Clone(),
			minX = this.minX, minY = this.minY,
			maxX = this.maxX, maxY = this.maxY,
			stride = this.stride
		};
	}
	
	/// <summary>
	/// Create a GridField.
	/// </summary>
	public GridField()
	{
		data = null;
		minX = 0;
		minY = 0;
		maxX = 0;
		maxY = 0;
		stride = 0;
	}
	
	/// <summary>
	/// Array-style access.
	/// </summary>
	public T this[int x, int y]
	{
		get
		{
			// Cells are stored row-major with stride equal to the width. Example: with minX -1,
			// minY 2 and stride 4, (1, 3) reads index (1 + 1) + (3 - 2) * 4 = 6. Coordinates
			// outside the bounds, or an empty field, read default(T).
			if(data == null
				|| x < minX || x > maxX
				|| y < minY || y > maxY)
				return default(T);
			else
				return data[x - minX + (y - minY) * stride];
		}
		set
		{
			if(data == null
				|| x < minX || x > maxX
				|| y < minY || y > maxY)
			{
				// optimization: if we're setting a new element to the default value,
				// we can skip resizing
				bool isDefault = EqualityComparer<T>.Default.Equals(value, default(T));
				// An out-of-bounds write of default(T) would change nothing, so it is dropped.
				// Inside an update batch it still grows the field. With SizeLocked set, every
				// out-of-bounds write is dropped.
				if(!SizeLocked && (!isDefault || updating))
					Reserve(x, y);
				else return;
			}
			
			if(!EqualityComparer<T>.Default.Equals(data[x - minX + (y - minY) * stride], value))
			{
				data[x - minX + (y - minY) * stride] = value;
				
				if(!updating && !SizeLocked)
				{
					// Only a change on an edge row or column can leave that edge empty, so
					// interior writes skip Trim. A cell that was just reserved always lies on an
					// edge, so writes that grow the field also pass through Trim.
					if(x == minX || x == maxX
						|| y == minY || y == maxY)
						Trim();
				}
				
				OnChanged();
			}
		}
	}
	
	/// <summary>
	/// Clears all the data, setting the grid to its smallest size.
	/// </summary>
	public void Clear()
	{
		data = null;
		minX = 0;
		maxX = 0;
		minY = 0;
		maxY = 0;
		stride = 0;
		// No event is raised here. The flag is only read by EndUpdate.
		boundsDirty = true;
	}
	
	private void Reserve(int x, int y)
	{
		Reserve(new GridFieldBounds { MinX=x, MaxX=x, MinY=y, MaxY=y });
	}
	
	/// <summary>
	/// Reserves at least the given bounds.
	/// </summary>
	public void Reserve(GridFieldBounds bounds)
	{
		// With no data yet, the array is sized exactly to the requested bounds.
		if(data == null)
		{
			// simple case: size is 0
			int newHeight = bounds.MaxY - bounds.MinY + 1;
			int newWidth = bounds.MaxX - bounds.MinX + 1;
			data = new T[newWidth * newHeight]; // all new cells will be filled with default(T)
			minX = bounds.MinX;
			maxX = bounds.MaxX;
			minY = bounds.MinY;
			maxY = bounds.MaxY;
			stride = newWidth;
			
			return; // the new data has already been cleared to clean data,
			// so we don't need to resize.
		}

		GridFieldBounds combined = new GridFieldBounds
		{
			MinX = GameMath.Min(minX, bounds.MinX),
			MaxX = GameMath.Max(maxX, bounds.MaxX),
			MinY = GameMath.Min(minY, bounds.MinY),
			MaxY = GameMath.Max(maxY, bounds.MaxY)
		};
		GridFieldBounds existing = Bounds;
		// Resize only when the requested bounds reach past the current ones. Reserve never
		// shrinks.
		if(combined.MinX < existing.MinX || combined.MaxX > existing.MaxX
			|| combined.MinY < existing.MinY || combined.MaxY > existing.MaxY)
			Resize(combined);
	}
	
	/// <summary>
	/// Resizes the grid to the bounds given, copying any elements already there.
	/// </summary>
	/// <remarks>This may change the top, left or both edges of the grid. Use GridField.Reserve()
	/// to only increase but not shrink the bounds.</remarks>
	public void Resize(GridFieldBounds newBounds)
	{
		int newHeight = newBounds.MaxY - newBounds.MinY + 1;
		int newWidth = newBounds.MaxX - newBounds.MinX + 1;
		GridFieldBounds oldBounds = new GridFieldBounds
		{
			MinX = 0,
			MaxX = maxX - minX,
			MinY = 0,
			MaxY = maxY - minY
		};
		GridFieldBounds trueNewBounds = new GridFieldBounds
		{
			MinX = newBounds.MinX - minX,
			MaxX = newBounds.MaxX - minX,
			MinY = newBounds.MinY - minY,
			MaxY = newBounds.MaxY - minY
		};
	
		T[] newData = new T[newHeight * newWidth]; // all new cells will be filled with default(T)
		
		// offset to add to local coords of old data
		int offsetX = trueNewBounds.MinX - oldBounds.MinX;
		int offsetY = trueNewBounds.MinY - oldBounds.MinY;
		
		// shortest bounds
		int minimumMinX = GameMath.Max(oldBounds.MinX, trueNewBounds.MinX);
		int minimumMinY = GameMath.Max(oldBounds.MinY, trueNewBounds.MinY);
		int minimumMaxX = GameMath.Min(oldBounds.MaxX, trueNewBounds.MaxX);
		int minimumMaxY = GameMath.Min(oldBounds.MaxY, trueNewBounds.MaxY);
		
		for(int x = minimumMinX; x <= minimumMaxX; x++)
		{
			for(int y = minimumMinY; y <= minimumMaxY; y++)
			{
				// Old local (x, y) maps to new local (x - offsetX, y - offsetY). Example: old
				// bounds X 2..5 and new bounds X 0..5 give offsetX = -2, so old local x 0 (world
				// 2) lands at new local x 2.
				newData[x - offsetX + (y - offsetY) * newWidth] = data[x + y * stride];
			}
		}
		
		data = newData;
		minX = newBounds.MinX;
		maxX = newBounds.MaxX;
		minY = newBounds.MinY;
		maxY = newBounds.MaxY;
		stride = newWidth;
		OnBoundsChanged();
	}
	
	/// <summary>
	/// Shrinks the Bounds of this field so that it fits the data.
	/// </summary>
	public void Trim()
	{
		
		GridFieldBounds newBounds = Bounds;
		// Each loop stops at one column or row, so a field whose cells are all default(T) keeps a
		// single cell rather than going back to null. Columns and rows are passed in local
		// coordinates and scanned over the full current extent.
		while(newBounds.MinX < newBounds.MaxX && IsEmptyColumn(newBounds.MinX - minX))
			newBounds.MinX++;
		while(newBounds.MaxX > newBounds.MinX && IsEmptyColumn(newBounds.MaxX - minX))
			newBounds.MaxX--;
		while(newBounds.MinY < newBounds.MaxY && IsEmptyRow(newBounds.MinY - minY))
			newBounds.MinY++;
		
		while(newBounds.MaxY > newBounds.MinY && IsEmptyRow(newBounds.MaxY - minY))
			newBounds.MaxY--;
		
		if(!newBounds.Equals(Bounds))
			Resize(newBounds);
	}
	
	private bool IsEmptyColumn(int x)
	{
		for(int y = 0; y <= maxY - minY; y++)
			if(!EqualityComparer<T>.Default.Equals(data[x + y * stride], default(T)))
				return false;
		
		return true;
	}
	
	private bool IsEmptyRow(int y)
	{
		for(int x = 0; x <= maxX - minX; x++)
			if(!EqualityComparer<T>.Default.Equals(data[x + y * stride], default(T)))
				return false;
		
		return true;
	}
	
	/// <summary>
	/// Locks the state of the GridField, delaying calls to operations regarding
	/// Changed and BoundsChanged. Useful if several changes are to be made at once.
	/// </summary>
	/// <remarks>BeginUpdate() sets the updating flag, which disable system-initiated actions
	/// such as auto-trimming. 
	/// Nested calls to BeginUpdate() are ignored.</remarks>
	public void BeginUpdate ()
	{
		// This is a single flag, not a counter. The first EndUpdate ends the batch, however many
		// BeginUpdate calls came before it.
		updating = true;
	}
	
	/// <summary>
	/// Unlocks the field, executing any pending actions regarding changes
	/// and bounds changes.
	/// </summary>
	public void EndUpdate()
	{
		if(updating)
		{
			// The flag is cleared before Trim so that any Resize it triggers raises its events
			// directly.
			updating = false;
			
			if(!SizeLocked)
				Trim();
			
			// OnBoundsChanged also raises Changed, so a pending bounds change covers a pending
			// value change.
			if(boundsDirty)
				OnBoundsChanged();
			else if(valuesDirty)
				OnChanged ();
			
			boundsDirty = false;
			valuesDirty = false;
		}
	}
	
	protected virtual void OnChanged()
	{
		if(updating)
			valuesDirty = true;
		else
		{
			var handler = Changed;
			if(handler != null)
				handler (this, EventArgs.Empty);
		}
	}
	
	protected virtual void OnBoundsChanged()
	{
		if(updating)
			boundsDirty = true;
		else
		{
			var handler = BoundsChanged;
			if(handler != null)
				handler (this, EventArgs.Empty);
			
			OnChanged();
		}
	}
	
	public IEnumerator<T> GetEnumerator()
	{
		// Yields every stored cell in row-major order, including unset cells holding default(T).
		// Coordinates are not reported.
		return data == null ? Enumerable.Empty<T>().GetEnumerator() : ((IEnumerable<T>)data).GetEnumerator();
	}
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}
#region Event wrappers
	public event EventHandler Changed;
	public event EventHandler BoundsChanged;
#endregion
	private bool updating = false;
	private bool boundsDirty = false;
	private bool valuesDirty = false;
	
	/// <summary>
	/// Gets or sets a value indicating whether this <see cref="Ixtarex.Engine.GridField&lt;T&gt;"/> size is locked.
	/// </summary>
	/// <remarks>Used by operations which shouldn't cause the bounds of a grid field
	/// to change.
	/// </remarks>
	/// <value><c>true</c> if size locked; otherwise, <c>false</c>.</value>
	public bool SizeLocked { get; set; }
	
	private T[] data;
	private int minX, minY, maxX, maxY, stride;
	
	/// <summary>
	/// Current bounds
	/// </summary>
	public GridFieldBounds Bounds
	{
		get
		{
			return new GridFieldBounds
			{
				MinX = minX,
				MaxX = maxX,
				MinY = minY,
				MaxY = maxY
			};
		}
	}
}
}

namespace Ixtarex.Engine
{
	/// <summary>
/// Helper class to dynamically create resources.
	/// </summary>
	public static class ResourceLoader
	{
		/// <summary>
		/// Instanciate the specified resource of the specified type.
		/// </summary>
		/// <param name="type">Type.</param>
		/// <param name="resourceName">Resource name.</param>
		public static IResource Instanciate (Type type, string resourceName)
		{
			// A null or empty name yields null without touching type.
			if(String.IsNullOrEmpty(resourceName))
			{
				return null;
			}
			// Looks up a public method named LoadResource and invokes it with a null target. It
			// must therefore be static and take a single string. If the method is absent,
			// GetMethod returns null. An exception thrown inside it arrives wrapped in
			// TargetInvocationException.
			return (IResource) type.GetMethod("LoadResource").Invoke(null, new object[] { resourceName });
		}
	}
}

namespace Ixtarex.Engine
{
	using System;

	/// <summary>
	/// Parsing exception for Json file
	/// </summary>
	public class JsonValueException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Ixtarex.Engine.JsonValueException"/> class.
		/// </summary>
		public JsonValueException ()
			: base()
		{
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="Ixtarex.Engine.JsonValueException"/> class.
		/// </summary>
		/// <param name="message">Message.</param>
		public JsonValueException (string message)
			: base(message)
		{
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="Ixtarex.Engine.JsonValueException"/> class.
		/// </summary>
		/// <param name="message">Message.</param>
		/// <param name="inner">Inner.</param>
		public JsonValueException (string message, Exception inner)
			: base(message, inner)
		{
		}
	}

	 /// <summary>
		/// Extension methods for 'JsonValue'.
		/// </summary>
	public static class JsonValueExtension
	{
		/// <summary>
		/// Returns the value as float
		/// Provided for legacy support
		/// </summary>
		public static float AsFloat(this JsonValue val)
		{
			// Parses the string form with the invariant culture, so the decimal separator must be
			// a dot.
			return (float)Convert.ToDouble(val.AsString(), System.Globalization.CultureInfo.InvariantCulture);
		}
		
		/// <summary>
		/// Returns the value as double
		/// Provided for legacy support
		/// </summary>
		public static double AsDouble(this JsonValue val)
		{
			return Convert.ToDouble(val.AsString(), System.Globalization.CultureInfo.InvariantCulture);
		}
		
		/// <summary>
		/// Returns the value as DateTime
		/// Implemented for convenience. Expects the time string to be formatted as yyyy-MM-ddTHH:mm:ssZ
		/// </summary>
		public static DateTime AsDateTime(this JsonValue val)
		{
			// ParseExact throws FormatException for any other layout, including fractional seconds
			// or an offset.
			return DateTime.ParseExact(val.AsString(), "yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture).ToUniversalTime();
		}
		
		/// <summary>
		/// Returns the value as float if exists.
		/// </summary>
		public static float? AsNullableFloat(this JsonValue val)
		{
			// A null reference, Empty or a missing key yields null.
			if (val == null || val.IsNull())
			{
				return null;
			}
			return (float)Convert.ToDouble(val.AsString(), System.Globalization.CultureInfo.InvariantCulture);
		}
		
		/// <summary>
		/// Returns the value as double if exists.
		/// </summary>
		public static double? AsNullabledouble(this JsonValue val)
		{
			if (val == null || val.IsNull())
			{
				return null;
			}
			return Convert.ToDouble(val.AsString(), System.Globalization.CultureInfo.InvariantCulture);
		}
		
		/// <summary>
		/// Returns the value as int if exists.
		/// </summary>
		public static int? AsNullableInt(this JsonValue val)
		{
			if (val == null || val.IsNull())
			{
				return null;
			}
			return val.AsInt();
		}
		
		/// <summary>
		/// Returns the value as bool if exists.
		/// </summary>
		public static bool? AsNullableBool(this JsonValue val)
		{
			if (val == null || val.IsNull())
			{
				return null;
			}
			return Convert.ToBoolean(val.AsString(), System.Globalization.CultureInfo.InvariantCulture);
		}
		
		/// <summary>
		/// Returns the value as DateTime if exists.
		/// </summary>
		public static DateTime? AsNullableDateTime(this JsonValue val)
		{
			if (val == null || val.IsNull())
			{
				return null;
			}
			return DateTime.ParseExact(val.AsString(), "yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture).ToUniversalTime();
		}
	}

	/// <summary>
	/// Json value.
	/// </summary>
	public class JsonValue : System.Collections.Generic.IEnumerable<JsonValue>
	{
		Object jsonObject = null;
		string jsonString = null;
		string jsonPrettyString = null;
		// Stores a new value in the object or array this value was read from, if any.
		Action<object> storeInParent = null;

		/// <summary>
		/// Wraps the given object.
		/// </summary>
		public JsonValue(object jsonObjectValue)
		{
			jsonObject = jsonObjectValue;
		}

		#region Basic Json SYNTAX
		/// <summary>
		/// Returns a <see cref="System.String"/> that represents the current <see cref="Ixtarex.Engine.JsonValue"/>.
		/// </summary>
		public override string ToString()
		{
			// The string is cached until a mutation through this wrapper calls
			// ResetInternalStrings. Objects and arrays go through JsonFx, while scalars use their
			// own ToString.
			if(this.jsonString == null  &&  this.jsonObject != null)
			{
				if(this.jsonObject is Dictionary<string, object> || this.jsonObject is Array)
					this.jsonString = JsonFx.Json.JsonWriter.Serialize(this.jsonObject);
				else
					this.jsonString = this.jsonObject.ToString();
			}
			return this.jsonString;
		}

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents the current <see cref="Ixtarex.Engine.JsonValue"/> pretty printed.
		/// </summary>
		public string ToPrettyString()
		{
			if(this.jsonPrettyString == null && this.jsonObject != null)
			{
				if(this.jsonObject is Dictionary<string, object> || this.jsonObject is Array)
				{
					StringBuilder sb = new StringBuilder();
					using(JsonFx.Json.JsonWriter jsonWriter = new JsonFx.Json.JsonWriter(sb, new JsonFx.Json.JsonWriterSettings{PrettyPrint = true}))
						jsonWriter.Write(this.jsonObject);
					this.jsonPrettyString = sb.ToString();
				}
				else
					this.jsonPrettyString = this.jsonObject.ToString();
			}
			return this.jsonPrettyString;
		}
       
		/// <summary>
		/// Returns the value as a bool
		/// </summary>
		public bool AsBool()
		{
			return SafeGetValue<bool>("",false);
		}

		/// <summary>
		/// Returns the value as int
		/// </summary>
		public int AsInt()
		{
			return SafeGetValue<int>("",0);
		}

		/// <summary>
		/// Returns the value as string
		/// </summary>
		public string AsString()
		{
			return SafeGetValue<string>("",null);
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return ((System.Collections.Generic.IEnumerable<JsonValue>)this).GetEnumerator();
		}

		/// <summary>
		/// Returns an enumerator that steps through the collection.
		/// </summary>
		public System.Collections.Generic.IEnumerator<JsonValue> GetEnumerator()
		{
			if(jsonObject is Dictionary<string, object>)
				return ((Dictionary<string, object>)jsonObject).Values.Select(v => new JsonValue(v)).GetEnumerator();

			if(jsonObject is object[])
				return ((object[])jsonObject).Select(v => new JsonValue(v)).GetEnumerator();

			return Enumerable.Empty<JsonValue>().GetEnumerator();
		}

		/// <summary>
		/// Gets a <see cref="Ixtarex.Engine.JsonValue"/> by key.
		/// </summary>
		public JsonValue GetValue(string Key)
		{
			Dictionary<string, object> dictionary;
			object result;
			
			if(TryGetValue<Dictionary<string, object>>(out dictionary) && dictionary.TryGetValue(Key, out result))
				return new JsonValue(result) { storeInParent = value => dictionary[Key] = value };
			
			// Missing keys and non-object values return the shared Empty instance. Has relies on a
			// reference comparison with it.
			return Empty;
		}
		
		/// <summary>
		/// Returns the keys from within the given JsonValue object
		/// </summary>
		public Dictionary<string, object>.KeyCollection Keys()
		{
			Dictionary<string, object> dictionary;
			
			if(TryGetValue<Dictionary<string, object>>(out dictionary))
				return dictionary.Keys;
			
			// Returns null rather than an empty collection when this is not a JSON object.
			return null;
		}
		
		/// <summary>
		/// Returns true if this value is an object with a key containing the given expression.
		/// </summary>
		public bool HasKeyContain(string expression)
		{
			Dictionary<string, object> dictionary;
			if (TryGetValue<Dictionary<string, object>>(out dictionary))
			{
				// string.Contains is an ordinal, case-sensitive substring test.
				if(dictionary.Keys.FirstOrDefault(X => X.Contains(expression)) != null)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns a <see cref="Ixtarex.Engine.JsonValue"/> by key.
		/// </summary>
		public JsonValue this[string key] {
			get {
				return GetValue (key);
					}
			set {
				if(Has<Dictionary<string, object>>())
				{
					var this_dict = jsonObject as Dictionary<string, object>;
					// Stores the unwrapped object, not the JsonValue. A null argument stores a
					// JSON null.
					this_dict[key] = value != null ? value.jsonObject : null;
					ResetInternalStrings();
				}
				else
				{
					throw new JsonValueException("JsonValue is not a JSON object");
				}
			}
		}

		/// <summary>
		/// Returns a <see cref="Ixtarex.Engine.JsonValue"/> at the given index, if the value is a Json array.
		/// </summary>
		public JsonValue GetValueAtIndex(int index)
		{
			Dictionary<string, object> dictionary;
			
			if(TryGetValue<Dictionary<string, object>>(out dictionary))
				return new JsonValue(dictionary.ElementAt(index).Value);
			
			Array array;
			
			if(TryGetValue<Array>(out array))
				return new JsonValue(array.GetValue(index)) { storeInParent = value => array.SetValue(value, index) };
			
			return Empty;
		}

		/// <summary>
		/// Sets a <see cref="Ixtarex.Engine.JsonValue"/> at the given index, if the value is a Json array.
		/// </summary>
		public void SetValueAtIndex(int index, JsonValue value)
		{
			Array array;
			if(TryGetValue<Array>(out array))
			{
				array.SetValue(value.jsonObject, index);
				ResetInternalStrings();
			}
			else
				throw new JsonValueException("JsonValue is not an JSON array");
		}

		/// <summary>
		/// Returns a <see cref="Ixtarex.Engine.JsonValue"/> at a given index, if the value is a Json array.
		/// </summary>
		public JsonValue this[int index] 
		{
			get {
				return GetValueAtIndex(index);
			}
			set {
				SetValueAtIndex(index, value);
			}
		}

		/// <summary>
		/// Adds the given JSON <code>value</code> to the Json array JsonValue object. Throws an exception if the JsonValue object is not a Json array.
		/// </summary>
		public void Add(JsonValue value)
		{
			Array array;
			if(TryGetValue<Array>(out array))
			{
				List<object> list = array.Cast<object>().ToList();
				list.Add(value != null ? value.jsonObject : null);
				// This wrapper is rebound to a new object[], which is also stored in the parent
				// object or array it was read from. Null entries already in the array are carried
				// over.
				jsonObject = list.ToArray();
				if(storeInParent != null)
					storeInParent(jsonObject);
				ResetInternalStrings();
			}
			else
				throw new JsonValueException("JsonValue is not an JSON array");
		}

		/// <summary>
		/// Adds the given object to the Json array JsonValue object. Throws an exception if the JsonValue object is not a Json array.
		/// </summary>
		public void Add(object value)
		{
			Array array;
			if(TryGetValue<Array>(out array))
			{
				List<object> list = array.Cast<object>().ToList();
				list.Add(value);
				jsonObject = list.ToArray();
				if(storeInParent != null)
					storeInParent(jsonObject);
				ResetInternalStrings();
			}
			else
				throw new JsonValueException("JsonValue is not an JSON array");
		}

		/// <summary>
		/// Returns true if the JsonValue has a value for the given key.
		/// </summary>
		public bool Has(string key = "")
		{
			// A key that is present with a null value still counts, because it gets its own
			// wrapper.
			return GetValue(key) != Empty;
		}

		/// <summary>
		/// Returns true if the JsonValue is of the specified type.
		/// </summary>
		public bool Has<TYPE>(string key = "")
		{
			if(key.Length > 0)
				return GetValue(key).Has<TYPE>();
			else
				if(jsonObject is TYPE)
					return true;
			return false;
		}
		
		/// <summary>
		/// Merges contents of another JSON into itself. Treats objects at the very top level. Does not explore recursively.
		/// </summary>
		public void Merge(JsonValue other)
		{
			// other must be a JSON object, since Keys() returns null otherwise. This value must be
			// one too, or the setter throws. Values are shared by reference, not copied.
			foreach(string key in other.Keys())
				this [key] = other.GetValue(key);
		}

		/// <summary>
		/// Returns the actual underlying type for this JsonValue.
		/// </summary>
		public TYPE GetValue<TYPE>(string key = "")
		{
			if(key.Length > 0)
				return GetValue(key).GetValue<TYPE>();
			else
				if(jsonObject is TYPE)
					return (TYPE)jsonObject;
			
			throw new JsonValueException("Invalid type conversion conversion");
		}

		/// <summary>
		/// Attemps to get the underlying type for this JsonValue. Returns true if successful.
		/// </summary>
		public bool TryGetValue<TYPE>(out TYPE objectToGet, string key = "")
		{
			if(key.Length > 0)
				return GetValue(key).TryGetValue<TYPE>(out objectToGet);
			
			if(jsonObject is TYPE)
				{
				objectToGet = (TYPE)jsonObject;
					return true;
				}
			else
			{
				if (jsonObject is System.IConvertible)
				{
					try
					{
						// Falls back to IConvertible with the invariant culture. For example, the
						// string "42" read as int succeeds. Conversion failures are swallowed and
						// reported as false.
						var temp = ((System.IConvertible)jsonObject).ToType(typeof(TYPE), System.Globalization.CultureInfo.InvariantCulture);
						if (temp != null)
						{
							objectToGet = (TYPE)temp;
							return true;
						}
					}
					catch
					{ /*passthru*/ }
				}
			}
			
			objectToGet = default(TYPE);
			return false;
		}

		/// <summary>
		/// Returns the value of the key, with a fallback if the value doesn't exist or is of the wrong type.
		/// </summary>
		public TYPE SafeGetValue<TYPE>(string key = "", TYPE defaultVal = default(TYPE))
		{
			TYPE objectToGet;
			if(TryGetValue<TYPE>(out objectToGet, key))
				return objectToGet;
			else
				return defaultVal;
		}

		/// <summary>
		/// Returns true if the underlying object is null.
		/// </summary>
		public bool IsNull()
		{
			return jsonObject == null;
		}

		/// <summary>
		/// Returns true if the JsonValue is an instance of a JSON Object.
		/// </summary>
		public bool IsObject()
		{
			return jsonObject is Dictionary<string, object>;
		}

		/// <summary>
		/// Returns true if the JsonValue is an instance of a JSON Array.
		/// </summary>
		public bool IsArray()
		{
			return jsonObject is Array;
		}

		/// <summary>
		/// Returns true if the JsonValue is an instance of a Int.
		/// </summary>
		public bool IsInt()
		{
			return jsonObject is int;
		}
		
		/// <summary>
		/// Returns true if the JsonValue is an instance of a Boolean.
		/// </summary>
		public bool IsBool()
		{
			return jsonObject is bool;
		}

		/// <summary>
		/// Returns true if the JsonValue is an instance of a String.
		/// </summary>
		public bool IsString()
		{
			return jsonObject is string;
		}

		private static JsonValue emptyInstance = new JsonValue();

		/// <summary>
		/// Returns a shared static copy of an empty JsonValue. Should be used instead of "null" to make code clearer if a value intentionally needed to be null.
		/// </summary>
		public static JsonValue Empty
		{
			get
			{
				return emptyInstance;
			}
		}

		/// <summary>
		/// Constructs an empty Json object.
		/// </summary>
		public JsonValue()
		{
			jsonObject = null;
		}

		private void ResetInternalStrings()
		{
			this.jsonString = null;
			this.jsonPrettyString = null;
		}

		/// <summary>
		/// Returns true if the Json of this object is equivalent to the given object.
		/// </summary>
		public override bool Equals(object obj)
		{
			JsonValue other = obj as JsonValue;
			if(other != null)
			{
				if(this.IsNull() && other.IsNull())
					return true;
				else
				if(!this.IsNull() && !other.IsNull()
					&& (this.jsonObject.GetType() == other.jsonObject.GetType()))
				{
					if(this.IsObject())
					{
						Dictionary<string, object> thisDict = this.GetValue<Dictionary<string, object>>();
						Dictionary<string, object> otherDict = other.GetValue<Dictionary<string, object>>();
						// A count mismatch falls through to false.
						if(thisDict.Count == otherDict.Count)
						{
							foreach(string key in thisDict.Keys)
							{
								if(!otherDict.ContainsKey(key) || !(this[key].Equals(other[key])))
									return false;
							}
							return true;
						}
					}
					else
						if(this.IsArray())
						{
							Array thisDict = this.GetValue<Array>();
							Array otherDict = other.GetValue<Array>();
							if(thisDict.Length == otherDict.Length)
							{
								for(int i = 0; i < thisDict.Length; ++i)
								{
									if(!this[i].Equals(other[i]))
										return false;
								}
								return true;
							}
						}
						else
							return jsonObject.Equals(other.jsonObject);
				}
			}
			return false;
		}

		/// <summary>
		/// Creates a <see cref="Ixtarex.Engine.JsonValue"/> by parsing the given JSON string.
		/// </summary>
		public static JsonValue FromJSONString(string jsonString)
		{
			return new JsonValue(JsonFx.Json.JsonReader.Deserialize(jsonString));
		}

		#endregion
	}
}

namespace Ixtarex.Engine
{
	using System;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;

	/// <summary>
/// Various linq extensions for engine specific structures
/// </summary>
public static class LinqExtensions
{
	/// <summary>
	/// Average function for sets of vectors
	/// </summary>
	public static Vector3 Average(this IEnumerable<global::Ixtarex.Engine.Vector3> source)
	{
		int count = 0;
		Vector3 sum = Vector3.Zero;
		// With an empty source, count stays 0 and the factor 1.0f/count becomes positive infinity.
		// Nothing throws.
		foreach(Vector3 vector in source)
		{
			sum += vector;
			++count;
		}
		
		// sum * 1/count => division is expensive so we turn it into a single reciprocal computation and a multiplication
		return (1.0f/count) * sum;
	}
	
	/// <summary>
	/// Average function for projected selectors of vectors
	/// </summary>
	public static Vector3 Average<TSource>(this IEnumerable<TSource> source, Func<TSource,Vector3> selector)
	{
		int count = 0;
		Vector3 sum = Vector3.Zero;
		foreach(TSource elem in source)
		{
			sum += selector(elem);
			++count;
		}
		
		// sum * 1/count => division is expensive so we turn it into a single reciprocal computation and a multiplication
		return (1.0f/count) * sum;
	}
	
	/// <summary>
	/// Unloads elements from a given list up to a maximum number of elements
	/// by moving them into another list.
	/// </summary>
	/// <typeparam name="TSource">the source type</typeparam>
	/// <param name="dest">the destination list</param>
	/// <param name="source">the source list</param>
	/// <param name="destMaxCount">the maximum number of elements in the destination list</param>
	/// <returns>the number of elements moved</returns>
	public static int Transfill<TSource> (this List<TSource> dest, List<TSource> source, int destMaxCount)
	{
		// n is negative when dest already holds destMaxCount or more elements; the loop then does
		// nothing and 0 is returned. Example: dest count 3, max 5 and source count 10 give n = 2.
		int n = GameMath.Min(destMaxCount - dest.Count, source.Count);
		
		for(int i = 0; i < n; ++i)
		{ // move elements
			// Taking from the front preserves source order. Each RemoveAt(0) shifts the remaining
			// elements down.
			dest.Add (source[0]);
			source.RemoveAt(0);
			
		}
		
		return n < 0 ? 0 : n;
	}
	
	/// <summary>
	/// Fills a List<TSource> with a number of identical elements.
	/// </summary>
	/// <returns>the list of elements</returns>
	/// <param name="obj">the element to repeat</param>
	/// <param name="repeatTimes">the number of times to repeat</param>
	/// <typeparam name="TSource">the source type</typeparam>
	public static List<TSource> Repeat<TSource> (this TSource obj, int repeatTimes)
	{
		// A negative repeatTimes makes the List constructor throw ArgumentOutOfRangeException. For
		// reference types, every entry is the same instance.
		List<TSource> ret = new List<TSource>(repeatTimes);
		for(int i = 0; i < repeatTimes; ++i)
		{
			ret.Add (obj);
		}
		return ret;
	}
	
	/// <summary>
	/// Randomly sorts a list.
	/// </summary>
	public static void Shuffle<T>(this IList<T> list, FastRandom random)
	{
		int n = list.Count;
		while(n > 1)
		{
			n--;
			// Fisher–Yates shuffle. It relies on Next(n+1) returning a value in 0..n, so that
			// every position up to n can be picked.
			int k = random.Next(n+1);
			T value = list[k];
			list[k] = list [n];
			list [n] = value;
		}
	}
	
	private static MatchEvaluator appendSpace = new MatchEvaluator(match => match.Value + " ");	
	
	/// <summary>
	/// Converts a string in PascalCase to a space-separated human readable string.
	/// </summary>
	/// <param name="str">the string in PascalCase</param>
	/// <returns>the converted string</returns>
	public static string PascalToHumanReadableString(this string str)
	{
		// Each match is a run of capitals followed by lowercase letters. Example: "PlayerHealth"
		// becomes "Player Health", and "HTTPServer" is a single match that stays as is. A
		// lowercase prefix stays joined, so "myValue" comes back as "myValue".
		Regex rgx = new Regex("([A-Z]+[a-z]+)");
		string result = rgx.Replace(str, appendSpace);
		
		// Only the single trailing space added after the last match is removed.
		return result.EndsWith(" ") ? result.Substring(0, result.Length-1) : result;
	}
}
}
