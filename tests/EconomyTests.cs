using System.Collections;
using System.Collections.Generic;
using Game;
using Ixtarex.Engine;
using Xunit;

namespace Tests
{
	public class EconomyTests : GameFixture
	{
		/// <summary>
		/// A base as a build level brings it: the phase is the build phase before the level's
		/// objects start (the profile sets it before the load), then the local player's object and
		/// the gameplay object are created together (the gameplay's currency manager finds the player
		/// when it starts, the player's profile reads the gameplay when it starts). The gameplay object
		/// carries the HUD, the player's resource totals, the placement grid, the attack phase (the
		/// resources, build controls and heroes unhook from it when they stop), troops with their
		/// templates, gem converter, currencies, chapters and the constructor with what it builds.
		/// A level-1 keep stands in it.
		/// </summary>
		public EconomyTests()
		{
			Scene.GetGlobalComponent<PhaseComponent>().SwitchToBuildPhase();
			NewBase(go =>
			{
				go.AddComponent<HUDComponent>();
				go.AddComponent<UpgradeListComponent>();
				var boosterInfo = go.AddComponent<BoosterInfoComponent>();
				boosterInfo.BoosterPacks = new List<BoosterInfoComponent.BoosterPack>();
				boosterInfo.BoosterIcons = new List<BoosterInfoComponent.BoosterIcon>();
				go.AddComponent<PlacementGridComponent>();
				go.AddComponent<BuildAreaStatusComponent>();
				var troops = go.GetComponent<TroopsTypeComponent>();
				troops.SetValue("TroopTemplates", new List<Template> { NewTemplate("Soldier", Soldier) });
				troops.SetValue("HeroTemplates", new List<Template> { NewTemplate("Hero", Soldier) });
				var constructor = go.GetComponent<ConstructorComponent>();
				constructor.ConstructionTemplates = new List<Template> { NewTemplate("Building5", Building5) };
				constructor.WallTemplates.Add(NewTemplate("Wall", Wall("4")));
				constructor.TowerTemplate = NewTemplate("Tower", Wall("2"));
			});
			NewObject("Keep", At(-10f, -10f), go =>
			{
				var building = go.AddComponent<BuildingComponent>();
				building.BuildingName = "Keep";
				building.IsBuilt = true;
				go.AddComponent<KeepComponent>();
				var upgrade = go.AddComponent<BuildingUpgradeComponent>();
				upgrade.Table = "Keep";
				upgrade.Level = 1;
			});
		}

		/// <summary>
		/// A 2 x 2 "Building5" as its template file holds it, not yet built (level 0): level 1 costs
		/// nothing and takes no time, level 2 costs 400 gold and an hour.
		/// </summary>
		const string Building5 = """
			{ "Rid": "2", "GameObject": "1", "ComponentType": "HealthComponent" },
			{ "Rid": "3", "GameObject": "1", "ComponentType": "BuildingComponent", "BuildingName": "Building5", "Size": { "x": 2, "y": 2 } },
			{ "Rid": "4", "GameObject": "1", "ComponentType": "BuildingPlacementComponent" },
			{ "Rid": "5", "GameObject": "1", "ComponentType": "BuildingUpgradeComponent", "Table": "Building5", "Level": 0 }
			""";

		/// <summary>
		/// A wall piece or tower of the given length.
		/// </summary>
		static string Wall(string length)
		{
			return """{ "Rid": "2", "GameObject": "1", "ComponentType": "BuildingComponent", "BuildingType": "WallTower", "Size": { "x": """ + length + """, "y": 2 } }""";
		}

		/// <summary>
		/// A troop of one food that trains in a minute for 10 gold; its level 1 is open to all.
		/// </summary>
		const string Soldier = """
			{ "Rid": "2", "GameObject": "1", "ComponentType": "SoldierComponent", "UnitSize": 1, "TrainingTime": 60, "GoldCost": 10 },
			{ "Rid": "3", "GameObject": "1", "ComponentType": "TroopsUpgradeComponent", "Table": "Soldier" }
			""";

		/// <summary>
		/// Runs the frames that carry a queued command to its fixed step and execute it.
		/// </summary>
		void RunCommands()
		{
			Frames(10);
		}

		PlayerProfileComponent Profile { get { return Scene.GetPlayer().GetComponent<PlayerProfileComponent>(); } }

		ResourcesComponent Resources { get { return Scene.GetGameplay().GetComponent<ResourcesComponent>(); } }

		ResourcesComponent.Resource Gold { get { return Resources.GetResource(ResourcesComponent.ResourceType.Gold); } }

		/// <summary>
		/// A gold storage or producer building outside the gameplay object, built or not.
		/// </summary>
		GameObject NewGoldBuilding<T>(bool built, int capacity, int quantity) where T : Component
		{
			return NewObject(null, null, go =>
			{
				go.AddComponent<HealthComponent>();
				go.AddComponent<BuildingComponent>().IsBuilt = built;
				var component = go.AddComponent<T>();
				if (component is ResourceStorageComponent storage)
				{
					storage.Capacity = capacity;
					storage.Quantity = quantity;
				}
				else
					(component as ResourceProductionComponent).Capacity = capacity;
			});
		}

		[Theory]
		[InlineData(true, 1500, 900)]    // both storages built: capacities and stock add up
		[InlineData(false, 1000, 600)]   // one not built yet: only the built one counts
		public void GoldTotalsAreTheBuiltStoragesSums(bool secondBuilt, int capacity, int count)
		{
			NewGoldBuilding<GoldStorageComponent>(true, 1000, 600);
			NewGoldBuilding<GoldStorageComponent>(secondBuilt, 500, 300);

			Assert.Equal(capacity, Gold.Capacity);
			Assert.Equal(count, (int)Gold.Count);
			Assert.Equal(capacity - count, Gold.AvailableCapacity);
		}

		[Fact]
		public void LoweringAStoragesCapacityTrimsItsStockAndTheTotals()
		{
			var storage = NewGoldBuilding<GoldStorageComponent>(true, 1000, 600).GetComponent<GoldStorageComponent>();

			storage.Capacity = 400;

			Assert.Equal(400, storage.Quantity);
			Assert.Equal(400, Gold.Capacity);
			Assert.Equal(400, (int)Gold.Count);
			Assert.Equal(0, Gold.AvailableCapacity);
		}

		[Theory]
		[InlineData(300, 300, 700)]
		[InlineData(2000, 1000, 0)]   // never more than the free capacity
		public void AddedResourcesAreCappedByTheFreeCapacity(int add, int added, int free)
		{
			NewGoldBuilding<GoldStorageComponent>(true, 1000, 0);

			Assert.Equal(added, Resources.AddResources(ResourcesComponent.ResourceType.Gold, add));
			Assert.Equal(free, Gold.AvailableCapacity);
		}

		[Theory]
		[InlineData(new[] { 400, 0, 0, 0 }, true, 200)]    // affordable: taken from the stock
		[InlineData(new[] { 700, 0, 0, 0 }, false, 600)]   // short of gold: nothing is taken
		[InlineData(new[] { 100, 1, 0, 0 }, false, 600)]   // short of another kind: the gold is kept too
		public void ASpendIsAllOrNothing(int[] cost, bool paid, int goldLeft)
		{
			NewGoldBuilding<GoldStorageComponent>(true, 1000, 600);

			Assert.Equal(paid, Resources.RemoveResources(cost));
			Assert.Equal(goldLeft, (int)Gold.Count);
		}

		[Theory]
		[InlineData(30, false, 30)]    // 3600 an hour: one a second
		[InlineData(300, false, 100)]  // no more than the producer holds
		[InlineData(30, true, 0)]      // nothing while paused (an upgrade)
		public void ProductionGrowsWithTimeUpToTheCapacity(int seconds, bool paused, int expected)
		{
			var production = NewGoldBuilding<GoldProductionComponent>(true, 100, 0).GetComponent<GoldProductionComponent>();
			production.NumGeneratedResourcesPerHour = 3600f;
			production.ProductionPaused = paused;

			Scene.Commander.SetTimeStampAfterReconnect(Scene.Commander.TimeStamp.AddSeconds(seconds));

			Assert.Equal(expected, production.Quantity);
		}

		#region Jobs, entered where the HUD's handlers enter
		[Fact]
		public void APlacedBuildingIsBuiltWhereItWasPutAndMoves()
		{
			var constructor = Scene.GetGameplay().GetComponent<ConstructorComponent>();

			Assert.False(constructor.Build(0, At(5f, 5f), false));   // queued for its frame
			RunCommands();

			var building = Assert.Single(Scene.EnumerateActiveComponents<BuildingComponent>(), b => b.BuildingName == "Building5");
			Assert.True(building.IsBuilt);
			Assert.Equal(At(5f, 5f), building.GameObject.WorldPosition);

			constructor.Move(building.GameObject, At(8f, 5f));
			RunCommands();

			Assert.Equal(At(8f, 5f), building.GameObject.WorldPosition);
		}

		/// <summary>
		/// A built "Building5" at level 1, at (x, 5).
		/// </summary>
		BuildingUpgradeComponent NewBuilding5(float x)
		{
			return NewObject(null, At(x, 5f), go =>
			{
				go.AddComponent<HealthComponent>();
				var building = go.AddComponent<BuildingComponent>();
				building.BuildingName = "Building5";
				building.IsBuilt = true;
				var component = go.AddComponent<BuildingUpgradeComponent>();
				component.Table = "Building5";
				component.Level = 1;
			}).GetComponent<BuildingUpgradeComponent>();
		}

		/// <summary>
		/// Level 1 of "Building5" goes to level 2 for 400 gold in an hour. Half an hour later the
		/// rest is skipped for gems: 1800 s lie between the SkipTimeInGems rows (60 s, 1) and
		/// (3600 s, 20), so the price is 11; a player short of gems keeps them and the upgrade runs on.
		/// Two stand, as many as keep level 1 allows: the count limit holds back only a new one.
		/// </summary>
		[Theory]
		[InlineData(100, 89, 2)]
		[InlineData(5, 5, 1)]
		public void AnUpgradeTakesItsCostAndTimeAndGemsSkipTheRest(int gems, int gemsLeft, int level)
		{
			NewGoldBuilding<GoldStorageComponent>(true, 1000, 600);
			Profile.AddGems(gems);
			BuildingUpgradeComponent upgrade = null;
			foreach (float x in new[] { 5f, 8f })
			{
				upgrade = NewBuilding5(x);
			}

			upgrade.StartUpgrade();
			RunCommands();
			Assert.Equal(200, (int)Gold.Count);
			Assert.True(upgrade.Upgrading);

			Scene.Commander.SetTimeStampAfterReconnect(Scene.Commander.TimeStamp.AddSeconds(1800));
			upgrade.SkipTimer();
			RunCommands();

			Assert.Equal(gemsLeft, Profile.Gems);
			Assert.Equal(level, upgrade.Level);
		}

		/// <summary>
		/// A kingdom boost won for the keep level the keep already has boosts nothing, so a
		/// building's running upgrade goes on.
		/// </summary>
		[Fact]
		public void AKingdomBoostToTheKeepsOwnLevelLeavesRunningUpgrades()
		{
			Scene.GetGameplay().AddComponent<KingdomBoostComponent>();
			NewGoldBuilding<GoldStorageComponent>(true, 1000, 600);
			var upgrade = NewBuilding5(5f);
			upgrade.StartUpgrade();
			RunCommands();

			foreach (var reward in Reward.CreateRewards(1, "KingdomBoost_1", "", Reward.FromType.Loot, Scene))
				reward.Claim(Scene);

			Assert.True(upgrade.Upgrading);
			Assert.Equal(200, (int)Gold.Count);
		}

		/// <summary>
		/// A troop upgrade (priced as Building5's level 2: 400 gold and an hour) asked for with no
		/// gold while no player's object is active has no one to pay it, so it neither starts nor
		/// completes, paid with resources or instantly with gems.
		/// </summary>
		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ATroopUpgradeWithNoPlayerToPayDoesNotProceed(bool instant)
		{
			var upgrade = NewObject(null, null, go =>
			{
				var component = go.AddComponent<TroopsUpgradeComponent>();
				component.Table = "Building5";
				component.Level = 1;
			}).GetComponent<TroopsUpgradeComponent>();
			Scene.GetPlayer().Enabled = false;

			if (instant)
				upgrade.InstantUpgrade();
			else
				upgrade.StartUpgrade();
			RunCommands();

			Assert.False(upgrade.Upgrading);
			Assert.Equal(1, upgrade.Level);
		}

		/// <summary>
		/// Under the build phase's camera, a placed mine shows its collect bubble on the HUD while
		/// frames run (made in one frame, moved to the mine's place in the next); the tap on it (the
		/// HUD's NativeRessourceButtonReleased with the mine's id) collects and shows a "+30" text;
		/// leaving the base then unloads the HUD with the text still showing.
		/// </summary>
		[Fact]
		public void CollectingMovesTheProducedGoldIntoTheStorages()
		{
			NewObject("Camera", null, go =>
			{
				go.AddComponent<CameraComponent>();
				go.AddComponent<CameraInterpolationComponent>();
				var controls = go.AddComponent<CameraControlsComponent>();
				controls.Camera = go;
				controls.ControlledPhase = PhaseComponent.Phase.Build;
			});
			NewGoldBuilding<GoldStorageComponent>(true, 1000, 0);
			var production = NewObject(null, At(5f, 5f), go =>
			{
				go.AddComponent<HealthComponent>();
				go.AddComponent<BuildingComponent>().IsBuilt = true;
				go.AddComponent<BuildingPlacementComponent>();
				go.AddComponent<IdComponent>();
				go.AddComponent<GoldProductionComponent>().Capacity = 100;
			}).GetComponent<GoldProductionComponent>();
			production.NumGeneratedResourcesPerHour = 3600f;
			Scene.Commander.SetTimeStampAfterReconnect(Scene.Commander.TimeStamp.AddSeconds(30));
			Frames(2);

			CallHud("NativeRessourceButtonReleased", production.GetComponent<IdComponent>().ComponentId);
			RunCommands();

			Assert.Equal(30, (int)Gold.Count);
			Assert.Equal(0, production.Quantity);
			Scene.LoadLevelFromFile("Scenes/New.scene");
			Frames(1);
		}

		TrainingGroundComponent NewTrainingGround(int maximumSize)
		{
			return NewObject(null, At(-5f, 5f), go =>
			{
				go.AddComponent<BuildingComponent>().IsBuilt = true;
				go.AddComponent<IdComponent>();
				var ground = go.AddComponent<TrainingGroundComponent>();
				ground.NodeIndex = 0;
				ground.MaximumSize = maximumSize;
			}).GetComponent<TrainingGroundComponent>();
		}

		/// <summary>
		/// Five troops of 10 gold fill a ground of five food; they train a minute each.
		/// </summary>
		[Fact]
		public void TrainingTakesTheTroopsCostAndFillsTheGroundInTheirTime()
		{
			NewGoldBuilding<GoldStorageComponent>(true, 1000, 600);
			var ground = NewTrainingGround(5);

			ground.TrainTroops(0, "Default", false);
			RunCommands();
			Assert.Equal(550, (int)Gold.Count);
			Assert.Equal(0, ground.NumberTroopsBuilt);

			Scene.Commander.SetTimeStampAfterReconnect(Scene.Commander.TimeStamp.AddSeconds(300));
			RunCommands();

			Assert.Equal(5, ground.NumberTroopsBuilt);
			Assert.True(ground.Full);
		}

		[Fact]
		public void AHeroHeldSwitchesToAnotherSkinForNothing()
		{
			NewGoldBuilding<GoldStorageComponent>(true, 1000, 600);
			var ground = NewTrainingGround(1);
			int hero = (int)TroopsTypeComponent.TroopsTypeStartingId.Hero;
			ground.TrainTroopsNow(1, false, false, 0, hero);

			ground.TrainTroops(hero, "Gold", false);
			RunCommands();

			Assert.Equal("Gold", ground.CurrentSoldierSkin);
			Assert.Equal(1, ground.NumberTroopsBuilt);
			Assert.Equal(600, (int)Gold.Count);
		}

		/// <summary>
		/// The "Keep1" achievement follows the player's keep level and gives 25 gems once claimed.
		/// </summary>
		[Fact]
		public void AClaimedAchievementGivesItsRewardOnce()
		{
			var achievements = Scene.GetPlayer().GetComponent<AchievementComponent>();

			achievements.NativeClaimAchievementRewards("Keep1");
			RunCommands();
			achievements.NativeClaimAchievementRewards("Keep1");
			RunCommands();

			Assert.True(Assert.Single(achievements.Achievements).IsClaimed);
			Assert.Equal(25, Profile.Gems);
		}

		/// <summary>
		/// A booster won as a reward waits until the player activates it; then it speeds the
		/// upgrades of its category.
		/// </summary>
		[Fact]
		public void AnActivatedBoosterAppliesToItsCategory()
		{
			var boosters = Scene.GetPlayer().GetComponent<BoosterComponent>();
			foreach (var reward in Reward.CreateRewards(1, "Booster_Upgrading_Building", "", Reward.FromType.Loot, Scene))
				reward.Claim(Scene);
			Assert.Null(boosters.GetApplicableBooster(BoosterType.Upgrading, new[] { "Building" }));

			boosters.NativeActivatePendingBooster(0);
			RunCommands();

			Assert.NotNull(boosters.GetApplicableBooster(BoosterType.Upgrading, new[] { "Building" }));
			Assert.Empty(boosters.PendingBoosters);
		}

		/// <summary>
		/// A skip won as a reward is listed by the HUD's pending boosters, beside a booster.
		/// </summary>
		[Fact]
		public void AWonSkipIsListedWithThePendingBoosters()
		{
			var boosters = Scene.GetPlayer().GetComponent<BoosterComponent>();
			foreach (var name in new[] { "Skip_Upgrading_Building", "Booster_Upgrading_Building" })
				foreach (var reward in Reward.CreateRewards(1, name, "", Reward.FromType.Loot, Scene))
					reward.Claim(Scene);

			Assert.Equal(2, ((IList)boosters.NativeGetPendingBoosters()).Count);
		}

		/// <summary>
		/// A five-day offer of 10 gems a day pays its first day when won and one day at each daily
		/// claim (the HUD's NativeOnClaimsGems): 50 gems in all, the last day included, and then the
		/// offer is over.
		/// </summary>
		[Fact]
		public void AGemsPerDayOfferPaysEveryDayAndEnds()
		{
			var gemsPerDay = Scene.GetPlayer().AddComponent<GemsPerDayComponent>();
			foreach (var reward in Reward.CreateRewards(1, "GemsPerDay_d005_g010", "", Reward.FromType.Loot, Scene))
				reward.Claim(Scene);
			Assert.Equal(10, Profile.Gems);

			for (int day = 1; day < 5; day++)
			{
				Scene.Commander.SetTimeStampAfterReconnect(Scene.Commander.TimeStamp.AddDays(1));
				RunCommands();
				gemsPerDay.NativeOnClaimsGems();
			}

			Assert.Equal(50, Profile.Gems);
			Assert.False(gemsPerDay.NativeIsGemsPerDayActive());
		}

		/// <summary>
		/// A duel won where both players bet, at a bet multiplier of 2: the 100 gems bet for are
		/// stored for the player at 200, while the bet offered keeps its 100.
		/// </summary>
		[Fact]
		public void AWonBetOnBothSidesStoresTheMultipliedReward()
		{
			var opponent = NewObject("Opponent", null, go =>
			{
				go.TemplateLayer = "BuildProfile";
				go.AddComponent<PlayerProfileComponent>().XP = new PlayerProfileComponent.XpResource();
				go.AddComponent<CardDeckComponent>().Table = "CardDeck";
				go.AddComponent<ClanComponent>().DatabasePath = "Design/Siege_Data.xls";
				go.AddComponent<BetManagerComponent>();
			});
			opponent.GetComponent<BetManagerComponent>().IsBetActive = true;
			var bets = Scene.GetPlayer().GetComponent<BetManagerComponent>();
			bets.SetValue("BetMultiplier", 2f);
			bets.SuggestedBet = new BetManagerComponent.BetInfo(new CurrencyAmount(), new List<Reward>(Reward.CreateRewards(100, "Gem", "", Reward.FromType.Loot, Scene)));
			bets.IsBetActive = true;

			bets.OnAttackResults(true);

			Assert.Equal(200, Assert.Single(bets.AllBetRewards).Qty);
			Assert.Equal(100, Assert.Single(bets.SuggestedBet.Rewards).Qty);
		}
		#endregion
	}
}
