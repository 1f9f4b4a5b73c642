/*
 * Exposes input state held by the native nativeengine library to managed code through P/Invoke.
 * Each public static method forwards its arguments to a same-named cdecl export and returns the
 * result unchanged. Queries that produce a structure pass the address of a stack local for the
 * native side to fill. The three touch properties build arrays by first asking for the slot count
 * and then reading each slot by index. The class has no fields, so all touch, keyboard, mouse and
 * gamepad state lives in the native library, along with whatever the event and reset calls change.
 */
namespace Ixtarex.Engine
{
	/// <summary>
	/// Only static members are used; an instance holds no data, so every caller shares the single
	/// native input state.
	/// </summary>
	public class InputManager
	{
		/// <summary>
		/// Each extern binds to an export of nativeengine by its method name using the cdecl
		/// convention. A missing library or export surfaces as DllNotFoundException or
		/// EntryPointNotFoundException at the first call, not when the class loads.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void InputManager_Reset();

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void InputManager_ReleaseFlashTouch(int touchId);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void InputManager_LockTouchToFlash(ulong touchId);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern int InputManager_GetMaxTouches();

		/// <summary>
		/// The native side writes one touch record into the buffer at ret. That buffer is a managed
		/// touch struct, so the native record must match its layout field for field.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void InputManager_GetTouch(int index, System.IntPtr ret);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void InputManager_LockTouch(ulong touchId);

		/// <summary>
		/// Bool parameters marked U1 cross as a single byte, so the native function must take a
		/// one-byte boolean. Without the attribute, P/Invoke would pass the default four-byte Win32
		/// BOOL.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void InputManager_KeyboardEvent([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool pressed, int key);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void InputManager_MouseMoveEvent(int X, int Y);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void InputManager_MousePressEvent([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool pressed, int buttonId, int X, int Y);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void InputManager_TouchMoveEvent(int Id, int X, int Y);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void InputManager_TouchPressEvent(int Id, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool pressed, int X, int Y);

		/// <summary>
		/// Returns every slot, disabled ones included, so the array length equals GetMaxTouches()
		/// at the moment of the call. A count of 0 gives an empty array, and a negative count makes
		/// the array allocation throw OverflowException.
		/// </summary>
		public static InputManager.touch[] AllTouches
		{
			get
			{
				int maxTouches = InputManager.GetMaxTouches();
				InputManager.touch[] array = new InputManager.touch[maxTouches];
				// Each slot costs its own native call, and the count is read before any slot. The
				// array is therefore assembled from separate reads, not taken from one snapshot
				// made by this wrapper.
				for (int i = 0; i < maxTouches; i++)
				{
					array[i] = InputManager.GetTouch(i);
				}
				return array;
			}
		}

		/// <summary>
		/// Keeps only slots whose enabled flag is set; the List grows as needed and is copied to an
		/// exact-size array at the end. Example: with 4 slots where slots 0 and 2 are enabled and
		/// only slot 2 is touched, this returns two entries and PressedTouches returns one.
		/// </summary>
		public static InputManager.touch[] ActiveTouches
		{
			get
			{
				System.Collections.Generic.List<InputManager.touch> list = new System.Collections.Generic.List<InputManager.touch>();
				int maxTouches = InputManager.GetMaxTouches();
				for (int i = 0; i < maxTouches; i++)
				{
					InputManager.touch touch = InputManager.GetTouch(i);
					if (touch.enabled)
					{
						list.Add(touch);
					}
				}
				return list.ToArray();
			}
		}

		/// <summary>
		/// Stricter than ActiveTouches. A slot must be both enabled and touched, so a slot
		/// reporting touched while disabled is left out.
		/// </summary>
		public static InputManager.touch[] PressedTouches
		{
			get
			{
				System.Collections.Generic.List<InputManager.touch> list = new System.Collections.Generic.List<InputManager.touch>();
				int maxTouches = InputManager.GetMaxTouches();
				for (int i = 0; i < maxTouches; i++)
				{
					InputManager.touch touch = InputManager.GetTouch(i);
					if (touch.enabled && touch.touched)
					{
						list.Add(touch);
					}
				}
				return list.ToArray();
			}
		}

		/// <summary>
		/// Only forwards the call; which input state is cleared is decided entirely on the native
		/// side.
		/// </summary>
		public static void Reset()
		{
			InputManager.InputManager_Reset();
		}

		public static void ReleaseFlashTouch(int touchId)
		{
			InputManager.InputManager_ReleaseFlashTouch(touchId);
		}

		public static void LockTouchToFlash(ulong touchId)
		{
			InputManager.InputManager_LockTouchToFlash(touchId);
		}

		public static int GetMaxTouches()
		{
			return InputManager.InputManager_GetMaxTouches();
		}

		/// <summary>
		/// Starts from default(touch), where numbers are 0 and flags are false, so any field the
		/// native call leaves unwritten reads as zero. The index is not range-checked here, so the
		/// caller must keep it within 0 to GetMaxTouches()-1, as the three properties above do.
		/// </summary>
		public static unsafe InputManager.touch GetTouch(int index)
		{
			InputManager.touch result = default(InputManager.touch);
			// result is a local on the stack, which the garbage collector never moves, so taking
			// its address needs no pinning. The pointer is valid only until this method returns,
			// after which the filled struct is returned by value.
			System.IntPtr ptr = new System.IntPtr(&result);
			InputManager.InputManager_GetTouch(index, ptr);
			return result;
		}

		public static void LockTouch(ulong touchId)
		{
			InputManager.InputManager_LockTouch(touchId);
		}

		/// <summary>
		/// The event methods from here through TouchPressEvent push input into the native library
		/// instead of reading it. Keys, button ids, touch ids and coordinates pass through as plain
		/// ints, with no conversion or validation in managed code.
		/// </summary>
		public static void KeyboardEvent([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool pressed, int key)
		{
			InputManager.InputManager_KeyboardEvent(pressed, key);
		}

		public static void MouseMoveEvent(int X, int Y)
		{
			InputManager.InputManager_MouseMoveEvent(X, Y);
		}

		public static void MousePressEvent([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool pressed, int buttonId, int X, int Y)
		{
			InputManager.InputManager_MousePressEvent(pressed, buttonId, X, Y);
		}

		public static void TouchMoveEvent(int Id, int X, int Y)
		{
			InputManager.InputManager_TouchMoveEvent(Id, X, Y);
		}

		public static void TouchPressEvent(int Id, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool pressed, int X, int Y)
		{
			InputManager.InputManager_TouchPressEvent(Id, pressed, X, Y);
		}

		/// <summary>
		/// The keyboard queries below take an int code, kc. Its meaning and valid range are defined
		/// only by the native library.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern int InputManager_GetDownCount(int kc);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern int InputManager_GetUpCount(int kc);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		private static extern bool InputManager_IsDown(int kc);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		private static extern bool InputManager_IsUp(int kc);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		private static extern bool InputManager_WasPressed(int kc);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		private static extern bool InputManager_WasReleased(int kc);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		private static extern bool InputManager_IsKeyboardVisible();

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void InputManager_ShowKeyboard([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool action);

		/// <summary>
		/// Returns the native int as is; this wrapper adds no counting or resetting of its own.
		/// </summary>
		public static int GetDownCount(int kc)
		{
			return InputManager.InputManager_GetDownCount(kc);
		}

		public static int GetUpCount(int kc)
		{
			return InputManager.InputManager_GetUpCount(kc);
		}

		public static bool IsDown(int kc)
		{
			return InputManager.InputManager_IsDown(kc);
		}

		public static bool IsUp(int kc)
		{
			return InputManager.InputManager_IsUp(kc);
		}

		/// <summary>
		/// IsDown, IsUp, WasPressed and WasReleased are four separate native queries. None is
		/// derived from another here, so IsUp is not computed as !IsDown on the managed side.
		/// </summary>
		public static bool WasPressed(int kc)
		{
			return InputManager.InputManager_WasPressed(kc);
		}

		public static bool WasReleased(int kc)
		{
			return InputManager.InputManager_WasReleased(kc);
		}

		/// <summary>
		/// The returned bool comes back as a single byte because of the U1 return attribute on the
		/// import.
		/// </summary>
		public static bool IsKeyboardVisible()
		{
			return InputManager.InputManager_IsKeyboardVisible();
		}

		/// <summary>
		/// Forwards the flag unchanged; the managed side keeps no record of it, so current
		/// visibility has to be read back through IsKeyboardVisible.
		/// </summary>
		public static void ShowKeyboard([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool action)
		{
			InputManager.InputManager_ShowKeyboard(action);
		}

		/// <summary>
		/// Uses the same out-buffer pattern as GetTouch, so the native position record must match
		/// Vector2's in-memory layout.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void InputManager_GetMousePos(System.IntPtr ret);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		private static extern bool InputManager_HasMouseMoved();

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern int InputManager_GetMouseDownCount(int kc);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern int InputManager_GetMouseUpCount(int kc);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern float InputManager_GetMouseWheel();

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		private static extern bool InputManager_IsMouseDown(int kc);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		private static extern bool InputManager_IsMouseUp(int kc);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		private static extern bool InputManager_WasMousePressed(int kc);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		private static extern bool InputManager_WasMouseReleased(int kc);

		/// <summary>
		/// A Vector2 stack local is filled through its address and returned by value. If the native
		/// call writes nothing, the result keeps its default value.
		/// </summary>
		public static unsafe Vector2 GetMousePos()
		{
			Vector2 result = default(Vector2);
			System.IntPtr ptr = new System.IntPtr(&result);
			InputManager.InputManager_GetMousePos(ptr);
			return result;
		}

		public static bool HasMouseMoved()
		{
			return InputManager.InputManager_HasMouseMoved();
		}

		/// <summary>
		/// The mouse button queries take an int button code named kc and pass it through unchanged,
		/// just as the keyboard queries do.
		/// </summary>
		public static int GetMouseDownCount(int kc)
		{
			return InputManager.InputManager_GetMouseDownCount(kc);
		}

		public static int GetMouseUpCount(int kc)
		{
			return InputManager.InputManager_GetMouseUpCount(kc);
		}

		/// <summary>
		/// Returns the native float as is, with no scaling, clamping or accumulation on this side.
		/// </summary>
		public static float GetMouseWheel()
		{
			return InputManager.InputManager_GetMouseWheel();
		}

		public static bool IsMouseDown(int kc)
		{
			return InputManager.InputManager_IsMouseDown(kc);
		}

		public static bool IsMouseUp(int kc)
		{
			return InputManager.InputManager_IsMouseUp(kc);
		}

		public static bool WasMousePressed(int kc)
		{
			return InputManager.InputManager_WasMousePressed(kc);
		}

		public static bool WasMouseReleased(int kc)
		{
			return InputManager.InputManager_WasMouseReleased(kc);
		}

		/// <summary>
		/// No EntryPoint is given, so each import name, including the Conected spelling, must equal
		/// the exported symbol exactly. Renaming an extern breaks its binding at the first call.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		private static extern bool InputManager_IsGamePadConected();

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void InputManager_SetGamePadConected([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool value);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		private static extern bool InputManager_IsGamePadButtonDown(int btn);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		private static extern bool InputManager_IsGamePadButtonUp(int btn);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		private static extern bool InputManager_IsGamePadButtonWasReleased(int btn);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		private static extern bool InputManager_IsGamePadButtonWasPressed(int btn);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern int InputManager_GetGamePadButtonDownCount(int kc);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern int InputManager_GetGamePadButtonUpCount(int kc);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void InputManager_GetDPadValues(System.IntPtr ret);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void InputManager_GetLeftAnalogStickValues(System.IntPtr ret);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void InputManager_GetRightAnalogStickValues(System.IntPtr ret);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void InputManager_SimulateTouchBeganOnCursor(System.IntPtr pos, int touchID);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void InputManager_SimulateTouchEndedOnCursor(System.IntPtr pos, int touchID);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void InputManager_SimulateTouchMovedOnCursor(System.IntPtr pos, int touchID);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern System.IntPtr InputManager_GetVendorName();

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		private static extern bool InputManager_IsExtended();

		public static bool IsGamePadConected()
		{
			return InputManager.InputManager_IsGamePadConected();
		}

		/// <summary>
		/// Forwards the value into native state; nothing is cached in managed code.
		/// </summary>
		public static void SetGamePadConected([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool value)
		{
			InputManager.InputManager_SetGamePadConected(value);
		}

		public static bool IsGamePadButtonDown(int btn)
		{
			return InputManager.InputManager_IsGamePadButtonDown(btn);
		}

		public static bool IsGamePadButtonUp(int btn)
		{
			return InputManager.InputManager_IsGamePadButtonUp(btn);
		}

		/// <summary>
		/// Both WasReleased and WasPressed for gamepad buttons are single native calls taking the
		/// int button code, with no managed logic.
		/// </summary>
		public static bool IsGamePadButtonWasReleased(int btn)
		{
			return InputManager.InputManager_IsGamePadButtonWasReleased(btn);
		}

		public static bool IsGamePadButtonWasPressed(int btn)
		{
			return InputManager.InputManager_IsGamePadButtonWasPressed(btn);
		}

		public static int GetGamePadButtonDownCount(int kc)
		{
			return InputManager.InputManager_GetGamePadButtonDownCount(kc);
		}

		public static int GetGamePadButtonUpCount(int kc)
		{
			return InputManager.InputManager_GetGamePadButtonUpCount(kc);
		}

		/// <summary>
		/// The D-pad and the two analog sticks all use the out-buffer pattern into a default
		/// Vector2, so each component stays 0 where the native side writes nothing.
		/// </summary>
		public static unsafe Vector2 GetDPadValues()
		{
			Vector2 result = default(Vector2);
			System.IntPtr ptr = new System.IntPtr(&result);
			InputManager.InputManager_GetDPadValues(ptr);
			return result;
		}

		public static unsafe Vector2 GetLeftAnalogStickValues()
		{
			Vector2 result = default(Vector2);
			System.IntPtr ptr = new System.IntPtr(&result);
			InputManager.InputManager_GetLeftAnalogStickValues(ptr);
			return result;
		}

		public static unsafe Vector2 GetRightAnalogStickValues()
		{
			Vector2 result = default(Vector2);
			System.IntPtr ptr = new System.IntPtr(&result);
			InputManager.InputManager_GetRightAnalogStickValues(ptr);
			return result;
		}

		/// <summary>
		/// pos is a by-value parameter, so &amp;pos points at this method's own copy on the stack.
		/// The native function may use the pointer only during the call, since it is invalid once
		/// the method returns.
		/// </summary>
		public static unsafe void SimulateTouchBeganOnCursor(Vector2 pos, int touchID)
		{
			System.IntPtr ptr = new System.IntPtr(&pos);
			InputManager.InputManager_SimulateTouchBeganOnCursor(ptr, touchID);
		}

		public static unsafe void SimulateTouchEndedOnCursor(Vector2 pos, int touchID)
		{
			System.IntPtr ptr = new System.IntPtr(&pos);
			InputManager.InputManager_SimulateTouchEndedOnCursor(ptr, touchID);
		}

		public static unsafe void SimulateTouchMovedOnCursor(Vector2 pos, int touchID)
		{
			System.IntPtr ptr = new System.IntPtr(&pos);
			InputManager.InputManager_SimulateTouchMovedOnCursor(ptr, touchID);
		}

		/// <summary>
		/// Hands back the raw native pointer without reading or freeing it. Turning it into a
		/// string and deciding who owns the memory are left to the caller.
		/// </summary>
		public static System.IntPtr GetVendorName()
		{
			return InputManager.InputManager_GetVendorName();
		}

		/// <summary>
		/// Forwards to the native flag; the result is marshaled back as a one-byte bool.
		/// </summary>
		public static bool IsExtended()
		{
			return InputManager.InputManager_IsExtended();
		}

		/// <summary>
		/// The native code writes raw bytes into this struct through a pointer, so its default
		/// sequential field order, field sizes and padding must match the native record. Adding,
		/// removing or reordering a field breaks every read made by GetTouch.
		/// </summary>
		public struct touch
		{
			/// <summary>
			/// A 64-bit id, matching the ulong parameter that LockTouch and LockTouchToFlash take.
			/// </summary>
			public ulong touchId;

			public Vector2 pos;

			public float force;

			/// <summary>
			/// Through a pointer each bool here occupies one byte in memory, whatever the MarshalAs
			/// attribute says; the attribute applies only when the struct itself is marshaled.
			/// Together with enabled, this flag selects entries for PressedTouches.
			/// </summary>
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			public bool touched;

			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			public bool locked;

			/// <summary>
			/// Gates both ActiveTouches and PressedTouches, while AllTouches still includes slots
			/// where it is false.
			/// </summary>
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			public bool enabled;
		}
	}
}
