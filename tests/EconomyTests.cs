using System.Collections.Generic;
using Game;
using Ixtarex.Engine;
using Xunit;

namespace Tests
{
	public class EconomyTests : GameFixture
	{
		/// <summary>
		/// A base: the first level that the start queued, loaded as the program's first frame
		/// does, with the local player's object and the gameplay object, created together as a
		/// level brings them (the gameplay's currency manager finds the player when it starts,
		/// the player's profile reads the gameplay when it starts). The gameplay object carries
		/// the player's resource totals, the attack phase in every phase (the resources, build
		/// controls and heroes unhook from it when they stop) with what that needs to start, and
		/// what the player's components read: troops, gem converter, currencies, chapters and
		/// the constructor. Then the level's script switches to the build phase.
		/// </summary>
		public EconomyTests()
		{
			NewBase();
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

		[Theory]
		[InlineData(50, 50)]
		[InlineData(500, 100)]   // never more than the producer's capacity
		[InlineData(-20, 0)]     // nor less than nothing
		public void ProducedStockIsCappedByTheProducersCapacity(int set, int expected)
		{
			var production = NewGoldBuilding<GoldProductionComponent>(true, 100, 0).GetComponent<GoldProductionComponent>();

			production.Quantity = set;

			Assert.Equal(expected, production.Quantity);
		}

		[Theory]
		[InlineData(1, "Gem", 5)]          // the tier's chance column: only the gem row can be drawn
		[InlineData(2, "MagicDust", 10)]   // a row without chance in the tier is never drawn
		public void ALootChestDrawsOnlyRowsWithChanceInItsTier(int tier, string reward, int amount)
		{
			var chests = NewObject("Loot", null, go => go.AddComponent<LootChestsComponent>()).GetComponent<LootChestsComponent>();

			chests.CreateRandomLootChestImmediatelyWithTier(tier, "Test");

			var chest = Assert.Single(chests.Chests);
			var drawn = Assert.Single(chest.Rewards.Values);
			Assert.Equal(reward, drawn.Name);
			Assert.Equal(3 * amount, drawn.Qty);   // three draws without a NumberOfRewardsPerRandomChest table
		}

		/// <summary>
		/// Level 1 of "Building5" goes to level 2 for 400 gold in an hour. Half an hour later the
		/// rest is skipped for gems: 1800 s lie between the SkipTimeInGems rows (60 s, 1) and
		/// (3600 s, 20), so the price is 11.
		/// </summary>
		[Theory]
		[InlineData(100, true, 89, 2)]
		[InlineData(5, false, 5, 1)]   // short of gems: none are taken and the upgrade runs on
		public void AnUpgradeTakesItsCostAndTimeAndGemsSkipTheRest(int gems, bool skipped, int gemsLeft, int level)
		{
			NewGoldBuilding<GoldStorageComponent>(true, 1000, 600);
			Profile.AddGems(gems);
			var upgrade = NewObject(null, null, go =>
			{
				go.AddComponent<HealthComponent>();
				var building = go.AddComponent<BuildingComponent>();
				building.BuildingName = "Building5";
				building.IsBuilt = true;
				var component = go.AddComponent<BuildingUpgradeComponent>();
				component.Table = "Building5";
				component.Level = 1;
			}).GetComponent<BuildingUpgradeComponent>();

			Assert.True(upgrade.StartUpgradeImmediately(false));
			Assert.Equal(200, (int)Gold.Count);
			Assert.Equal(3600f, upgrade.TimeRemaining.Seconds);

			Scene.Commander.SetTimeStampAfterReconnect(Scene.Commander.TimeStamp.AddSeconds(1800));

			Assert.Equal(skipped, upgrade.SkipTimerImmediately());
			Assert.Equal(gemsLeft, Profile.Gems);
			Assert.Equal(level, upgrade.Level);
			Assert.Equal(!skipped, upgrade.Upgrading);
		}

		/// <summary>
		/// The store's catalogue as the CRM server's config brings it: 100 gems for 50 crowns. A
		/// "purchase_item:Gem" link asks the store (HUDComponent.RedirectionHandler), which checks
		/// the crowns and queues the purchase; it runs in the next frames, once frame 0 (as the
		/// room sends it) has initialised the commander.
		/// </summary>
		[Theory]
		[InlineData(50, true, 0, 100)]
		[InlineData(49, false, 49, 0)]   // a crown short: refused, nothing taken or given
		public void AStorePurchaseNeedsItsCrownPrice(int crowns, bool bought, int crownsLeft, int gems)
		{
			Scene.CRM.SetCRMData("""{"crmChanged":true,"crmconfig":"{\"offline_store\":{\"prices\":[{\"name\":\"Gem\",\"quantity\":100,\"billing_methods\":[{\"name\":\"crowns\",\"type\":\"virtual\",\"price\":[{\"currency\":\"Crown\",\"price\":50}]}]}]}}"}""");
			var vip = Scene.GetPlayer().GetComponent<VIPComponent>();
			vip.AddCrowns(crowns);
			Scene.Commander.AddFrame(new SynchronizationComponent.InitializationFrame(Scene));
			Scene.Commander.CommanderUpdate();

			Assert.Equal(bought, Scene.OfflineStore.BuyItem("Gem", 1));
			Scene.Commander.CommanderUpdate();
			Scene.Commander.CommanderUpdate();

			Assert.Equal(crownsLeft, vip.Crowns);
			Assert.Equal(gems, Profile.Gems);
		}
	}
}
