/*
 * Colour overlay whose strength follows a sine wave. Update advances a phase and maps it to a 0–1
 * factor that blends ColorAdd from black to the colour and ColorMult from one to the multiply
 * vector. After FadeOut or Stop the factor is also scaled toward zero over fadeOutDuration, and
 * IsDone reports when that ends. Start resets the outputs and the ending state but not the phase.
 */
using Ixtarex.Engine;

namespace Game
{
	public class PulsedOverlay : IColorOverlay
	{
		private float pulseTimer;
		
		private float fadeOutDuration = 0.5f;
		private float pulseDuration = 1.50f;
		private float fadeOutTimer;
		private Color color;
		private Vector3 multiply;
		private bool isEnding;
		private Angle phase;
		
		public bool SplitPulses { get; set; }
		
		public PulsedOverlay (Color overlayColor, float overlayMultiply, float pulseDuration, float fadeOutDuration) :
			this(overlayColor, overlayMultiply * Vector3.One, pulseDuration, fadeOutDuration)
		{
		}
		
		public PulsedOverlay (Color overlayColor, Vector3 overlayMultiply, float pulseDuration, float fadeOutDuration)
		{
			this.color = overlayColor;
			this.multiply = overlayMultiply;
			this.pulseDuration = pulseDuration;
			this.fadeOutDuration = fadeOutDuration;
		}
		
		public void SetDuration(float duration)
		{
			pulseDuration = duration;
		}
		
		public Color ColorAdd { get; private set; }
		public Vector3 ColorMult { get; private set; }
		public float Alpha { get; private set; }

		public void FadeOut ()
		{
			isEnding = true;
			fadeOutTimer = 0.0f;
		}

		public void Start ()
		{
			pulseTimer = 0;
			ColorAdd = Color.Black;
			ColorMult = Vector3.One;
			Alpha = 1;
			isEnding = false;
		}

		public void Update (float dt)
		{
			// Example: pulseDuration 1.5 gives 120°/s and |sin| peaks every 1.5 s; with
			// SplitPulses it is 240°/s and clamping removes the negative half, so 0.75 s of pulse
			// alternates with 0.75 s off.
			phase += Angle.FromDegrees((SplitPulses ? 360.0f : 180.0f) * dt / pulseDuration);
			float factor = SplitPulses ? GameMath.Clamp01(GameMath.Sin(phase)) : GameMath.Abs(GameMath.Sin(phase));
			
			if (isEnding)
			{
				// Linear fade from full to zero over fadeOutDuration; a zero duration removes the
				// overlay at once.
				factor *= fadeOutDuration > 0.0f ? GameMath.Lerp(1.0f, 0.0f, fadeOutTimer / fadeOutDuration) : 0.0f;
				fadeOutTimer += dt;
			}

			ColorAdd = Color.Mix(Color.Black, color, factor);
			ColorMult = Vector3.Lerp(Vector3.One, multiply * Vector3.One, factor);
			pulseTimer += dt;
		}

		public void Stop ()
		{
			isEnding = true;
		}

		public bool IsDone
		{
			get { return isEnding && fadeOutTimer >= fadeOutDuration; }
		}
	}
}
