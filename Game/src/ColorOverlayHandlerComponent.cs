/*
 * Blends visual color effects onto meshes: several overlay classes each compute an additive color,
 * a per-channel multiplier and an alpha factor, and a component combines them every frame and
 * writes the result into material parameters. Callers hand an overlay to AddOverlay, which calls
 * its Start and keeps it in a list. Each OnUpdate advances every overlay with the frame time, sums
 * the results of those still running, drops those reporting IsDone and applies the total. Target
 * meshes come from the owning object or from TargetObjectsOverride, and they are collected again
 * when a template instancer swaps its instance. While any overlay is active, the meshes are kept
 * out of static batching.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
	/// <summary>
	/// Keeps a fixed additive color and drives the multiplier from BlinkCurve, sampled at an
	/// accumulated timer; a non-positive duration, such as the default -1, lets it run until
	/// FadeOut or Stop.
	/// </summary>
	public class PulseCurveOverlay : IColorOverlay
	{
		private float pulseTimer;
		private float duration;
		
		public Curve BlinkCurve { get; set; }
		public float TimeScale { get; set; }
		
		public PulseCurveOverlay(Color overlayColor, Curve curve, float pulseDuration = -1.0f)
		{
			ColorAdd = overlayColor;
			BlinkCurve = curve;
			TimeScale = 1.0f;
			duration = pulseDuration;
		}
		
		public Color ColorAdd { get; private set; }
		public Vector3 ColorMult { get; private set; }
		public float Alpha { get; private set; }
		
		/// <summary>
		/// Ends the overlay at once with no gradual fade; the handler removes it on its next
		/// update.
		/// </summary>
		public void FadeOut()
		{
			IsDone = true;
		}
		
		public void Start()
		{
			pulseTimer = 0.0f;
			
			ColorMult = Vector3.One;
			Alpha = 1.0f;
			
			IsDone = false;
		}
		
		public void Update(float dt)
		{
			// The curve is sampled before the timer advances, so the first update after Start uses
			// the curve value at time zero. Example: duration 2, TimeScale 0.5 and dt 0.1 advance
			// the timer 0.05 per update, so IsDone is set on the 40th update.
			ColorMult = BlinkCurve.Evaluate (pulseTimer) * Vector3.One;

			// Update the fading animation
			pulseTimer += dt * TimeScale;

			// If there is a limit for the pulsing and it is reached, then
			// Fade out
			if (duration > 0.0f && pulseTimer >= duration)
				IsDone = true;
		}
		
		public void Stop()
		{
			IsDone = true;
		}

		public bool IsDone { get; private set; }
	}
	
	/// <summary>
	/// Counts updates rather than time, so dt is ignored and the blink speed follows the frame
	/// rate.
	/// </summary>
	public class BlinkOverlay : IColorOverlay
	{
		private const int MaxBlinks = 5;

		private int currentBlinkingFrame;
		private int numFramesToBlink = 2;
		private int numBlinks;
		private bool isBlinking;
		private float intensity = 2.0f;
		
		public BlinkOverlay(float blinkIntensity)
		{
			this.intensity = blinkIntensity;
		}

		public Color ColorAdd { get; private set; }
		public Vector3 ColorMult { get; private set; }
		public float Alpha { get; private set; }
		
		public void Start()
		{
			ColorAdd = Color.Black;
			ColorMult = Vector3.One;
			Alpha = 1.0f;
			isBlinking = false;
			// Each Start queues two blinks. Trace: update 1 sets the multiplier to intensity,
			// update 2 keeps it, update 3 restores one, updates 4 to 6 repeat that pattern, and
			// update 7 finds no blinks left and sets IsDone.
			numBlinks = 2;
			IsDone = false;
		}
		
		public void Update(float dt)
		{
			if (isBlinking) 
			{
				currentBlinkingFrame++;
				
				if(currentBlinkingFrame >= numFramesToBlink)
				{
					ColorMult = Vector3.One;
					isBlinking = false;
				}
			} 
			else if (numBlinks > 0) 
			{
				ColorMult = intensity 
					* Vector3.One;
				numBlinks--;
				isBlinking = true;
				currentBlinkingFrame = 0;
			}
			else if (!isBlinking)
			{
				IsDone = true;
			}
		}
		
		/// <summary>
		/// Empty, so FadeOutOverlay has no effect here; this overlay ends only when its queued
		/// blinks run out.
		/// </summary>
		public void FadeOut()
		{
		}
		
		public void Stop()
		{
		}

		public bool IsDone
		{
			get;
			private set;
		}
		
		/// <summary>
		/// Queues one more blink, up to MaxBlinks pending, which extends the run before IsDone is
		/// set.
		/// </summary>
		public void AddBlink()
		{
			if (numBlinks < MaxBlinks) 
				numBlinks ++;
		}
	}

	/// <summary>
	/// Flickers between its own add and multiply values and neutral values at random update
	/// intervals, until duration seconds have accumulated.
	/// </summary>
	public class RandomBlinkOverlay : IColorOverlay
	{
		private readonly System.Random rnd = new System.Random();
		private int numSameFrames;
		private const int minNumSameFrames = 2;
		private const int maxNumSameFrames = 8;

		private readonly Color add;
		private readonly float multiply;
		private readonly Time duration;
		private Time timer;

		private bool _isOn;

		public RandomBlinkOverlay(Color add, float multiply, float duration)
		{
			this.add = add;
			this.multiply = multiply;
			this.duration = Time.FromSeconds(duration);
		}


		public Color ColorAdd { get; private set; }
		public Vector3 ColorMult { get; private set; }
		public float Alpha { get; private set; }

		/// <summary>
		/// The setter acts only on a real change: it writes either the active or the neutral
		/// outputs and restarts the update count. Assigning the current value leaves everything
		/// unchanged.
		/// </summary>
		private bool IsOn
		{
			get
			{
				return _isOn;
			}
			set
			{
				if (value != _isOn)
				{
					ColorAdd = value ? add : Color.Black;
					ColorMult = value ? multiply * Vector3.One : Vector3.One;
					numSameFrames = 0;
					_isOn = value;
				}
			}
		}

		public void Start()
		{
			Alpha = 1.0f;
			// On a first Start the flag is still false, so this assignment switches the outputs
			// on.
			IsOn = true;
			timer = Time.Zero;
			IsDone = false;
		}

		public void Update(float dt)
		{
			timer += Time.FromSeconds(dt);
			numSameFrames++;

			// A state holds for at least two updates, then flips with a 50% chance on each update,
			// and it is forced to flip once its count reaches eight.
			if (numSameFrames >= maxNumSameFrames || (numSameFrames >= minNumSameFrames && rnd.NextDouble() < 0.5))
			{
				IsOn = !IsOn;
			}

			if (timer >= duration)
				IsDone = true;
		}
		
		public void FadeOut()
		{
			IsDone = true;
		}
		
		public void Stop()
		{
			IsDone = true;
		}
		
		public bool IsDone
		{
			get;
			private set;
		}
	}

	/// <summary>
	/// Fades its outputs from neutral (black add, unit multiply, alpha 1) to the targets and holds
	/// them in Idle without ending. When FadeOut is called it fades back and reports IsDone once
	/// neutral again.
	/// </summary>
	public class SimpleOverlay : IColorOverlay
	{
		private enum State
		{
			FadingIn,
			Idle,
			FadingOut
		}
		
		private State state;
		
		private Vector3 multiplyTarget;
		private Color colorTarget;
		private float alphaTarget;
		
		private float fadeInDuration;
		private float fadeOutDuration;
		/// <summary>
		/// A single 0..1 blend factor shared by both fades, so a fade-out begun halfway through a
		/// fade-in starts from the halfway point instead of from full.
		/// </summary>
		private float progress = 0.0f;
		
		public SimpleOverlay(Color colorAdd, float multiply, float alpha, float fadeInDuration, float fadeOutDuration) : this(colorAdd, multiply * Vector3.One, alpha, fadeInDuration, fadeOutDuration)
		{
		}
		
		public SimpleOverlay(Color colorAdd, Vector3 multiply, float alpha, float fadeInDuration, float fadeOutDuration)
		{
			colorTarget = colorAdd;
			multiplyTarget = multiply;
			alphaTarget = alpha;
			
			this.fadeInDuration = fadeInDuration;
			this.fadeOutDuration = fadeOutDuration;
		}
		
		public float getAlphaTarget()
		{
			return alphaTarget;
		}
		
		public Color ColorAdd { get; private set; }
		public Vector3 ColorMult { get; private set; }
		public float Alpha { get; private set; }
		
		public void Start()
		{
			ColorAdd = Color.Black;
			ColorMult = Vector3.One;
			Alpha = 1.0f;
			state = State.FadingIn;
			progress = 0.0f;
			IsDone = false;
		}
		
		public void Update(float dt)
		{
			switch (state)
			{
			case State.FadingIn:
				if (fadeInDuration <= 0.0f)
				{
					ColorAdd = colorTarget;
					ColorMult = multiplyTarget * Vector3.One;
					Alpha = alphaTarget;
					progress = 1.0f;
					state = State.Idle;
				}
				else
				{
					// Example: fadeInDuration 0.5 and dt 0.1 add 0.2 per update, reaching 1 and
					// Idle after five updates; Clamp01 keeps an overshooting last step at exactly
					// 1.
					progress = (GameMath.Clamp01(progress + dt / fadeInDuration));
					ColorAdd = Color.Mix(Color.Black, colorTarget, progress);
					ColorMult = Vector3.Lerp(Vector3.One, multiplyTarget, progress);
					Alpha = GameMath.Lerp(1.0f, alphaTarget, progress);
					
					if (progress >= 1.0f)
						state = State.Idle;
				}
				break;
				
			case State.FadingOut:
				// A zero or negative duration snaps straight back to neutral and ends in one
				// update.
				if (fadeOutDuration <= 0.0f)
				{
					ColorAdd = Color.Black;
					ColorMult = Vector3.One;
					Alpha = 1.0f;
					progress = 0.0f;
					IsDone = true;
				}
				else
				{
					progress = (GameMath.Clamp01(progress - dt / fadeOutDuration));
					ColorAdd = Color.Mix(Color.Black, colorTarget, progress);
					ColorMult = Vector3.Lerp(Vector3.One, multiplyTarget, progress);
					Alpha = GameMath.Lerp(1.0f, alphaTarget, progress);
					
					if (progress <= 0.0f)
						IsDone = true;
				}
				break;
			}
		}

		public void FadeIn()
		{
			state = State.FadingIn;
		}
		
		public void FadeOut()
		{
			state = State.FadingOut;
		}
		
		public void Stop()
		{
			IsDone = true;
		}

		public bool IsDone { get; private set; }
		
		/// <summary>
		/// Each setter applies the new target at the current progress at once, so a change during
		/// Idle shows immediately and a change mid-fade continues smoothly from there.
		/// </summary>
		public void SetAlpha(float alpha)
		{
			alphaTarget = alpha;
			Alpha = GameMath.Lerp(1.0f, alphaTarget, progress);
		}
		public void SetColor(Color color)
		{
			colorTarget = color;
			ColorAdd = Color.Mix(Color.Black, colorTarget, progress);
		}
		public void SetMultiply(Vector3 multiply)
		{
			multiplyTarget = multiply;
			ColorMult = Vector3.Lerp(Vector3.One, multiplyTarget, progress);
		}
		public void SetFadeInDuration(float duration)
		{
			fadeInDuration = duration;
		}
		public void SetFadeOutDuration(float duration)
		{
			fadeOutDuration = duration;
		}
	}


	[Component("Game Specific/Utils/Color Overlay Handler")]
	public class ColorOverlayHandlerComponent : Component
	{
		public List<GameObject> TargetObjectsOverride { get; set; }

		/// <summary>
		/// Meshes whose materials receive the combined values; GetMeshes rebuilds this list.
		/// </summary>
		private readonly List<MeshComponent> targetMeshes = new List<MeshComponent>(8);
		private readonly List<IColorOverlay> activeOverlays = new List<IColorOverlay>(4);
		/// <summary>
		/// The last values actually written to materials; ApplyColor compares against them to skip
		/// unchanged parameters.
		/// </summary>
		private Color currentAdd;
		private Vector3 currentMult;
		private float currentAlpha;
		/// <summary>
		/// Set while overlays remain after an update. If RemoveOverlay then empties the list, the
		/// next OnUpdate still runs once to write neutral values and release static batching.
		/// </summary>
		private bool lastUpdateNeeded;

		/// <summary>
		/// OnStop checks the same target condition to unsubscribe, so each handler added here is
		/// removed there.
		/// </summary>
		public override void OnStart()
		{
			base.OnStart();

			currentAdd = Color.Black;
			currentMult = Vector3.One;
			currentAlpha = 1.0f;

			// Subscribe to TemplateInstancer changes so the list of target meshes can be refreshed
			if (TargetObjectsOverride == null || TargetObjectsOverride.Count == 0)
			{
				// Target objects only ourself and our instanced children
				GameObject.AllComponents.OfType<TemplateInstancerComponent>().ForEach(x => x.OnChangeTemplateInstance += TemplateInstancer_OnChangeTemplateInstance);
			}
			else
			{
				// Target the objects given by the TargetObjectsOverride
				foreach (GameObject targetObject in TargetObjectsOverride)
				{
					targetObject.AllComponents.OfType<TemplateInstancerComponent>().ForEach(x => x.OnChangeTemplateInstance += TemplateInstancer_OnChangeTemplateInstance);
				}
			}
		}
		
		public override void OnPostStart()
		{
			base.OnPostStart();
			
			GetMeshes();
		}
		
		public override void OnUpdate()
		{
			base.OnUpdate();

			float dt = Scene.DeltaTime.Seconds;

			if (activeOverlays.Count > 0 || lastUpdateNeeded)
			{
				Color finalAdd = Color.Black;
				Vector3 finalMult = Vector3.One;
				float finalAlpha = 1.0f;
				
				// Walks backwards so that RemoveAt on a finished overlay does not shift an
				// unvisited entry into the current index.
				for (int i = activeOverlays.Count - 1; i >= 0; --i)
				{
					IColorOverlay overlay = activeOverlays[i];
					
					overlay.Update(dt);
					
					// If overlay is still active, calculate sum
					// and make sure all values are still valid
					if (!overlay.IsDone)
					{
						// Additive colors sum per channel and clamp at 1, so overlays adding red
						// 0.7 and 0.6 give 1.0. Multipliers multiply, and alpha is multiplied and
						// clamped to 0..1. An overlay that becomes done on this update contributes
						// nothing.
						finalAdd = new Color(GameMath.Clamp01(finalAdd.R + overlay.ColorAdd.R), GameMath.Clamp01(finalAdd.G + overlay.ColorAdd.G), GameMath.Clamp01(finalAdd.B + overlay.ColorAdd.B), 1.0f);
						finalMult *= overlay.ColorMult;
						finalAlpha = GameMath.Clamp01(finalAlpha * overlay.Alpha);
					}
					// If overlay is done, remove from overlay list
					else
					{
						// Overlays that ended by themselves also get Stop before they leave the
						// list.
						overlay.Stop();
						activeOverlays.RemoveAt(i);
					}
				}
				
				ApplyColor(finalAdd, finalMult, finalAlpha);

				// If the list is empty after loop, static batching isn't ignored anymore when we disable overlay
				if (activeOverlays.Count == 0)
					IgnoreStaticBatching(false);

				// Keep track of if last update is needed, if length is no more then the list is empty and we don't need to loop at all
				lastUpdateNeeded = (activeOverlays.Count != 0);
			}
		}
		
		public override void OnStop()
		{
			base.OnStop();

			// Clear the list of overlays
			activeOverlays.Clear();
			lastUpdateNeeded = false;

			// Unsubscribe TemplateInstancer events
			if (TargetObjectsOverride == null || TargetObjectsOverride.Count == 0)
			{
				// Untarget objects only ourself and our instanced children
				GameObject.AllComponents.OfType<TemplateInstancerComponent>().ForEach(x => x.OnChangeTemplateInstance -= TemplateInstancer_OnChangeTemplateInstance);
			}
			else
			{
				// Untarget the objects given by the TargetObjectsOverride
				foreach (GameObject targetObject in TargetObjectsOverride)
				{
					targetObject.AllComponents.OfType<TemplateInstancerComponent>().ForEach(x => x.OnChangeTemplateInstance -= TemplateInstancer_OnChangeTemplateInstance);
				}
			}
		}
		
		public void AddOverlay(IColorOverlay overlay)
		{
			// Duplicates are ignored, so adding a running overlay again does not restart it; Start
			// resets its state before it joins the list.
			if (overlay == null || activeOverlays.Contains (overlay))
				return;
			
			overlay.Start();
			
			activeOverlays.Add(overlay);

			// If this is the first overlay in the list, static batching must be ignored when we enable overlay 
			if (activeOverlays.Count == 1)
				IgnoreStaticBatching (true);
		}
		
		public void RemoveOverlay(IColorOverlay overlay)
		{
			if(overlay == null || !activeOverlays.Contains (overlay))
				return;
			
			// The materials keep their current values here; the change reaches them on a later
			// OnUpdate that recombines the remaining overlays.
			overlay.Stop();
			
			activeOverlays.Remove(overlay);
		}
		
		public void FadeOutOverlay(IColorOverlay overlay)
		{
			if(overlay == null || !activeOverlays.Contains (overlay))
				return;
			
			// The overlay stays in the list and keeps contributing until its own update reports
			// IsDone.
			overlay.FadeOut();
		}

		private void ApplyColor(Color add, Vector3 mult, float alpha)
		{
			// Each parameter is written only when its value differs from the cached one. The cache
			// is updated only when some material exposes the parameter, so a change that no
			// material accepts is detected again on the next call.
			bool colorChanged = add != currentAdd;
			bool multChanged = mult != currentMult;
			bool alphaChanged = alpha != currentAlpha;
			
			if ((colorChanged || multChanged || alphaChanged) && targetMeshes != null && targetMeshes.Count > 0)
			{
				foreach (MeshComponent mesh in targetMeshes)
				{
					foreach (NativeMaterial material in mesh.NativeMaterials)
					{
						if (colorChanged)
						{
							int addID = material.GetParameterID("Color_Add");
							if (addID != 0xFFFF)
							{
								// The alpha channel of the additive color is dropped; only RGB is
								// written.
								Vector3 value = new Vector3(add.R, add.G, add.B);
								material.SetParameterValue(addID, value);
								currentAdd = add;
							}
						}
						
						if (multChanged)
						{
							int multID = material.GetParameterID("Color_Mult");
							if (multID != 0xFFFF)
							{
								material.SetParameterValue(multID, mult);
								currentMult = mult;
							}
						}
						
						if (alphaChanged)
						{
							int alphaID = material.GetParameterID("Alpha_Mult");
							if (alphaID != 0xFFFF)
							{
								material.SetParameterValue(alphaID, alpha);
								currentAlpha = alpha;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Rebuilds the list from scratch, using the same source chosen in OnStart, so meshes from
		/// a replaced template instance do not linger.
		/// </summary>
		private void GetMeshes()
		{
			targetMeshes.Clear();

			if (TargetObjectsOverride == null || TargetObjectsOverride.Count == 0)
				targetMeshes.AddRange(GameObject.AllComponents.OfType<MeshComponent>());
			else
			{
				foreach (GameObject targetObject in TargetObjectsOverride)
				{
					targetMeshes.AddRange(targetObject.AllComponents.OfType<MeshComponent>());
				}
			}
		}

		/// <summary>
		/// Order matters. The old meshes leave the ignore list before GetMeshes replaces them, and
		/// the new ones join afterwards; otherwise the old set would stay excluded from batching.
		/// </summary>
		private void TemplateInstancer_OnChangeTemplateInstance(object sender, System.EventArgs e)
		{
			// If active overlays list contains something, the old meshes must stop ignoring static batching
			if(activeOverlays.Count > 0)
				IgnoreStaticBatching(false);

			// Get all children because templateInstancers might be added to the children
			GetMeshes();

			// If active overlays list contains something, static batching must be ignored
			if(activeOverlays.Count > 0)
				IgnoreStaticBatching(true);
		}

		// Because of this, all objects using Color Overlay are always rendered separately 
		private void IgnoreStaticBatching(bool ignore)
		{
			// Does nothing when the scene has no static batching component; otherwise the whole
			// current mesh list is passed each time.
			if (Scene.StaticBatchingComponent != null)
			{
				if (ignore)
					Scene.StaticBatchingComponent.AddToIgnoreList(targetMeshes, true);
				else
					Scene.StaticBatchingComponent.RemoveFromIgnoreList(targetMeshes);
			}
		}
	}
}
