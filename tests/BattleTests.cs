using System.Collections.Generic;
using System.Linq;
using Game;
using Game.Ai;
using Game.Ai.Action;
using Ixtarex.Engine;
using Xunit;

namespace Tests
{
	public class BattleTests : GameFixture
	{
		static Vector3 At(float x, float z)
		{
			return new Vector3(x, 0f, z);
		}

		readonly GameObject keep, node, hero;

		/// <summary>
		/// A mission of the first level as the offline start loads it (the profile's mission path
		/// leaves the phase on Attack, a campaign mission), with what its level holds: the keep
		/// with its raid score, the gameplay object (default attack grid: 30 x 30 tiles of 5, so
		/// -75..75 on both axes; the level listed as a campaign map; a healing potion as its card),
		/// a deploy node with a hero of its slot, and the local player, whose army manager hands
		/// the troops to the nodes when it starts.
		/// </summary>
		public BattleTests()
		{
			var phase = Scene.GetGlobalComponent<PhaseComponent>();
			phase.CurrentPhase = PhaseComponent.Phase.Attack;
			phase.CurrentMissionType = PhaseComponent.MissionType.PvE;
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
			player.AddComponent<ArmyManagerComponent>();
			player.AddComponent<BetManagerComponent>();
			keep = NewObject("Keep", At(20f, 0f), go =>
			{
				go.AddComponent<HealthComponent>().MaxHealth = 100f;
				var building = go.AddComponent<BuildingComponent>();
				building.IsBuilt = true;
				building.IsMainBuilding = true;
				building.RaidScore = 100;
			});
			NewObject("Gameplay", null, go =>
			{
				go.AddComponent<ResourcesComponent>();
				go.AddComponent<AttackPhaseComponent>();
				go.AddComponent<AttackGridComponent>();
				go.AddComponent<GamePathfindingComponent>();
				go.AddComponent<ObjectTrackerComponent>();
				go.AddComponent<RaidScoreManagerComponent>();
				var cards = go.AddComponent<CardManagerComponent>();
				cards.CardsTemplate = new List<Template> { PotionCard() };
				var deck = go.AddComponent<DefaultCardsComponent>();
				deck.Cards = new List<string> { "CardHealingPotion" };
				deck.CardsLevel = 1;
				go.AddComponent<TroopsTypeComponent>();
				go.AddComponent<GemConverterComponent>().Table = "GemConverter";
				go.AddComponent<CurrencyManagerComponent>();
				var maps = go.AddComponent<SinglePlayerMapsComponent>();
				maps.Table = "SinglePlayerMaps";
				maps.Chapters.Add(new SinglePlayerMapsComponent.ChapterInfo { ChapterNumber = 1 });
				maps.ChallengeMapsInfo = new List<SinglePlayerMapsComponent.ChallengeMapInfo>();
				maps.NeutralPVEMapsInfo = new List<SinglePlayerMapsComponent.NeutralPVEMapInfo>();
				var events = go.AddComponent<TleMapsInfoComponent>();
				events.TLETable = "TLE";
				events.TLEMapTable = "TLEMaps";
				go.AddComponent<ConstructorComponent>();
			});
			node = NewObject("Deploy Node", At(-20f, 0f), go => go.AddComponent<DeployNodeComponent>());
			hero = NewObject("Hero", At(-20f, 2f), go =>
			{
				go.AddComponent<HealthComponent>().MaxHealth = 100f;
				go.AddComponent<PathfindingAgentComponent>();
				var soldier = go.AddComponent<SoldierComponent>();
				soldier.AttackRange = 3f;
				soldier.Damage = 50f;
				go.AddComponent<HeroComponent>();
			});
			player.FinishCreate();
		}

		/// <summary>
		/// The card's template, as a level's template file holds it.
		/// </summary>
		static Template PotionCard()
		{
			return Template.FromByteArray(System.Text.Encoding.UTF8.GetBytes("""
				{ "Instances": [], "GameObjects": [{ "Rid": "1", "Name": "CardHealingPotion" }],
				  "Components": [{ "Rid": "2", "ComponentType": "HealingPotionSpellComponent", "GameObject": "1", "CardType": "CardHealingPotion" }] }
				"""));
		}

		AttackPhaseComponent Attack { get { return Scene.GetGameplay().GetComponent<AttackPhaseComponent>(); } }

		/// <summary>
		/// The level's potion card (id 0 of the hand that the card manager deals when the attack
		/// starts) dropped on the deployed, wounded hero: the cast runs in its frame, the potion
		/// heals the hero to full and ends.
		/// </summary>
		[Fact]
		public void ACastPotionHealsTheAttackersUnderIt()
		{
			node.GetComponent<DeployNodeComponent>().SendTroops(At(-10f, 0f));
			Frames(30);
			var health = hero.GetComponent<HealthComponent>();
			health.Damage(80f, false);
			Assert.Equal(20f, health.Health);

			Scene.GetGameplay().GetComponent<CardManagerComponent>().CastCardLocation(0, hero.WorldPosition);
			Frames(300);

			Assert.Equal(100f, health.Health);
			Assert.Empty(Scene.EnumerateActiveComponents<HealingPotionSpellComponent>());
		}

		[Fact]
		public void AHeroGoesWhereItIsSent()
		{
			hero.GetComponent<HeroComponent>().GoTo(At(-20f, 30f));
			Frames(100);

			Assert.Equal(At(-20f, 30f), hero.WorldPosition);
			Assert.True(hero.GetComponent<SoldierComponent>().Deployed);
		}

		[Fact]
		public void TroopsSentToTheKeepDestroyItAndWinWithThreeStars()
		{
			Frames(5);
			node.GetComponent<DeployNodeComponent>().SendTroops(At(0f, 0f));
			Frames(5);
			node.GetComponent<DeployNodeComponent>().AttackTarget(keep);
			Frames(100);

			int stars;
			Assert.True(Attack.HasWon(out stars));
			Assert.Equal(3, stars);
			var profile = Scene.GetPlayer().GetComponent<PlayerProfileComponent>();
			Assert.Equal(3, profile.GetStarsCountForMission(Scene.CurrentLevelPath));
			Assert.Equal(15 + 25 + 50, profile.XPWonDuringBattle);
		}
	}
}
