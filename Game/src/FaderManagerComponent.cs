using System;
using Ixtarex;
using Ixtarex.Engine;
using Ixtarex.Logs;
using Ixtarex.Sequences;

namespace Game
{
	/// <summary>
	/// This component handles all the fades and will keep track of them. It should be placed in the gameplay but can be reached from the menu scene.
	/// </summary>
	[ScriptableAttribute]
	[KeepInHeadlessMode(true)]
	[Ixtarex.Engine.ComponentAttribute("Game Specific/HUD/Fader Manager", false)]
	public class FaderManagerComponent : Component
	{
		public enum Fade
		{
			In,
			Out,
			Burn
		}

		// Context data saved for the fade to happen at the proper time 
		ConstantTime		fadeTimer = ConstantTime.Zero;
		Fade				fadeType;
		System.Action		action;
		float fadeInSeconds;
		public float FadeInSeconds
		{
			get => this.fadeInSeconds;
			set => this.fadeInSeconds = value;
		}

		float fadeOutSeconds;
		public float FadeOutSeconds
		{
			get => this.fadeOutSeconds;
			set => this.fadeOutSeconds = value;
		}

		float burnSeconds;
		public float BurnSeconds
		{
			get => this.burnSeconds;
			set => this.burnSeconds = value;
		}
		/// <summary>
		/// The hud delays the execution of a fadeIn so its data must be saved until it can be execute.
		/// </summary>
		bool									delayedInvoke = false;

		[ScriptableAttribute]
		public event EventHandler FadeFinishedEvent;
		
		bool enableScreenFadeIn;
		public bool EnableScreenFadeIn
		{
			get => this.enableScreenFadeIn;
			set => this.enableScreenFadeIn = value;
		}
		
		bool enableScreenFadeOut;
		public bool EnableScreenFadeOut
		{
			get => this.enableScreenFadeOut;
			set => this.enableScreenFadeOut = value;
		}
		
		

		public FaderManagerComponent()
		{
			FadeInSeconds = 0.5f;
			FadeOutSeconds = 0.5f;
			BurnSeconds = 2.5f;
			EnableScreenFadeIn = true;
			EnableScreenFadeOut = false;
			
		}

		public override void OnStart()
		{
			base.OnStart();
			Scene.LoadedScene += OnSceneLoaded;
			delayedInvoke = false;
		}

		void OnSceneLoaded(object sender, EventArgs e)
		{
			// Set before the fade is requested so the HUD dispatch waits for the next OnUpdate
			// instead of running inside the load callback.
			delayedInvoke = Scene.Headless || GameApplication.FindLoadingMenu(Scene) == null;
			if (!Scene.Headless && GameApplication.FindLoadingMenu(Scene) != null)
			{
				// we are loading the gameplay in a loading screen
				// dont invoke yet
			}
			else
				FadeThenDoAction(Fade.In, TriggerFadeFinishEvent);
		}

		public void FadeOutWithAction(System.Action action)
		{
			FadeThenDoAction(Fade.Out, action);
		}
		
		public void FadeThenDoAction(Fade fadeType, System.Action action)
		{
			fadeTimer = ConstantTime.FromSeconds(fadeType == Fade.In ? FadeInSeconds : (fadeType == Fade.Out ? FadeOutSeconds : BurnSeconds));
			
			// Fading in hides the loading menu immediately, even if the HUD animation is deferred
			// or disabled.
			if (fadeType == Fade.In)
				GameApplication.Instance.HideLoadingMenuInScene(Scene);

			this.fadeType = fadeType;
			this.action = action;
			
			// A zero or negative duration runs the action at once and sends nothing to the HUD;
			// the timer is reset to zero afterwards.
			if (fadeTimer <= ConstantTime.Zero)
				InvokeSavedAction();
			else if (!delayedInvoke)	// if the delayed invoke, the hud would try to find the fader manager component of the current scene that was already deleted making the game crash. we have to wait until the OnUpdate to invoke it.
				InvokeHudFade(fadeType, fadeTimer);
		}

		public override void OnUpdate()
		{
			base.OnUpdate();

			// Consumes the request deferred by OnSceneLoaded, using the type and remaining timer
			// saved by the last FadeThenDoAction call.
			if (delayedInvoke)
			{
				delayedInvoke = false;
				InvokeHudFade(fadeType, fadeTimer);
			}
		}

		public override void OnConstantUpdate()
		{
			base.OnConstantUpdate();

			if (fadeTimer > ConstantTime.Zero)
			{
				fadeTimer -= Scene.ConstantDeltaTime;

				// The action runs exactly once: InvokeSavedAction clears it and zeroes the timer,
				// so later ticks skip this block.
				if (fadeTimer <= ConstantTime.Zero)
					InvokeSavedAction();
			}
		}

		void InvokeSavedAction()
		{
			if (action != null)
				action.Invoke();
			action = null;
			fadeTimer = ConstantTime.Zero;
		}

		void TriggerFadeFinishEvent()
		{
			if (FadeFinishedEvent != null)
				FadeFinishedEvent.Invoke(this, EventArgs.Empty);
		}
		
		void InvokeHudFade(Fade fadeType, ConstantTime floatTimer)
		{			
			var gameplay = Scene.GetGameplay();
			
			if (gameplay == null)
				return;

			// A disabled fade direction skips only the HUD animation; the timer still runs and the
			// saved action still fires.
			if (!EnableScreenFadeOut && fadeType == Fade.Out || !EnableScreenFadeIn && fadeType == Fade.In)
				return;

			var HUDComponent = gameplay.GetComponent<HUDComponent>();

			if (HUDComponent != null)
			{
				if(fadeType == Fade.Burn)
				{
					// Burn sends a one-frame fade out and then shows the loading menu, while its
					// own timer keeps counting BurnSeconds.
					HUDComponent.DispatchEvent("FADE_OUT", new MultiReturn<int>(1));
					GameApplication.Instance.ShowLoadingMenuInScene(Scene);
				}
				else
				{
					// The HUD animation counts frames at a fixed 30 per second, rounded up; 0.5 s
					// gives 15 frames and 0.51 s gives 16.
					int numberOfFrames = GameMath.CeilInt(30f * floatTimer.Seconds); //FPS		
					var eventName = fadeType == Fade.In ? "FADE_IN" : "FADE_OUT";
					HUDComponent.DispatchEvent(eventName, new MultiReturn<int>(numberOfFrames));
				}
			}
		}
	}
}
