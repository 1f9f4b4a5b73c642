using System.Collections.Generic;
using System.Reflection;
using Game;
using Ixtarex.Engine;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The meta jobs (cards, chests, store, events), each entered at the [RPC] method that its HUD
	/// handler calls and run through the commander's frames.
	/// </summary>
	public class MetaTests : GameFixture
	{
		/// <summary>
		/// The base that a level brings, with the build phase's component that the card
		/// collection reads, the HUD and the booster info its store listing reads, what a level
		/// gives the card manager (its table and its card templates, here one common card
		/// "CardTest") and a gold storage holding 600 gold.
		/// </summary>
		public MetaTests()
		{
			var cardTemplate = NewTemplate("CardTest", """{ "Rid": "2", "ComponentType": "HealingPotionSpellComponent", "GameObject": "1", "CardType": "CardTest", "CardKind": "Normal" }""");

			NewBase(go =>
			{
				go.AddComponent<BuildPhaseComponent>();
				go.AddComponent<HUDComponent>();
				go.AddComponent<BoosterInfoComponent>();
				var cards = go.GetComponent<CardManagerComponent>();
				cards.Table = "Cards";
				cards.CardsTemplate = new List<Template> { cardTemplate };
			});
			Scene.GetGlobalComponent<PhaseComponent>().SwitchToBuildPhase();
			NewObject(null, null, go =>
			{
				go.AddComponent<HealthComponent>();
				go.AddComponent<BuildingComponent>().IsBuilt = true;
				var storage = go.AddComponent<GoldStorageComponent>();
				storage.Capacity = 1000;
				storage.Quantity = 600;
			});
		}

		GameObject Player { get { return Scene.GetPlayer(); } }

		int Gold { get { return (int)Scene.GetGameplay().GetComponent<ResourcesComponent>().GetResource(ResourcesComponent.ResourceType.Gold).Count; } }

		/// <summary>
		/// Calls a component's [RPC] method as its HUD handler does (some are not public).
		/// </summary>
		static object Call(object component, string rpc, params object[] args)
		{
			return component.GetType().GetMethod(rpc, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(component, args);
		}

		/// <summary>
		/// A regular pack (100 gold, 3 cards, crafted in a second) is paid when its command runs,
		/// crafted once its time is up and collected into the collection; the deck is then
		/// rearranged from the cards owned, and a rearrange that keeps more cards than owned is refused.
		/// </summary>
		[Fact]
		public void CraftedCardsAreCollectedAndRearrangedIntoTheDeck()
		{
			var crafter = NewObject(null, null, go =>
			{
				go.AddComponent<HealthComponent>();
				go.AddComponent<BuildingComponent>().IsBuilt = true;
				go.AddComponent<IdComponent>();
				var component = go.AddComponent<CardCrafterComponent>();
				component.RegularPackCraftingTime = 1f;
				component.RegularPackRarities.Add(CardManagerComponent.CardRarity.Common);
			}).GetComponent<CardCrafterComponent>();
			var deck = Player.GetComponent<CardDeckComponent>();

			Call(crafter, "StartCardCrafting", (int)CraftingType.Regular);
			Frames(10);
			Assert.True(crafter.Crafting);
			Assert.Equal(500, Gold);

			Frames(45);
			Assert.Equal(new[] { "CardTest", "CardTest", "CardTest" }, crafter.CraftedCards);

			Call(crafter, "CollectCardsCmd");
			Frames(10);
			Assert.Empty(crafter.CraftedCards);
			Assert.Equal(3, deck.CardCollection.Count);

			var none = new string[0];
			Assert.False(deck.RearrangeDeck(new[] { "CardTest", "CardTest" }, new[] { "CardTest", "CardTest" }, none, none, none));
			deck.RearrangeDeck(new[] { "CardTest" }, new[] { "CardTest", "CardTest" }, none, none, none);
			Frames(10);
			Assert.Single(deck.CardCollection);
			Assert.Equal(2, deck.CardDeck.Count);
		}

		/// <summary>
		/// A tier 2 chest draws only the rows with a chance in that tier's column (three draws of
		/// the 10 magic dust row, none of the gem row); collecting it claims them and removes it.
		/// </summary>
		[Fact]
		public void ACollectedLootChestGivesTheRowsOfItsTier()
		{
			var chests = Player.GetComponent<LootChestsComponent>();
			chests.CreateRandomLootChestImmediatelyWithTier(2, "Test");

			chests.CollectRewards(false, 0);
			Frames(10);

			Assert.Empty(chests.Chests);
			Assert.Equal(30, Player.GetComponent<CardDeckComponent>().MagicDust);
			Assert.Equal(0, Player.GetComponent<PlayerProfileComponent>().Gems);
		}

		/// <summary>
		/// The inbox's gifts as the server delivers them (handed to the player's loot chests, as the
		/// profile's gift refresh does): a gem gift and the end of a raid whose message id has no
		/// space. The gem gift goes into a gift chest and is marked claimed.
		/// </summary>
		[Fact]
		public void DeliveredGiftsGoIntoAGiftChest()
		{
			var gifts = """{ "g1": { "ccGiftType": "gift", "name": "Gem", "value": 5, "message": "Gems", "messageId": "m1" }, "g2": { "ccGiftType": "raidEnded", "name": "raidEnded", "value": 0, "messageId": "raid" } }""";

			Assert.True(Player.GetComponent<LootChestsComponent>().AddNewGifts(gifts));
			Frames(10);

			Assert.Equal(LootChestsComponent.LootChestType.Gift, Assert.Single(Player.GetComponent<LootChestsComponent>().Chests).ChestType);
			Assert.Contains("g1", Scene.GetGlobalComponent<ProfileComponent>().ClaimedGifts);
		}

		/// <summary>
		/// The store's catalogue as the CRM server's config brings it: a rune for 50 crowns. The
		/// HUD's rune shop lists it as affordable just when the purchase, checked against the
		/// crowns, goes through; it is paid and given in its frame. Crowns are bought with an IAP,
		/// which stays unpaid here, so they are given to the player.
		/// </summary>
		[Theory]
		[InlineData(50, true, 0, 1)]     // exactly the price
		[InlineData(49, false, 49, 0)]   // a crown short: refused, nothing taken or given
		public void AStorePurchaseNeedsItsCrownPrice(int crowns, bool bought, int crownsLeft, int runes)
		{
			Scene.CRM.SetCRMData("""{"crmChanged":true,"crmconfig":"{\"offline_store\":{\"prices\":[{\"name\":\"Rune_ReduceHeroSummon\",\"quantity\":1,\"billing_methods\":[{\"name\":\"crowns\",\"type\":\"virtual\",\"price\":[{\"currency\":\"Crown\",\"price\":50}]}]}]}}"}""");
			var vip = Player.GetComponent<VIPComponent>();
			vip.AddCrowns(crowns);

			var listed = (MultiReturn<int, OfflineStoreItem, string, bool>)Assert.Single(Call(Scene.GetGameplay().GetComponent<HUDComponent>(), "NativeOfflineGetAllItems") as IEnumerable<object>);
			Assert.Equal(bought, listed.Fourth);
			Assert.Equal(bought, Scene.OfflineStore.BuyItem("Rune_ReduceHeroSummon", 1));
			Frames(10);

			Assert.Equal(crownsLeft, vip.Crowns);
			Assert.Equal(runes, Player.GetComponent<RuneComponent>().OwnedRunes.GetValueOrDefault(RuneComponent.Type.ReduceHeroSummon));
		}

		/// <summary>
		/// The event list that the CRM server's answer carries, with a vanguard maintenance
		/// window: the ResetSEMEvents server command arrives as the server's response packet is
		/// executed and runs in its frame. The vanguard (named in any case) is closed inside the
		/// window only.
		/// </summary>
		[Theory]
		[InlineData(-60, 60, true)]
		[InlineData(60, 120, false)]    // not yet started
		[InlineData(-120, -60, false)]  // over
		public void AMaintenanceWindowClosesItsFeature(int startSeconds, int endSeconds, bool closed)
		{
			var now = Scene.Commander.TimeStamp;
			string date(int seconds) => now.AddSeconds(seconds).ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss'Z'");
			string events = "[{\"event_type\":\"MAINTENANCE\",\"id\":\"m1\",\"start_date\":\"" + date(startSeconds) + "\",\"end_date\":\"" + date(endSeconds) + "\",\"applies_to\":[\"vanguard\"]}]";

			var command = new RPC("ResetSEMEvents", Scene.TimeLimitedEvents, new ServerData(Scene));
			new RPC("ServerCommandResponse", Scene.Synchronization, command, new List<object> { events }).Execute();
			Frames(10);

			Assert.Single(Scene.TimeLimitedEvents.Events);
			Assert.Equal(closed, MaintenanceEvent.IsInMaintenance(Scene, MaintenanceEvent.Maintenancable.Vanguard));
		}

		/// <summary>
		/// The player ("me") as a member of guild "g1", as the saved profile brings it; the
		/// gameplay's upgrade list is there for the HUD's badge that a guild member refreshes.
		/// </summary>
		ClanComponent GuildMember()
		{
			Scene.GetGameplay().AddComponent<UpgradeListComponent>();
			Player.GetComponent<PlayerProfileComponent>().Credential = "fed_id:me";
			var clan = Player.GetComponent<ClanComponent>();
			clan.SetValue("Id", "g1");
			return clan;
		}

		/// <summary>
		/// The player's guild as the server's answer to the gift menu brings it: the player and a
		/// gem gift from a member who has since left.
		/// The gift is listed to the HUD, and is still the player's to claim.
		/// </summary>
		[Fact]
		public void AGiftFromAMemberWhoLeftIsStillListed()
		{
			var clan = GuildMember();
			string expires = Scene.Commander.TimeStamp.AddDays(1).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'");
			string guild = "{ \"Id\": \"g1\", \"MemberInfos\": { \"Members\": { \"me\": { \"UserInfo\": { \"Rank\": \"Leader\" } } } }, \"Gifts\": { \"gift1\": { \"From\": \"gone\", \"Expires\": \"" + expires + "\", \"Reward\": [\"Gem\", 5] } } }";

			new RPC("GetClanCompleted", clan, true, guild, "", true, (int)ClanComponent.GuildRequest.GiftsRequest, false, false).Execute();
			Frames(10);

			Assert.Equal("gift1", Assert.Single(clan.GetGuildGifts()).Id);
		}

		/// <summary>
		/// Leave pressed while the player's own guild is not loaded and the guild last shown is
		/// another one (looked at from the guild list), of which the player is no member: the
		/// leave goes on.
		/// </summary>
		[Fact]
		public void LeavingWhileAnotherGuildWasShownLastGoesOn()
		{
			var clan = GuildMember();
			string other = "{ \"Id\": \"g2\", \"MemberInfos\": { \"Members\": { \"m1\": { \"UserInfo\": { \"Rank\": \"Leader\" } }, \"m2\": { \"UserInfo\": { } } } } }";
			new RPC("GetClanCompleted", clan, true, other, "", false, 0, false, false).Execute();

			clan.NativeLeaveGuild();
			Frames(10);
		}

		/// <summary>
		/// On the server, a guild gift claim and a leave are both sent to the game portal before
		/// either is answered, then answered in that order: the leave's answer is handled too, and
		/// the player is out of the guild.
		/// </summary>
		[Fact]
		public void TwoGuildRequestsInFlightAreBothAnswered()
		{
			var clan = GuildMember();
			// The native stand-in opens no sockets, so the server runs without its network part.
			Scene.Network.Enabled = false;
			Scene.Synchronization.StartServer(32, 0);
			// The server's save as the scene closes is not this test's (the phase is gone by then).
			Scene.GetGlobalComponent<ProfileComponent>().DontSaveOnDisconnect = true;
			clan.ClaimGuildGift("gift1");
			clan.LeaveCurrentClan();
			Frames(10);

			foreach (var name in new[] { "GSClaimGuildGift", "GSLeaveCurrentClan" })
				Scene.GamePortal.OnRequestCompleted(new GamePortalRequest("") { Request = name });

			Assert.Equal("", clan.Id);
		}

		/// <summary>
		/// The map's "find new opponent" (the HUD's NativeFindNewOpponent) for an opponent no longer
		/// among the active ones, as after a refresh of the list: nothing is replaced, and the
		/// waiting list keeps its opponent.
		/// </summary>
		[Fact]
		public void FindingANewOpponentForOneNoLongerActiveReplacesNothing()
		{
			var profile = Player.GetComponent<PlayerProfileComponent>();
			var active = new PlayerProfileComponent.Opponent { Name = "Active", Credential = "a", Position = 0 };
			var waiting = new PlayerProfileComponent.Opponent { Name = "Waiting", Credential = "w" };
			profile.Opponents.Add(active);
			profile.OpponentsWaitingList.Add(waiting);

			Call(profile, "NativeFindNewOpponent", "stale");
			Frames(10);

			Assert.Same(active, Assert.Single(profile.Opponents));
			Assert.Same(waiting, Assert.Single(profile.OpponentsWaitingList));
		}

		/// <summary>
		/// The cross promotion's matched apps, handled twice on a first launch (gifted at once),
		/// then a new app outside it, gifted when the CRM reports the gift mission finished (here
		/// twice): each app is gifted once and none stays pending.
		/// </summary>
		[Fact]
		public void MatchedAppsAreGiftedOnce()
		{
			var profile = Player.GetComponent<PlayerProfileComponent>();

			Call(profile, "ProcessMatchedList", new List<int> { 7 }, true);
			Frames(10);
			Call(profile, "ProcessMatchedList", new List<int> { 7 }, true);
			Frames(10);
			Call(profile, "ProcessMatchedList", new List<int> { 8 }, false);
			Frames(10);
			Call(profile, "SetGiftedAppsEnhancedGame");
			Frames(10);
			Call(profile, "SetGiftedAppsEnhancedGame");
			Frames(10);

			Assert.Equal(new[] { 7, 8 }, profile.GiftedAppsEnhancedGame);
			Assert.Empty(profile.PendingAppsToGift);
		}
	}
}
