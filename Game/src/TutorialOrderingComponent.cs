/*
 * Queues named tutorials and runs them one at a time. StartTutorial adds a name with its callback
 * and tells the HUD a tutorial is on. OnUpdate starts the next queued one only when none is
 * current, firing its callback. EndTutorial clears the current one and, once the queue is empty,
 * tells the HUD tutorials are over.
 */
using System;
using System.Collections.Generic;

using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;
using JsonFx.Json;
using System.Collections;
using Game.Components.Utils;

namespace Game
{
	[ScriptableAttribute]
	[Component("Game Specific/HUD/Tutorial Ordering", false)]
	class TutorialOrderingComponent : Component
	{
		public String CurrentTutorial { get; private set; }
		private Queue<Tuple<String, MethodBlock.EventOut>> queuedTutorials = new Queue<Tuple<string, MethodBlock.EventOut>>();
		private HUDComponent hud;
		public override void OnStart()
		{
			base.OnStart();
			hud = Scene.GetGameplay().GetComponent<HUDComponent>();
		}

		public override void OnUpdate()
		{
			base.OnUpdate();
			if (CurrentTutorial == null && queuedTutorials.Count > 0)
			{
				var nextTutorial = queuedTutorials.Dequeue();
				CurrentTutorial = nextTutorial.Item1;
				// The callback may be null; the tutorial still becomes current.
				nextTutorial.Item2?.Trigger();
				if (hud != null)
				{
					hud.NativeRefreshRessources();
				}
			}
		}

		[ScriptableAttribute]
		public void StartTutorial(String tutorialName, MethodBlock.EventOut end)
		{
			queuedTutorials.Enqueue(new Tuple<string, MethodBlock.EventOut>(tutorialName, end));
			if(hud != null)
			{
				hud.DispatchEvent("ON_TUTORIAL", new MultiReturn<bool>(true));
			}
		}

		[ScriptableAttribute]
		public void EndTutorial(String tutorialName)
		{
			// Ending a name that is not current does nothing, so a queued tutorial cannot be
			// cancelled this way.
			if (CurrentTutorial == tutorialName)
			{
				CurrentTutorial = null;
				if (hud != null && queuedTutorials.Count == 0)
				{
					hud.NativeRefreshRessources();
					hud.DispatchEvent("ON_TUTORIAL", new MultiReturn<bool>(false));
				}
			}
		}
	}
}
