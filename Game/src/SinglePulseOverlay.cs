/*
 * Plays one half-sine pulse over pulseDuration. The elapsed-time ratio, clamped to 0–1, gives
 * factor sin(180°·ratio), which rises to full at the midpoint and falls back to zero, driving
 * ColorAdd and ColorMult. FadeOut and Stop do nothing.
 */
using Ixtarex.Engine;

namespace Game
{
	public class SinglePulseOverlay : IColorOverlay
	{
		private float pulseTimer;
		private float pulseDuration = 1.50f;
		private Color color;
		private Vector3 multiply;
		
		public SinglePulseOverlay (Color overlayColor, float overlayMultiply, float pulseDuration) :
			this(overlayColor, overlayMultiply * Vector3.One, pulseDuration)
		{
		}
		
		public SinglePulseOverlay (Color overlayColor, Vector3 overlayMultiply, float pulseDuration)
		{
			this.color = overlayColor;
			this.multiply = overlayMultiply;
			this.pulseDuration = pulseDuration;
		}
		
		public Color ColorAdd { get; private set; }
		public Vector3 ColorMult { get; private set; }
		public float Alpha { get; private set; }
		
		public void Start ()
		{
			pulseTimer = 0;
			ColorAdd = Color.Black;
			ColorMult = Vector3.One;
			Alpha = 1;
		}
		public void Update (float dt)
		{
			// The ratio uses the timer before this update's dt is added.
			float ratio = GameMath.Clamp01(pulseTimer/pulseDuration);
			var factor = GameMath.Abs(GameMath.Sin(Angle.FromDegrees(180.0f * ratio)));
			ColorAdd = Color.Mix(Color.Black, color, factor);
			ColorMult = Vector3.Lerp(Vector3.One, multiply * Vector3.One, factor);
			pulseTimer += dt;
			// Example: pulseDuration 1.5 with dt 0.5 gives ratios 0, 0.33, 0.67 and 1, so IsDone
			// is set on the fourth update.
			if (ratio >= 1.0f)
				IsDone = true;
		}
		public void FadeOut ()
		{
		}
		public void Stop ()
		{
		}
		public bool IsDone { get; private set; }
	}
}
