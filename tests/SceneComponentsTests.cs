using System;
using System.Collections.Generic;
using System.Reflection;
using Game;
using Ixtarex.Engine;
using Xunit;

namespace Tests
{
	public class SceneComponentsTests : GameFixture
	{
		/// <summary>
		/// Offline, a mission's load is the synchronization's own frame 0 (SetNextPhase,
		/// SetCurrentMissionType, LoadLevel); the phase kept across the load enters the attack.
		/// </summary>
		[Fact]
		public void AMissionLoadedOfflineStartsInItsPhase()
		{
			NewBase();

			Scene.GetGlobalComponent<ProfileComponent>().LoadMission("Scenes/New.scene", PhaseComponent.Phase.Attack, PhaseComponent.MissionType.PvE);
			Frames(3);

			Assert.Equal(PhaseComponent.Phase.Attack, Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase);
			Assert.Equal(PhaseComponent.MissionType.PvE, Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType);
		}
	
		/// <summary>
		/// A battle on a mission loaded offline is recorded from its init frame by the scene's level
		/// replay; played back through the synchronization as the profile does (the replay
		/// serialized and read back), the level loads again and the hero's recorded move runs again
		/// on the level's new hero. The handler builds the level's objects on each load, as the
		/// level's file would; a move made in the base before the battle is not part of its replay.
		/// </summary>
		[Fact]
		public void ABattlesReplayPlaysBackItsCommands()
		{
			GameObject hero = null;
			Action<GameObject> level = go => hero = NewObject("Hero", new Vector3(-20f, 0f, 2f), h =>
			{
				h.AddComponent<HealthComponent>().MaxHealth = 100f;
				h.AddComponent<PathfindingAgentComponent>();
				h.AddComponent<SoldierComponent>();
				h.AddComponent<HeroComponent>();
			});
			NewBase(level);
			Scene.LoadedScene += (sender, e) => NewBase(level);
			hero.GetComponent<HeroComponent>().GoTo(new Vector3(-20f, 0f, -30f));
			Frames(100);

			Scene.GetGlobalComponent<ProfileComponent>().LoadMission("Scenes/New.scene", PhaseComponent.Phase.Attack, PhaseComponent.MissionType.PvE);
			Frames(3);
			hero.GetComponent<HeroComponent>().GoTo(new Vector3(-20f, 0f, 30f));
			Frames(100);
			var battleHero = hero;
			var data = Scene.LevelReplay.GetReplay().Serialize(new BitStream(Scene.SceneSerializers)).Pack();
			Assert.True(Scene.Synchronization.LoadReplay(new Replay(new BitStream(data, Scene.SceneSerializers))));
			Frames(103);

			Assert.NotSame(battleHero, hero);
			Assert.Equal(new Vector3(-20f, 0f, 30f), hero.WorldPosition);
		}

		/// <summary>
		/// A level's HUD starts with the scene's social, replay, CRM and room components.
		/// </summary>
		[Fact]
		public void TheHUDStartsInALevel()
		{
			Assert.True(NewBase(go => go.AddComponent<HUDComponent>()).GetComponent<HUDComponent>().Active);
		}

		/// <summary>
		/// Entering the build phase in a loaded level (the HUD's link to the base) starts the
		/// level components' build phase music and ambiance.
		/// </summary>
		[Fact]
		public void EnteringTheBuildPhaseStartsItsMusicAndAmbiance()
		{
			var music = Scene.GetGlobalComponent<MusicManagerComponent>();
			var ambiance = Scene.GetGlobalComponent<AmbianceManagerComponent>();
			music.DefaultBuildPhaseMusic = "BuildMusic";
			ambiance.DefaultBuildPhaseAmbiance = "BuildAmbiance";
			NewBase(go => go.AddComponent<HUDComponent>());

			Scene.GetGlobalComponent<PhaseComponent>().SetCurrentPhase(PhaseComponent.Phase.Build);
			Frames(10);

			Assert.Equal(PhaseComponent.Phase.Build, Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase);
			Assert.Equal("BuildMusic", typeof(MusicManagerComponent).GetField("currentMusic", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(music));
			Assert.Equal("BuildAmbiance", typeof(AmbianceManagerComponent).GetField("currentAmbiance", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ambiance));
		}

		/// <summary>
		/// In the build phase, dialogues wait in the player's popup queue. When the first of two
		/// ends (the menu calls every listener of its end event), the second is shown.
		/// </summary>
		[Fact]
		public void EndingOneOfTwoQueuedDialoguesShowsTheOther()
		{
			var hud = NewBase(go =>
			{
				go.AddComponent<HUDComponent>();
				Scene.Root.GetChildByName("Player").AddComponent<UnlockNotificationComponent>();
			}).GetComponent<HUDComponent>();
			Scene.GetGlobalComponent<PhaseComponent>().SetCurrentPhase(PhaseComponent.Phase.Build);
			Frames(10);
			hud.ShowDialogs("First", "", 0, "", 5, null);
			hud.ShowDialogs("Second", "", 0, "", 5, null);
			Frames(1);

			CallHud("ON_DIALOGUE_END", new Dictionary<string, object> { ["id"] = 0f });

			Assert.True(Scene.GetPlayer().GetComponent<UnlockNotificationComponent>().ShowingPopups);
		}
	}
}
