using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	/// <summary>
	/// A camera-facing sprite playing one animation of a 2D animation set. The animation is picked
	/// by name, then by Direction for directional animations; the frame shown follows
	/// NormalizedTime, which OnUpdate advances at the animation's frame rate times TimeScale.
	/// </summary>
	[Component("Graphics/Sprite", false)]
	public class SpriteComponent : MeshComponent
	{
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr SpriteComponent_Construct();
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void SpriteComponent_SetFrame(IntPtr self, int[] frameTextures, int frameTextureCount, float offsetX, float offsetY);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void SpriteComponent_ClearFrame(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern float SpriteComponent_GetScale(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void SpriteComponent_SetScale(IntPtr self, float value);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern float SpriteComponent_GetCameraDistanceOffset(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void SpriteComponent_SetCameraDistanceOffset(IntPtr self, float value);

		/// <summary>
		/// The loaded set, null when Animation2DSet names no set.
		/// </summary>
		[DoNotSerialize]
		protected Animation2DSet animation2DSet;

		private string animation2DSetPath;
		private string animation;
		private float normalizedTime;
		private Vector3 direction;
		private Animation2DFrame shownFrame;

		public SpriteComponent() : this(IntPtr.Zero) {}

		public SpriteComponent(IntPtr sceneNode) : base(sceneNode)
		{
			TimeScale = 1.0f;
			Loop = true;
			Scale = 1.0f;
		}

		protected override void ConstructNative()
		{
			InitSelf(SpriteComponent_Construct());
		}

		[FileName("Animation Set", "*.json")]
		public string Animation2DSet
		{
			get { return animation2DSetPath; }
			set
			{
				animation2DSetPath = value;
				animation2DSet = string.IsNullOrEmpty(value) ? null : SpriteManager.GetAnimation2DSet(value);
				// Keeps the current animation when the new set has one of that name, else takes the first.
				if (animation2DSet != null && !string.IsNullOrEmpty(animation2DSet.Animations.Keys.FirstOrDefault())
					&& (animation == null || !animation2DSet.Animations.ContainsKey(animation)))
				{
					animation = animation2DSet.Animations.Keys.First();
				}
				UpdateFrame();
			}
		}

		public Animation2DSet GetAnimation2DSet()
		{
			return animation2DSet;
		}

		/// <summary>
		/// Name of the animation played; setting another name starts it from the beginning.
		/// </summary>
		[Choice("Animation_Values")]
		public string Animation
		{
			get { return animation; }
			set
			{
				if (animation != value)
				{
					animation = value;
					normalizedTime = 0.0f;
					UpdateFrame();
				}
			}
		}

		/// <summary>
		/// The animation names of the loaded set, each mapped to itself.
		/// </summary>
		[DoNotSerialize, PassCheckSum]
		public Dictionary<string, string> Animation_Values
		{
			get
			{
				var values = new Dictionary<string, string>();
				if (animation2DSet != null)
				{
					foreach (var name in animation2DSet.Animations.Keys)
						values[name] = name;
				}
				return values;
			}
		}

		/// <summary>
		/// World direction the sprite looks along; picks the view of directional animations.
		/// </summary>
		[DoNotSerialize]
		public Vector3 Direction
		{
			get { return direction; }
			set
			{
				direction = value;
				UpdateFrame();
			}
		}

		/// <summary>
		/// Position in the animation, 0 at the first frame and 1 at the end.
		/// </summary>
		[DoNotSerialize]
		public float NormalizedTime
		{
			get { return normalizedTime; }
			set
			{
				normalizedTime = Loop ? value - (float)Math.Floor(value) : GameMath.Clamp01(value);
				UpdateFrame();
			}
		}

		public float TimeScale { get; set; }

		public bool Loop { get; set; }

		public float Scale
		{
			get { return SpriteComponent_GetScale(Self); }
			set { SpriteComponent_SetScale(Self, value); }
		}

		/// <summary>
		/// Moves the sprite toward (negative) or away from the camera when sorting.
		/// </summary>
		public float CameraDistanceOffset
		{
			get { return SpriteComponent_GetCameraDistanceOffset(Self); }
			set { SpriteComponent_SetCameraDistanceOffset(Self, value); }
		}

		/// <summary>
		/// The animation currently seen: the named animation, resolved for Direction.
		/// </summary>
		protected IAnimation2D CurrentAnimation
		{
			get
			{
				IAnimation2D anim;
				if (animation2DSet == null || animation == null || !animation2DSet.Animations.TryGetValue(animation, out anim) || anim == null)
					return null;
				return anim.GetAnimationFromDirection(direction, Scene);
			}
		}

		public override void OnUpdate()
		{
			base.OnUpdate();

			var anim = CurrentAnimation;
			if (anim != null && anim.GetLength() > 0 && TimeScale != 0.0f && Scene != null)
			{
				// One frame lasts 1 / FrameRate seconds, so the whole animation GetLength() / FrameRate.
				float step = Scene.DeltaTime.Seconds * TimeScale * anim.FrameRate / anim.GetLength();
				NormalizedTime = normalizedTime + step;
			}
		}

		/// <summary>
		/// Sends the frame for the current animation and time to the native sprite when it changed;
		/// with no frame the sprite shows nothing.
		/// </summary>
		protected void UpdateFrame()
		{
			var anim = CurrentAnimation;
			var frame = anim != null ? anim.GetFrame(normalizedTime) : null;
			if (frame == shownFrame)
				return;
			shownFrame = frame;
			if (frame == null || frame.SpriteParts.Count == 0)
			{
				SpriteComponent_ClearFrame(Self);
			}
			else
			{
				var parts = frame.SpriteParts.ToArray();
				SpriteComponent_SetFrame(Self, parts, parts.Length, frame.Offset.X, frame.Offset.Y);
			}
		}
	}
}
