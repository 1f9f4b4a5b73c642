using System.Collections.Generic;
using Game;
using Ixtarex.Engine;
using Xunit;

namespace Tests
{
	public class SceneComponentsTests : GameFixture
	{
		PhaseComponent Phase { get { return Scene.GetGlobalComponent<PhaseComponent>(); } }

		/// <summary>
		/// The local player's object and the gameplay object, as a level brings them (the player
		/// first: the gameplay's currency manager finds it when it starts), with a HUD on the
		/// gameplay if asked; then the level's script switches to the build phase.
		/// </summary>
		GameObject NewBase(bool hud = false)
		{
			var player = Scene.Root.AddGameObject(null, null, null, "Player", CreateOptions.SuspendCreate);
			player.AddComponent<PlayerProfileComponent>().XP = new PlayerProfileComponent.XpResource();
			player.AddComponent<ClanComponent>().DatabasePath = "Design/Siege_Data.xls";
			player.AddComponent<RuneComponent>();
			player.AddComponent<BoosterComponent>();
			player.AddComponent<LootChestsComponent>();
			player.AddComponent<VIPComponent>();
			player.AddComponent<PetManagerComponent>();
			player.AddComponent<VanguardComponent>().Table = "Vanguard";
			player.AddComponent<TokenComponent>().DefaultTokens = new List<string>();
			player.AddComponent<CardDeckComponent>().Table = "CardDeck";
			var gameplay = Scene.Root.AddGameObject(null, null, null, "Gameplay", CreateOptions.SuspendCreate);
			gameplay.AddComponent<ResourcesComponent>();
			gameplay.AddComponent<AttackPhaseComponent>();
			gameplay.AddComponent<CardManagerComponent>();
			gameplay.AddComponent<AttackGridComponent>();
			gameplay.AddComponent<GamePathfindingComponent>();
			gameplay.AddComponent<ObjectTrackerComponent>();
			gameplay.AddComponent<TroopsTypeComponent>();
			gameplay.AddComponent<GemConverterComponent>().Table = "GemConverter";
			gameplay.AddComponent<CurrencyManagerComponent>();
			gameplay.AddComponent<SinglePlayerMapsComponent>().Chapters.Add(new SinglePlayerMapsComponent.ChapterInfo { ChapterNumber = 1 });
			gameplay.AddComponent<ConstructorComponent>();
			if (hud)
				gameplay.AddComponent<HUDComponent>();
			player.FinishCreate();
			gameplay.FinishCreate();
			Phase.SwitchToBuildPhase();
			return gameplay;
		}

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

			Assert.Equal(PhaseComponent.Phase.Attack, Phase.CurrentPhase);
			Assert.Equal(PhaseComponent.MissionType.PvE, Phase.CurrentMissionType);
		}
	
		/// <summary>
		/// A level's HUD starts with the scene's social, replay, CRM and room components.
		/// </summary>
		[Fact]
		public void TheHUDStartsInALevel()
		{
			Assert.True(NewBase(hud: true).GetComponent<HUDComponent>().Active);
		}
	}
}
