/*
 * Draws a pulsing, scrolling arrow from a start point to a tip using child objects: one head and a
 * fixed ring of line segments, created in OnStart and destroyed in OnStop. Callers set the
 * endpoints with SetPosition and toggle Visible. Each OnUpdate advances the scroll timer, the bump
 * and waiting fades and any faked hold progress, then redraws if visible. HoldProgress moves a
 * scale bulge along the line and chooses each part's animation. SetLowProfile, SetWide and
 * FakeHoldProgress set flags that DrawArrow reads, and DrawArrow needs OnStart to have filled the
 * parts first.
 */
using System;
using System.ComponentModel;
using Component = Ixtarex.Engine.Component;
using System.Linq;
using Ixtarex.Engine;

namespace Game
{
	[Component("Game Specific/Troops/Command Arrow")]
	public class CommandArrowComponent : Component
	{
		public int MaxLineSegments
		{
			get;
			set;
		}

		[PrePoolAttack(10, 70)]
		public Template LineTemplate
		{
			get;
			set;
		}

		[PrePoolAttack(1, 7)]
		public Template ArrowHeadTemplate
		{
			get;
			set;
		}

		public float AnimSpeed
		{
			get;
			set;
		}

		public Vector3 LineSize
		{
			get;
			set;
		}

		public float LineSpacing
		{
			get;
			set;
		}

		public Vector3 ArrowHeadSize
		{
			get;
			set;
		}

		public string AnimValid
		{
			get;
			set;
		}

		public string AnimInvalid
		{
			get;
			set;
		}

		public string AnimWait
		{
			get;
			set;
		}

		public float BumpAnimDuration
		{
			get;
			set;
		}

		public float BumpAnimMaxScale
		{
			get;
			set;
		}

		public float HoldProgressBumpMaxScale
		{
			get;
			set;
		}

		public float WaitingScale
		{
			get;
			set;
		}

		public float WaitingAlpha
		{
			get;
			set;
		}

		public float WideScale
		{
			get;
			set;
		}

		private ArrowPart[] lineSegments;

		private ArrowPart arrowHead;

		private Vector3 start;

		private Vector3 end;

		private float animTimer;

		private float bumpProgress;

		private float toWaitingProgress;

		private Time fakeHoldProgressTotal;

		private Time fakeHoldProgress;

		private bool isWaiting;

		private bool isWide;

		private int currentFirstLineSegment;

		private bool wasWaiting;

		private float _holdProgress;

		[Browsable(false), DoNotSerialize]
		public bool Visible
		{
			get
			{ 
				return GameObject.Enabled;
			}
			set
			{ 
				GameObject.Enabled = value;
			}
		}

		public bool Valid;

		public Vector3 Tip
		{
			get
			{ 
				return end;
			}
		}

		public float HoldProgress
		{
			get
			{ 
				return _holdProgress;
			}
			set
			{
				// Only crossing from below 1 to at least 1 resets the bump, so it replays once per
				// completion; setting 1 again while already at 1 leaves it alone.
				if (_holdProgress < 1 && value >= 1)
					bumpProgress = 0;
				_holdProgress = value;
			}
		}

		public CommandArrowComponent()
		{
			AnimSpeed = 1.25f;
			LineSize = new Vector3(15, 8, 15);
			ArrowHeadSize = new Vector3(15, 8, 15);
			LineSpacing = 5;
			MaxLineSegments = 10;
			AnimValid = "white_loop";
			AnimInvalid = "red_loop";
			AnimWait = "yellow_loop";
			BumpAnimDuration = .25f;
			BumpAnimMaxScale = 1.3f;
			HoldProgressBumpMaxScale = 1.5f;
			WaitingScale = .6f;
			WaitingAlpha = .6f;
			// A negative total means no fake progress is running, because OnUpdate only advances
			// it while the total is above zero.
			fakeHoldProgressTotal = Time.FromSeconds(-1);
			fakeHoldProgress = Time.Zero;
			WideScale = 1.5f;
		}

		protected override void OnCreate()
		{
			base.OnCreate();
			PoolHelper.PrePool(this);
		}

		#region Component

		public override void OnStart()
		{
			base.OnStart();
			var gameObject = GameObject.AddGameObject(ArrowHeadTemplate, null, null, "ArrowHead", CreateOptions.None);
			gameObject.LocalScale = new Vector3(ArrowHeadSize.X, ArrowHeadSize.Y, ArrowHeadSize.Z);
			arrowHead = new ArrowPart(gameObject);
			// The segment count is fixed here and reused by every later draw.
			lineSegments = new ArrowPart[MaxLineSegments];
			for (int i = 0; i < lineSegments.Length; i++)
			{
				gameObject = GameObject.AddGameObject(LineTemplate, null, null, "LineSegment", CreateOptions.None);
				gameObject.LocalScale = new Vector3(LineSize.X, LineSize.Y, LineSize.Z);
				gameObject.Enabled = false;
				lineSegments[i] = new ArrowPart(gameObject);
			}
			animTimer = 0;
			Visible = false;
			bumpProgress = 1;
			toWaitingProgress = 0;
			isWaiting = false;
			isWide = false;
			Visible = false;
			Valid = false;
			currentFirstLineSegment = 0;
		}

		public override void OnUpdate()
		{
			base.OnUpdate();
			// animTimer keeps only the fractional part. Each whole unit shifts the first segment
			// index by one, so with AnimSpeed 1.25 and one second elapsed it shifts once and keeps
			// 0.25.
			animTimer += Scene.DeltaTime.Seconds * AnimSpeed;
			float animInt = (int) animTimer;
			if (animInt > 0)
			{
				animTimer -= animInt;
				currentFirstLineSegment = (currentFirstLineSegment + 1) % MaxLineSegments;
			}
			// Hold progress is elapsed time divided by the total. Once it passes the total, faking
			// stops and the earlier waiting state comes back with its fade kept, so it does not
			// fade again.
			if (fakeHoldProgressTotal > Time.Zero)
			{
				fakeHoldProgress += Scene.DeltaTime;
				HoldProgress = fakeHoldProgress / fakeHoldProgressTotal;
				if (fakeHoldProgress > fakeHoldProgressTotal)
				{
					fakeHoldProgressTotal = Time.FromSeconds(-1);
					if (wasWaiting)
						SetLowProfile(true);
				}
			}
			// This grows without limit, but DrawArrow clamps it to 0..1, so a bump lasts
			// BumpAnimDuration after each reset.
			bumpProgress += Scene.DeltaTime.Seconds / BumpAnimDuration;
			if (isWaiting)
				toWaitingProgress += Scene.DeltaTime.Seconds / BumpAnimDuration;
			if (Visible)
				DrawArrow();
		}

		public override void OnStop()
		{
			if (lineSegments != null)
			{
				for (int i = 0; i < lineSegments.Length; i++)
				{
					if (lineSegments[i] != null)
					{
						lineSegments[i].GameObject.Destroy();
						lineSegments[i] = null;
					}
				}
				lineSegments = null;
			}
			if (arrowHead != null)
			{
				arrowHead.GameObject.Destroy();
				arrowHead = null;
			}
			base.OnStop();
		}

		#endregion

		public void SetPosition(Vector3 start, Vector3 end)
		{
			this.start = start;
			this.end = end;
			GameObject.WorldPosition = end;
		}

		public void DrawArrow()
		{
			var dir = end - start;
			// A near-zero length gives no usable direction, so every part is hidden instead.
			if (dir.LengthSq > .0001)
			{
				dir.Normalize();

				// The head is centred half its length behind the tip. The line stops one head
				// length plus half a segment behind it.
				var arrowEnd = end - ArrowHeadSize.Z / 2 * dir;
				var rot = Quaternion.FromToRotation(Vector3.Front, end - start);

				var lineEnd = end - (ArrowHeadSize.Z + LineSize.Z / 2) * dir;
				var dist = Vector3.Distance(start, lineEnd);
				// Works out how many segment slots fit, capped at MaxLineSegments. For example, a
				// distance of 50 with Z size 15 and spacing 5 gives 2.5, so two segments are drawn
				// and the line starts 0.5 × 20 = 10 units past start.
				var lineSegs = GameMath.Min(dist / (LineSize.Z + LineSpacing), MaxLineSegments);
				int lineSegsInt = GameMath.FloorInt(lineSegs);
				var lineSegEnd = start + dir * (lineSegs - lineSegsInt) * (LineSize.Z + LineSpacing);

				// Sine over 0..π scales from 1 up to BumpAnimMaxScale and back. OnStart sets
				// bumpProgress to 1, so the arrow starts at scale 1.
				var bumpAnim = 1 + (BumpAnimMaxScale - 1) * GameMath.Sin(Angle.FromRadians(GameMath.Clamp01(bumpProgress) * 3.1415927f));
				var waitScale = GameMath.Lerp(1, WaitingScale, GameMath.Clamp01(toWaitingProgress));
				var alpha = GameMath.Lerp(1, WaitingAlpha, GameMath.Clamp01(toWaitingProgress));
				var wideScaleVec = isWide ? new Vector3(WideScale, 1, 1) : Vector3.One;

				for (int i = 0; i < lineSegments.Length; i++)
				{
					// The rotating index lets each pooled object move one slot forward whenever
					// currentFirstLineSegment advances.
					var seg = lineSegments[(i + currentFirstLineSegment) % lineSegments.Length];
					if (i < lineSegsInt)
					{
						// Gives the position from 0 to 1 between lineSegEnd and lineEnd, with
						// animTimer adding the scroll between slots. For two segments, i 0 and
						// timer 0.5, this gives 0.5 × 1.5 = 0.75.
						float segProgress = 1f / lineSegsInt * (lineSegsInt - i - 1 + animTimer);
						float progressBubbleLength = 3f / lineSegsInt;
						// Maps HoldProgress 0..1 to a range half a bubble beyond each end, so the
						// bulge enters and leaves the line fully. The cosine is 1 at the bubble
						// centre and 0 at its edge.
						float progressPosition = HoldProgress * (1 + progressBubbleLength) - progressBubbleLength / 2;
						float progressScale = GameMath.Cos(Angle.FromDegrees(GameMath.Clamp01(GameMath.Abs(2 * (segProgress - progressPosition) / progressBubbleLength)) * 90));
						float holdProgressScale = 1 + (HoldProgressBumpMaxScale - 1) * progressScale;

						seg.GameObject.Enabled = true;
						var pos = Vector3.Lerp(lineSegEnd, lineEnd, segProgress);
						seg.GameObject.WorldPosition = pos;
						seg.GameObject.LocalRotation = rot;
						seg.GameObject.LocalScale = wideScaleVec * bumpAnim * waitScale * seg.BaseScale * holdProgressScale;
						// On a valid arrow, segments the hold has already passed switch to the
						// wait animation.
						seg.Anim = Valid ? (segProgress >= HoldProgress && !isWaiting ? AnimValid : AnimWait) : AnimInvalid;
						float segAlpha = 1f;
						// The first and last segments fade with the scroll so they don't pop in or
						// out. A lone segment fades in and out across each cycle.
						if (lineSegsInt == 1)
							segAlpha = GameMath.Lerp(1, 0, GameMath.Abs(2 * animTimer - 1));
						else if (i == 0)
							segAlpha = GameMath.Clamp01(1 - animTimer);
						else if (i == lineSegsInt - 1)
							segAlpha = GameMath.Clamp01(animTimer);

						seg.Alpha = segAlpha * alpha;
					}
					else
						seg.GameObject.Enabled = false;
				}
				arrowHead.GameObject.WorldPosition = arrowEnd;
				arrowHead.GameObject.LocalRotation = rot;
				arrowHead.GameObject.LocalScale = wideScaleVec * bumpAnim * waitScale * arrowHead.BaseScale;
				// The head shows the wait animation once the hold completes or while waiting.
				arrowHead.Anim = Valid ? (HoldProgress < 1 && !isWaiting ? AnimValid : AnimWait) : AnimInvalid;
				arrowHead.Alpha = alpha;
				arrowHead.GameObject.Enabled = true;
			}
			else
			{
				for (int i = 0; i < lineSegments.Length; i++) lineSegments[i].GameObject.Enabled = false;
				arrowHead.GameObject.Enabled = false;
			}
		}

		private float HorizontalDistance(Vector3 v1, Vector3 v2)
		{
			// Measures distance in the horizontal plane by zeroing Y on both inputs.
			v1.Y = v2.Y = 0;
			return Vector3.Distance(v1, v2);
		}

		/// <summary>
		/// keepProgress continues the shrink and fade from where it stopped instead of restarting
		/// it.
		/// </summary>
		public void SetLowProfile(bool keepProgress = false)
		{
			isWaiting = true;
			if (!keepProgress)
				toWaitingProgress = 0;
		}

		public void SetWide(bool wide)
		{
			isWide = wide;
		}

		/// <summary>
		/// Leaves waiting while the fake progress runs and records whether to return to it at the
		/// end.
		/// </summary>
		public void FakeHoldProgress(Time duration)
		{
			fakeHoldProgressTotal = duration;
			fakeHoldProgress = Time.Zero;
			wasWaiting = isWaiting;
			isWaiting = false;
		}

		/// <summary>
		/// Wraps one child object with a colour overlay for alpha and an optional animator for clip
		/// changes.
		/// </summary>
		private class ArrowPart
		{
			public Vector3 BaseScale
			{
				get; private set;
			}

			public float Alpha
			{
				set
				{ 
					overlay.SetAlpha(GameMath.Clamp01(value));
				}
			}

			public string Anim
			{
				set
				{
					// Parts without an animator ignore clip names, and repeating the same name
					// does not restart the clip.
					if (animator != null && value != currentAnim)
					{
						animator.CurrentClip = animator.GetClipIndex(value);
						currentAnim = value;
					}
				}
			}

			public GameObject GameObject;

			private SimpleOverlay overlay;

			private EmbeddedAnimatorComponent animator;

			private string currentAnim;

			public ArrowPart(GameObject gameObject)
			{
				GameObject = gameObject;
				overlay = new SimpleOverlay(Color.Black, 1, 1, 0, 0);
				// The handler is used directly, so the templates need a
				// ColorOverlayHandlerComponent.
				var handler = gameObject.GetComponent<ColorOverlayHandlerComponent>();
				handler.AddOverlay(overlay);
				// Captured after OnStart applies the configured size, so draw scaling multiplies
				// that size.
				BaseScale = gameObject.LocalScale;
				animator = GameObject.AllComponents.OfType<EmbeddedAnimatorComponent>().FirstOrDefault();
			}
		}
	}
}
