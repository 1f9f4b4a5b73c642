/*
 * Pans and zooms a camera from touch, right-mouse and gamepad input, and keeps it inside a
 * rectangle given in box coordinates. Box coordinates are a frame built from the camera's
 * horizontal right and front axes. OnStart records the camera's start pose and derives those axes;
 * InitializeActive then enables the object only when the current phase calls for it. Each OnUpdate
 * tracks up to two locked finger ids, zooms when two inputs are active, runs one movement mode
 * (edge follow of TargetObject, gamepad cursor edge scroll, drag with release inertia, or right
 * stick), and clamps the result. Finger ids, the last touches, drag speed and zoom history are
 * fields shared across frames and cleared by Reset.
 */
using System.Collections.Generic;
using System.Linq;
using JsonFx.Json;
using Ixtarex.Engine;
using Ixtarex.Sequences;

namespace Game
{
	[Component("Game Specific/Camera/Camera Controls", false)]
	[Scriptable]
	public class CameraControlsComponent : Component
	{
		public PhaseComponent.Phase ControlledPhase { get; set; }
		public bool UseForScoutAndVisit { get; set; }

		public GameObject Camera { get; set; }

		public float CameraDecelerationSpeed { get; set; }

		/// <summary>
		/// Screen-ratio rectangle used for edge scrolling; a band ObjectEdgeLimit wide just inside
		/// each edge is the scroll area.
		/// </summary>
		public Vector2 DragZoneMin { get; set; }
		public Vector2 DragZoneMax { get; set; }

		/// <summary>
		/// Camera limits in box coordinates: X runs along defaultCameraRight and Z along
		/// defaultCameraFront; Y is never read.
		/// </summary>
		public Vector3 MinCamera { get; set; }
		public Vector3 MaxCamera { get; set; }

		/// <summary>
		/// Field of view limits in degrees, X the narrowest and Y the widest; zoom may overshoot
		/// them by CameraExtraBufferMinY below and CameraExtraBufferMaxY above.
		/// </summary>
		public Vector2 FovMinMax { get; set; }

		/// <summary>
		/// Box-coordinate overshoot allowed past MinCamera/MaxCamera while dragging with inertia or
		/// moving with the right stick.
		/// </summary>
		public float CameraExtraBufferX { get; set; }
		public float CameraExtraBufferMinY { get; set; }
		public float CameraExtraBufferMaxY { get; set; }
		public float CameraExtraBufferZ { get; set; }

		public float CameraZoomSpeed { get; set; }

		public Vector2 RecenterSpeed { get; set; }

		public float MinReleasedSpeedForRecenter { get; set; }

		private GameObject _targetObject;
		/// <summary>
		/// Changing the target clears drag, inertia and finger state so nothing left over from the
		/// previous target moves the camera; setting the same object again does not.
		/// </summary>
		public GameObject TargetObject
		{
			get
			{
				return _targetObject;
			}
			set
			{
				if(_targetObject != value)
				{
					_targetObject = value;
					Reset();
				}
			}
		}

		/// <summary>
		/// Maps the current FOV through the cotangent of its half angle, giving 0 at FovMinMax.Y
		/// and 1 at FovMinMax.X. With the defaults, cot(17.5°)≈3.17 and cot(4°)≈14.30, so the ratio
		/// is not linear in degrees. FOVs inside the extra buffers give values outside 0..1.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public float ZoomRatio
		{
			get
			{
				float maxZoomInTan = 1.0f / GameMath.Tan(Angle.FromDegrees(FovMinMax.Y) / 2.0f);
				float maxZoomOutTan = 1.0f / GameMath.Tan(Angle.FromDegrees(FovMinMax.X) / 2.0f);
				float currentZoomTan = 1.0f / GameMath.Tan(Scene.MainCamera.FOV / 2.0f);
				return (currentZoomTan - maxZoomInTan) / (maxZoomOutTan - maxZoomInTan);
			}
		}

		/// <summary>
		/// Used only as a flag: 0 means the next touch starts a new gesture, 1 means one is in
		/// progress.
		/// </summary>
		float touchTimer = 0.0f;
		bool cameraMoveTouched = false;

		int lastNumTouches = 0;

		/// <summary>
		/// Up to the last five per-frame drag offsets, used to estimate release speed.
		/// </summary>
		Queue<Vector3> lastCameraDragPositions = new Queue<Vector3>();

		/// <summary>
		/// Drag offset not yet applied; half is applied each frame and the other half carries over.
		/// </summary>
		Vector3 accumulatedDiff = Vector3.Zero;

		public float ObjectMinFollowSpeed { get; set; }
		public float ObjectMaxFollowSpeed { get; set; }
		public float ObjectEdgeLimit { get; set; }
		public float InsideDragZoneEdgeLimit { get; set; }

		/// <summary>
		/// While set, OnUpdate returns at once; see LockCameraControls.
		/// </summary>
		bool locked = false;

		/// <summary>
		/// Defaults cover the whole screen as the drag zone and allow 8 to 35 degrees of FOV.
		/// </summary>
		public CameraControlsComponent()
		{
			DragZoneMin = new Vector2(0.0f, 0.0f);
			DragZoneMax = new Vector2(1.0f, 1.0f);
			FovMinMax = new Vector2(8.0f, 35.0f);
			InsideDragZoneEdgeLimit = 0.0375f;
		}

		/// <summary>
		/// Needs Camera to be set, because the axis setup below reads Camera.Front and
		/// Camera.Right. It must run before any box conversion, since those conversions depend on
		/// the default axes.
		/// </summary>
		public override void OnStart()
		{
			base.OnStart();

			PhaseComponent.Phase currentPhase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;

			GameObject initialTargetPosition = GameObject;
			cameraStartPos = GameObject.WorldPosition;
			cameraStartRot = GameObject.WorldRotation;

			if(Camera != null)
			{
				currentCamera = Camera.GetComponent<CameraComponent>();
				cameraInterpolation = Camera.GetComponent<CameraInterpolationComponent>();
				initialTargetPosition = cameraInterpolation.InitialCameraTarget != null ? cameraInterpolation.InitialCameraTarget.GameObject : GameObject;
				cameraStartFOV = currentCamera.FOV;
			}

			if(initialTargetPosition != null)
			{
				// The axes are the camera's front and right with their vertical part removed,
				// renormalized, so box movement stays horizontal.
				defaultCameraPosition = initialTargetPosition.WorldPosition;
				defaultCameraFront = (Camera.Front - Vector3.Project(Camera.Front, Vector3.Up)).GetNormalized();
				defaultCameraUp = Camera.Front;
				defaultCameraRight = (Camera.Right - Vector3.Project(Camera.Right, Vector3.Up)).GetNormalized();
				// Scales the camera's front direction so its Y equals the target's height. For
				// example, target Y 10 and front Y -0.5 give -20 × front. This offset is the
				// origin of box space.
				defaultCameraTranslation = (defaultCameraPosition.Y / defaultCameraUp.Y) * defaultCameraUp;
			}

			InitializeActive();
		}

		/// <summary>
		/// Uses currentCamera and cameraInterpolation, which OnStart assigns, so it must be called
		/// after OnStart.
		/// </summary>
		public void InitializeActive()
		{
			Reset();

			PhaseComponent phase = Scene.GetGlobalComponent<PhaseComponent>();
			PhaseComponent.Phase currentPhase = phase.CurrentPhase;
			// Scouting and visiting override the phase match; in those phases only
			// UseForScoutAndVisit decides.
			bool isActive =
				(phase.IsScouting || phase.IsVisiting) ?
				UseForScoutAndVisit :
				(currentPhase == ControlledPhase);

			if(isActive)
			{
				GameObject.Enabled = true;

				Scene.MainCamera = currentCamera;
				GameObject.WorldPosition = cameraStartPos;
				GameObject.WorldRotation = cameraStartRot;
				currentCamera.FOV = cameraStartFOV;

				// Restoring the start pose first means the move to the initial target begins from
				// the same place every time.
				if(cameraInterpolation.InitialCameraTarget != null)
					cameraInterpolation.MoveToCamera(cameraInterpolation.InitialCameraTarget);
			}
			else
			{				
				GameObject.Enabled = false;
			}
		}

		static bool showDebugLabel = false;
		static int debugLabelId = -1;

		/// <summary>
		/// The flag and label id are static, so one toggle affects every instance; turning it off
		/// removes the label at once, and OnUpdate creates it again when it is turned back on.
		/// </summary>
		public static void ToggleInputDebug(Scene scene)
		{
			showDebugLabel = !showDebugLabel;
			if(!showDebugLabel)
			{
				scene.GUI.RemoveLabel(debugLabelId);
				debugLabelId = -1;
			}

			GameObject gameplay = GameplaySceneExtentions.GetGameplay(scene);

			if (gameplay != null)
			{
				HUDComponent hud = gameplay.GetComponent<HUDComponent>();
				if (hud != null)
				{
					hud.DispatchEvent("TOGGLE_INPUT_DEBUGGING", new MultiReturn<bool>(showDebugLabel));
				}
			}
		}

		/// <summary>
		/// Draws the MinCamera/MaxCamera rectangle in the editor only.
		/// </summary>
		public override void OnEditorUpdate()
		{
			base.OnEditorUpdate();

			if(MainLoop.IsEditor)
			{
				DrawDebugBox();
			}
		}

		/// <summary>
		/// Order each frame: finger tracking, then zoom, then movement, then a hard clamp. Zoom and
		/// movement both read touchesThisFrame and the finger ids set here.
		/// </summary>
		public override void OnUpdate()
		{
			if(locked)
				return;

			// Input is ignored while CameraInterpolationComponent is moving the camera, so the two
			// never fight.
			if(cameraInterpolation != null && cameraInterpolation.Interpolating) return; 

			touchesThisFrame = InputManager.PressedTouches;
			bool reset = false;
			// ulong.MaxValue means no finger. A tracked id that is no longer pressed is dropped,
			// and the gesture restarts.
			if(firstFingerId != ulong.MaxValue && touchesThisFrame.Count(x => x.touchId == firstFingerId) == 0)
			{
				firstFingerId = ulong.MaxValue;
				reset = true;
			}
			if(secondFingerId != ulong.MaxValue && touchesThisFrame.Count(x => x.touchId == secondFingerId) == 0)
			{
				secondFingerId = ulong.MaxValue;
				reset = true;
			}
			if(reset)
			{
				touchTimer = 0;
				cameraMoveTouched = false;
				canMoveCamera = true;
				// If the first finger lifted, this frame is skipped so the remaining finger does
				// not cause a jump; the next frame adopts it as the first finger.
				if(firstFingerId == ulong.MaxValue)
				{
					return;
				}
			}		

			// A zero time step would zero every speed and divide the release-speed estimate by
			// zero.
			if(Scene.DeltaTime == Time.Zero) return;

			if(touchesThisFrame.Length == 0)
			{
				cameraMoveTouched = false;
				touchTimer = 0;
				canMoveCamera = true;
				firstFingerId = ulong.MaxValue;
				secondFingerId = ulong.MaxValue;
			}
			else
			{
				// Any touch cancels camera follow so the user takes over.
				if(cameraInterpolation != null)
					cameraInterpolation.StopFollow();

				if(touchesThisFrame.Length == 1)
				{
					secondFingerId = ulong.MaxValue;
				}

				// A finger other than the current second one becomes the first finger and is
				// locked in InputManager. The second finger is chosen the same way when two or
				// more touches exist.
				if(firstFingerId == ulong.MaxValue)
				{
					for(int i = 0; i < touchesThisFrame.Length; i++)
					{
						if(touchesThisFrame[i].touchId == secondFingerId) continue;
						firstFingerId = touchesThisFrame[i].touchId;
						InputManager.LockTouch(firstFingerId);
						break;
					}
				}
				if(touchesThisFrame.Length > 1 && secondFingerId == ulong.MaxValue)
				{
					for(int i = 0; i < touchesThisFrame.Length; i++)
					{
						if(touchesThisFrame[i].touchId == firstFingerId) continue;
						secondFingerId = touchesThisFrame[i].touchId;
						InputManager.LockTouch(secondFingerId);
						break;
					}
				}

				Vector2 firstTouchPos = touchesThisFrame.First(x => x.touchId == firstFingerId).pos;

				// On the first frame of a gesture, a start inside an edge band disables moving
				// until UpdateCameraMovement sees the target leave or reach that band.
				if(touchTimer == 0)
				{
					startTouchPos = firstTouchPos;
					if((startTouchPos.X > DragZoneMax.X - ObjectEdgeLimit && startTouchPos.X < DragZoneMax.X)
					   || (startTouchPos.X < DragZoneMin.X + ObjectEdgeLimit && startTouchPos.X > DragZoneMin.X)
					   || (startTouchPos.Y > DragZoneMax.Y - ObjectEdgeLimit && startTouchPos.Y < DragZoneMax.Y)
					   || (startTouchPos.Y < DragZoneMin.Y + ObjectEdgeLimit && startTouchPos.Y > DragZoneMin.Y))
					{
						canMoveCamera = false;
					}
				}

				touchTimer = 1.0f;
			}

			// Zoom history is reset whenever no zoom input is active. That way the next pinch or
			// right drag measures from its own first frame instead of an old distance.
			if(InputManager.IsMouseDown(MouseButton.Right) || touchesThisFrame.Length > 1 || (Scene.GetGlobalComponent<GamePadControllerComponent>() != null && Scene.GetGlobalComponent<GamePadControllerComponent>().ZoomState != GamePadControllerComponent.MapZoomState.ZOOM_NONE))
			{
				UpdateCameraZoom();
			}
			else
			{
				LastZoomDist = float.NaN;
			}

			UpdateCameraMovement();

			// Runs after movement on every frame, so any overshoot into the extra buffers allowed
			// by UpdateCameraMovement is clamped straight back.
			RecenterCameraWithoutBounceBackEffect();

			if(showDebugLabel)
			{
				if (debugLabelId == -1)
				{
					Scene.GUI.Enabled = true;
					debugLabelId = Scene.GUI.AddLabel("");
				}

				if (debugLabelId != -1)
				{					
					// Lists every touch as id, enabled, touched, locked and position, then the two
					// tracked ids.
					string text = "\n\n";
					foreach(InputManager.touch touch in InputManager.AllTouches)
					{
						text += "\n" + touch.touchId + " e" + (touch.enabled ? "1" : "0") + " t" + (touch.touched ? "1" : "0") + " l" + (touch.locked ? "1" : "0") + " pos " + touch.pos;
					}
					text += "\n f" + firstFingerId + " s" + secondFingerId;
					Scene.GUI.UpdateLabel(debugLabelId, text, 0.75f, Color.Black, new Color());
				}
			}
		}

		/// <summary>
		/// Hard clamp in box space, with X capped at 0.95 × MaxCamera.X; for example, MaxCamera.X
		/// 20 caps X at 19. Y is dropped, so the camera ends at the height of
		/// defaultCameraTranslation.
		/// </summary>
		private void RecenterCameraWithoutBounceBackEffect()
		{
			Vector3 cameraBoxPos = ConvertToBoxCoord(Camera.WorldPosition);
			cameraBoxPos.X = GameMath.Clamp(cameraBoxPos.X, MinCamera.X, MaxCamera.X * 0.95f);
			cameraBoxPos.Z = GameMath.Clamp(cameraBoxPos.Z, MinCamera.Z, MaxCamera.Z);

			Camera.WorldPosition = ConvertFromBoxCoord(cameraBoxPos);
		}

		/// <summary>
		/// Runs exactly one mode. With a TargetObject it scrolls when the target nears a drag-zone
		/// edge. Otherwise it scrolls from a gamepad cursor on a border, drags from touches with
		/// inertia after release, or pans with the right stick.
		/// </summary>
		public void UpdateCameraMovement()
		{
			if(TargetObject != null)
			{
				Vector2 objectScreenPos = Scene.MainCamera.WorldToScreenRatio(TargetObject.WorldPosition);

				Vector3 finalDiff = new Vector3();
				Vector3 camMoveOffRight = new Vector3();
				Vector3 camMoveOffForward = new Vector3();

				// Re-enables scrolling for a gesture that started in an edge band once the target
				// has moved inward out of that band or come within InsideDragZoneEdgeLimit of the
				// edge.
				if(canMoveCamera ||
					(startTouchPos.X > DragZoneMax.X - ObjectEdgeLimit && (objectScreenPos.X < DragZoneMax.X - ObjectEdgeLimit || objectScreenPos.X > DragZoneMax.X - InsideDragZoneEdgeLimit)) ||
					(startTouchPos.X < DragZoneMin.X + ObjectEdgeLimit && (objectScreenPos.X > DragZoneMin.X + ObjectEdgeLimit || objectScreenPos.X < DragZoneMin.X + InsideDragZoneEdgeLimit)) ||
					(startTouchPos.Y > DragZoneMax.Y - ObjectEdgeLimit && (objectScreenPos.Y < DragZoneMax.Y - ObjectEdgeLimit || objectScreenPos.Y > DragZoneMax.Y - InsideDragZoneEdgeLimit)) ||
					(startTouchPos.Y < DragZoneMin.Y + ObjectEdgeLimit && (objectScreenPos.Y > DragZoneMin.Y + ObjectEdgeLimit || objectScreenPos.Y < DragZoneMin.Y + InsideDragZoneEdgeLimit)))
				{
					canMoveCamera = true;
				}
			
				if(canMoveCamera)
				{
					if(objectScreenPos.X > DragZoneMax.X - ObjectEdgeLimit && objectScreenPos.X < DragZoneMax.X)
					{
						// Speed rises linearly across the band. For example, DragZoneMax.X 1,
						// ObjectEdgeLimit 0.1 and target X 0.95 give part 0.5, halfway between
						// ObjectMinFollowSpeed and ObjectMaxFollowSpeed.
						float part = (objectScreenPos.X - (DragZoneMax.X - ObjectEdgeLimit)) / ObjectEdgeLimit;
						camMoveOffRight = Scene.DeltaTime.Seconds * (ObjectMinFollowSpeed + part * (ObjectMaxFollowSpeed - ObjectMinFollowSpeed)) * defaultCameraRight;
					}
					else if(objectScreenPos.X < DragZoneMin.X + ObjectEdgeLimit && objectScreenPos.X > DragZoneMin.X)
					{
						float part = 1.0f - (objectScreenPos.X - DragZoneMin.X) / ObjectEdgeLimit;
						camMoveOffRight = Scene.DeltaTime.Seconds * (ObjectMinFollowSpeed + part * (ObjectMaxFollowSpeed - ObjectMinFollowSpeed)) * -defaultCameraRight;
					}

					// A high screen Y moves along -defaultCameraFront and a low one along
					// +defaultCameraFront.
					if(objectScreenPos.Y > DragZoneMax.Y - ObjectEdgeLimit && objectScreenPos.Y < DragZoneMax.Y)
					{
						float part = (objectScreenPos.Y - (DragZoneMax.Y - ObjectEdgeLimit)) / ObjectEdgeLimit;
						camMoveOffForward = Scene.DeltaTime.Seconds * (ObjectMinFollowSpeed + part * (ObjectMaxFollowSpeed - ObjectMinFollowSpeed)) * -defaultCameraFront;
					}
					else if(objectScreenPos.Y < DragZoneMin.Y + ObjectEdgeLimit && objectScreenPos.Y > DragZoneMin.Y)
					{
						float part = 1.0f - (objectScreenPos.Y - DragZoneMin.Y) / ObjectEdgeLimit;
						camMoveOffForward = Scene.DeltaTime.Seconds * (ObjectMinFollowSpeed + part * (ObjectMaxFollowSpeed - ObjectMinFollowSpeed)) * defaultCameraFront;
					}
				}

				// diff has length sqrt(r² + f²)/√2, so a diagonal move is the sum of both axes
				// scaled by 1/√2. For example, r = f = 1 sums to √2 and is set to 1.
				if(camMoveOffRight.LengthSq > 0.001f && camMoveOffForward.LengthSq > 0.001f)
				{
					float rightLength = camMoveOffRight.Length;
					float forwardLength = camMoveOffForward.Length;
					float temp = rightLength / GameMath.Sqrt(2.0f);
					Vector2 diff = new Vector2(temp, temp * forwardLength / rightLength);
					finalDiff = camMoveOffRight + camMoveOffForward;
					finalDiff.SetLength(diff.Length);
				}
				else if(camMoveOffRight.LengthSq > 0.001f)
				{
					finalDiff = camMoveOffRight;
				}
				else if(camMoveOffForward.LengthSq > 0.001f)
				{
					finalDiff = camMoveOffForward;
				}

				if(finalDiff.LengthSq > 0.0f)
				{
					Camera.WorldPosition += finalDiff;
					
					// The round trip through box coordinates clamps to the limits and resets the
					// height.
					Vector3 cameraBoxPos = ConvertToBoxCoord(Camera.WorldPosition);
					cameraBoxPos.X = GameMath.Clamp(cameraBoxPos.X, MinCamera.X, MaxCamera.X);
					cameraBoxPos.Z = GameMath.Clamp(cameraBoxPos.Z, MinCamera.Z, MaxCamera.Z);

					Camera.WorldPosition = ConvertFromBoxCoord(cameraBoxPos);
				}
			}
			else
			{
				GamePadControllerComponent gamepad = Scene.GetGlobalComponent<GamePadControllerComponent>();
				// Only axes the gamepad flags as being at a border scroll, using the same band
				// speed as above.
				if(gamepad != null
				   && (gamepad.gameCursor.isBorderX != 0 || gamepad.gameCursor.isBorderY != 0))
				{
					Vector2 objectScreenPos = gamepad.gameCursor.pos;

					Vector3 finalDiff = new Vector3();
					Vector3 camMoveOffRight = new Vector3();
					Vector3 camMoveOffForward = new Vector3();

					if(gamepad.gameCursor.isBorderX != 0)
					{
						if(objectScreenPos.X > DragZoneMax.X - ObjectEdgeLimit && objectScreenPos.X < DragZoneMax.X)
						{
							float part = (objectScreenPos.X - (DragZoneMax.X - ObjectEdgeLimit)) / ObjectEdgeLimit;
							camMoveOffRight = Scene.DeltaTime.Seconds * (ObjectMinFollowSpeed + part * (ObjectMaxFollowSpeed - ObjectMinFollowSpeed)) * defaultCameraRight;
						}
						else if(objectScreenPos.X < DragZoneMin.X + ObjectEdgeLimit && objectScreenPos.X > DragZoneMin.X)
						{
							float part = 1.0f - (objectScreenPos.X - DragZoneMin.X) / ObjectEdgeLimit;
							camMoveOffRight = Scene.DeltaTime.Seconds * (ObjectMinFollowSpeed + part * (ObjectMaxFollowSpeed - ObjectMinFollowSpeed)) * -defaultCameraRight;
						}
					}

					if(gamepad.gameCursor.isBorderY != 0)
					{
						if(objectScreenPos.Y > DragZoneMax.Y - ObjectEdgeLimit && objectScreenPos.Y < DragZoneMax.Y)
						{
							float part = (objectScreenPos.Y - (DragZoneMax.Y - ObjectEdgeLimit)) / ObjectEdgeLimit;
							camMoveOffForward = Scene.DeltaTime.Seconds * (ObjectMinFollowSpeed + part * (ObjectMaxFollowSpeed - ObjectMinFollowSpeed)) * -defaultCameraFront;
						}
						else if(objectScreenPos.Y < DragZoneMin.Y + ObjectEdgeLimit && objectScreenPos.Y > DragZoneMin.Y)
						{
							float part = 1.0f - (objectScreenPos.Y - DragZoneMin.Y) / ObjectEdgeLimit;
							camMoveOffForward = Scene.DeltaTime.Seconds * (ObjectMinFollowSpeed + part * (ObjectMaxFollowSpeed - ObjectMinFollowSpeed)) * defaultCameraFront;
						}
					}

					if(camMoveOffRight.LengthSq > 0.001f && camMoveOffForward.LengthSq > 0.001f)
					{
						float rightLength = camMoveOffRight.Length;
						float forwardLength = camMoveOffForward.Length;
						float temp = rightLength / GameMath.Sqrt(2.0f);
						Vector2 diff = new Vector2(temp, temp * forwardLength / rightLength);
						finalDiff = camMoveOffRight + camMoveOffForward;
						finalDiff.SetLength(diff.Length);
					}
					else if(camMoveOffRight.LengthSq > 0.001f)
					{
						finalDiff = camMoveOffRight;
					}
					else if(camMoveOffForward.LengthSq > 0.001f)
					{
						finalDiff = camMoveOffForward;
					}

					if(finalDiff.LengthSq > 0.0f)
					{
						Camera.WorldPosition += finalDiff;
					
						Vector3 cameraBoxPos = ConvertToBoxCoord(Camera.WorldPosition);
						cameraBoxPos.X = GameMath.Clamp(cameraBoxPos.X, MinCamera.X, MaxCamera.X);
						cameraBoxPos.Z = GameMath.Clamp(cameraBoxPos.Z, MinCamera.Z, MaxCamera.Z);

						Camera.WorldPosition = ConvertFromBoxCoord(cameraBoxPos);
					}
				}
				else
				{
					if(touchesThisFrame.Length >= 1)
					{
						Vector2 touchPos;
						if(touchesThisFrame.Length >= 2)
						{
							// With two fingers, the drag follows their midpoint.
							Vector2 firstTouchPos = touchesThisFrame.First(x => x.touchId == firstFingerId).pos;
							Vector2 secondTouchPos = touchesThisFrame.First(x => x.touchId == secondFingerId).pos;
							touchPos = (firstTouchPos + secondTouchPos) * 0.5f;

							// When the finger count switches between one and two, the drag point
							// jumps, so the previous point is discarded for this frame.
							if(lastNumTouches == 1)
							{
								cameraMoveTouched = false;
							}
						}
						else
						{
							if(lastNumTouches == 2)
							{
								cameraMoveTouched = false;
							}

							touchPos = touchesThisFrame.First(x => x.touchId == firstFingerId).pos;
						}

						if(cameraMoveTouched)
						{
							// Both screen points are cast onto the XZ plane, and the camera moves
							// by previous minus current. This keeps the world point under the
							// finger in place.
							Vector3 dragWorldPos1 = Plane.XZ.IntersectWithLine(Scene.MainCamera.ScreenRatioToWorld(touchInputPos));
							Vector3 dragWorldPos2 = Plane.XZ.IntersectWithLine(Scene.MainCamera.ScreenRatioToWorld(touchPos));
							Vector3 dragDiffPos = dragWorldPos1 - dragWorldPos2;

							// Keeps only the five most recent offsets.
							if(lastCameraDragPositions.Count >= 5)
							{
								lastCameraDragPositions.Dequeue();
							}
							lastCameraDragPositions.Enqueue(dragDiffPos);

							// Half of the accumulated offset is applied and half kept. For
							// example, a single offset of 4 moves 2, then 1, then 0.5 over the
							// following frames. currentCameraSpeed stores the per-frame step, and
							// a non-zero value triggers inertia after release.
							accumulatedDiff += dragDiffPos;

							currentCameraSpeed = 0.5f * accumulatedDiff;
							Camera.WorldPosition += 0.5f * accumulatedDiff;

							accumulatedDiff /= 2.0f;

							touchInputPos = touchPos;
						}
						else
						{
							touchInputPos = touchPos;
						}
						cameraMoveTouched = true;
					}
					else if(currentCameraSpeed.LengthSq > 0.01f)
					{
						// Runs on the first frame after release. It turns the stored offsets into
						// units per second, timing every sample with this frame's delta. For
						// example, five offsets summing to 1 at a 0.02 s step give 0.1 s and a
						// speed of 10. Under 0.01 s the speed becomes zero.
						if(lastCameraDragPositions.Count > 0)
						{
							float elapsedTime = Scene.DeltaTime.Seconds * lastCameraDragPositions.Count;
							Vector3 totalDist = new Vector3();
							while(lastCameraDragPositions.Count > 0)
							{
								totalDist += lastCameraDragPositions.Dequeue();
							}
							currentCameraSpeed = elapsedTime > 0.01f ? totalDist / elapsedTime : Vector3.Zero;
							lastCameraDragPositions.Clear();
						}
						Vector3 cameraBoxPos = ConvertToBoxCoord(Camera.WorldPosition);
						// A bound the camera is already past is widened by its extra buffer;
						// otherwise the plain limit applies.
						float cameraBoxMinX = cameraBoxPos.X < MinCamera.X ? MinCamera.X - CameraExtraBufferX : MinCamera.X;
						float cameraBoxMaxX = cameraBoxPos.X > MaxCamera.X ? MaxCamera.X + CameraExtraBufferX : MaxCamera.X;
						float cameraBoxMinZ = cameraBoxPos.Z < MinCamera.Z ? MinCamera.Z - CameraExtraBufferZ : MinCamera.Z;
						float cameraBoxMaxZ = cameraBoxPos.Z > MaxCamera.Z ? MaxCamera.Z + CameraExtraBufferZ : MaxCamera.Z;

						// The speed is brought into box axes by offsetting it from
						// defaultCameraPosition and converted back the same way. Any axis at or
						// past its bound loses its speed.
						Vector3 cameraBoxSpeed = ConvertToBoxCoord(defaultCameraPosition + currentCameraSpeed);
						if(cameraBoxPos.X <= cameraBoxMinX || cameraBoxPos.X >= cameraBoxMaxX)
						{
							cameraBoxSpeed.X = 0.0f;
						}
						if(cameraBoxPos.Z <= cameraBoxMinZ || cameraBoxPos.Z >= cameraBoxMaxZ)
						{
							cameraBoxSpeed.Z = 0.0f;
						}
						currentCameraSpeed = ConvertFromBoxCoord(cameraBoxSpeed) - defaultCameraPosition;

						// Decay per frame is 1 − CameraDecelerationSpeed × dt. For example, 5 and
						// 0.02 give 0.9. Inertia runs until the per-frame speed's squared length
						// is 0.01 or less.
						currentCameraSpeed -= currentCameraSpeed * CameraDecelerationSpeed * Scene.DeltaTime.Seconds;
						Camera.WorldPosition += currentCameraSpeed * Scene.DeltaTime.Seconds;

						cameraBoxPos = ConvertToBoxCoord(Camera.WorldPosition);
						cameraBoxPos.X = GameMath.Clamp(cameraBoxPos.X, cameraBoxMinX, cameraBoxMaxX);
						cameraBoxPos.Z = GameMath.Clamp(cameraBoxPos.Z, cameraBoxMinZ, cameraBoxMaxZ);

						Camera.WorldPosition = ConvertFromBoxCoord(cameraBoxPos);

						cameraMoveTouched = false;
						accumulatedDiff = Vector3.Zero;
					}
					else if(gamepad != null && gamepad.UsingGamePad && gamepad.GetRightAnalogStickVector().Length > 0.0f
					   	&& !gamepad.IsInMenu)
					{
						// Stick X moves along defaultCameraRight and stick Y along
						// defaultCameraFront, scaled by CameraMoveSpeedRatio per second, then
						// clamped.
						Vector3 cameraBoxPos = ConvertToBoxCoord(Camera.WorldPosition);

						Vector3 currentCameraDir = new Vector3(gamepad.GetRightAnalogStickVector().X, 0.0f, gamepad.GetRightAnalogStickVector().Y);
						currentCameraDir *= gamepad.CameraMoveSpeedRatio;
						currentCameraDir = currentCameraDir.X * defaultCameraRight + currentCameraDir.Z * defaultCameraFront;

						float cameraBoxMinX = cameraBoxPos.X < MinCamera.X ? MinCamera.X - CameraExtraBufferX : MinCamera.X;
						float cameraBoxMaxX = cameraBoxPos.X > MaxCamera.X ? MaxCamera.X + CameraExtraBufferX : MaxCamera.X;
						float cameraBoxMinZ = cameraBoxPos.Z < MinCamera.Z ? MinCamera.Z - CameraExtraBufferZ : MinCamera.Z;
						float cameraBoxMaxZ = cameraBoxPos.Z > MaxCamera.Z ? MaxCamera.Z + CameraExtraBufferZ : MaxCamera.Z;

						Camera.WorldPosition += currentCameraDir * Scene.DeltaTime.Seconds;

						cameraBoxPos = ConvertToBoxCoord(Camera.WorldPosition);
						cameraBoxPos.X = GameMath.Clamp(cameraBoxPos.X, cameraBoxMinX, cameraBoxMaxX);
						cameraBoxPos.Z = GameMath.Clamp(cameraBoxPos.Z, cameraBoxMinZ, cameraBoxMaxZ);

						Camera.WorldPosition = ConvertFromBoxCoord(cameraBoxPos);
					}
					else
					{
						// No input stops all inertia and drag smoothing.
						currentCameraSpeed = new Vector3();
						cameraMoveTouched = false;
						accumulatedDiff = Vector3.Zero;
					}

					// Updated only in this branch, so edge-follow and cursor-scroll frames leave
					// the previous count in place.
					lastNumTouches = touchesThisFrame.Length;
				}
			}
		}

		/// <summary>
		/// Zooms by changing FOV around a fixed world point. The first frame of a zoom only records
		/// the input, and later frames use the change from the stored value.
		/// </summary>
		public void UpdateCameraZoom()
		{			
			if(TargetObject != null)
			{
				
			}
			else
			{
				GamePadControllerComponent gamepad =
					Scene.GetGlobalComponent<GamePadControllerComponent>();
				if(
					InputManager.IsMouseDown(MouseButton.Right)
					)
				{
					Vector2 touchPos = InputManager.GetMousePos();
					// Right-mouse zoom uses the vertical mouse position as the zoom input.
					float zoomDist = touchPos.Y;
					float newZoomDist = zoomDist;
					if(!float.IsNaN(LastZoomDist))
					{
						// The ground point under the previous pointer position defines a vertical
						// plane through it, with normal front × right.
						Vector3 originWorldPos = Plane.XZ.IntersectWithLine(currentCamera.ScreenRatioToWorld(lastZoomTouchPos));
						Plane originPlane = Plane.FromPointNormal(originWorldPos, defaultCameraFront.Cross(defaultCameraRight));

						// Input is averaged with the stored value, and the average is stored. For
						// example, last 100 and now 120 apply a change of 10 and store 110.
						newZoomDist = 0.5f * (zoomDist + LastZoomDist);
						float speed = CameraZoomSpeed;
						float currentZoomAngleDegrees = currentCamera.FOV.Degrees;
						// Past a FOV limit, speed falls to between 0.1 and 0.99 of normal as the
						// overshoot grows. For example, limit 8, buffer 2 and FOV 7 halve it. Both
						// sides divide by CameraExtraBufferMinY.
						if(CameraExtraBufferMinY > 0.0f)
						{
							if(currentZoomAngleDegrees < FovMinMax.X)
							{
								float part = GameMath.Max(1.0f - GameMath.Clamp((FovMinMax.X - currentZoomAngleDegrees) / CameraExtraBufferMinY, 0.01f, 1.0f), 0.1f);
								speed *= part;
							}
							else if(currentZoomAngleDegrees > FovMinMax.Y)
							{
								float part = GameMath.Max(1.0f - GameMath.Clamp((currentZoomAngleDegrees - FovMinMax.Y) / CameraExtraBufferMinY, 0.01f, 1.0f), 0.1f);
								speed *= part;
							}
						}
						// For the mouse, a rising Y widens the FOV.
						float newZoomAngleDegrees = (newZoomDist - LastZoomDist) * speed;
						currentZoomAngleDegrees = GameMath.Clamp(currentZoomAngleDegrees + newZoomAngleDegrees, FovMinMax.X - CameraExtraBufferMinY, FovMinMax.Y + CameraExtraBufferMaxY);
						currentCamera.FOV = Angle.FromDegrees(currentZoomAngleDegrees);

						// The camera shifts so the point that was under the pointer is under it
						// again after the FOV change.
						Vector3 diffWorldPos = originPlane.IntersectWithLine(currentCamera.ScreenRatioToWorld(touchPos));
						Vector3 worldPosDiff = originWorldPos - diffWorldPos;
						Camera.WorldPosition += worldPosDiff;
					}

					LastZoomDist = newZoomDist;
					lastZoomTouchPos = touchPos;
				}
				else if(
					touchesThisFrame.Length >= 2
					||
					(gamepad != null && gamepad.ZoomState != GamePadControllerComponent.MapZoomState.ZOOM_NONE)
					)
				{
					Vector2 touchPos;
					Vector2 touchPos2;
					// Gamepad zoom uses two virtual touch positions supplied by the controller
					// instead of fingers.
					if(gamepad != null && gamepad.ZoomState != GamePadControllerComponent.MapZoomState.ZOOM_NONE)
					{
						touchPos = gamepad.zoomModeTouch1;
						touchPos2 = gamepad.zoomModeTouch2;
					}
					else
					{
						touchPos = touchesThisFrame.First(x => x.touchId == firstFingerId).pos;
						touchPos2 = touchesThisFrame.First(x => x.touchId == secondFingerId).pos;
					}

					// Finger spread is the zoom input, and the midpoint is the pointer.
					float zoomDist = (touchPos - touchPos2).Length;
					touchPos = 0.5f * (touchPos + touchPos2);
					float newZoomDist = zoomDist;
					if(!float.IsNaN(LastZoomDist))
					{
						Vector3 originWorldPos = Plane.XZ.IntersectWithLine(currentCamera.ScreenRatioToWorld(lastZoomTouchPos));
						Plane originPlane = Plane.FromPointNormal(originWorldPos, defaultCameraFront.Cross(defaultCameraRight));

						newZoomDist = 0.5f * (zoomDist + LastZoomDist);
						float speed = CameraZoomSpeed;
						float currentZoomAngleDegrees = currentCamera.FOV.Degrees;

						if(CameraExtraBufferMinY > 0.0f)
						{
							if(currentZoomAngleDegrees < FovMinMax.X)
							{
								float part = GameMath.Max(1.0f - GameMath.Clamp((FovMinMax.X - currentZoomAngleDegrees) / CameraExtraBufferMinY, 0.01f, 1.0f), 0.1f);
								speed *= part;
							}
							else if(currentZoomAngleDegrees > FovMinMax.Y)
							{
								float part = GameMath.Max(1.0f - GameMath.Clamp((currentZoomAngleDegrees - FovMinMax.Y) / CameraExtraBufferMinY, 0.01f, 1.0f), 0.1f);
								speed *= part;
							}
						}
						float newZoomAngleDegrees = (newZoomDist - LastZoomDist) * speed;

						// The change is subtracted here, so spreading fingers narrows the FOV.
						currentZoomAngleDegrees = GameMath.Clamp(currentZoomAngleDegrees - newZoomAngleDegrees, FovMinMax.X - CameraExtraBufferMinY, FovMinMax.Y + CameraExtraBufferMaxY);
							
						currentCamera.FOV = Angle.FromDegrees(currentZoomAngleDegrees);

						Vector3 diffWorldPos = originPlane.IntersectWithLine(currentCamera.ScreenRatioToWorld(touchPos));
						Vector3 worldPosDiff = originWorldPos - diffWorldPos;
						Camera.WorldPosition += worldPosDiff;
					}

					LastZoomDist = newZoomDist;
					lastZoomTouchPos = touchPos;
				}
				else
				{
					// NaN marks that no zoom is in progress.
					LastZoomDist = float.NaN;
					lastZoomTouchPos = new Vector2(float.NaN, float.NaN);
				}
			}
		}

		/// <summary>
		/// Clamps to the limits widened by the buffers. With no touch or right mouse and a speed at
		/// or under MinReleasedSpeedForRecenter, it eases position and FOV back inside the plain
		/// limits.
		/// </summary>
		void RecenterCamera()
		{
			Vector3 cameraBoxPos = ConvertToBoxCoord(Camera.WorldPosition);
			float cameraBoxX = GameMath.Clamp(cameraBoxPos.X, MinCamera.X - CameraExtraBufferX, MaxCamera.X + CameraExtraBufferX);
			float cameraBoxZ = GameMath.Clamp(cameraBoxPos.Z, MinCamera.Z - CameraExtraBufferZ, MaxCamera.Z + CameraExtraBufferZ);

			if(touchesThisFrame.Length == 0 && !InputManager.IsMouseDown(MouseButton.Right))
			{
				float cameraBoxMinX = cameraBoxX < MinCamera.X ? MinCamera.X - CameraExtraBufferX : MinCamera.X;
				float cameraBoxMaxX = cameraBoxX > MaxCamera.X ? MaxCamera.X + CameraExtraBufferX : MaxCamera.X;
				float cameraBoxMinZ = cameraBoxZ < MinCamera.Z ? MinCamera.Z - CameraExtraBufferZ : MinCamera.Z;
				float cameraBoxMaxZ = cameraBoxZ > MaxCamera.Z ? MaxCamera.Z + CameraExtraBufferZ : MaxCamera.Z;
				
				if(currentCameraSpeed.LengthSq <= MinReleasedSpeedForRecenter * MinReleasedSpeedForRecenter)
				{
					Vector2 diff = new Vector2();
					if(cameraBoxX < MinCamera.X || cameraBoxX > MaxCamera.X)
					{
						float coord = cameraBoxX < MinCamera.X ? MinCamera.X : MaxCamera.X;
						diff.X = cameraBoxX - coord;
					}
					if(cameraBoxZ < MinCamera.Z || cameraBoxZ > MaxCamera.Z)
					{
						float coord = cameraBoxZ < MinCamera.Z ? MinCamera.Z : MaxCamera.Z;
						diff.Y = cameraBoxZ - coord;
					}

					float length = diff.Length;
					if(length > 0.0f && Scene.DeltaTime.Seconds > 0.0001f)
					{
						// Pull speed scales with overshoot over the buffer diagonal. For example,
						// buffers 3 and 4 give 5, so an overshoot of 2.5 moves at half
						// RecenterSpeed.X.
						float maxLength = GameMath.Sqrt(CameraExtraBufferX * CameraExtraBufferX + CameraExtraBufferZ * CameraExtraBufferZ);
						float speed = RecenterSpeed.X * (length / maxLength);

						diff.SetLength(speed * Scene.DeltaTime.Seconds);

						cameraBoxX -= diff.X;
						cameraBoxZ -= diff.Y;
					}

					Camera.WorldPosition = ConvertFromBoxCoord(new Vector3(cameraBoxX, cameraBoxPos.Y, cameraBoxZ));

					// FOV outside FovMinMax moves back at RecenterSpeed.Y scaled by overshoot over
					// the matching buffer, and stays within the buffered range.
					float currentZoomAngle = currentCamera.FOV.Degrees;
					if(currentZoomAngle < FovMinMax.X || currentZoomAngle > FovMinMax.Y)
					{
						float coord = currentZoomAngle < FovMinMax.X ? FovMinMax.X : FovMinMax.Y;
						float diffAngle = GameMath.Abs(currentZoomAngle - coord);
						float speed = RecenterSpeed.Y;
						if(currentZoomAngle < FovMinMax.X)
						{
							if(CameraExtraBufferMinY > 0.0f) speed *= diffAngle / CameraExtraBufferMinY;
						}
						else
						{
							if(CameraExtraBufferMaxY > 0.0f) speed *= diffAngle / CameraExtraBufferMaxY;
						}
						currentZoomAngle += (currentZoomAngle < FovMinMax.X ? 1.0f : -1.0f) * speed * Scene.DeltaTime.Seconds;
						currentZoomAngle = GameMath.Clamp(currentZoomAngle, FovMinMax.X - CameraExtraBufferMinY, FovMinMax.Y + CameraExtraBufferMaxY);
						currentCamera.FOV = Angle.FromDegrees(currentZoomAngle);
					}
				}

				// The bounds were widened only on axes where the camera started past a limit.
				Vector3 camBoxPos = ConvertToBoxCoord(Camera.WorldPosition);
				camBoxPos.X = GameMath.Clamp(camBoxPos.X, cameraBoxMinX, cameraBoxMaxX);
				camBoxPos.Z = GameMath.Clamp(camBoxPos.Z, cameraBoxMinZ, cameraBoxMaxZ);
				Camera.WorldPosition = ConvertFromBoxCoord(camBoxPos);
			}
			else
			{
				// During input, only the buffered clamp applies.
				Camera.WorldPosition = ConvertFromBoxCoord(new Vector3(cameraBoxX, cameraBoxPos.Y, cameraBoxZ));
			}
		}

		/// <summary>
		/// Gives the signed distance along defaultCameraRight as X and along defaultCameraFront as
		/// Z, measured from defaultCameraTranslation; Y is always 0.
		/// </summary>
		Vector3 ConvertToBoxCoord(Vector3 pos)
		{
			Vector3 targetPos = pos - defaultCameraTranslation;
			float x, y = 0.0f, z;
			Vector3 dirRight = Vector3.Project(targetPos, defaultCameraRight);
			Vector3 dirForward = Vector3.Project(targetPos, defaultCameraFront);
			x = (dirRight.Dot(defaultCameraRight) > 0.0f ? 1.0f : -1.0f) * dirRight.Length;
			z = (dirForward.Dot(defaultCameraFront) > 0.0f ? 1.0f : -1.0f) * dirForward.Length;

			return new Vector3(x, y, z);
		}

		/// <summary>
		/// Inverse for the horizontal part, so the result's height always comes from
		/// defaultCameraTranslation.
		/// </summary>
		Vector3 ConvertFromBoxCoord(Vector3 pos)
		{
			Vector3 newPos = pos.X * defaultCameraRight + pos.Z * defaultCameraFront;
			return newPos + defaultCameraTranslation;
		}

		/// <summary>
		/// Follows defaultCameraUp from the box point down to the XZ plane, giving the ground point
		/// seen from that camera position.
		/// </summary>
		Vector3 ConvertToOriginBoxPos(Vector3 pos)
		{
			Vector3 newPos = ConvertFromBoxCoord(pos);

			return Plane.XZ.IntersectWithLine(new Line3(newPos, newPos + defaultCameraUp));
		}

		/// <summary>
		/// Clears drag, inertia and finger state; called on target change, activation and locking.
		/// </summary>
		public void Reset()
		{
			accumulatedDiff = Vector3.Zero;
			currentCameraSpeed = Vector3.Zero;
			lastCameraDragPositions.Clear();
			lastNumTouches = 0;
			firstFingerId = ulong.MaxValue;
			secondFingerId = ulong.MaxValue;
			touchTimer = 0.0f;
			canMoveCamera = true;
		}

		/// <summary>
		/// Derives the same default axes as OnStart so the editor box can be drawn from the current
		/// camera.
		/// </summary>
		void SetupCameraDebug()
		{
			GameObject initialTargetPosition = null;
			if(Camera != null)
			{
				cameraInterpolation = Camera.GetComponent<CameraInterpolationComponent>();
				initialTargetPosition = cameraInterpolation.InitialCameraTarget != null ? cameraInterpolation.InitialCameraTarget.GameObject : GameObject;
			}

			if(initialTargetPosition != null)
			{
				defaultCameraPosition = initialTargetPosition.WorldPosition;
				defaultCameraFront = (Camera.Front - Vector3.Project(Camera.Front, Vector3.Up)).GetNormalized();
				defaultCameraUp = Camera.Front;
				defaultCameraRight = (Camera.Right - Vector3.Project(Camera.Right, Vector3.Up)).GetNormalized();
				defaultCameraTranslation = (defaultCameraPosition.Y / defaultCameraUp.Y) * defaultCameraUp;
			}
		}

		/// <summary>
		/// Draws the ground outline of the MinCamera/MaxCamera rectangle, raised 10 units.
		/// </summary>
		void DrawDebugBox()
		{
			SetupCameraDebug();

			Vector3 p1 = ConvertToOriginBoxPos(new Vector3(MinCamera.X, 0.0f, MinCamera.Z)) + 10 * Vector3.Up;
			Vector3 p2 = ConvertToOriginBoxPos(new Vector3(MinCamera.X, 0.0f, MaxCamera.Z)) + 10 * Vector3.Up;
			Vector3 p3 = ConvertToOriginBoxPos(new Vector3(MaxCamera.X, 0.0f, MinCamera.Z)) + 10 * Vector3.Up;
			Vector3 p4 = ConvertToOriginBoxPos(new Vector3(MaxCamera.X, 0.0f, MaxCamera.Z)) + 10 * Vector3.Up;
			DrawDebug.DrawLine(new Line3(p1, p2), new Color(1, 1, 1, 1));
			DrawDebug.DrawLine(new Line3(p1, p3), new Color(1, 1, 1, 1));
			DrawDebug.DrawLine(new Line3(p2, p4), new Color(1, 1, 1, 1));
			DrawDebug.DrawLine(new Line3(p3, p4), new Color(1, 1, 1, 1));
		}

		/// <summary>
		/// Resets only when going from unlocked to locked, so leftover inertia does not resume
		/// after unlocking.
		/// </summary>
		[Scriptable]
		public void LockCameraControls(bool locked)
		{
			if(!this.locked && locked)
				Reset();

			this.locked = locked;
		}

		private CameraComponent currentCamera;
		private CameraInterpolationComponent cameraInterpolation;
		private Vector2 touchInputPos;
		private Vector2 startTouchPos;
		private Vector3 currentCameraSpeed;
		/// <summary>
		/// NaN while no zoom is active; holds the averaged zoom input otherwise.
		/// </summary>
		private float LastZoomDist;

		private Vector3 defaultCameraPosition;
		private Vector3 defaultCameraFront;
		private Vector3 defaultCameraUp;
		private Vector3 defaultCameraRight;
		private Vector3 defaultCameraTranslation;

		private Vector3 cameraStartPos;
		private Quaternion cameraStartRot;
		private Angle cameraStartFOV;

		InputManager.touch[] touchesThisFrame;
		Vector2 lastZoomTouchPos;
		
		/// <summary>
		/// ulong.MaxValue means no finger is tracked.
		/// </summary>
		private ulong firstFingerId = ulong.MaxValue;
		private ulong secondFingerId = ulong.MaxValue;
		/// <summary>
		/// False while a gesture that began in an edge band blocks edge scrolling.
		/// </summary>
		private bool canMoveCamera = true;
	}
}
