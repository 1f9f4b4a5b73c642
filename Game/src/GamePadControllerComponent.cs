using System;
using Ixtarex.Engine;

namespace Game
{
	/// <summary>
	/// Follows the gamepad: tells when one is connected or removed, and moves a screen cursor with
	/// the D-pad. The cursor position is a screen ratio (0..1 on each axis); while it stands on an
	/// edge, isBorderX / isBorderY give the side (-1 or 1), which the camera scrolls towards.
	/// While ZoomState is not ZOOM_NONE, zoomModeTouch1/2 are two touches around the cursor that
	/// move apart (ZOOM_IN) or together (ZOOM_OUT), which the camera reads as a pinch.
	/// </summary>
	[Component("Game Specific/Input/Gamepad Controller", false)]
	public class GamePadControllerComponent : Component
	{
		public enum MapZoomState
		{
			ZOOM_NONE,
			ZOOM_IN,
			ZOOM_OUT,
		}

		public class GamepadControllerEnableArgs : EventArgs
		{
			public bool Enabled { get; set; }
			public bool Extended { get; set; }
		}

		public class GameCursor
		{
			public ASCharacter cursorGfx;
			public Vector2 pos = new Vector2(0.5f, 0.5f);
			public int isBorderX;
			public int isBorderY;
		}

		public GameCursor gameCursor = new GameCursor();
		public Vector2 zoomModeTouch1;
		public Vector2 zoomModeTouch2;
		public bool isEnabled;

		/// <summary>
		/// Screen ratio the cursor crosses in one second with the D-pad held.
		/// </summary>
		public float CursorSpeed { get; set; }

		/// <summary>
		/// Screen ratio the two zoom touches move apart or together in one second.
		/// </summary>
		public float ZoomSpeed { get; set; }

		public MapZoomState ZoomState { get; set; }

		/// <summary>
		/// World units a second the camera moves with the right stick pushed all the way.
		/// </summary>
		public float CameraMoveSpeedRatio { get; set; }

		/// <summary>
		/// True while a menu has the gamepad's focus, so the stick does not move the camera.
		/// </summary>
		public bool IsInMenu { get; set; }

		public bool UsingGamePad
		{
			get { return isEnabled; }
		}

		public Vector2 GetRightAnalogStickVector()
		{
			return InputManager.GetRightAnalogStickValues();
		}

		public event EventHandler<GamepadControllerEnableArgs> OnGamepadControllerEnable;

		public GamePadControllerComponent()
		{
			CursorSpeed = 0.5f;
			ZoomSpeed = 0.25f;
		}

		public override void OnUpdate()
		{
			base.OnUpdate();

			bool connected = InputManager.IsGamePadConected();
			if (connected != isEnabled)
			{
				isEnabled = connected;
				if (gameCursor.cursorGfx != null)
					gameCursor.cursorGfx.IsVisible = connected;
				if (OnGamepadControllerEnable != null)
					OnGamepadControllerEnable(this, new GamepadControllerEnableArgs() { Enabled = connected, Extended = InputManager.IsExtended() });
			}

			if (!isEnabled)
			{
				ZoomState = MapZoomState.ZOOM_NONE;
				return;
			}

			float seconds = Scene.DeltaTime.Seconds;
			Vector2 dpad = InputManager.GetDPadValues();
			Vector2 pos = gameCursor.pos + dpad * (CursorSpeed * seconds);
			pos = new Vector2(GameMath.Clamp(pos.X, 0.0f, 1.0f), GameMath.Clamp(pos.Y, 0.0f, 1.0f));
			gameCursor.pos = pos;
			gameCursor.isBorderX = pos.X <= 0.0f ? -1 : (pos.X >= 1.0f ? 1 : 0);
			gameCursor.isBorderY = pos.Y <= 0.0f ? -1 : (pos.Y >= 1.0f ? 1 : 0);
			if (gameCursor.cursorGfx != null)
				gameCursor.cursorGfx.ScreenPosition = pos;

			if (ZoomState == MapZoomState.ZOOM_NONE)
			{
				zoomModeTouch1 = pos;
				zoomModeTouch2 = pos;
			}
			else
			{
				float step = (ZoomState == MapZoomState.ZOOM_IN ? 1.0f : -1.0f) * ZoomSpeed * seconds;
				zoomModeTouch1 -= new Vector2(step, 0.0f);
				zoomModeTouch2 += new Vector2(step, 0.0f);
			}
		}
	}
}
