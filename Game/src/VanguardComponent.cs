/*
 * Keeps a player's Vanguard-mode state in step with the scene: troop data per training ground,
 * placed buildings, food and brick budgets, attack and defense card collections with their decks,
 * dust, card levels, medals and league. In build missions OnStart subscribes to constructor,
 * training-ground, upgrade and profile-serialization events, and OnStop removes those
 * subscriptions. The handlers update the Buildings and TrainingGrounds lists, and
 * OnSerializeProfile snapshots them before the profile is written. Food and Bricks are budgets
 * recomputed at post-start as a maximum minus what the stored troops and buildings cost; the Add
 * and Remove methods change them, notify the CRM and refresh the HUD. Deck edits from the UI
 * arrive through the RearrangeDeck RPC, which checks the submitted lists against the stored cards
 * before it charges fusion currency and rebuilds both collections, while medals follow an
 * Elo-style formula that drives the cached league lookup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Ixtarex;
using Ixtarex.Engine;
using Ixtarex.Logs;
using Ixtarex.Sequences;
using Ixtarex.Util;
using JsonFx.Json;
using Template = Ixtarex.Engine.Template;

namespace Game
{
	/// <summary>
	/// Several lookups (PlayerProfileComponent, ClanComponent) go through GetComponent on this
	/// object, so this component expects to share its GameObject with those player components.
	/// </summary>
	[Scriptable]
	[KeepInHeadlessMode(true)]
	[Component("Game Specific/Meta/Vanguard", false)]
	internal class VanguardComponent : PropertyTableComponent, IDeck // Component "Vanguard" in "Game Specific/Meta/" menu
	{
		/// <summary>
		/// Gameplay-object components cached in OnStart; they stay null until OnStart runs, so
		/// handlers that use them depend on that order.
		/// </summary>
		private ConstructorComponent constructor;
		private EventHandler<string> onCardUnlock;
		/// <summary>
		/// First in-progress card expiration event found by InitActiveTLE, or null when none is
		/// running.
		/// </summary>
		private CardExpirationEvent currentTLE;
		private CardManagerComponent cardManager;
		/// <summary>
		/// Cached league row for the current medal count; UpdateLeagueInfo refreshes it only when
		/// the count leaves this league's range.
		/// </summary>
		private LeagueInfo vanguardLeague;
		private EventHandler onFirstTimeInVanguardBuild;
		private EventHandler onNegativeBricksInVanguard;
		private EventHandler vanguardMedalsChanged;
		private CurrencyManagerComponent currencyManager;
		private HUDComponent hud;
		private PlayerProfileComponent playerProfile;
		private TrainingGroundInstanceData heroPodium;
		private TrainingGroundInstanceData petDen;
		/// <summary>
		/// One entry per ordinary training ground, matched by NodeIndex; the hero podium and pet
		/// den have their own single slots.
		/// </summary>
		private List<TrainingGroundInstanceData> trainingGrounds;
		private int food;
		private int maximumNumberOfFood;
		private string foodCollectSFX;
		private Template foodTemplate;
		private int countPerFoodParticle;
		private List<BuildingData> buildings;
		private int bricks;
		private int maximumNumberOfBricks;
		private string brickCollectSFX;
		private Template brickTemplate;
		private int countPerBrickParticle;
		private CardCollection attackCards;
		private CardCollection defenseCards;
		private int vanguardDust;
		private Template vanguardDustCollectVFX;
		private string vanguardDustCollectSFX;
		/// <summary>
		/// Card types the player has already seen in the deck screen; CardIsNew reports any type
		/// missing from this list as new.
		/// </summary>
		private List<string> alreadyCheckedCards;
		/// <summary>
		/// Card types that have ever been in the collection or deck; the first addition of a type
		/// raises OnCardUnlock.
		/// </summary>
		private List<string> alreadyUnlockedCards;
		private string cardHardLimitReachedMsg;
		private int gemCostPerTemporaryStorageSpace;
		private bool enablePaidTemporaryStorage;
		private int maximumNumberOfCardsWithTemporaryStorage;
		/// <summary>
		/// Upgrade level per card type; a type with no key counts as level 1 in GetCardLevel.
		/// </summary>
		private Dictionary<string, int> cardUpgradeLevels;
		/// <summary>
		/// Card types picked by InitActiveTLE to be swapped for the event's new cards once the
		/// tracked expiration event ends.
		/// </summary>
		private List<string> cardsToExpire;
		/// <summary>
		/// End date and id of the expiration event seen on the last InitActiveTLE pass, used to
		/// detect that it has ended or disappeared.
		/// </summary>
		private CardExpirationEventInfo lastTLEInfos;
		private bool visitedOnce;
		private bool defaultVanguardResourcesGiven;
		private int livePVPMatchmakingChannel;
		/// <summary>
		/// Running total of medals above or below the default, added at each season end before the
		/// count is reset.
		/// </summary>
		private int lifetimeNumVanguardMedals;
		/// <summary>
		/// The medal tuning fields below feed CalculateMedalVariation; the constructor sets
		/// defaults and ConfigureDatabaseVariables overrides most of them from the
		/// VanguardMedalVariables table.
		/// </summary>
		private int medalTrainingMatches;
		private bool medalSpreadScore;
		private float medalSpreadPower;
		private int medalBracket;
		private int medalStartingKFactor;
		private int medalEndingKFactor;
		private int defaultNumberOfMedals;
		private int minimumNumberOfMedalsWon;
		private int minimumNumberOfMedalsLost;
		private int maximumNumberOfMedalsWon;
		private int maximumNumberOfMedalsLost;
		private int minimumNumberOfMedals;
		private int maximumNumberOfMedals;

		#region TrainingGround

		/// <summary>
		/// Single data slot shared by every training ground that carries a HeroPodiumComponent;
		/// null until GetTrainingGroundInstanceData first creates it.
		/// </summary>
		public TrainingGroundInstanceData HeroPodium {
			get { return this.heroPodium; }
			set { this.heroPodium = value; }
		}

		public TrainingGroundInstanceData PetDen {
			get { return this.petDen; }
			set { this.petDen = value; }
		}

		/// <summary>
		/// Ordinary training grounds; GetTrainingGroundInstanceData appends to this list, so it
		/// must not be null, which the constructor ensures.
		/// </summary>
		public List<TrainingGroundInstanceData> TrainingGrounds {
			get { return this.trainingGrounds; }
			set { this.trainingGrounds = value; }
		}

		/// <summary>
		/// Marked DoNotSerialize; OnPostStart rebuilds it through CheckFoodBalance from the stored
		/// troop data.
		/// </summary>
		[DoNotSerialize]
		public int Food {
			get { return this.food; }
			set { this.food = value; }
		}

		/// <summary>
		/// Upper bound for AddFood and the base that CheckFoodBalance subtracts used food from.
		/// </summary>
		[DoNotSerialize]
		public int MaximumNumberOfFood {
			get { return this.maximumNumberOfFood; }
			set { this.maximumNumberOfFood = value; }
		}

		[Sound()]
		public string FoodCollectSFX {
			get { return this.foodCollectSFX; }
			set { this.foodCollectSFX = value; }
		}

		public Template FoodTemplate {
			get { return this.foodTemplate; }
			set { this.foodTemplate = value; }
		}

		/// <summary>
		/// Food units represented by one HUD particle in AddFood; the particle count is the added
		/// amount divided by this, rounded up.
		/// </summary>
		public int CountPerFoodParticle {
			get { return this.countPerFoodParticle; }
			set { this.countPerFoodParticle = value; }
		}

		/// <summary>
		/// Copies the finished training ground's node, troop type, skin and count into its data
		/// slot so the slot is keyed by NodeIndex for later lookups.
		/// </summary>
		private void OnTrainingCompleted(object sender, TrainingGroundComponent.TrainingCompletedEventArgs args) {
			TrainingGroundInstanceData trainingGroundInstanceData = GetTrainingGroundInstanceData(args.TrainingGround);
			if (trainingGroundInstanceData != null) {
				trainingGroundInstanceData.NodeIndex = args.TrainingGround.NodeIndex;
				trainingGroundInstanceData.TroopType = args.TrainingGround.CurrentSoldierType;
				trainingGroundInstanceData.TroopSkin = args.TrainingGround.CurrentSoldierSkin;
				trainingGroundInstanceData.NumberOfTroops = args.TrainingGround.NumberTroopsBuilt;
			}
		}

		/// <summary>
		/// Picks the data slot for a training ground: hero podiums and pet dens share one slot
		/// each, any other ground is matched on NodeIndex. A missing slot is created and stored
		/// before it is returned, so callers can write into the result directly.
		/// </summary>
		private TrainingGroundInstanceData GetTrainingGroundInstanceData(TrainingGroundComponent trainingGround) {
			TrainingGroundInstanceData result;

			if (trainingGround.GetComponent<HeroPodiumComponent>() != null) {
				if (HeroPodium == null) HeroPodium = new TrainingGroundInstanceData();
				result = HeroPodium;
			}
			else if (trainingGround.GetComponent<AttackPetDenComponent>() != null) {
				if (PetDen == null) PetDen = new TrainingGroundInstanceData();
				result = PetDen;
			}
			else {
				// FindIndex returns -1 when no stored entry has this node index, which leads to
				// the append below.
				int id = TrainingGrounds.FindIndex(x => x.NodeIndex == trainingGround.NodeIndex);
				// The new entry sits at the end of the list; its NodeIndex stays at its default
				// until a caller such as OnTrainingCompleted or SaveArmyData writes it.
				if (id == -1) {
					TrainingGrounds.Add(new TrainingGroundInstanceData());
					id = TrainingGrounds.Count - 1;
				}
				result = TrainingGrounds[id];
			}

			return result;
		}

		/// <summary>
		/// After excess troops are removed, stores the new troop count and recomputes the food
		/// budget so the freed food returns to the balance.
		/// </summary>
		private void OnOverflowingTroopsDestroyed(object sender, TrainingGroundComponent.OverflowingTroopsDestroyedEventArgs args) {
			// The event source is cast to TrainingGroundComponent and used directly as the lookup
			// key.
			TrainingGroundComponent trainingGround = args.Source as TrainingGroundComponent;
			TrainingGroundInstanceData trainingGroundInstanceData = GetTrainingGroundInstanceData(trainingGround);

			if (trainingGroundInstanceData != null) {
				trainingGroundInstanceData.NumberOfTroops = trainingGround.NumberTroopsBuilt;
			}

			// Food is recomputed from all stored slots rather than adjusted by a delta, so it
			// matches the saved troop counts.
			CheckFoodBalance();
		}

		/// <summary>
		/// Same as the overflow handler: refreshes the troop count for the cleared ground and
		/// rebuilds the food balance.
		/// </summary>
		private void OnTroopsCleared(object sender, TrainingGroundComponent.TrainingEventArgs args) {
			TrainingGroundComponent trainingGround = args.Source as TrainingGroundComponent;
			TrainingGroundInstanceData trainingGroundInstanceData = GetTrainingGroundInstanceData(trainingGround);

			if (trainingGroundInstanceData != null) {
				trainingGroundInstanceData.NumberOfTroops = trainingGround.NumberTroopsBuilt;
			}

			CheckFoodBalance();
		}

		/// <summary>
		/// Called while the profile is being serialized; refreshes every active training ground's
		/// slot from the live component so the saved data matches the scene.
		/// </summary>
		private void SaveArmyData() {
			TroopsTypeComponent troopsTypeComponent = Scene.GetGameplay().GetComponent<TroopsTypeComponent>();

			foreach (TrainingGroundComponent tg in Scene.EnumerateActiveComponents<TrainingGroundComponent>()) {
				TrainingGroundInstanceData trainingGroundInstanceData = GetTrainingGroundInstanceData(tg);
				if (trainingGroundInstanceData != null) {
					TroopsTypeComponent.TroopInfos troopInfos = troopsTypeComponent.GetTroopInfos(tg.CurrentSoldierType);
					// Only known, unlocked troop types are recorded, together with the current
					// troop level.
					if (troopInfos != null && troopInfos.Locked == false) {
						trainingGroundInstanceData.NodeIndex = tg.NodeIndex;
						trainingGroundInstanceData.TroopType = tg.CurrentSoldierType;
						trainingGroundInstanceData.TroopSkin = tg.CurrentSoldierSkin;
						trainingGroundInstanceData.NumberOfTroops = tg.NumberTroopsBuilt;
						trainingGroundInstanceData.TroopLevel = troopInfos.Level;
					}
					else {
						// A locked or unknown troop type clears the slot instead of saving troops
						// the player cannot use.
						trainingGroundInstanceData.Reset();
					}
				}
			}
		}

		/// <summary>
		/// Adds food capped at MaximumNumberOfFood, reports the acquisition to the CRM, and outside
		/// headless mode plays the sound and spawns HUD particles from the source's position.
		/// </summary>
		public void AddFood(int foodToAdd, GameObject source, bool shouldPlaySound = true) {
			// Example: Food 45, maximum 50, adding 10 gives 50, and the 5 over the cap are
			// dropped.
			Food = GameMath.Min(Food + foodToAdd, MaximumNumberOfFood);
			Scene.CRM.ItemAcquired("Food");

			HUDComponent hudComponent = Scene.GetGameplay().GetComponent<HUDComponent>();
			ResourcesComponent resourcesComponent = Scene.GetGameplay().GetComponent<ResourcesComponent>();
			// Sound and particles are skipped in headless mode, but the balance and the CRM call
			// above always run.
			if (Scene.Headless == false) {
				if (shouldPlaySound && !string.IsNullOrEmpty(this.FoodCollectSFX)) VoxManager.PlaySound(FoodCollectSFX);
				if (hudComponent != null) {
					// Example: adding 25 with 10 per particle gives ceil(2.5) = 3; with
					// CollectAnimParticleCountMin 5 the lower bound is min(25, 5) = 5, so 5
					// particles spawn unless the maximum is lower.
					int foodParticlesToSpawn = GameMath.CeilInt(foodToAdd / (float)CountPerFoodParticle);
					// Particles need a world position, so they are spawned only when a source
					// object is given.
					if (source != null)
					hudComponent.SpawnParticles(new HUDComponent.SpawnInfo {
						ParticleTemplate = FoodTemplate,
						Amount = GameMath.Clamp(foodParticlesToSpawn, GameMath.Min(foodToAdd, resourcesComponent.CollectAnimParticleCountMin), resourcesComponent.CollectAnimParticleCountMax),
						Position = source.WorldPosition,
						SpawnInterval = resourcesComponent.CollectAnimSpawnInterval
					});
				}
			}

			// The HUD animation is delayed when particles came from a source, so the counter
			// updates as they arrive.
			UpdateHUD(source != null);
		}

		/// <summary>
		/// Spends food only when the request is positive and covered by the balance; otherwise
		/// nothing changes and false is returned.
		/// </summary>
		public bool RemoveFood(int foodToRemove) {
			// Example: Food 8, removing 8 succeeds and leaves 0, removing 9 or 0 fails.
			if (foodToRemove <= Food && foodToRemove > 0) {
				Food -= foodToRemove;
				// The CRM is told the item was used while some remains, and that it is empty once
				// the balance reaches zero.
				if (Food > 0) {
					Scene.CRM.ItemUsed("Food");
				}
				else {
					Scene.CRM.ItemEmpty("Food");
				}

				UpdateHUD(false);

				return true;
			}
			return false;
		}

		/// <summary>
		/// Recomputes Food as MaximumNumberOfFood minus the food cost of every stored troop,
		/// covering ordinary grounds, the hero podium and the pet den.
		/// </summary>
		private void CheckFoodBalance() {
			int usedFood = 0;
			TroopsTypeComponent troopsTypeComponent = Scene.GetGameplay().GetComponent<TroopsTypeComponent>();
			// Union joins the three sources and drops repeated entries, so a slot listed twice is
			// counted once.
			foreach (TrainingGroundInstanceData tgci in TrainingGrounds.Union(Enumerable.Repeat(HeroPodium, 1)).Union(Enumerable.Repeat(PetDen, 1))) {
				// A null podium or den slot, or a slot reset to troop type -1, costs nothing.
				if (tgci == null || tgci.TroopType == -1) continue;

				TroopsTypeComponent.TroopInfos troopInfos = troopsTypeComponent.GetTroopInfos(tgci.TroopType);

				// Per-troop cost is the sum of this troop type's Food entries. Example: 4 troops
				// costing 3 food each add 12 to usedFood.
				usedFood += troopInfos.Cost.Where(x => x.Currency == "Food").Sum(x => x.Amount) * tgci.NumberOfTroops;
			}
			// Example: maximum 50, with 12 food used by one ground and 10 by the podium, leaves
			// 28. The result goes below zero if stored troops cost more than the maximum.
			Food = this.MaximumNumberOfFood - usedFood;
		}

		#endregion

		#region Build

		/// <summary>
		/// Buildings grouped by template, each group holding its placed instances; groups are added
		/// on demand and removed when their last instance goes.
		/// </summary>
		public List<BuildingData> Buildings {
			get { return this.buildings; }
			set { this.buildings = value; }
		}

		/// <summary>
		/// Marked DoNotSerialize; OnPostStart rebuilds it with CheckBrickBalance, and a negative
		/// result raises OnNegativeBricksInVanguard.
		/// </summary>
		[DoNotSerialize]
		public int Bricks {
			get { return this.bricks; }
			set { this.bricks = value; }
		}

		[DoNotSerialize]
		public int MaximumNumberOfBricks {
			get { return this.maximumNumberOfBricks; }
			set { this.maximumNumberOfBricks = value; }
		}

		[Sound()]
		public string BrickCollectSFX {
			get { return this.brickCollectSFX; }
			set { this.brickCollectSFX = value; }
		}

		public Template BrickTemplate {
			get { return this.brickTemplate; }
			set { this.brickTemplate = value; }
		}

		public int CountPerBrickParticle {
			get { return this.countPerBrickParticle; }
			set { this.countPerBrickParticle = value; }
		}

		/// <summary>
		/// Returns the group for a template and creates and stores an empty one when none exists,
		/// so the caller always gets a group present in Buildings.
		/// </summary>
		public BuildingData GetBuildingData(Template buildingTemplate) {
			BuildingData buildingData = Buildings.FirstOrDefault(x => x.Template == buildingTemplate);

			if (buildingData == null) {
				buildingData = new BuildingData(buildingTemplate);
				Buildings.Add(buildingData);
			}

			return buildingData;
		}

		/// <summary>
		/// Records a placed building under its template group, keeping the live object so later
		/// moves, removals and saves can find this instance.
		/// </summary>
		private void AddBuilding(GameObject go) {
			Template buildingTemplate = go.Template as Template;
			BuildingData buildingData = Buildings.FirstOrDefault(x => x.Template == buildingTemplate);

			if (buildingData == null) {
				buildingData = new BuildingData(buildingTemplate);
				Buildings.Add(buildingData);
			}

			if (buildingData != null) {
				buildingData.Instances.Add(new BuildingInstanceData { Position = go.WorldPosition, GameObject = go });
			}
		}

		/// <summary>
		/// Drops every instance that refers to this object and removes the template group when it
		/// becomes empty, so Buildings keeps no empty groups.
		/// </summary>
		private void RemoveBuilding(GameObject go) {
			Template buildingTemplate = go.Template as Template;
			BuildingData buildingData = Buildings.FirstOrDefault(x => x.Template == buildingTemplate);

			if (buildingData != null) {
				buildingData.Instances.RemoveAll(x => x.GameObject == go);
				if (buildingData.Instances.Count == 0) Buildings.Remove(buildingData);
			}
		}

		/// <summary>
		/// A new building is tracked immediately; outside headless mode its upgrade-completed
		/// effect is played.
		/// </summary>
		private void OnNewBuilding(object sender, BuildingComponent e) {
			AddBuilding(e.GameObject);

			if (!Scene.Headless) {
				e.GameObject.GetComponent<BuildingUpgradeComponent>().ShowUpgradeCompletedEffect();
			}
		}

		/// <summary>
		/// Updates the stored position of the moved instance; a building not tracked here is
		/// ignored.
		/// </summary>
		private void OnMovedBuilding(object sender, GameObject e) {
			Template buildingTemplate = e.Template as Template;
			BuildingData buildingData = Buildings.FirstOrDefault(x => x.Template == buildingTemplate);

			if (buildingData != null) {

				BuildingInstanceData buildingInstanceData = buildingData.Instances.FirstOrDefault(x => x.GameObject == e);
				if (buildingInstanceData != null) {
					buildingInstanceData.Position = e.WorldPosition;
				}
			}
		}

		/// <summary>
		/// Handles cancelled upgrades anywhere in the scene, but only a level-0 building, meaning
		/// one whose first construction was cancelled, is removed from the tracked list.
		/// </summary>
		private void OnConstructionCancelled(object sender, UpgradeEventArgs args) {
			BuildingUpgradeComponent buildingUpgrade = args.Source as BuildingUpgradeComponent;
			if (buildingUpgrade != null && buildingUpgrade.Level == 0) {
				GameObject go = buildingUpgrade.GameObject;
				RemoveBuilding(go);
			}
		}

		/// <summary>
		/// Untracks the demolished building and refunds the level-1 cost through the currency
		/// manager, since that is what placing it cost.
		/// </summary>
		private void OnDemolishedBuilding(object sender, BuildingComponent e) {
			RemoveBuilding(e.GameObject);
			AssetUpgradeComponent assetUpgrade = e.GetComponent<AssetUpgradeComponent>(); // get the correct refund value (in demolish, asset's level is set to 0)
			if (assetUpgrade != null) {
				// Example: a level-1 cost of 30 bricks gives a refund of 30 bricks, whatever the
				// building's current level.
				List<CurrencyAmount> cost = assetUpgrade.CostForLevel(1);

				// Give refund
				currencyManager.AddCurrency(cost, e.GameObject, null, true);
			}
		}

		/// <summary>
		/// Walls and towers are tracked the same way as other buildings.
		/// </summary>
		private void OnWallOrTowerBuilt(object sender, GameObject e) {
			AddBuilding(e);
		}

		private void OnWallOrTowerRemoved(object sender, GameObject e) {
			RemoveBuilding(e);
		}

		/// <summary>
		/// Before the profile is written, replaces each live instance's data list with fresh
		/// snapshots from its IVanguardDataUser components.
		/// </summary>
		private void SaveBuildingData() {
			foreach (BuildingData buildingData in Buildings) {
				foreach (BuildingInstanceData buildingInstanceData in buildingData.Instances) {
					// Instances without a live object keep the data they already hold.
					if (buildingInstanceData.GameObject != null) {
						// Clearing first keeps repeated saves from appending duplicate snapshots.
						buildingInstanceData.Data.Clear();
						foreach (IVanguardDataUser comp in buildingInstanceData.GameObject.Components.OfType<IVanguardDataUser>()) {
							buildingInstanceData.Data.Add(comp.GetData());
						}
					}
				}
			}
		}

		/// <summary>
		/// Same flow as AddFood for bricks: capped add, CRM notice, and sound and particles outside
		/// headless mode.
		/// </summary>
		public void AddBricks(int bricksToAdd, GameObject source, bool shouldPlaySound = true) {
			Bricks = GameMath.Min(Bricks + bricksToAdd, MaximumNumberOfBricks);
			Scene.CRM.ItemAcquired("Brick");

			HUDComponent hudComponent = Scene.GetGameplay().GetComponent<HUDComponent>();
			ResourcesComponent resourcesComponent = Scene.GetGameplay().GetComponent<ResourcesComponent>();
			if (Scene.Headless == false) {
				if (shouldPlaySound && !string.IsNullOrEmpty(BrickCollectSFX)) VoxManager.PlaySound(BrickCollectSFX);
				if (hudComponent != null) {
					// Example: adding 7 bricks with 5 per particle gives ceil(1.4) = 2 particles
					// before the clamp.
					int brickParticlesToSpawn = GameMath.CeilInt(bricksToAdd / (float)CountPerBrickParticle);
					if (source != null)
					hudComponent.SpawnParticles(new HUDComponent.SpawnInfo {
						ParticleTemplate = BrickTemplate,
						Amount = GameMath.Clamp(brickParticlesToSpawn, GameMath.Min(bricksToAdd, resourcesComponent.CollectAnimParticleCountMin), resourcesComponent.CollectAnimParticleCountMax),
						Position = source.WorldPosition,
						SpawnInterval = resourcesComponent.CollectAnimSpawnInterval
					});
				}
			}

			UpdateHUD(source != null);
		}

		/// <summary>
		/// Spends bricks only for a positive amount covered by the balance; returns false and
		/// changes nothing otherwise.
		/// </summary>
		public bool RemoveBricks(int bricksToRemove) {
			if (bricksToRemove <= Bricks && bricksToRemove > 0) {
				Bricks -= bricksToRemove;
				if (Bricks > 0) {
					Scene.CRM.ItemUsed("Brick");
				}
				else {
					Scene.CRM.ItemEmpty("Brick");
				}

				UpdateHUD(false);

				return true;
			}
			return false;
		}

		/// <summary>
		/// Recomputes Bricks as MaximumNumberOfBricks minus the level-1 brick cost of every tracked
		/// building instance.
		/// </summary>
		private void CheckBrickBalance() {
			int usedBricks = 0;
			foreach (BuildingData buildingData in Buildings) {
				// The cost is read from an example instance of the template, so buildings without
				// an AssetUpgradeComponent add no cost.
				AssetUpgradeComponent auc = buildingData.Template.MakeExampleInstance().RootObject.GetComponent<AssetUpgradeComponent>();
				if (auc != null) {
					// Example: a template whose level-1 cost is 20 bricks with 3 placed instances
					// uses 60 bricks.
					int brickCost = auc.CostForLevel(1).Where(x => x.Currency == "Brick").Sum(x => x.Amount);
					usedBricks += brickCost * buildingData.Instances.Count;
				}
			}

			// With maximum 100 and 120 bricks in use, Bricks becomes -20, which OnPostStart
			// detects in build missions.
			Bricks = MaximumNumberOfBricks - usedBricks;
		}

		#endregion

		#region Cards

		/// <summary>
		/// Attack cards, split into a collection and an active deck with their own limits and
		/// temporary storage.
		/// </summary>
		public VanguardComponent.CardCollection AttackCards {
			get { return this.attackCards; }
			set { this.attackCards = value; }
		}

		public VanguardComponent.CardCollection DefenseCards {
			get { return this.defenseCards; }
			set { this.defenseCards = value; }
		}

		/// <summary>
		/// Counts cards in both the collection and the deck of one side.
		/// </summary>
		public int AttackCardsCount {
			get { return AttackCards.Collection.Count + AttackCards.Deck.Count; }
		}

		public int DefenseCardsCount {
			get { return DefenseCards.Collection.Count + DefenseCards.Deck.Count; }
		}

		public int VanguardDust {
			get { return this.vanguardDust; }
			set { this.vanguardDust = value; }
		}

		[PrePoolBuild(1, 1)]
		public Ixtarex.Engine.Template VanguardDustCollectVFX {
			get { return this.vanguardDustCollectVFX; }
			set { this.vanguardDustCollectVFX = value; }
		}

		[Sound()]
		public string VanguardDustCollectSFX {
			get { return this.vanguardDustCollectSFX; }
			set { this.vanguardDustCollectSFX = value; }
		}

		[System.ComponentModel.Browsable(false)]
		public List<string> AlreadyCheckedCards {
			get { return this.alreadyCheckedCards; }
			set { this.alreadyCheckedCards = value; }
		}

		[System.ComponentModel.Browsable(false)]
		public List<string> AlreadyUnlockedCards {
			get { return this.alreadyUnlockedCards; }
			set { this.alreadyUnlockedCards = value; }
		}

		/// <summary>
		/// Adds and removes handlers through a compare-and-swap loop: it retries until no other
		/// thread has changed the delegate between the read and the swap, so concurrent
		/// subscriptions are not lost.
		/// </summary>
		public event EventHandler<string> OnCardUnlock {
			add {
				EventHandler<string> evtData;
				EventHandler<string> evt = onCardUnlock;
				do {
					evtData = evt;
					EventHandler<string> evtSum = (EventHandler<string>)Delegate.Combine(evtData, value);
					// CompareExchange returns the value it found; if that differs from evtData
					// another change happened, and the loop reads again.
					evt = Interlocked.CompareExchange(ref onCardUnlock, evtSum, evtData);
				} while (evt != evtData);
			}
			remove {
				EventHandler<string> evtData;
				EventHandler<string> evt = onCardUnlock;
				do {
					evtData = evt;
					EventHandler<string> evtSub = (EventHandler<string>)Delegate.Remove(evtData, value);
					evt = Interlocked.CompareExchange(ref onCardUnlock, evtSub, evtData);
				} while (evt != evtData);
			}
		}

		/// <summary>
		/// True when either side holds more than its base collection limit. Temporary storage is
		/// not counted, so 41 cards with limit 40 reports full even with storage bought.
		/// </summary>
		public bool CollectionFull {
			get {
				return AttackCards.Collection.Count + AttackCards.Deck.Count > AttackCards.MaximumCardsInCollection
				|| DefenseCards.Collection.Count + DefenseCards.Deck.Count > DefenseCards.MaximumCardsInCollection;
			}
		}

		/// <summary>
		/// True only when both sides have no cards in either collection or deck.
		/// </summary>
		public bool CollectionEmpty {
			get { return !AttackCards.AllCards.Any() && !DefenseCards.AllCards.Any(); }
		}

		/// <summary>
		/// True when either deck holds more than its deck limit.
		/// </summary>
		public bool DeckFull {
			get {
				return AttackCards.Deck.Count > AttackCards.MaximumCardsInDeck
				|| DefenseCards.Deck.Count > DefenseCards.MaximumCardsInDeck;
			}
		}

		public bool DeckEmpty {
			get { return AttackCards.Deck.Count == 0 && DefenseCards.Deck.Count == 0; }
		}

		/// <summary>
		/// Returns false in every case, so AddCardToCollection passes false to
		/// ShowCollectionFullMessage.
		/// </summary>
		public bool ReachedCardHardLimit {
			get { return false; }
		}

		/// <summary>
		/// Lazy concatenation: each enumeration reads the current attack and defense lists, not a
		/// copy taken at call time.
		/// </summary>
		public IEnumerable<CardDeckComponent.Card> FullCardCollection {
			get { return AttackCards.Collection.Concat(DefenseCards.Collection); }
		}

		public IEnumerable<CardDeckComponent.Card> FullCardDeck {
			get { return AttackCards.Deck.Concat(DefenseCards.Deck); }
		}

		public string CardHardLimitReachedMsg {
			get { return this.cardHardLimitReachedMsg; }
			set { this.cardHardLimitReachedMsg = value; }
		}

		/// <summary>
		/// Reads as 1 and discards assigned values; per-card levels come from GetCardLevel.
		/// </summary>
		public int CardLevel {
			get { return 1; }
			set {}
		}

		/// <summary>
		/// Dust wrapped as a CurrencyAmount named VanguardDust, built fresh on each read.
		/// </summary>
		public CurrencyAmount Dust {
			get { return new CurrencyAmount { Currency = "VanguardDust", Amount = VanguardDust }; }
		}

		public int GemCostPerTemporaryStorageSpace {
			get { return this.gemCostPerTemporaryStorageSpace; }
			set { this.gemCostPerTemporaryStorageSpace = value; }
		}

		public bool EnablePaidTemporaryStorage {
			get { return this.enablePaidTemporaryStorage; }
			set { this.enablePaidTemporaryStorage = value; }
		}

		/// <summary>
		/// One-item cost list in gems built from GemCostPerTemporaryStorageSpace on each read.
		/// </summary>
		public List<CurrencyAmount> CostPerTemporaryStorageSpace {
			get { return new List<CurrencyAmount> { new CurrencyAmount { Currency = "Gem", Amount = GemCostPerTemporaryStorageSpace } }; }
		}

		public int MaximumNumberOfCardsWithTemporaryStorage {
			get { return this.maximumNumberOfCardsWithTemporaryStorage; }
			set { this.maximumNumberOfCardsWithTemporaryStorage = value; }
		}

		public Dictionary<string, int> CardUpgradeLevels {
			get { return this.cardUpgradeLevels; }
			set { this.cardUpgradeLevels = value; }
		}

		public List<string> CardsToExpire {
			get { return this.cardsToExpire; }
			set { this.cardsToExpire = value; }
		}

		public VanguardComponent.CardExpirationEventInfo LastTLEInfos {
			get { return this.lastTLEInfos; }
			set { this.lastTLEInfos = value; }
		}

		/// <summary>
		/// A null id gives -1; a type with no entry in CardUpgradeLevels gives 1, otherwise its
		/// stored level.
		/// </summary>
		public int GetCardLevel(string cardId = null) {
			if (cardId == null) return -1;
			if (CardUpgradeLevels.ContainsKey(cardId)) {
				return CardUpgradeLevels[cardId];
			}

			return 1;
		}

		/// <summary>
		/// Adds cards by type id and returns only those actually placed; unknown ids and cards
		/// refused for lack of room are left out of the result.
		/// </summary>
		public List<string> AddCards(List<string> cardsToAdd, GameObject source = null) {
			List<string> addedCards = new List<string>();

			if (cardsToAdd != null) {
				foreach (string card in cardsToAdd) {
					// Ids are matched against the Vanguard card catalogue by
					// CardSpellInfos.CardType.
					CardManagerComponent.CardInfos cardInfo = cardManager.VanguardCardInfos.FirstOrDefault(x => x.CardSpellInfos.CardType == card);
					if (cardInfo != null) {
						if (AddCardToCollection(cardInfo, source) == true) {
							addedCards.Add(card);
						}
					}
				}
			}
			return addedCards;
		}

		/// <summary>
		/// Places a card on the attack or defense side according to DefensiveCard, when that side
		/// still has room; on success it notifies the CRM, records first unlocks and raises
		/// OnCardUnlock, otherwise it can show the collection-full message.
		/// </summary>
		public bool AddCardToCollection(CardManagerComponent.CardInfos cardInfo, GameObject source = null, bool showMessage = true) {
			bool added = false;

			// Room means collection plus deck below the base limit plus bought temporary storage.
			// Example: limit 40, storage 2, 41 cards held, so 41 < 42 and the card is added.
			if (cardInfo.DefensiveCard && (DefenseCards.Collection.Count + DefenseCards.Deck.Count < DefenseCards.MaximumCardsInCollection + DefenseCards.TemporaryStorage)) {
				DefenseCards.Collection.Add(new CardDeckComponent.Card(cardInfo.CardType));
				added = true;
			}
			else if (!cardInfo.DefensiveCard && (AttackCards.Collection.Count + AttackCards.Deck.Count < AttackCards.MaximumCardsInCollection + AttackCards.TemporaryStorage)) {
				AttackCards.Collection.Add(new CardDeckComponent.Card(cardInfo.CardType));
				added = true;
			}

			if (added) {
				Scene.CRM.ItemAcquired("VanguardCard_" + cardInfo.CardType);
				// OnCardUnlock fires only the first time a card type is ever added.
				if (!AlreadyUnlockedCards.Contains(cardInfo.CardType)) {
					AlreadyUnlockedCards.Add(cardInfo.CardType);
					onCardUnlock?.Invoke(this, cardInfo.CardType);
				}

				if (Scene.Headless == false && source != null) {
					cardManager.SpawnFlyingCard(cardInfo.CardType, source);
				}
			}
			else if(!Scene.Headless && showMessage == true) {
				// The full message is suppressed in headless mode and when the caller passes
				// showMessage false.
				cardManager.ShowCollectionFullMessage(ReachedCardHardLimit);
			}

			// The HUD is refreshed whether or not the card was added.
			UpdateHUD(source != null);

			return added;
		}

		/// <summary>
		/// Cheat RPC: CheatCommand decides whether to continue, and when it lets the call through
		/// the card is added with default options and the RPC reports true even if no room was
		/// left.
		/// </summary>
		[RPC]
		public bool AddCardCheat(string cardType) {
			if (!this.CheatCommand("AddCardCheat", cardType)) return false;

			AddCardToCollection(cardManager.GetCardInfos(cardType));

			return true;
		}

		/// <summary>
		/// A card is new until its type enters AlreadyCheckedCards, which RearrangeDeck and
		/// ClearNewInDeck fill.
		/// </summary>
		public bool CardIsNew(string cardType) {
			return !AlreadyCheckedCards.Contains(cardType);
		}

		/// <summary>
		/// Adds dust with no upper cap and notifies the CRM; outside headless mode it plays the
		/// sound, spawns the collect effect at the source and refreshes the HUD.
		/// </summary>
		public void AddVanguardDust(int qty, GameObject source = null) {
			VanguardDust += qty;
			Scene.CRM.ItemAcquired("VanguardDust");
			if (Scene.Headless == false) {
				if (!string.IsNullOrEmpty(VanguardDustCollectSFX)) VoxManager.PlaySound(VanguardDustCollectSFX);
				if (source != null && VanguardDustCollectVFX != null) {
					Scene.Root.AddGameObject(VanguardDustCollectVFX, source.WorldPosition, null, null, CreateOptions.DontApplyConstructionAnimation | CreateOptions.CreateLocally, null);
				}

				// In headless mode the HUD is not refreshed by this method.
				UpdateHUD(false);
			}
		}

		[RPC]
		public bool AddVanguardDustCheat(int qty) {
			if (!this.CheatCommand("AddVanguardDustCheat", qty)) return false;

			AddVanguardDust(qty);

			return true;
		}

		/// <summary>
		/// RPC wrapper: the command gate runs first, and the reset applies only when it lets the
		/// call through.
		/// </summary>
		[RPC]
		public bool ResetVanguardDustCmd(int qty)
		{
			if (!this.Command("ResetVanguardDustCmd", qty)) return false;

			ResetVanguardDust(qty);

			return true;
		}

		/// <summary>
		/// Sets dust to qty, or to 0 for zero or negative input, resets the profile's in-app dust
		/// record and refreshes the HUD.
		/// </summary>
		public void ResetVanguardDust(int qty)
		{
			VanguardDust = qty > 0 ? qty : 0;

			ProfileComponent pc = Scene.GetGlobalComponent<ProfileComponent>();
			// ProfileComponent is looked up as a global component each call.
			pc.ResetIAPVanguardDust();

			UpdateHUD(false);
		}

		/// <summary>
		/// Subtracts qty without a floor, so dust can go below zero; the CRM notice and HUD refresh
		/// happen only for a positive qty.
		/// </summary>
		public void RemoveVanguardDust(int qty) {
			VanguardDust -= qty;
			if (qty > 0) {
				if (VanguardDust > 0) {
					Scene.CRM.ItemUsed("VanguardDust");
				}
				else {
					Scene.CRM.ItemEmpty("VanguardDust");
				}
				UpdateHUD(false);
			}
		}

		/// <summary>
		/// Builds the HUD description of a card at a given level: the card info is set to that
		/// level first, so every field read afterwards reflects it.
		/// </summary>
		public object NativeGetCardLevelInfo(string cardName, int level) {
			CardManagerComponent.CardInfos cInfo = cardManager.GetCardInfos(cardName);
			cInfo.UpdateInfosForLevel(Scene, level);
			// The description gains a uses-left line only when the card has more than one use.
			// This entry always reports cardIsNew and newlyAdded as false.
			return new
            {
				cardType = cardName,
				cardName = cInfo.CardSpellInfos.CardNameStr,
				description = cInfo.NumUses>1?cInfo.CardSpellInfos.GetDescription() + LocalizationManager.FormatString("menu.Card_UsesLeft", ' ', cInfo.NumUses) : cInfo.CardSpellInfos.GetDescription(),
				cardImage = cInfo.CardSpellInfos.CardImage,
				cardIcon = cInfo.CardSpellInfos.CardIcon,
				cardCategory = (int)cInfo.CardSpellInfos.CardCategory,
				cardRarity = (int)cInfo.CardSpellInfos.CardRarity,
				burningCurrencyType = cInfo.CardSpellInfos.BurningCurrencyType,
				burningValue = cInfo.CardSpellInfos.BurningValue,
				maximumAmountInVanguardDeck = cInfo.CardSpellInfos.MaximumAmountInVanguardDeck,
				cardIsNew = false,
				newlyAdded = false,
				cardLevel = level,
				fusionPrice = cInfo.CardSpellInfos.FusionPrice,
				fusionQuantity = cInfo.CardSpellInfos.FusionQuantity,
				fusionCurrency = cInfo.CardSpellInfos.FusionCurrency,
				fusionResult = cInfo.CardSpellInfos.FusionResult
			};
		}

		/// <summary>
		/// Builds the dictionary the deck screen reads: attack and defense collections and decks,
		/// possible fusion results, every catalogue card per side, burn and fusion currencies with
		/// balances, limits, and deck slot entries that include locked slots.
		/// </summary>
		public object NativeGetCardDeckInfo() {
			Dictionary<string, object> args = new Dictionary<string, object>();
			List<object> cCollectionList = new List<object>();
			List<object> cFusionCollectionList = new List<object>();
			List<string> fusedResultsUnlocked = new List<string>();
			string fusionCurrency = string.Empty;
			string burnCurrency = string.Empty;

			// Each collection card is set to its current level before it is described, since the
			// same info object is reused at other levels below.
			foreach (CardDeckComponent.Card card in AttackCards.Collection) {
				CardManagerComponent.CardInfos cInfo = cardManager.GetCardInfos(card.CardType);
				cInfo.UpdateInfosForLevel(Scene, GetCardLevel(cInfo.CardSpellInfos.CardType));
				cCollectionList.Add(new
				{
					cardType = card.CardType,
					cardName = cInfo.CardSpellInfos.CardNameStr,
					description = cInfo.NumUses>1?cInfo.CardSpellInfos.GetDescription() + LocalizationManager.FormatString("menu.Card_UsesLeft", ' ', cInfo.NumUses) : cInfo.CardSpellInfos.GetDescription(),
					cardImage = cInfo.CardSpellInfos.CardImage,
					cardIcon = cInfo.CardSpellInfos.CardIcon,
					cardCategory = (int)cInfo.CardSpellInfos.CardCategory,
					cardRarity = (int)cInfo.CardSpellInfos.CardRarity,
					burningCurrencyType = cInfo.CardSpellInfos.BurningCurrencyType,
					burningValue = cInfo.CardSpellInfos.BurningValue,
					maximumAmountInVanguardDeck = cInfo.CardSpellInfos.MaximumAmountInVanguardDeck,
					cardIsNew = this.CardIsNew(card.CardType),
					newlyAdded = card.CardIsNewlyAdded,
					cardLevel = this.GetCardLevel(cInfo.CardSpellInfos.CardType),
					fusionPrice = cInfo.CardSpellInfos.FusionPrice,
					fusionQuantity = cInfo.CardSpellInfos.FusionQuantity,
					fusionCurrency = cInfo.CardSpellInfos.FusionCurrency,
					fusionResult = cInfo.CardSpellInfos.FusionResult
				});
				// The burn currency is taken from the first card that defines one and kept for the
				// whole screen.
				if (string.IsNullOrEmpty(burnCurrency)) burnCurrency = cInfo.CardSpellInfos.BurningCurrencyType;
				// One fusion preview per card type: fusedResultsUnlocked records the types already
				// previewed across both collections.
				if (!string.IsNullOrEmpty(cInfo.CardSpellInfos.FusionResult) && !fusedResultsUnlocked.Any(x => x == card.CardType)) {
					fusedResultsUnlocked.Add(card.CardType);
					// The preview shows the card one level above its current level, which is why
					// the info is set to level + 1 here.
					cInfo.UpdateInfosForLevel(Scene, this.GetCardLevel(cInfo.CardSpellInfos.CardType) + 1);
					cFusionCollectionList.Add(new
					{
						cardType = card.CardType,
						cardName = cInfo.CardSpellInfos.CardNameStr,
						description = cInfo.NumUses>1?cInfo.CardSpellInfos.GetDescription() + LocalizationManager.FormatString("menu.Card_UsesLeft", ' ', cInfo.NumUses) : cInfo.CardSpellInfos.GetDescription(),
						cardImage = cInfo.CardSpellInfos.CardImage,
						cardIcon = cInfo.CardSpellInfos.CardIcon,
						cardCategory = (int)cInfo.CardSpellInfos.CardCategory,
						cardRarity = (int)cInfo.CardSpellInfos.CardRarity,
						burningCurrencyType = cInfo.CardSpellInfos.BurningCurrencyType,
						burningValue = cInfo.CardSpellInfos.BurningValue,
						maximumAmountInVanguardDeck = cInfo.CardSpellInfos.MaximumAmountInVanguardDeck,
						cardIsNew = this.CardIsNew(card.CardType),
						newlyAdded = card.CardIsNewlyAdded,
						cardLevel = this.GetCardLevel(cInfo.CardSpellInfos.CardType) + 1,
						fusionPrice = cInfo.CardSpellInfos.FusionPrice,
						fusionQuantity = cInfo.CardSpellInfos.FusionQuantity,
						fusionCurrency = cInfo.CardSpellInfos.FusionCurrency,
						fusionResult = cInfo.CardSpellInfos.FusionResult
					});
					if (string.IsNullOrEmpty(fusionCurrency)) fusionCurrency = cInfo.CardSpellInfos.FusionCurrency;
				}
			}
			// Deck entries, built next, omit the newlyAdded field that collection entries carry.
			args["collection"] = cCollectionList;

			List<object> cDeckList = new List<object>();
			foreach (CardDeckComponent.Card card in AttackCards.Deck) {
				CardManagerComponent.CardInfos cInfo = cardManager.GetCardInfos(card.CardType);
				cInfo.UpdateInfosForLevel(Scene, GetCardLevel(cInfo.CardSpellInfos.CardType));
				cDeckList.Add(new
				{
					cardType = card.CardType,
					cardName = cInfo.CardSpellInfos.CardNameStr,
					description = cInfo.NumUses>1?cInfo.CardSpellInfos.GetDescription() + LocalizationManager.FormatString("menu.Card_UsesLeft", ' ', cInfo.NumUses) : cInfo.CardSpellInfos.GetDescription(),
					cardImage = cInfo.CardSpellInfos.CardImage,
					cardIcon = cInfo.CardSpellInfos.CardIcon,
					cardCategory = (int)cInfo.CardSpellInfos.CardCategory,
					cardRarity = (int)cInfo.CardSpellInfos.CardRarity,
					burningCurrencyType = cInfo.CardSpellInfos.BurningCurrencyType,
					burningValue = cInfo.CardSpellInfos.BurningValue,
					maximumAmountInVanguardDeck = cInfo.CardSpellInfos.MaximumAmountInVanguardDeck,
					cardIsNew = this.CardIsNew(card.CardType),
					cardLevel = this.GetCardLevel(cInfo.CardSpellInfos.CardType),
					fusionPrice = cInfo.CardSpellInfos.FusionPrice,
					fusionQuantity = cInfo.CardSpellInfos.FusionQuantity,
					fusionCurrency = cInfo.CardSpellInfos.FusionCurrency,
					fusionResult = cInfo.CardSpellInfos.FusionResult
				});
			}
			args["deck"] = cDeckList;

			//DEFENSE
			List<object> dCollectionList = new List<object>();

			// Defense collection cards follow the same steps as attack ones and feed the same
			// fusion preview list and currencies.
			foreach (CardDeckComponent.Card card in DefenseCards.Collection) {
				CardManagerComponent.CardInfos cInfo = cardManager.GetCardInfos(card.CardType);
				cInfo.UpdateInfosForLevel(Scene, GetCardLevel(cInfo.CardSpellInfos.CardType));
				dCollectionList.Add(new
				{
					cardType = card.CardType,
					cardName = cInfo.CardSpellInfos.CardNameStr,
					description = cInfo.NumUses>1?cInfo.CardSpellInfos.GetDescription() + LocalizationManager.FormatString("menu.Card_UsesLeft", ' ', cInfo.NumUses) : cInfo.CardSpellInfos.GetDescription(),
					cardImage = cInfo.CardSpellInfos.CardImage,
					cardIcon = cInfo.CardSpellInfos.CardIcon,
					cardCategory = (int)cInfo.CardSpellInfos.CardCategory,
					cardRarity = (int)cInfo.CardSpellInfos.CardRarity,
					burningCurrencyType = cInfo.CardSpellInfos.BurningCurrencyType,
					burningValue = cInfo.CardSpellInfos.BurningValue,
					maximumAmountInVanguardDeck = cInfo.CardSpellInfos.MaximumAmountInVanguardDeck,
					cardIsNew = this.CardIsNew(card.CardType),
					newlyAdded = card.CardIsNewlyAdded,
					cardLevel = this.GetCardLevel(cInfo.CardSpellInfos.CardType),
					fusionPrice = cInfo.CardSpellInfos.FusionPrice,
					fusionQuantity = cInfo.CardSpellInfos.FusionQuantity,
					fusionCurrency = cInfo.CardSpellInfos.FusionCurrency,
					fusionResult = cInfo.CardSpellInfos.FusionResult
				});
				if (string.IsNullOrEmpty(burnCurrency)) burnCurrency = cInfo.CardSpellInfos.BurningCurrencyType;
				if (!string.IsNullOrEmpty(cInfo.CardSpellInfos.FusionResult) && !fusedResultsUnlocked.Any(x => x == card.CardType)) {
					fusedResultsUnlocked.Add(card.CardType);
					cInfo.UpdateInfosForLevel(Scene, this.GetCardLevel(cInfo.CardSpellInfos.CardType) + 1);
					cFusionCollectionList.Add(new
					{
						cardType = card.CardType,
						cardName = cInfo.CardSpellInfos.CardNameStr,
						description = cInfo.NumUses>1?cInfo.CardSpellInfos.GetDescription() + LocalizationManager.FormatString("menu.Card_UsesLeft", ' ', cInfo.NumUses) : cInfo.CardSpellInfos.GetDescription(),
						cardImage = cInfo.CardSpellInfos.CardImage,
						cardIcon = cInfo.CardSpellInfos.CardIcon,
						cardCategory = (int)cInfo.CardSpellInfos.CardCategory,
						cardRarity = (int)cInfo.CardSpellInfos.CardRarity,
						burningCurrencyType = cInfo.CardSpellInfos.BurningCurrencyType,
						burningValue = cInfo.CardSpellInfos.BurningValue,
						maximumAmountInVanguardDeck = cInfo.CardSpellInfos.MaximumAmountInVanguardDeck,
						cardIsNew = this.CardIsNew(card.CardType),
						newlyAdded = card.CardIsNewlyAdded,
						cardLevel = this.GetCardLevel(cInfo.CardSpellInfos.CardType) + 1,
						fusionPrice = cInfo.CardSpellInfos.FusionPrice,
						fusionQuantity = cInfo.CardSpellInfos.FusionQuantity,
						fusionCurrency = cInfo.CardSpellInfos.FusionCurrency,
						fusionResult = cInfo.CardSpellInfos.FusionResult
					});
					if (string.IsNullOrEmpty(fusionCurrency)) fusionCurrency = cInfo.CardSpellInfos.FusionCurrency;
				}
			}
			args["defenseCollection"] = dCollectionList;
			// Holds previews from both attack and defense collections.
			args["fusionResultPossible"] = cFusionCollectionList;
			// Falls back to VanguardDust when no held card names a burn currency, for example with
			// an empty collection.
			burnCurrency = !string.IsNullOrEmpty(burnCurrency) ? burnCurrency : "VanguardDust";
			args["burnCurrencyType"] = burnCurrency;
			// The balance is read from the currency manager for this component's GameObject.
			args["burnCurrencyBalance"] = currencyManager.GetCurrencyAmount(burnCurrency, GameObject).Amount;
			// Falls back to ShadowGlue when no previewed card named a fusion currency.
			fusionCurrency = !string.IsNullOrEmpty(fusionCurrency) ? fusionCurrency : "ShadowGlue";
			args["fusionCurrencyType"] = fusionCurrency;
			args["fusionCurrencyBalance"] = currencyManager.GetCurrencyAmount(fusionCurrency, GameObject).Amount;

			List<object> dDeckList = new List<object>();
			// Defense deck entries, like attack deck entries, have no newlyAdded field.
			foreach (CardDeckComponent.Card card in DefenseCards.Deck) {
				CardManagerComponent.CardInfos cInfo = cardManager.GetCardInfos(card.CardType);
				cInfo.UpdateInfosForLevel(Scene, GetCardLevel(cInfo.CardSpellInfos.CardType));
				dDeckList.Add(new
				{
					cardType = card.CardType,
					cardName = cInfo.CardSpellInfos.CardNameStr,
					description = cInfo.NumUses>1?cInfo.CardSpellInfos.GetDescription() + LocalizationManager.FormatString("menu.Card_UsesLeft", ' ', cInfo.NumUses) : cInfo.CardSpellInfos.GetDescription(),
					cardImage = cInfo.CardSpellInfos.CardImage,
					cardIcon = cInfo.CardSpellInfos.CardIcon,
					cardCategory = (int)cInfo.CardSpellInfos.CardCategory,
					cardRarity = (int)cInfo.CardSpellInfos.CardRarity,
					burningCurrencyType = cInfo.CardSpellInfos.BurningCurrencyType,
					burningValue = cInfo.CardSpellInfos.BurningValue,
					maximumAmountInVanguardDeck = cInfo.CardSpellInfos.MaximumAmountInVanguardDeck,
					cardIsNew = this.CardIsNew(card.CardType),
					cardLevel = this.GetCardLevel(cInfo.CardSpellInfos.CardType),
					fusionPrice = cInfo.CardSpellInfos.FusionPrice,
					fusionQuantity = cInfo.CardSpellInfos.FusionQuantity,
					fusionCurrency = cInfo.CardSpellInfos.FusionCurrency,
					fusionResult = cInfo.CardSpellInfos.FusionResult
				});
			}
			args["defenseDeck"] = dDeckList;

			// Catalogue listings: every Vanguard card split by DefensiveCard, at the player's
			// level for that type and always marked as not new.
			List<object> cGameCardList = new List<object>();
			List<object> dGameCardList = new List<object>();
			foreach (CardManagerComponent.CardInfos cInfo in cardManager.VanguardCardInfos.Where(x => !x.DefensiveCard)) {
				cInfo.UpdateInfosForLevel(Scene, GetCardLevel(cInfo.CardSpellInfos.CardType));
				cGameCardList.Add(new
				{
					cardType = cInfo.CardType,
					cardName = cInfo.CardSpellInfos.CardNameStr,
					description = cInfo.NumUses>1?cInfo.CardSpellInfos.GetDescription() + LocalizationManager.FormatString("menu.Card_UsesLeft", ' ', cInfo.NumUses) : cInfo.CardSpellInfos.GetDescription(),
					cardImage = cInfo.CardSpellInfos.CardImage,
					cardIcon = cInfo.CardSpellInfos.CardIcon,
					cardCategory = (int)cInfo.CardSpellInfos.CardCategory,
					cardRarity = (int)cInfo.CardSpellInfos.CardRarity,
					burningCurrencyType = cInfo.CardSpellInfos.BurningCurrencyType,
					burningValue = cInfo.CardSpellInfos.BurningValue,
					maximumAmountInVanguardDeck = cInfo.CardSpellInfos.MaximumAmountInVanguardDeck,
					cardIsNew = false,
					cardLevel = this.GetCardLevel(cInfo.CardSpellInfos.CardType),
					fusionPrice = cInfo.CardSpellInfos.FusionPrice,
					fusionQuantity = cInfo.CardSpellInfos.FusionQuantity,
					fusionCurrency = cInfo.CardSpellInfos.FusionCurrency,
					fusionResult = cInfo.CardSpellInfos.FusionResult
				});
			}
			foreach (CardManagerComponent.CardInfos cInfo in cardManager.VanguardCardInfos.Where(x => x.DefensiveCard)) {
				cInfo.UpdateInfosForLevel(Scene, GetCardLevel(cInfo.CardSpellInfos.CardType));
				dGameCardList.Add(new
				{
					cardType = cInfo.CardType,
					cardName = cInfo.CardSpellInfos.CardNameStr,
					description = cInfo.NumUses>1?cInfo.CardSpellInfos.GetDescription() + LocalizationManager.FormatString("menu.Card_UsesLeft", ' ', cInfo.NumUses) : cInfo.CardSpellInfos.GetDescription(),
					cardImage = cInfo.CardSpellInfos.CardImage,
					cardIcon = cInfo.CardSpellInfos.CardIcon,
					cardCategory = (int)cInfo.CardSpellInfos.CardCategory,
					cardRarity = (int)cInfo.CardSpellInfos.CardRarity,
					burningCurrencyType = cInfo.CardSpellInfos.BurningCurrencyType,
					burningValue = cInfo.CardSpellInfos.BurningValue,
					maximumAmountInVanguardDeck = cInfo.CardSpellInfos.MaximumAmountInVanguardDeck,
					cardIsNew = false,
					cardLevel = this.GetCardLevel(cInfo.CardSpellInfos.CardType),
					fusionPrice = cInfo.CardSpellInfos.FusionPrice,
					fusionQuantity = cInfo.CardSpellInfos.FusionQuantity,
					fusionCurrency = cInfo.CardSpellInfos.FusionCurrency,
					fusionResult = cInfo.CardSpellInfos.FusionResult
				});
			}
			args["possibleCards"] = cGameCardList;
			args["possibleDefenseCards"] = dGameCardList;
			// Only base limits are reported; temporary storage is not added.
			args["collectionMax"] = AttackCards.MaximumCardsInCollection;
			args["deckMax"] = AttackCards.MaximumCardsInDeck;
			args["defenseCollectionMax"] = DefenseCards.MaximumCardsInCollection;
			args["defenseDeckMax"] = DefenseCards.MaximumCardsInDeck;
			// Tag that tells the receiving UI this payload carries deck changes.
			args["result"] = "PUSH_DECK_CHANGES";

			// One open slot per card the deck currently allows, each with no reason text.
			List<object> deckSlots = new List<object>();
			List<object> defenseDeckSlots = new List<object>();
			int numCardDeckSlot = AttackCards.MaximumCardsInDeck;
			for (int j = 0; j < numCardDeckSlot; j++) {
				deckSlots.Add(new { available = true, reason = "" });
			}
			int numDefenseCardDeckSlot = DefenseCards.MaximumCardsInDeck;
			for (int j = 0; j < numDefenseCardDeckSlot; j++) {
				defenseDeckSlots.Add(new { available = true, reason = "" });
			}

			// The future slot counts come from the Vanguard_Building15 table in the shared design
			// database; without that table only the open slots are listed.
			Database databaseSiege = Ixtarex.Engine.Database.GetDatabase("Design/Siege_Data.xls");
			Database.Table table = null;
			if (databaseSiege.Tables.TryGetValue("Vanguard_Building15", out table)) {
				// Walks levels 1 to 20 and appends one locked slot each time the table's deck size
				// rises above the highest count seen so far, with a reason naming that level.
				for (int i = 1; i <= 20; i++) {
					int cardAmount = Convert.ToInt32(table.GetCellByFieldValue<int>("Level", i, "CardKeeper.MaximumCardsInDeck"), CultureInfo.InvariantCulture);
					// Example: base 5 and table values 5, 5, 6, 6, 7 for levels 1 to 5 add locked
					// slots naming levels 3 and 5. A jump of two at one level still adds one
					// entry.
					if (cardAmount > numCardDeckSlot) {
						numCardDeckSlot = cardAmount;
						string reason = LocalizationManager.FormatString("menu.BattleDeckMenuDeckRequirement") + "\n" + LocalizationManager.FormatString("menu.BattleDeckMenuDeckRequirementLevel", i);
						deckSlots.Add(new { available = false, reason = reason });
					}

					int defenceCardAmount = Convert.ToInt32(table.GetCellByFieldValue<int>("Level", i, "CardKeeper.MaximumCardsInDeck"), CultureInfo.InvariantCulture);
					if (defenceCardAmount > numDefenseCardDeckSlot) {
						numDefenseCardDeckSlot = defenceCardAmount;
						string reason = LocalizationManager.FormatString("menu.BattleDeckMenuDeckRequirement") + "\n" + LocalizationManager.FormatString("menu.BattleDeckMenuDeckRequirementLevel", i);
						defenseDeckSlots.Add(new { available = false, reason = reason });
					}
				}
			}
			
			args["deckSlots"] = deckSlots;
			args["defenseDeckSlots"] = defenseDeckSlots;
			// Reports whether the player profile holds at least one card crafter.
			args["hasCardCrafter"] = PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<PlayerProfileComponent>().NumberOfCardCrafter != 0;

			args["burningLocked"] = false;

			return args;
		}

		/// <summary>
		/// For each fused card type, walks upward from its current level, adding each level's
		/// fusion quantity and price until the fused count is covered, and returns the reached
		/// level and total price per type. It also reports the spending to game tracking.
		/// </summary>
		private Dictionary<string, Tuple<int, int>> GetFusionInfo(Dictionary<string, int> fusionedCards) {
			Dictionary<string, Tuple<int, int>> fusionInformation = new Dictionary<string, Tuple<int, int>>();
			List<Tuple<string, CurrencyAmount, int>> rewardsData = new List<Tuple<string, CurrencyAmount, int>>();
			foreach (KeyValuePair<string, int> fusedResult in fusionedCards) {
				int level = GetCardLevel(fusedResult.Key);
				int numCard = 0;
				int totalPrice = 0;
				CardManagerComponent.CardInfos cardInfo = cardManager.GetCardInfos(fusedResult.Key);
				// Example: 5 cards fused from level 1 with quantities 2 then 3 runs twice, ends at
				// level 3 and totals the level-1 and level-2 prices.
				while(numCard < fusedResult.Value) {
					cardInfo.UpdateInfosForLevel(Scene, level);
					numCard += cardInfo.CardSpellInfos.FusionQuantity;
					totalPrice += cardInfo.CardSpellInfos.FusionPrice;
					level++;
				}
				fusionInformation.Add(fusedResult.Key, new Tuple<int, int>(level, totalPrice));
				// The tracked amount uses the fusion price of the last level processed, and the
				// reached level.
				rewardsData.Add(new Tuple<string, CurrencyAmount, int>(fusedResult.Key,
					new CurrencyAmount {Currency = cardInfo.CardSpellInfos.FusionCurrency, Amount = cardInfo.CardSpellInfos.FusionPrice}, level));
			}

			// Tracking is skipped when nothing was fused or the player has no tracking manager.
			GameTrackingManagerComponent components = PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<GameTrackingManagerComponent>();
			if (components != null && fusionedCards.Any()) {
				components.OnCardFusionCurrencySpent(rewardsData);
			}
			
			return fusionInformation;
		}

		/// <summary>
		/// Writes each fused type's reached level into CardUpgradeLevels, adding keys that were
		/// missing.
		/// </summary>
		private void UpdateCardsLevel(Dictionary<string, Tuple<int, int>> fusionInfo) {
			foreach (var info in fusionInfo) {
				CardUpgradeLevels[info.Key] = info.Value.Item1;
			}
		}

		/// <summary>
		/// Charges the total price of all fusions as one amount in the fusion currency of the first
		/// card type that names one, removing it through the currency manager.
		/// </summary>
		public void FusionCards(Dictionary<string, Tuple<int, int>> fusionInfo) {
			CurrencyAmount curAmount = new CurrencyAmount {Currency = string.Empty, Amount = 0};
			foreach (KeyValuePair<string, Tuple<int, int>> keyValue in fusionInfo) {
				CardManagerComponent.CardInfos cardInfo = cardManager.GetCardInfos(keyValue.Key);
				curAmount.Amount += keyValue.Value.Item2;
				// Only the first non-empty currency is kept, so mixed fusion currencies are all
				// charged in that one.
				if(string.IsNullOrEmpty(curAmount.Currency)) curAmount.Currency = cardInfo.CardSpellInfos.FusionCurrency;
			}
			List<CurrencyAmount> flist = new List<CurrencyAmount>{curAmount};
			// With an empty fusion map the charge is zero in an empty currency name.
			currencyManager.RemoveCurrency(flist, base.GameObject, false);
		}

		/// <summary>
		/// Applies a deck edit sent by the client: the new collection and deck, plus cards burned,
		/// fused and produced by fusion. A chain of checks runs first, each failure logging a
		/// warning and usually sending the deck-saved event so the UI resyncs; only then does the
		/// command gate run, and the levels, fusion charge, burn and rebuilt lists are applied.
		/// </summary>
		[RPC]
		public bool RearrangeDeck(string[] collection, string[] deck, string[] burned, string[] fusioned, string[] fusionResult) {
			//avoid crash in case some cards are not the same
			if (collection.Any(x => !cardManager.VanguardCardInfos.Any(y => y.CardType == x)) || deck.Any(x => !cardManager.VanguardCardInfos.Any(y => y.CardType == x))) {
				SyslogLogger.Syslog(EnumExtensions.ToInt(LogLevel.Warning), "Rearrange deck failure : invalid card");
				cardManager.SendDeckSavedEvent();
				return false;
			}

			//validate what the server received
			if (collection.Length + deck.Length > AttackCards.MaximumCardsInCollection + AttackCards.TemporaryStorage + DefenseCards.MaximumCardsInCollection + DefenseCards.TemporaryStorage || deck.Length > AttackCards.MaximumCardsInDeck + DefenseCards.MaximumCardsInDeck) {
				SyslogLogger.Syslog(EnumExtensions.ToInt(LogLevel.Warning), "Rearrange deck failure : too many cards in deck or collection");
				cardManager.SendDeckSavedEvent();
				return false;
			}

			// At most one Ultimate card per side is allowed in the submitted deck.
			int numberOfUltimateCardsAttackDeck = deck.Select(x => cardManager.GetCardInfos(x)).Count(x => !x.DefensiveCard && x.CardSpellInfos.CardCategory == CardManagerComponent.CardCategory.Ultimate);
			int numberOfUltimateCardsDefenseDeck = deck.Select(x => cardManager.GetCardInfos(x)).Count(x => x.DefensiveCard && x.CardSpellInfos.CardCategory == CardManagerComponent.CardCategory.Ultimate);

			if (numberOfUltimateCardsAttackDeck > 1 || numberOfUltimateCardsDefenseDeck > 1) {
				SyslogLogger.Syslog(EnumExtensions.ToInt(LogLevel.Warning), "Rearrange deck failure : too many ultimate card in deck");
				cardManager.SendDeckSavedEvent();
				return false;
			}

			if (deck.Length > 0) {
				// Each card type may appear in the deck at most its MaximumAmountInVanguardDeck.
				Dictionary<string, int> cardAmount = deck.GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count());
				foreach (KeyValuePair<string, int> cardToMax in cardAmount) {
					CardManagerComponent.CardInfos cardInfo = cardManager.GetCardInfos(cardToMax.Key);
					if (cardToMax.Value > cardInfo.CardSpellInfos.MaximumAmountInVanguardDeck) {
						SyslogLogger.Syslog(EnumExtensions.ToInt(LogLevel.Warning), "Rearrange deck failure : too many of a card in the vanguard deck");
						cardManager.SendDeckSavedEvent();
						return false;
					}
				}
			}

			//Make sure our initial deck and the one sent by the player has the same amount of cards. This has to be done after the strict maximum is validated,
			//since the storages are included in the data format and that could throw off this check.
			List<string> receivedCards = collection.Concat(deck).ToList();
			// Submitted counts per type must not exceed what the player already holds; a type not
			// held at all fails too.
			Dictionary<string, int> receivedCardsCount = receivedCards.GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count());
			List<string> originalCards = AttackCards.AllCards.Select(x => x.CardType).Concat(DefenseCards.AllCards.Select(x => x.CardType)).ToList();
			Dictionary<string, int> originalCardsCount = originalCards.GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count()); //contains all the unlocked cards
			foreach (KeyValuePair<string, int> pair in receivedCardsCount) {
				if (!originalCardsCount.ContainsKey(pair.Key) || originalCardsCount[pair.Key] < pair.Value) { //check if you have the same # of unlocked cards as sent in the request
					SyslogLogger.Syslog(EnumExtensions.ToInt(LogLevel.Warning), "Rearrange deck failure : too many " + pair.Key + " compared to original collection");

					// Unlike the other failures, this one sends no deck-saved event; on a server
					// outside replay it saves a desync replay first.
					if (Scene.IsServer() && !Scene.GetGlobalComponent<PhaseComponent>().IsInReplay) {
						Scene.GetGlobalComponent<ProfileComponent>().SaveDesyncReplay(Scene.Commander.FrameInExecution, "RearrangeDeck", "CardDeckComponent", true);
					}

					return false;
				}
			}

			// For each burned or fused type, held copies plus copies produced by fusion must cover
			// those consumed plus those kept. Example: 3 held, 1 produced, 2 fused and 2 kept
			// passes since 4 >= 4.
			Dictionary<string, int> consumedCardsCount = burned.Concat(fusioned).GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count());
			foreach (KeyValuePair<string, int> pair in consumedCardsCount) { // burned and fused cards must come from the original collection
				int originalCount = originalCardsCount.ContainsKey(pair.Key) ? originalCardsCount[pair.Key] : 0;
				int keptCount = receivedCardsCount.ContainsKey(pair.Key) ? receivedCardsCount[pair.Key] : 0;
				int resultCount = fusionResult.Count(x => x == pair.Key);
				if (originalCount + resultCount < pair.Value + keptCount) {
					SyslogLogger.Syslog(EnumExtensions.ToInt(LogLevel.Warning), "Rearrange deck failure : burned or fused " + pair.Key + " not in original collection");
					cardManager.SendDeckSavedEvent();
					return false;
				}
			}

			// Conservation check. Example: 10 held; fusing 3, burning 1 and gaining 1 result
			// leaves 7 kept, and 7 + 3 + 1 - 1 = 10.
			if (originalCards.Count != collection.Length + deck.Length + fusioned.Length + burned.Length - fusionResult.Length) { // make sure cards are not multiplying
				SyslogLogger.Syslog(EnumExtensions.ToInt(LogLevel.Warning), "Rearrange deck failure : wrong final count of cards");
				cardManager.SendDeckSavedEvent();
				return false;
			}

			// The fusion total, priced as GetFusionInfo prices it, is charged in the first card's fusion currency, as in FusionCards.
			int fusionTotal = 0;
			string fusionCurrency = string.Empty;
			foreach (KeyValuePair<string, int> pair in fusioned.GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count())) {
				CardManagerComponent.CardInfos cardInfo = cardManager.GetCardInfos(pair.Key);
				// Same level walk as GetFusionInfo, so the balance check here matches the amount
				// FusionCards later charges.
				for (int numCard = 0, level = GetCardLevel(pair.Key); numCard < pair.Value; level++) {
					cardInfo.UpdateInfosForLevel(Scene, level);
					numCard += cardInfo.CardSpellInfos.FusionQuantity;
					fusionTotal += cardInfo.CardSpellInfos.FusionPrice;
				}
				if (string.IsNullOrEmpty(fusionCurrency)) fusionCurrency = cardInfo.CardSpellInfos.FusionCurrency;
			}
			// A zero total skips the check, so an edit without fusions needs no fusion currency.
			if (fusionTotal > 0 && currencyManager.GetCurrencyAmount(fusionCurrency, base.GameObject).Amount < fusionTotal) {
				SyslogLogger.Syslog(EnumExtensions.ToInt(LogLevel.Warning), "Rearrange deck failure : not enough fusion currency");
				cardManager.SendDeckSavedEvent();
				return false;
			}

			// The checks above run before Command, so invalid edits are refused before the command
			// is passed on; a false result here ends the call without changes.
			if (!this.Command("RearrangeDeck", collection, deck, burned, fusioned, fusionResult)) return false;
			// Track info is processed only on the client side of the command.
			if(!Scene.IsServer())
				cardManager.ProcessTrackInfo(collection, deck, burned, fusioned, fusionResult);
			//Mark validated cards as checked
			foreach (KeyValuePair<string, int> pair in originalCardsCount) {
				// Every type held before the edit is marked as checked, which clears its new flag
				// on the deck screen.
				if (!AlreadyCheckedCards.Contains(pair.Key))
					AlreadyCheckedCards.Add(pair.Key);
			}

			// Levels are updated from the fusion walk before the currency is charged; both use the
			// same fusion info.
			Dictionary<string, Tuple<int, int>> fusionInfo = GetFusionInfo(fusioned.GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count()));
			UpdateCardsLevel(fusionInfo);
			FusionCards(fusionInfo);

			CardDeckComponent cardDeckComponent = PlayerProfileSceneExtentions.GetPlayer(Scene, false)?.GetComponent<CardDeckComponent>();
			// Burning goes through the player's CardDeckComponent; if that is missing, burned
			// cards are still dropped because the lists below are rebuilt from the submission.
			cardDeckComponent?.BurnCards(burned.GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count()));

			// Both sides are rebuilt as fresh card lists from the submitted arrays, split by
			// DefensiveCard, with every newly-added flag cleared.
			AttackCards.Collection = collection.Where(x => !cardManager.GetCardInfos(x).DefensiveCard).Select(x => new CardDeckComponent.Card(x)).ToList();
			AttackCards.Collection.ForEach(x => x.CardIsNewlyAdded = false);
			AttackCards.Deck = deck.Where(x => !cardManager.GetCardInfos(x).DefensiveCard).Select(x => new CardDeckComponent.Card(x)).ToList();
			AttackCards.Deck.ForEach(x => x.CardIsNewlyAdded = false);
			// Temporary storage shrinks to what is still in use. Example: 43 attack cards with
			// limit 40 keep 3 slots; 38 cards keep 0.
			AttackCards.TemporaryStorage = GameMath.Max(AttackCards.Collection.Count + AttackCards.Deck.Count - AttackCards.MaximumCardsInCollection, 0);

			DefenseCards.Collection = collection.Where(x => cardManager.GetCardInfos(x).DefensiveCard).Select(x => new CardDeckComponent.Card(x)).ToList();
			DefenseCards.Collection.ForEach(x => x.CardIsNewlyAdded = false);
			DefenseCards.Deck = deck.Where(x => cardManager.GetCardInfos(x).DefensiveCard).Select(x => new CardDeckComponent.Card(x)).ToList();
			DefenseCards.Deck.ForEach(x => x.CardIsNewlyAdded = false);
			DefenseCards.TemporaryStorage = GameMath.Max(DefenseCards.Collection.Count + DefenseCards.Deck.Count - DefenseCards.MaximumCardsInCollection, 0);

			UpdateHUD(false);
			cardManager.SendDeckSavedEvent();

			return true;
		}

		/// <summary>
		/// The data argument is ignored; cancelling clears the new markers through the same RPC.
		/// </summary>
		public void CancelDeckChanges(object data) {
			ClearNewInDeck();
		}

		/// <summary>
		/// RPC that marks every held card type as checked and clears each card's newly-added flag.
		/// </summary>
		[RPC]
		public bool ClearNewInDeck() {
			if (!this.Command("ClearNewInDeck")) return false;

			foreach (CardDeckComponent.Card card in AttackCards.AllCards.Concat(DefenseCards.AllCards)) {
				if (!AlreadyCheckedCards.Contains(card.CardType))
					AlreadyCheckedCards.Add(card.CardType);

				card.CardIsNewlyAdded = false;
			}
			return true;
		}

		/// <summary>
		/// Adds storage slots to one side, paid in gems unless free is set. Paid storage must be
		/// enabled, and the request is trimmed to the global card ceiling.
		/// </summary>
		public void AddTemporaryStorage(CardCollection cardAndDeck, int slotToAdd, bool free = false) {
			// Zero or negative requests do nothing, and so do paid requests while paid storage is
			// disabled.
			if (slotToAdd <= 0 || (!free && EnablePaidTemporaryStorage != true)) return;

			// Example: 95 cards held, 10 requested, ceiling 100 gives 5 slots, which cost 25 gems
			// at 5 per slot.
			if (cardAndDeck.Collection.Count + cardAndDeck.Deck.Count + slotToAdd > this.MaximumNumberOfCardsWithTemporaryStorage) {
				slotToAdd = this.MaximumNumberOfCardsWithTemporaryStorage - cardAndDeck.Collection.Count - cardAndDeck.Deck.Count;
			}

			PlayerProfileComponent pp = GetComponent<PlayerProfileComponent>();
			if (!free) {
				int gemsNeeded = this.GemCostPerTemporaryStorageSpace * slotToAdd;
				// Without enough gems nothing is charged and no slot is added.
				if (pp.Gems < gemsNeeded) return; // not enough gems to buy storage
				pp.RemoveGems(gemsNeeded);

				cardManager.TemporaryStorageBought(slotToAdd, new List<CurrencyAmount> { new CurrencyAmount { Currency = "Gem", Amount = gemsNeeded } });
			}

			// Free slots skip the gem check and purchase tracking entirely.
			cardAndDeck.TemporaryStorage += slotToAdd;
		}

		/// <summary>
		/// Seeds every Vanguard card type at level 1, but only when the dictionary exists and is
		/// still empty, so saved levels are never overwritten.
		/// </summary>
		private void InitializeCardUpgradeLevels() {
			if (CardUpgradeLevels != null && CardUpgradeLevels.Count == 0) {
				cardManager.VanguardCardInfos.ForEach(x => CardUpgradeLevels.Add(x.CardSpellInfos.CardType, 1));
			}
		}

		/// <summary>
		/// Keeps card expiration events in step with the player's cards. The first pass of an event
		/// picks which held types will expire; once the tracked event has ended or vanished, those
		/// types are replaced by the event's new cards and the new ids become the next expiry list.
		/// </summary>
		private void InitActiveTLE() {
			currentTLE = Scene.TimeLimitedEvents.GetInProgressEvents<CardExpirationEvent>().FirstOrDefault();

			if (currentTLE == null) {
				return;
			}

			// Only entries containing Atk, or Def below, are used, and each is reduced to a card
			// name by the card manager.
			List<string> newAtkCardIds = currentTLE.NewAtkCards.Where(x => x.Contains("Atk")).Select(y => cardManager.ExtractCardName(y)).ToList();
			List<string> newDefCardIds = currentTLE.NewDefCards.Where(x => x.Contains("Def")).Select(y => cardManager.ExtractCardName(y)).ToList();

			// If any new card is missing from the catalogue the method returns before LastTLEInfos
			// is updated, so the same check repeats on the next run.
			if (newAtkCardIds.Any(x => !cardManager.VanguardCardInfos.Any(y => y.CardType == x))
				|| newDefCardIds.Any(x => !cardManager.VanguardCardInfos.Any(y => y.CardType == x))) {
				return;
			}

			// First pass with an empty list: choose which held types will expire.
			if (currentTLE != null && CardsToExpire != null && CardsToExpire.Count == 0) {
				List<CardDeckComponent.Card> allAttackCards = AttackCards.AllCards.ToList();
				List<CardDeckComponent.Card> allDefenseCards = DefenseCards.AllCards.ToList();
				List<string> attackCollection = allAttackCards.GroupBy(x => x.CardType).Select(x => x.Key).ToList();
				List<string> defenseCollection = allDefenseCards.GroupBy(x => x.CardType).Select(x => x.Key).ToList();
				// Takes the first distinct types in held order, as many as the event has new
				// cards, capped by the distinct types held. Example: 3 new attack cards and 2
				// distinct attack types pick both.
				IEnumerable<string> cardsToExpireAttack = attackCollection.Take(newAtkCardIds.Count() > attackCollection.Count() ? attackCollection.Count() : newAtkCardIds.Count());
				IEnumerable<string> cardsToExpireDefense = defenseCollection.Take(newDefCardIds.Count() > defenseCollection.Count() ? defenseCollection.Count() : newDefCardIds.Count());
				CardsToExpire = cardsToExpireAttack.Concat(cardsToExpireDefense).ToList();
			}
			else if (currentTLE != null && ((Scene.Commander.TimeStamp > LastTLEInfos.EndDate) || (LastTLEInfos.GetEvent(Scene) == null))) {
				// The enumerators hand out new cards one at a time; replacement stops when either
				// the expiring ids or the new cards run out.
				IEnumerator<string> newAtkEnumerator = newAtkCardIds.GetEnumerator();
				IEnumerator<string> newDefEnumerator = newDefCardIds.GetEnumerator();
				IEnumerable<string> newCardsIdToTreatInAttackDeck = CardsToExpire.Where(x => x.Contains("Atk")).ToList();
				IEnumerable<string> newCardsIdToTreatInDefenseDeck = CardsToExpire.Where(x => x.Contains("Def")).ToList();

				foreach (string id in newCardsIdToTreatInAttackDeck) { // insert of new attack cards
					if (!newAtkEnumerator.MoveNext())
						break;

					// One copy is replaced per expiring id, searched first in the collection and
					// then in the deck.
					int index = AttackCards.Collection.FindIndex(x => x.CardType == id);
					if (index != -1) {
						AttackCards.Collection[index] = new CardDeckComponent.Card(newAtkEnumerator.Current);
					}
					else {
						index = AttackCards.Deck.FindIndex(x => x.CardType == id);
						if (index != -1) {
							AttackCards.Deck[index] = new CardDeckComponent.Card(newAtkEnumerator.Current);
						}
					}
				}

				foreach (string id in newCardsIdToTreatInDefenseDeck) { // insert of new defense cards
					if (!newDefEnumerator.MoveNext())
						break;

					int index = DefenseCards.Collection.FindIndex(x => x.CardType == id);
					if (index != -1) {
						DefenseCards.Collection[index] = new CardDeckComponent.Card(newDefEnumerator.Current);
					}
					else {
						index = DefenseCards.Deck.FindIndex(x => x.CardType == id);
						if (index != -1) {
							DefenseCards.Deck[index] = new CardDeckComponent.Card(newDefEnumerator.Current);
						}
					}
				}

				// The new cards become the next expiry list, so the next event will replace them
				// in turn.
				CardsToExpire = newAtkCardIds.Concat(newDefCardIds).ToList();
			}

			// Recorded after every pass that reaches here, including the pass that only picked
			// cards, so the end check uses the latest event.
			LastTLEInfos = new CardExpirationEventInfo(currentTLE);
		}

		/// <summary>
		/// True when any card type appears in the chosen deck more times than its
		/// MaximumAmountInVanguardDeck.
		/// </summary>
		private bool IsDeckCardAmountPerTypeOutOfLimit(bool isAttackDeck) {
			Dictionary<string, int> deck = isAttackDeck? AttackCards.Deck.GroupBy(x => x.CardType).ToDictionary(x => x.Key, x => x.Count()):
				DefenseCards.Deck.GroupBy(x => x.CardType).ToDictionary(x => x.Key, x => x.Count());
			foreach (KeyValuePair<string, int> cardLimit in deck) {
				CardManagerComponent.CardInfos cardInfo = cardManager.GetCardInfos(cardLimit.Key);
				if (cardLimit.Value > cardInfo.CardSpellInfos.MaximumAmountInVanguardDeck) {
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// When a deck breaks a per-type limit, all of its cards move back to the collection. The
		/// else-if means at most one side is reset per call, with defense checked first.
		/// </summary>
		private void CheckDeckCardAmountPerType() {
			if (IsDeckCardAmountPerTypeOutOfLimit(false)) {
				DefenseCards.Collection = DefenseCards.Collection.Concat(DefenseCards.Deck).ToList();
				DefenseCards.Deck.Clear();
			} else if (IsDeckCardAmountPerTypeOutOfLimit(true)) {
				AttackCards.Collection = AttackCards.Collection.Concat(AttackCards.Deck).ToList();
				AttackCards.Deck.Clear();
			}
		}

		/// <summary>
		/// Copies the blacksmith upgrade level into CardUpgradeLevels, only for card types that
		/// already have an entry.
		/// </summary>
		private void OnCardUpgradeCompleted(object sender, BlacksmithComponent.UpgradeEventArgs args) {
			if (args.Asset is VanguardBlacksmithComponent.CardInfo) {
				VanguardBlacksmithComponent.CardInfo card = args.Asset as VanguardBlacksmithComponent.CardInfo;
				if (CardUpgradeLevels.ContainsKey(card.CardInfos.CardType)) {
					CardUpgradeLevels[card.CardInfos.CardType] = args.Asset.Asset.GetComponent<UpgradeComponent>().Level;
				}
			}
		}

		#endregion

		#region Economy

		/// <summary>
		/// Set only through the SetVisitedOnceCmd RPC; it also triggers the first-visit event and
		/// default resource logic.
		/// </summary>
		public bool VisitedOnce {
			get { return this.visitedOnce; }
			private set { this.visitedOnce = value; }
		}

		/// <summary>
		/// Tutorial completion is read directly from VisitedOnce.
		/// </summary>
		public bool TutorialCompleted {
			get { return VisitedOnce; }
		}

		public bool DefaultVanguardResourcesGiven {
			get { return this.defaultVanguardResourcesGiven; }
			set { this.defaultVanguardResourcesGiven = value; }
		}

		public int LivePVPMatchmakingChannel {
			get { return this.livePVPMatchmakingChannel; }
			set { this.livePVPMatchmakingChannel = value; }
		}

		/// <summary>
		/// Matchmaking uses the medal count as the player's score.
		/// </summary>
		public int LivePVPMatchmakingScore {
			get { return NumVanguardMedals; }
		}

		private int numVanguardMedals = 0;
		/// <summary>
		/// The setter raises VanguardMedalsChanged only when the value actually changes, so
		/// assigning the same count is silent.
		/// </summary>
		public int NumVanguardMedals {
			get { return numVanguardMedals; }
			set
			{
				if (numVanguardMedals != value)
				{
					numVanguardMedals = value;

					if (vanguardMedalsChanged != null)
					{
						vanguardMedalsChanged(this, EventArgs.Empty);
					}
				}
			}
		}

		public int LifetimeNumVanguardMedals {
			get { return this.lifetimeNumVanguardMedals; }
			set { this.lifetimeNumVanguardMedals = value; }
		}

		/// <summary>
		/// Same compare-and-swap subscription pattern as OnCardUnlock.
		/// </summary>
		public event EventHandler VanguardMedalsChanged {
			add {
				EventHandler evtData;
				EventHandler evt = vanguardMedalsChanged;
				do {
					evtData = evt;
					EventHandler evtSum = (EventHandler)Delegate.Combine(evtData, value);
					evt = Interlocked.CompareExchange(ref vanguardMedalsChanged, evtSum, evtData);
				} while (evt != evtData);
			}
			remove {
				EventHandler evtData;
				EventHandler evt = vanguardMedalsChanged;
				do {
					evtData = evt;
					EventHandler evtSub = (EventHandler)Delegate.Remove(evtData, value);
					evt = Interlocked.CompareExchange(ref vanguardMedalsChanged, evtSub, evtData);
				} while (evt != evtData);
			}
		}

		public int MedalTrainingMatches {
			get { return this.medalTrainingMatches; }
			set { this.medalTrainingMatches = value; }
		}

		public bool MedalSpreadScore {
			get { return this.medalSpreadScore; }
			set { this.medalSpreadScore = value; }
		}

		public float MedalSpreadPower {
			get { return this.medalSpreadPower; }
			set { this.medalSpreadPower = value; }
		}

		public int MedalBracket {
			get { return this.medalBracket; }
			set { this.medalBracket = value; }
		}

		public int MedalStartingKFactor {
			get { return this.medalStartingKFactor; }
			set { this.medalStartingKFactor = value; }
		}

		public int MedalEndingKFactor {
			get { return this.medalEndingKFactor; }
			set { this.medalEndingKFactor = value; }
		}

		public int DefaultNumberOfMedals {
			get { return this.defaultNumberOfMedals; }
			set { this.defaultNumberOfMedals = value; }
		}

		public int MinimumNumberOfMedalsWon {
			get { return this.minimumNumberOfMedalsWon; }
			set { this.minimumNumberOfMedalsWon = value; }
		}

		public int MinimumNumberOfMedalsLost {
			get { return this.minimumNumberOfMedalsLost; }
			set { this.minimumNumberOfMedalsLost = value; }
		}

		public int MaximumNumberOfMedalsWon {
			get { return this.maximumNumberOfMedalsWon; }
			set { this.maximumNumberOfMedalsWon = value; }
		}

		public int MaximumNumberOfMedalsLost {
			get { return this.maximumNumberOfMedalsLost; }
			set { this.maximumNumberOfMedalsLost = value; }
		}

		public int MinimumNumberOfMedals {
			get { return this.minimumNumberOfMedals; }
			set { this.minimumNumberOfMedals = value; }
		}

		public int MaximumNumberOfMedals {
			get { return this.maximumNumberOfMedals; }
			set { this.maximumNumberOfMedals = value; }
		}

		#endregion

		#region Events

		/// <summary>
		/// Raised from OnPostUpdate on the first build visit; the pending flag stays set until a
		/// handler is attached.
		/// </summary>
		[Scriptable]
		public event EventHandler OnFirstTimeInVanguardBuild {
			add {
				EventHandler evtData;
				EventHandler evt = onFirstTimeInVanguardBuild;
				do {
					evtData = evt;
					EventHandler evtSum = (EventHandler)Delegate.Combine(evtData, value);
					evt = Interlocked.CompareExchange(ref onFirstTimeInVanguardBuild, evtSum, evtData);
				} while (evt != evtData);
			}
			remove {
				EventHandler evtData;
				EventHandler evt = onFirstTimeInVanguardBuild;
				do {
					evtData = evt;
					EventHandler evtSub = (EventHandler)Delegate.Remove(evtData, value);
					evt = Interlocked.CompareExchange(ref onFirstTimeInVanguardBuild, evtSub, evtData);
				} while (evt != evtData);
			}
		}

		/// <summary>
		/// Raised from OnPostUpdate when the recomputed Bricks is negative in a build mission.
		/// </summary>
		[Scriptable]
		public event EventHandler OnNegativeBricksInVanguard {
			add {
				EventHandler evtData;
				EventHandler evt = onNegativeBricksInVanguard;
				do {
					evtData = evt;
					EventHandler evtSum = (EventHandler)Delegate.Combine(evtData, value);
					evt = Interlocked.CompareExchange(ref onNegativeBricksInVanguard, evtSum, evtData);
				} while (evt != evtData);
			}
			remove {
				EventHandler evtData;
				EventHandler evt = onNegativeBricksInVanguard;
				do {
					evtData = evt;
					EventHandler evtSub = (EventHandler)Delegate.Remove(evtData, value);
					evt = Interlocked.CompareExchange(ref onNegativeBricksInVanguard, evtSub, evtData);
				} while (evt != evtData);
			}
		}

		#endregion

		/// <summary>
		/// Sets defaults used until the database tables are read, and creates every list so
		/// handlers can add to them before any load.
		/// </summary>
		public VanguardComponent()
			: base() {
			// Database shared with NativeGetCardDeckInfo's slot table and read by
			// ConfigureDatabaseVariables and the league lookups.
			DatabasePath = "Design/Siege_Data.xls";

			Buildings = new List<BuildingData>();
			TrainingGrounds = new List<TrainingGroundInstanceData>();
			AttackCards = new CardCollection();
			DefenseCards = new CardCollection();
			AlreadyCheckedCards = new List<string>();
			AlreadyUnlockedCards = new List<string>();
			CardUpgradeLevels = new Dictionary<string, int>();
			CardsToExpire = new List<string>();
			LastTLEInfos = new CardExpirationEventInfo();

			//Max collection and deck size depend both on upgrades and ultimate card
			AttackCards.MaximumCardsInCollection = 40;
			// Deck limits: 5 cards per side by default.
			AttackCards.MaximumCardsInDeck = 5;
			DefenseCards.MaximumCardsInCollection = 40;
			DefenseCards.MaximumCardsInDeck = 5;
			// Global ceiling on cards per side once temporary storage is added.
			MaximumNumberOfCardsWithTemporaryStorage = 100;

			EnablePaidTemporaryStorage = true;
			GemCostPerTemporaryStorageSpace = 5;

			// Medal defaults: the K factor falls from 35 to 10 over the first 50 live PvP matches,
			// with a 400-medal bracket.
			MedalTrainingMatches = 50;
			MedalSpreadScore = true;
			MedalSpreadPower = 2.0f;
			MedalBracket = 400;
			MedalStartingKFactor = 35;
			MedalEndingKFactor = 10;
			// Assigned in the constructor, before anyone can subscribe, so this raises no change
			// event.
			NumVanguardMedals = 600;
			DefaultNumberOfMedals = 600;
			MinimumNumberOfMedalsWon = +1;
			MinimumNumberOfMedalsLost = -1;
			MaximumNumberOfMedalsWon = +20;
			MaximumNumberOfMedalsLost = -20;
			MinimumNumberOfMedals = 100;
			MaximumNumberOfMedals = 999999;

			LivePVPMatchmakingChannel = 0;
		}

		/// <summary>
		/// Prepools the resources this component needs when it is created.
		/// </summary>
		protected override void OnCreate() {
			base.OnCreate();

			// Prepool
			PoolHelper.PrePool(this, null);
		}

		/// <summary>
		/// Reads the first row of the component's table into properties, caches gameplay
		/// components, and in build missions subscribes to the scene and constructor events. For
		/// the local player it also registers HUD functions and listeners, then loads database
		/// settings and the current league.
		/// </summary>
		public override void OnStart() {
			base.OnStart();

			// Row 0 of the base component's table supplies the property values before anything
			// else reads them.
			ApplyPropertiesFromRow(table.Rows[0]);

			GameObject gomo = Scene.GetGameplay();

			constructor = gomo.GetComponent<ConstructorComponent>();
			currencyManager = gomo.GetComponent<CurrencyManagerComponent>();
			cardManager = gomo.GetComponent<CardManagerComponent>();

			hud = gomo.GetComponent<HUDComponent>();
			playerProfile = GetComponent<PlayerProfileComponent>();
			ClanComponent clanComponent = GetComponent<ClanComponent>();
			// Subscribed in every mission type, so season resets apply outside build mode too.
			clanComponent.OnSeasonEnded += OnSeasonEnded;

			// Building, training-ground and serialization tracking exist only in the Vanguard
			// build mission.
			if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild) {
				constructor.BuildingBuilding += OnNewBuilding;
				constructor.MovedBuilding += OnMovedBuilding;
				constructor.DemolishedBuilding += OnDemolishedBuilding;
				if (constructor.wallBuilder != null) {
					constructor.wallBuilder.OnWallOrTowerBuilt += OnWallOrTowerBuilt;
					constructor.wallBuilder.OnWallOrTowerRemoved += OnWallOrTowerRemoved;
				}
				Scene.GetGlobalComponent<ProfileComponent>().OnSerializeProfile += OnSerializeProfile;
				Scene.AddHandler<UpgradeEventArgs>(UpgradeComponent.UpgradeCancelledEvent, OnConstructionCancelled);
				Scene.AddHandler<TrainingGroundComponent.TrainingCompletedEventArgs>(TrainingGroundComponent.TrainingCompletedEvent, OnTrainingCompleted);
				Scene.AddHandler<TrainingGroundComponent.OverflowingTroopsDestroyedEventArgs>(TrainingGroundComponent.OverflowingTroopsDestroyedEvent, OnOverflowingTroopsDestroyed);
				Scene.AddHandler<TrainingGroundComponent.TrainingEventArgs>(TrainingGroundComponent.TroopsClearedEvent, OnTroopsCleared);
				Scene.AddHandler<BlacksmithComponent.UpgradeEventArgs>(BlacksmithComponent.AnyUpgradeCompletedEvent, OnCardUpgradeCompleted);

				// The event is queued rather than raised here; OnPostUpdate sends it once a
				// handler is attached.
				if (VisitedOnce == false) {
					shouldSendFirstTimeInVanguardBuildEvent = true;
				}
			}

			// HUD bindings are registered only for the local player's object.
			if (hud != null && GameObject == PlayerProfileSceneExtentions.GetPlayer(Scene, false)) {
				hud.OverrideNativeFunction("NativeVanguardVisitedOnce", new Func<bool>(NativeVanguardVisitedOnce));
				hud.OverrideNativeFunction("NativeGetCardLevelInfo", new Func<string, int, object>(NativeGetCardLevelInfo));
				hud.OverrideNativeFunction("NativeGetVanguardSeasonLeaderboardName", new Func<bool, string>(this.NativeGetVanguardSeasonLeaderboardName));
				hud.OverrideNativeFunction("NativeGetVanguardLeagueInfo", new Func<object>(this.NativeGetVanguardLeagueInfo));
				
				hud.AddEventListener("ON_SWITCH_VANGUARD_REQUESTED", new Action<Dictionary<string, object>>(this.OnSwitchVanguardRequested));
				hud.AddEventListener("ON_ATTACK_VANGUARD_REQUESTED", new Action<Dictionary<string, object>>(this.OnAttackVanguardRequested));
				hud.AddEventListener("ON_DEFEND_VANGUARD_REQUESTED", new Action<Dictionary<string, object>>(this.OnDefendVanguardRequested));
				hud.AddEventListener("ON_RANDOM_VANGUARD_REQUESTED", new Action<Dictionary<string, object>>(this.OnRandomVanguardRequested));
			}

			// Settings are read now and again whenever the tables reload.
			if (Database != null) {
				Database.TablesLoaded += OnTablesLoaded;
				ConfigureDatabaseVariables();
			}

			// An account that has already visited counts as having received its defaults.
			if (DefaultVanguardResourcesGiven == false) {
				DefaultVanguardResourcesGiven = VisitedOnce;
			}

			// Fills the league cache from the starting medal count.
			UpdateLeagueInfo();
		}

		/// <summary>
		/// Rebuilds food and brick budgets from the loaded data, refreshes the HUD and records
		/// unlocks for every held card. In build missions it then grants default resources, seeds
		/// card levels, checks per-type deck limits, processes expiration events and flags negative
		/// bricks.
		/// </summary>
		public override void OnPostStart() {
			base.OnPostStart();

			// Balances come from stored buildings and troops, so they must be rebuilt after
			// loading and before the HUD shows them.
			CheckBrickBalance();
			CheckFoodBalance();
			UpdateHUD(false);

			//Mark cards as unlocked if they are located inside collection or deck
			foreach (CardDeckComponent.Card card in FullCardCollection.Concat(FullCardDeck)) {
				if (!AlreadyUnlockedCards.Contains(card.CardType))
					AlreadyUnlockedCards.Add(card.CardType);
			}

			// Default resources come before the deck checks, since granting them moves cards into
			// the decks.
			if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild) {
				if (DefaultVanguardResourcesGiven == false) {
					GiveDefaultVanguardResources();
				}

				InitializeCardUpgradeLevels();
				CheckDeckCardAmountPerType();
				InitActiveTLE();

				// The negative-brick event is deferred to OnPostUpdate like the first-visit event.
				if (Bricks < 0) {
					shouldSendNegativeBrickEvent = true;
				}
			}
		}

		/// <summary>
		/// Sends deferred events once, each only when a handler is attached; the flag stays set
		/// until then.
		/// </summary>
		public override void OnPostUpdate() {
			base.OnPostUpdate();

			if (shouldSendFirstTimeInVanguardBuildEvent && onFirstTimeInVanguardBuild != null) {
				shouldSendFirstTimeInVanguardBuildEvent = false;
				onFirstTimeInVanguardBuild(this, EventArgs.Empty);
			}

			if (shouldSendNegativeBrickEvent && onNegativeBricksInVanguard != null) {
				shouldSendNegativeBrickEvent = false;
				onNegativeBricksInVanguard(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Undoes the OnStart subscriptions; the scene handlers and profile event are removed
		/// whatever the mission type was.
		/// </summary>
		public override void OnStop() {
			base.OnStop();

			ClanComponent clanComponent = GetComponent<ClanComponent>();
			clanComponent.OnSeasonEnded -= OnSeasonEnded;

			if (constructor != null) {
				constructor.BuildingBuilding -= OnNewBuilding;
				constructor.MovedBuilding -= OnMovedBuilding;
				constructor.DemolishedBuilding -= OnDemolishedBuilding;
				if (constructor.wallBuilder != null) {
					constructor.wallBuilder.OnWallOrTowerBuilt -= OnWallOrTowerBuilt;
					constructor.wallBuilder.OnWallOrTowerRemoved -= OnWallOrTowerRemoved;
				}
			}

			Scene.GetGlobalComponent<ProfileComponent>().OnSerializeProfile -= OnSerializeProfile;
			Scene.RemoveHandler<UpgradeEventArgs>(UpgradeComponent.UpgradeCancelledEvent, OnConstructionCancelled);
			Scene.RemoveHandler<TrainingGroundComponent.TrainingCompletedEventArgs>(TrainingGroundComponent.TrainingCompletedEvent, OnTrainingCompleted);
			Scene.RemoveHandler<TrainingGroundComponent.OverflowingTroopsDestroyedEventArgs>(TrainingGroundComponent.OverflowingTroopsDestroyedEvent, OnOverflowingTroopsDestroyed);
			Scene.RemoveHandler<TrainingGroundComponent.TrainingEventArgs>(TrainingGroundComponent.TroopsClearedEvent, OnTroopsCleared);
			Scene.RemoveHandler<BlacksmithComponent.UpgradeEventArgs>(BlacksmithComponent.AnyUpgradeCompletedEvent, OnCardUpgradeCompleted);

			if (hud != null && GameObject == PlayerProfileSceneExtentions.GetPlayer(Scene, false)) {
				hud.RemoveNativeFunctionOverride("NativeVanguardVisitedOnce");
				hud.RemoveNativeFunctionOverride("NativeGetCardLevelInfo");
				hud.RemoveNativeFunctionOverride("NativeGetVanguardSeasonLeaderboardName");
				hud.RemoveNativeFunctionOverride("NativeGetVanguardLeagueInfo");

				hud.RemoveEventListener(new Action<Dictionary<string, object>>(this.OnSwitchVanguardRequested));
				hud.RemoveEventListener(new Action<Dictionary<string, object>>(this.OnAttackVanguardRequested));
				hud.RemoveEventListener(new Action<Dictionary<string, object>>(this.OnDefendVanguardRequested));
				hud.RemoveEventListener(new Action<Dictionary<string, object>>(this.OnRandomVanguardRequested));
			}

			if (Database != null) {
				Database.TablesLoaded -= OnTablesLoaded;
			}
		}

		/// <summary>
		/// Computes the medal change for one match against an opponent, Elo style: a K factor that
		/// falls during early matches, the expected score from the medal gap, and a multiplier by
		/// the ratio of the two scores. The result is clamped to the per-match limits and then to
		/// the overall medal range.
		/// </summary>
		public int CalculateMedalVariation(bool victorious, VanguardComponent opponent) {
			int playerScore = this.NumVanguardMedals;
			int opponentScore = opponent.NumVanguardMedals;

			// Integer arithmetic before conversion. Example: 10 matches played of 50, K 35 to 10:
			// 35 - 10 * 25 / 50 = 30; after 3 matches 75 / 50 truncates to 1, giving 34.
			float kFactor = (playerProfile.NumberOfLivePvPPlayed < this.MedalTrainingMatches)
				? this.MedalStartingKFactor - playerProfile.NumberOfLivePvPPlayed * (this.MedalStartingKFactor - this.MedalEndingKFactor) / this.MedalTrainingMatches
				: this.MedalEndingKFactor;

			float weakScore = GameMath.Min(playerScore, opponentScore);
			float strongScore = GameMath.Max(playerScore, opponentScore);
			// A win is scaled by strong over weak; a loss by weak over strong raised to
			// MedalSpreadPower. Example: 600 against 800 gives 1.333 on a win and 0.75^2 = 0.5625
			// on a loss.
			float extraRewardMultiplier = GameMath.Pow(this.MedalSpreadScore ? (victorious ? strongScore / weakScore : weakScore / strongScore) : 1, victorious ? 1f : this.MedalSpreadPower);

			// Expected score for 600 against 800 is 1 / (1 + 10^(200/400)) = 0.240. Win: 1.333 *
			// 30 * 0.760 = 30.4, rounded 30. Loss: 0.5625 * 30 * -0.240 = -4.06, rounded -4.
			int scoreChange = GameMath.RoundInt(extraRewardMultiplier * kFactor
				* ((victorious ? 1f : 0f) - 1.0f / (1.0f + GameMath.Pow(10.0f, (float)(opponentScore - playerScore) / this.MedalBracket))));

			// A change that rounds to zero becomes the configured minimum win or loss instead.
			if (scoreChange == 0) {
				scoreChange = victorious ? this.MinimumNumberOfMedalsWon : this.MinimumNumberOfMedalsLost;
			}

			// Per-match limits: the win of 30 above becomes 20 with the default maximum of +20.
			scoreChange = GameMath.Clamp(scoreChange, this.MaximumNumberOfMedalsLost, this.MaximumNumberOfMedalsWon);

			// The final count never drops below MinimumNumberOfMedals or rises above
			// MaximumNumberOfMedals. Example: 105 medals and a change of -20 with minimum 100
			// becomes -5.
			if (this.NumVanguardMedals + scoreChange < this.MinimumNumberOfMedals) {
				scoreChange = this.MinimumNumberOfMedals - this.NumVanguardMedals;
			}

			if (this.NumVanguardMedals + scoreChange > this.MaximumNumberOfMedals) {
				scoreChange = this.MaximumNumberOfMedals - this.NumVanguardMedals;
			}

			return scoreChange;
		}

		/// <summary>
		/// Adds without clamping, so callers wanting the limits should pass a value from
		/// CalculateMedalVariation.
		/// </summary>
		public void AddVanguardMedals(int medalsToAdd) {
			NumVanguardMedals += medalsToAdd;
		}

		/// <summary>
		/// Cheat RPC: zero restores the default count, any other value is added unclamped, then the
		/// league cache is refreshed.
		/// </summary>
		[RPC]
		public bool CheatModifyVanguardMedals(int medalsToAdd) {
			if (!this.CheatCommand("CheatModifyVanguardMedals", medalsToAdd)) return false;

			if (medalsToAdd == 0) {
				NumVanguardMedals = DefaultNumberOfMedals;
			}
			else {
				AddVanguardMedals(medalsToAdd);
			}

			UpdateLeagueInfo();

			return true;
		}

		/// <summary>
		/// Sends current balances to the HUD; the card counters are clickable only during the Build
		/// phase and when the HUD allows it.
		/// </summary>
		public void UpdateHUD(bool delayAnimation) {
			if (hud != null) {
				// Dust has no cap, so its max is sent equal to its balance.
				hud.DispatchEvent("UPDATE_RESOURCES", new {
					bricks = new { balance = Bricks, max = MaximumNumberOfBricks, delay = delayAnimation, clickable = false },
					food = new { balance = Food, max = MaximumNumberOfFood, delay = delayAnimation, clickable = false },
					attack = new { balance = AttackCards.Collection.Count + AttackCards.Deck.Count, max = AttackCards.MaximumCardsInCollection, delay = delayAnimation, clickable = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build && hud.ShouldFreemiumBarButtonsBeClickable },
					defense = new { balance = DefenseCards.Collection.Count + DefenseCards.Deck.Count, max = DefenseCards.MaximumCardsInCollection, delay = delayAnimation, clickable = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build && hud.ShouldFreemiumBarButtonsBeClickable },
					vanguardDust = new { balance = VanguardDust, max = VanguardDust, delay = delayAnimation, clickable = false }
				});
			}
		}

		private bool NativeVanguardVisitedOnce() {
			return VisitedOnce;
		}
		/// <summary>
		/// Adds card-count trackers to the dictionary; Dictionary.Add throws if either key is
		/// already there.
		/// </summary>
		public void GetVanguardTrackers(Dictionary<string, object> obj) {
			obj.Add("VanguardAttackCardsCount", AttackCardsCount);
			obj.Add("VanguardDefenseCardsCount", DefenseCardsCount);
		}

		/// <summary>
		/// Script entry point that routes through the RPC so the flag is set through the command
		/// path.
		/// </summary>
		[Scriptable]
		void SetVisitedOnce() {
			SetVisitedOnceCmd();
		}

		/// <summary>
		/// The flag only ever moves to true through this command.
		/// </summary>
		[RPC]
		private bool SetVisitedOnceCmd() {
			if (!this.Command("SetVisitedOnceCmd")) return false;

			VisitedOnce = true;

			return true;
		}

		/// <summary>
		/// Cheat RPC that switches the live PvP matchmaking channel.
		/// </summary>
		[RPC]
		public bool SetLivePVPMatchmakingChannel(int newChannel) {
			if (!this.CheatCommand("SetLivePVPMatchmakingChannel", newChannel)) return false;

			LivePVPMatchmakingChannel = newChannel;

			return true;
		}

		/// <summary>
		/// Runs when the profile is serialized, refreshing building snapshots and army data first.
		/// </summary>
		void OnSerializeProfile(object sender, EventArgs e) {
			SaveBuildingData();
			SaveArmyData();
		}

		#region Database

		/// <summary>
		/// Reads paid-storage settings from row Index 1 of ExtraStorage and medal limits from row 0
		/// of VanguardMedalVariables; a missing table leaves the current values.
		/// </summary>
		private void ConfigureDatabaseVariables() {
			Database.Table temporaryStorageTable;
			if (Database.Tables.TryGetValue("ExtraStorage", out temporaryStorageTable)) {
				// The cell is fetched as an int and converted, so any non-zero value enables paid
				// storage.
				EnablePaidTemporaryStorage = Convert.ToBoolean(temporaryStorageTable.GetCellByFieldValue<int>("Index", 1, "EnableVanguardPaidTemporaryStorage"), CultureInfo.InvariantCulture);
				GemCostPerTemporaryStorageSpace = Convert.ToInt32(temporaryStorageTable.GetCellByFieldValue<int>("Index", 1, "GemCostPerTemporaryVanguardStorageSpace"), CultureInfo.InvariantCulture);
			}

			Database.Table vanguardMedaleVariables;
			if (Database.Tables.TryGetValue("VanguardMedalVariables", out vanguardMedaleVariables)) {
				// DefaultNumberOfMedals changes here, but the current count is left alone until a
				// season end or a cheat reset.
				DefaultNumberOfMedals = Convert.ToInt32(vanguardMedaleVariables.Rows[0][vanguardMedaleVariables.GetFieldIndex("DefaultNumberOfMedals")], CultureInfo.InvariantCulture);
				MinimumNumberOfMedalsWon = Convert.ToInt32(vanguardMedaleVariables.Rows[0][vanguardMedaleVariables.GetFieldIndex("MinimumNumberOfMedalsWon")], CultureInfo.InvariantCulture);
				MinimumNumberOfMedalsLost = Convert.ToInt32(vanguardMedaleVariables.Rows[0][vanguardMedaleVariables.GetFieldIndex("MinimumNumberOfMedalsLost")], CultureInfo.InvariantCulture);
				MaximumNumberOfMedalsWon = Convert.ToInt32(vanguardMedaleVariables.Rows[0][vanguardMedaleVariables.GetFieldIndex("MaximumNumberOfMedalsWon")], CultureInfo.InvariantCulture);
				MaximumNumberOfMedalsLost = Convert.ToInt32(vanguardMedaleVariables.Rows[0][vanguardMedaleVariables.GetFieldIndex("MaximumNumberOfMedalsLost")], CultureInfo.InvariantCulture);
				MinimumNumberOfMedals = Convert.ToInt32(vanguardMedaleVariables.Rows[0][vanguardMedaleVariables.GetFieldIndex("MinimumNumberOfMedals")], CultureInfo.InvariantCulture);
				MaximumNumberOfMedals = Convert.ToInt32(vanguardMedaleVariables.Rows[0][vanguardMedaleVariables.GetFieldIndex("MaximumNumberOfMedals")], CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Reapplies settings whenever the database reloads its tables.
		/// </summary>
		void OnTablesLoaded(object sender, EventArgs e) {
			ConfigureDatabaseVariables();
		}

		#endregion

		#region Hud

		/// <summary>
		/// In a build mission the switch enters build mode; elsewhere it moves the player to the
		/// Vanguard build phase.
		/// </summary>
		private void OnSwitchVanguardRequested(Dictionary<string, object> obj) {
			PhaseComponent phase = Scene.GetGlobalComponent<PhaseComponent>();
			if (playerProfile != null) {
				if (phase.CurrentMissionType == PhaseComponent.MissionType.VanguardBuild) {
					playerProfile.EnterBuildMode();
				}
				else {
					playerProfile.GoToVanguardBuildPhase();
				}
			}
		}

		/// <summary>
		/// The attack, defend and random requests all start live PvP with the matching role string.
		/// </summary>
		private void OnAttackVanguardRequested(Dictionary<string, object> obj) {
			if (playerProfile != null)
				playerProfile.NativeStartLivePVP("attacker");
		}

		private void OnDefendVanguardRequested(Dictionary<string, object> obj) {
			if (playerProfile != null)
				playerProfile.NativeStartLivePVP("defender");
		}

		private void OnRandomVanguardRequested(Dictionary<string, object> obj) {
			if (playerProfile != null)
				playerProfile.NativeStartLivePVP("random");
		}
		#endregion

		/// <summary>
		/// Banks the difference from the default into the lifetime total and resets the count.
		/// Example: 750 with default 600 adds 150; 500 adds -100.
		/// </summary>
		private void OnSeasonEnded(object sender, ClanComponent.SeasonArgs args) {
			LifetimeNumVanguardMedals += NumVanguardMedals - DefaultNumberOfMedals;
			NumVanguardMedals = DefaultNumberOfMedals;
		}

		/// <summary>
		/// Grants each row of DefaultVanguardResources with a positive quantity as loot rewards,
		/// then moves every collection card into the decks and marks the defaults as given.
		/// </summary>
		private void GiveDefaultVanguardResources() {
			Database.Table defaultResourceTable;
			Database.Tables.TryGetValue("DefaultVanguardResources", out defaultResourceTable);
			// Does nothing if defaults were already given or the table is missing, so the flag
			// stays unset without the table.
			if (DefaultVanguardResourcesGiven || defaultResourceTable == null) return;
			int resIndex = defaultResourceTable.GetFieldIndex("Item");
			int qtyIndex = defaultResourceTable.GetFieldIndex("Quantity");
			foreach (object[] row in defaultResourceTable.Rows) {
				string ressource = Convert.ToString(row[resIndex], CultureInfo.InvariantCulture);
				int qty = Convert.ToInt32(row[qtyIndex], CultureInfo.InvariantCulture);
				// Rows with zero or negative quantity are skipped; only rewards that can be
				// claimed are claimed.
				if (qty > 0) {
					IEnumerable<Reward> rewards = Reward.CreateRewards(qty, ressource, "", Reward.FromType.Loot, Scene, null);
					foreach (Reward reward in rewards.Where(x => x.CanClaim(Scene))) {
						reward.Claim(Scene, GameObject);
					}
				}
			}

			// The collection list becomes the deck as a whole, replacing the earlier deck list
			// rather than merging with it.
			AttackCards.Deck = AttackCards.Collection;
			AttackCards.Collection = new List<CardDeckComponent.Card>();

			DefenseCards.Deck = DefenseCards.Collection;
			DefenseCards.Collection = new List<CardDeckComponent.Card>();

			DefaultVanguardResourcesGiven = true;
		}

		/// <summary>
		/// Flags set in OnStart and OnPostStart and cleared in OnPostUpdate once the matching event
		/// has been raised.
		/// </summary>
		private bool shouldSendFirstTimeInVanguardBuildEvent = false;
		private bool shouldSendNegativeBrickEvent = false;

		#region League
		/// <summary>
		/// Looks the league up only when there is no cache or the count left it. The cache treats
		/// maxMedals as exclusive while the row search includes it, so a count of 800 in a 600 to
		/// 800 league searches again and keeps the first matching row.
		/// </summary>
		private void UpdateLeagueInfo() {
			if (this.vanguardLeague == null || this.NumVanguardMedals < this.vanguardLeague.minMedals
				|| this.NumVanguardMedals >= this.vanguardLeague.maxMedals) {
				Database.Table leagueTable;
				if (this.Database.Tables.TryGetValue("VanguardLeagues", out leagueTable)) {
					// Row search with MinMedals and MaxMedals both inclusive; if no row matches,
					// the old cache is kept.
					object[] row = leagueTable.Rows.FirstOrDefault(x => this.NumVanguardMedals >= Convert.ToInt32(x[leagueTable.GetFieldIndex("MinMedals")], CultureInfo.InvariantCulture)
						&& this.NumVanguardMedals <= Convert.ToInt32(x[leagueTable.GetFieldIndex("MaxMedals")], CultureInfo.InvariantCulture));
					if (row != null) {
						vanguardLeague = GetLeagueInfo(row, leagueTable);
					}
				}
			}
		}

		/// <summary>
		/// Turns a league row into a LeagueInfo by field names; a null row gives null.
		/// </summary>
		private LeagueInfo GetLeagueInfo(object[] league, Database.Table leagueTable) {
			if (league == null) return null;

			return new LeagueInfo {
				league = Convert.ToInt32(league[leagueTable.GetFieldIndex("VanguardLeague")], CultureInfo.InvariantCulture),
				name = Convert.ToString(league[leagueTable.GetFieldIndex("LeagueName")]),
				icon = Convert.ToString(league[leagueTable.GetFieldIndex("PathIcon")]),
				minMedals = Convert.ToInt32(league[leagueTable.GetFieldIndex("MinMedals")], CultureInfo.InvariantCulture),
				maxMedals = Convert.ToInt32(league[leagueTable.GetFieldIndex("MaxMedals")], CultureInfo.InvariantCulture)
			};
		}

		/// <summary>
		/// Returns the cached league, which is null until a matching row has been found.
		/// </summary>
		public LeagueInfo GetLeagueInfo() {
			return this.vanguardLeague;
		}

		/// <summary>
		/// Finds the row whose VanguardLeague number matches, or returns null if the table or row
		/// is missing.
		/// </summary>
		public LeagueInfo GetLeagueInfo(int currentLeague) {
			Database.Table leagueTable;
			if (this.Database.Tables.TryGetValue("VanguardLeagues", out leagueTable)) {
				object[] league = leagueTable.Rows.FirstOrDefault(x => currentLeague == Convert.ToInt32(x[leagueTable.GetFieldIndex("VanguardLeague")], CultureInfo.InvariantCulture));
				if (league != null) {
					return GetLeagueInfo(league, leagueTable);
				}
			}

			return null;
		}

		/// <summary>
		/// Builds the seasonal leaderboard name from the active or previous season's event id, or
		/// returns an empty string when that season does not exist.
		/// </summary>
		private string NativeGetVanguardSeasonLeaderboardName(bool activeSeason) {
			ClanComponent clan = GetComponent<ClanComponent>();
			if (activeSeason && clan.HasCurrentSeason) {
				return "VanguardSeasonal_" + clan.ActiveSeason.EventId;
			}
			else if (!activeSeason && clan.HasPreviousSeason) {
				return "VanguardSeasonal_" + clan.PreviousSeason.EventId;
			} else return "";
		}

		/// <summary>
		/// Always reports hasSeason; name, icon, medal count and range text are added only when a
		/// league is cached.
		/// </summary>
		private object NativeGetVanguardLeagueInfo() {
			Dictionary<string, object> args = new Dictionary<string, object>();

			ClanComponent clan = GetComponent<ClanComponent>();
			args["hasSeason"] = clan.HasCurrentSeason;

			if (vanguardLeague != null) {
				args["name"] = vanguardLeague.name;
				args["icon"] = vanguardLeague.icon;
				args["medalCount"] = NumVanguardMedals;
				args["medalRange"] = LocalizationManager.FormatString("menu.VanguardRoyale_LeagueRange", vanguardLeague.minMedals, vanguardLeague.maxMedals);
			}

			return args;
		}

		#endregion

		#region Nested Types
		/// <summary>
		/// One placed building: its live object, stored position and component snapshots.
		/// </summary>
		public class BuildingInstanceData {
			/// <summary>
			/// Live scene object; SaveBuildingData skips instances where it is null.
			/// </summary>
			public GameObject GameObject;
			private Vector3 position;
			private List<VanguardData> data;

			public Vector3 Position {
				get { return this.position; }
				set { this.position = value; }
			}

			public List<VanguardData> Data { // VanguardData is a structure that represents a 'snapshot' of what a component looked like at the moment we serialize them for Vanguard
				get { return this.data; }
				set { this.data = value; }
			}

			public BuildingInstanceData() {
				Data = new List<VanguardData>();
			}
		}

		/// <summary>
		/// A template and every placed instance of it; RemoveBuilding drops the group when the
		/// instance list empties.
		/// </summary>
		public class BuildingData {
			private Template buildingTemplate;
			private List<BuildingInstanceData> instances;

			public Template Template {
				get { return this.buildingTemplate; }
				set { this.buildingTemplate = value; }
			}

			public List<BuildingInstanceData> Instances {
				get { return this.instances; }
				set { this.instances = value; }
			}

			/// <summary>
			/// Leaves Template null while still creating the instance list.
			/// </summary>
			public BuildingData() {
				Instances = new List<BuildingInstanceData>();
			}

			public BuildingData(Template template) {
				Template = template;
				Instances = new List<BuildingInstanceData>();
			}
		}

		/// <summary>
		/// Minimal record of the expiration event seen last: its end date and id.
		/// </summary>
		public class CardExpirationEventInfo {
			private DateTime endDate;
			private string eventId;

			public DateTime EndDate {
				get { return this.endDate; }
				set { this.endDate = value; }
			}

			public string EventId {
				get { return this.eventId; }
				set { this.eventId = value; }
			}

			public CardExpirationEventInfo() { }

			/// <summary>
			/// A null event leaves the defaults, DateTime.MinValue and a null id, so any later
			/// timestamp counts as past its end.
			/// </summary>
			public CardExpirationEventInfo(CardExpirationEvent tle) {
				if (tle != null) {
					EndDate = tle.EndDate;
					EventId = tle.Id;
				}
			}

			/// <summary>
			/// Looks the event up by the stored id in the scene's time-limited events.
			/// </summary>
			public CardExpirationEvent GetEvent(Ixtarex.Engine.Scene scene) {
				return scene.TimeLimitedEvents.GetEventById<CardExpirationEvent>(EventId);
			}
		}

		/// <summary>
		/// One side's cards: a collection and an active deck, with limits and bought temporary
		/// storage.
		/// </summary>
		public class CardCollection {
			private List<CardDeckComponent.Card> collection;
			private List<CardDeckComponent.Card> deck;
			private int maximumCardsInCollection;
			private int maximumCardsInDeck;
			private int temporaryStorage;

			public List<CardDeckComponent.Card> Collection {
				get { return this.collection; }
				set { this.collection = value; }
			}

			public List<CardDeckComponent.Card> Deck {
				get { return this.deck; }
				set { this.deck = value; }
			}

			/// <summary>
			/// Lazy concatenation of collection then deck, read again on each enumeration.
			/// </summary>
			public IEnumerable<CardDeckComponent.Card> AllCards {
				get { return Collection.Concat(Deck); }
			}

			public int MaximumCardsInCollection {
				get { return this.maximumCardsInCollection; }
				set { this.maximumCardsInCollection = value; }
			}

			public int MaximumCardsInDeck {
				get { return this.maximumCardsInDeck; }
				set { this.maximumCardsInDeck = value; }
			}

			/// <summary>
			/// Extra collection slots beyond MaximumCardsInCollection; AddCardToCollection adds it
			/// to the limit, and RearrangeDeck shrinks it to the slots in use.
			/// </summary>
			public int TemporaryStorage {
				get { return this.temporaryStorage; }
				set { this.temporaryStorage = value; }
			}

			public CardCollection() {
				Collection = new List<CardDeckComponent.Card>();
				Deck = new List<CardDeckComponent.Card>();
			}
		}
		#endregion
	}
}
