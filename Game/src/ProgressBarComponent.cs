/*
 * Positions and updates a HUD progress bar over a target object. Setting Target hides any bar
 * already shown, then finds the id, collider, options, HUD and build-controls helpers on the
 * target, on this object, or on the gameplay object. On each post-update, while every helper is
 * present and time remains, it projects the target's footprint to screen ratios and sends
 * SHOW_PROGRESS_BAR with progress, remaining time, position and scale. When time runs out, or a
 * helper or the target is gone, it sends a hide instead. ProgressBarOptionsComponent supplies the
 * offsets and sizes used for plain and selected targets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Random = Ixtarex.Engine.Random;
using Game.Components;
using Game.Components.Utils;
using JsonFx.Json;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
	[Component("Game Specific/HUD/Progress Bar")]
	public class ProgressBarComponent : Component
	{
		/// <summary>
		/// Screen-width ratio counted as scale 1: a bar whose measured width is 0.2 of the screen
		/// gets scale 2.
		/// </summary>
		const float progressBarDefaultScalingSize = 0.1f;
		GameObject target = null;
		[DoNotSerialize]
		public GameObject Target
		{
			get
			{
				return target;
			}
			set
			{
				// Hide runs while id and hud still belong to the old target, so the hide event
				// names the bar being replaced.
				Hide();
				target = value;
				if (target != null)
				{
					id = target.GetComponent<IdComponent>();
					collider = target.GetComponent<AxisBoxColliderComponent>();
					options = target.GetComponent<ProgressBarOptionsComponent>();
				}
				else
				{
					id = null;
					collider = null;
					options = null;
				}
				// Each helper missing on the target is looked up on this object first, then on the
				// gameplay object below.
				if (id == null)
				{
					id = GetComponent<IdComponent>();
				}
				if (collider == null)
				{
					collider = GetComponent<AxisBoxColliderComponent>();
				}
				if (options == null)
				{
					options = GetComponent<ProgressBarOptionsComponent>();
				}
				// hud and buildControls come only from this object or the gameplay object, never
				// from the target.
				hud = GetComponent<HUDComponent>();
				buildControls = GetComponent<BuildPhaseControlsComponent>();
				GameObject gameplay = Scene.GetGameplay();
				if (gameplay != null)
				{
					if (options == null)
					{
						options = gameplay.GetComponent<ProgressBarOptionsComponent>();
					}
					if (hud == null)
					{
						hud = gameplay.GetComponent<HUDComponent>();
					}
					if (buildControls == null)
					{
						buildControls = gameplay.GetComponent<BuildPhaseControlsComponent>();
					}
					if (id == null)
					{
						id = gameplay.GetComponent<IdComponent>();
					}
				}
			}
		}
		[FileName("Upgrade Icon", "*.tga;*.png;*.jpg")]
		public string ProgressIcon
		{
			get;
			set;
		}
		public float ProgressIconScale
		{
			get;
			set;
		}
		[DoNotSerialize]
		public DateTime Begin
		{
			get
			{
				return begin;
			}
			set
			{
				begin = value;
				// Keeps end no earlier than begin by pushing end forward, so setting Begin alone
				// can shorten Duration.
				if (end < begin)
				{
					end = begin;
				}
			}
		}
		[DoNotSerialize]
		public DateTime End
		{
			get
			{
				return end;
			}
			// Keeps begin no later than end by pulling begin back.
			set
			{
				end = value;
				if (end < begin)
				{
					begin = end;
				}
			}
		}
		[DoNotSerialize]
		public Time Duration
		{
			get
			{
				return Time.FromMilliseconds((float)(end - begin).TotalMilliseconds);
			}
			set
			{
				// end is computed from the current begin, so Begin must be set before Duration, as
				// ShowProgressBar does.
				end = begin.AddMilliseconds(value.Milliseconds);
			}
		}
		DateTime begin;
		DateTime end;
		/// <summary>
		/// Set true only by OnPostUpdate while a bar is shown and cleared by Hide; it decides
		/// whether hiding has to send an event.
		/// </summary>
		bool progressing = false;
		[DoNotSerialize]
		public bool Progressing
		{
			get
			{
				return progressing;
			}
		}
		ProgressBarOptionsComponent options;
		IdComponent id;
		AxisBoxColliderComponent collider;
		HUDComponent hud;
		BuildPhaseControlsComponent buildControls;
		public ProgressBarComponent()
		{
			ProgressIconScale = 1;
		}
		public override void OnStart()
		{
			base.OnStart();
			// Clearing Target at start finds the helpers on this object and the gameplay object
			// without showing a bar.
			Target = null;
		}
		public override void OnDeactivate()
		{
			base.OnDeactivate();
			Hide();
		}
		protected void Hide()
		{
			// The hide event is sent only if a bar was shown and the scene renders, but
			// progressing is cleared in every case.
			if (Progressing && !Scene.Headless)
			{
				if (id != null && hud != null)
				{
					hud.DispatchEvent("SHOW_PROGRESS_BAR", new Dictionary<string, object>
					{
						{
							"id",
							id.ComponentId
						},
						{
							"visible",
							false
						}
					});
				}
			}
			progressing = false;
		}
		public void ShowProgressBar(GameObject target, Time duration, string icon, float iconScale = 1.0f)
		{
			// Starts the bar at the commander's current timestamp.
			ShowProgressBar(target, Scene.Commander.TimeStamp, duration, icon, iconScale);
		}
		public void ShowProgressBar(GameObject target, DateTime begin, Time duration, string icon, float iconScale = 1.0f)
		{
			// Target goes first so the old bar is hidden and the helpers are found again; Begin
			// then comes before Duration so end follows the new begin.
			Target = target;
			Enabled = true;
			Begin = begin;
			Duration = duration;
			ProgressIcon = icon;
			ProgressIconScale = iconScale;
		}
		public void HideProgressBar()
		{
			// With Target null, OnPostUpdate stops drawing, and the setter has already sent the
			// hide.
			Target = null;
		}
		public override void OnPostUpdate()
		{
			base.OnPostUpdate();
			if (Target != null && collider != null && options != null && hud != null && buildControls != null && id != null)
			{
				int elapsedMilliseconds = Convert.ToInt32((Scene.Commander.TimeStamp - begin).TotalMilliseconds, CultureInfo.InvariantCulture);
				// Example: Duration 10000 ms and 4000 ms elapsed give 6000 remaining and progress
				// 0.4; at exactly 0 remaining the bar still shows once more.
				float remainingMilliseconds = Duration.Milliseconds - elapsedMilliseconds;
				if (remainingMilliseconds < 0)
				{
					Hide();
					return;
				}
				progressing = true;
				// The target counts as selected when it is the build controls' target or the
				// selected goblin's object; selection switches displacement, scaling and anchor
				// corner.
				bool selected = buildControls.Target != null && buildControls.Target.TargetObject == Target
					|| buildControls.SelectedGoblin != null && buildControls.SelectedGoblin.GameObject == Target;
				Vector3 cameraRightVector = Scene.MainCamera.GameObject.Right.GetNormalized();
				// The camera's front with its Up part removed, so displacement.Y moves across the
				// ground whatever the camera pitch.
				Vector3 cameraFrontVector = (Scene.MainCamera.GameObject.Front - Vector3.Project(Scene.MainCamera.GameObject.Front, Vector3.Up)).GetNormalized();
				Vector2 displacement = selected ? options.SelectedDisplacement : options.DefaultDisplacement;
				Vector3 worldDisplacement = displacement.X * cameraRightVector + displacement.Y * cameraFrontVector;
				Vector3 minEdge = collider.AxisBox.MinEdge;
				// Flattening both box corners to the target's height puts the anchor on the
				// footprint of the collider box.
				minEdge.Y = 0;
				Vector3 maxEdge = collider.AxisBox.MaxEdge;
				maxEdge.Y = 0;
				Vector3 minCorner = Target.WorldPosition + worldDisplacement + minEdge;
				Vector3 maxCorner = Target.WorldPosition + worldDisplacement + maxEdge;
				Vector2 ratio = Scene.MainCamera.WorldToScreenRatio(minCorner);
				Vector2 maxCornerRatio = Scene.MainCamera.WorldToScreenRatio(maxCorner);
				// The bar is centred horizontally between the two projected corners; vertically it
				// sits at the max corner when selected and at the min corner otherwise.
				ratio.X = (ratio.X + maxCornerRatio.X) / 2;
				ratio.Y = selected ? maxCornerRatio.Y : ratio.Y;
				Line3 ray = Scene.MainCamera.ScreenRatioToWorld(ratio);
				// Casting the screen point back into the world gives an anchor on the screen ray
				// near the chosen corner, which is used only to measure size.
				Vector3 worldPosition = ray.NearestPointToLine(selected ? maxCorner : minCorner);
				float worldScaling = selected ? options.SelectedScaling : options.DefaultScaling;
				// Projects a segment 2 × worldScaling long along the camera's right through the
				// anchor and divides its screen width by 0.1, so the bar shrinks as the camera
				// zooms out.
				float ratioScaling = GameMath.Abs(Scene.MainCamera.WorldToScreenRatio(worldPosition + worldScaling * cameraRightVector).X - Scene.MainCamera.WorldToScreenRatio(worldPosition - worldScaling * cameraRightVector).X) / progressBarDefaultScalingSize;
				hud.DispatchEvent("SHOW_PROGRESS_BAR", new Dictionary<string, object>
				{
					{
						"id",
						id.ComponentId
					},
					{
						"progress",
						(float)elapsedMilliseconds / Duration.Milliseconds
					},
					{
						"timeRemaining",
						DateTimeUtil.FormatTime(Time.FromMilliseconds(remainingMilliseconds), true)
					},
					{
						"visible",
						true
					},
					{
						"x",
						ratio.X
					},
					{
						"y",
						ratio.Y
					},
					{
						"scale",
						ratioScaling
					},
					{
						"icon",
						ProgressIcon
					},
					{
						"iconScale",
						ProgressIconScale
					}
				});
			}
			else if (Progressing)
			{
				// The target or a helper vanished while a bar was showing, so it is hidden once.
				Hide();
			}
		}
	}

	[Component("Game Specific/HUD/Progress Bar Options")]
	public class ProgressBarOptionsComponent : Component
	{
		/// <summary>
		/// Offset with X along the camera's right and Y along the flattened camera front, used when
		/// the target is not selected.
		/// </summary>
		public Vector2 DefaultDisplacement
		{
			get;
			set;
		}
		/// <summary>
		/// World half-width measured for the bar's scale when not selected.
		/// </summary>
		public float DefaultScaling
		{
			get;
			set;
		}
		public Vector2 SelectedDisplacement
		{
			get;
			set;
		}
		public float SelectedScaling
		{
			get;
			set;
		}
	}

}
