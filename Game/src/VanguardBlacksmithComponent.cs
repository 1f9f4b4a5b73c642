/*
 * Extends the blacksmith upgrade screen so that, besides heroes, it lists buildings and vanguard
 * cards, and keeps their levels in a map keyed by upgrade table. InitializeAssetList creates or
 * rebinds one entry per building, hero and card, then copies stored levels from AssetsLevel onto
 * the entries' upgrade components. NativeGetUpgradeTroopsInfo turns every entry into a per-tab
 * payload for the HUD, sorted by required barrack level. The HUD then calls back with type and
 * entry index to open prompts. GetData copies live levels into AssetsLevel before handing it out,
 * and SetData replaces the map, which reaches the upgrade components only when InitializeAssetList
 * runs after it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Game.Components.Utils;

namespace Game
{
	/// <summary>
	/// Blacksmith variant that adds buildings and cards to the upgradeable assets and exchanges
	/// their levels through VanguardData.
	/// </summary>
	[Component("Game Specific/Buildings/Vanguard Blacksmith", false)]
	[KeepInHeadlessMode(true)]
	class VanguardBlacksmithComponent : BlacksmithComponent, IVanguardDataUser
	{
		/// <summary>
		/// Payload for GetData and SetData; GetData stores the component's own AssetsLevel
		/// dictionary here, so both refer to the same instance.
		/// </summary>
		public class BlacksmithVanguardData : VanguardData
		{
			Dictionary<string, int> assetsLevel; 
			public Dictionary<string, int> AssetsLevel
			{
				get { return assetsLevel; }
				set { assetsLevel = value; }
			}
		}

		/// <summary>
		/// Entry for a non-trap construction; Building is excluded from serialization and
		/// InitializeBuildingList sets it again by matching the base template.
		/// </summary>
		public class BuildingInfo : MultiUpgradeManagerComponent.AssetInfo
		{
			[DoNotSerialize]
			public GameObject Building;
			public BuildingInfo()
			{
			}
            public BuildingInfo(GameObject asset, Template reference, GameObject building) : base(asset, reference)
			{
				this.Building = building;
			}

			/// <summary>
			/// Dereferences Building, so it fails while Building is still unbound.
			/// </summary>
			public override string GetName()
			{
				return Building.Name;
			}
		}

		/// <summary>
		/// Entry for a vanguard card; CardInfos is excluded from serialization and
		/// InitializeCardList sets it again by matching the card template.
		/// </summary>
		public class CardInfo : MultiUpgradeManagerComponent.AssetInfo
		{
			[DoNotSerialize]
			public CardManagerComponent.CardInfos CardInfos;
			public CardInfo()
			{
			}
            public CardInfo(GameObject asset, Template reference, CardManagerComponent.CardInfos cardInfos) : base(asset, reference)
			{
				this.CardInfos = cardInfos;
			}

			public override string GetName()
			{
				return CardInfos.CardType;
			}
		}

		/// <summary>
		/// Maps an upgrade table name to a level; entries that share a table share one level here.
		/// </summary>
		public Dictionary<string, int> AssetsLevel {get; set;}

		/// <summary>
		/// Set by UpgradeCompleted and reported once as lastUpgrade by NativeGetUpgradeTroopsInfo,
		/// which then clears it.
		/// </summary>
		MultiUpgradeManagerComponent.AssetInfo lastUpgradedAsset;

		protected override UpgradeConditions UpgradeConditionsToCheck
		{
			get
			{
				// Adds these requirement checks to the base set; the list builder also ORs in
				// Resources when counting entries that are ready now.
				return base.UpgradeConditionsToCheck |
                    UpgradeConditions.AltarLevelRequired |
                    UpgradeConditions.ChapterCompleted |
                    UpgradeConditions.GuildWarshipLevelRequired |
                    UpgradeConditions.VIPLevelRequired |
                    UpgradeConditions.KeepLevelRequired |
				    UpgradeConditions.OwnedCard;
			}
		}

		public VanguardBlacksmithComponent()
		{
			AssetsLevel = new Dictionary<string, int>();
        }

		public override void OnStart()
		{
			base.OnStart();

			HUDComponent hudComponent = Scene.GetGameplay().GetComponent<HUDComponent>();
			if (hudComponent != null)
			{
				// Routes HUD calls named NativeShowCardInfos to this instance; OnStop removes the
				// override again.
				hudComponent.OverrideNativeFunction("NativeShowCardInfos",
                                                    (Action<int>)NativeShowCardInfos, true, false);
			}
		}

		public override void OnStop()
		{
			base.OnStop();

			HUDComponent hudComponent = Scene.GetGameplay().GetComponent<HUDComponent>();
			if (hudComponent != null)
			{
				hudComponent.RemoveNativeFunctionOverride("NativeShowCardInfos");
			}
		}

		protected override void InitializeAssetList()
		{
			// Stored levels are applied after all three lists are built, so new entries first get
			// level 1 and are then overwritten. For example, with AssetsLevel {"T": 3}, a new
			// entry whose table is "T" ends at level 3.
			base.InitializeAssetList();
			InitializeBuildingList();
			InitializeHeroList();
			InitializeCardList();
			
			foreach (AssetInfo assetInfo in this.Assets)
			{
	            // Assumes every entry's asset carries an UpgradeComponent; the table is the key
	            // into AssetsLevel.
	            UpgradeComponent upgradeComp = assetInfo.Asset.GetComponent<UpgradeComponent>();
				if (AssetsLevel.ContainsKey(upgradeComp.Table))
				{
					upgradeComp.Level = AssetsLevel[upgradeComp.Table]; 
				}
			}
		}

		void InitializeBuildingList()
		{
			// Keeps only constructions that are not traps and have a non-empty category id.
			IEnumerable<GameObject> newBuildings = Constructor.Constructions.Where(x => !x.GetComponent<BuildingComponent>().IsTrap && !string.IsNullOrEmpty(x.GetComponent<BuildingComponent>().CategoryNameId));
			foreach (GameObject building in newBuildings)
			{
				// An entry already present, for example one restored without its Building, is
				// found by base template and only rebound.
				BuildingInfo buildingInfo = this.Assets.Where(x => (x is BuildingInfo) && (x.Reference == building.Template.GetTemplateFromBase())).FirstOrDefault() as BuildingInfo;
				if (buildingInfo == null)
				{
	                UpgradeComponent buildingUpgrade = building.GetComponent<UpgradeComponent>();
					// A new DefaultAsset child takes the construction's upgrade table and starts
					// at level 1.
					GameObject asset = base.GameObject.AddGameObject(DefaultAsset);
					asset.GetComponent<UpgradeComponent>().Table = buildingUpgrade.Table;
	                asset.GetComponent<UpgradeComponent>().Level = 1;
					Assets.Add(new BuildingInfo(asset, building.Template.GetTemplateFromBase(), building));
				}
				else
				{
					buildingInfo.Building = building;
				}
			}
		}
		
		void InitializeHeroList()
		{
			foreach (TroopsTypeComponent.TroopInfos assetInfo in TroopsType.HeroInfos)
			{
				// Heroes are matched by template, so one entry exists per hero template.
				TroopInfo heroInfo = this.Assets.Where(x => (x is TroopInfo) && (x.Reference == assetInfo.Template)).FirstOrDefault() as TroopInfo;
				if (heroInfo == null)
				{
					GameObject asset = base.GameObject.AddGameObject(DefaultAsset);
					// An example instance of the template supplies the upgrade table the entry
					// copies.
					UpgradeComponent troopUpgrade = assetInfo.Template.MakeExampleInstance().RootObject.GetComponent<UpgradeComponent>();
					asset.GetComponent<UpgradeComponent>().Table = troopUpgrade.Table;
	                asset.GetComponent<UpgradeComponent>().Level = 1;
					Assets.Add(new TroopInfo(asset, assetInfo.Template, assetInfo));
				}
				else
				{
					heroInfo.Troop = assetInfo;
				}
			}
		}
		
		void InitializeCardList()
		{
			// The card manager's vanguard card list drives the card entries; the result is used
			// without a null check.
			CardManagerComponent cardManager = Scene.GetGameplay().GetComponent<CardManagerComponent>();

			foreach (CardManagerComponent.CardInfos cardInfo in cardManager.VanguardCardInfos)
			{
				// Cards are matched by card template; a match only gets its CardInfos refreshed.
				CardInfo newCardInfo = this.Assets.Where(x => (x is CardInfo) && (x.Reference == cardInfo.CardTemplate)).FirstOrDefault() as CardInfo;
				if (newCardInfo == null)
				{
					GameObject asset = base.GameObject.AddGameObject(DefaultAsset);
					UpgradeComponent cardUpgrade = cardInfo.CardTemplate.MakeExampleInstance().RootObject.GetComponent<UpgradeComponent>();
					asset.GetComponent<UpgradeComponent>().Table = cardUpgrade.Table;
	                asset.GetComponent<UpgradeComponent>().Level = 1;
					Assets.Add(new CardInfo(asset, cardInfo.CardTemplate, cardInfo));
				}
				else
				{
                    newCardInfo.CardInfos = cardInfo;
				}
			}
		}

		/// <summary>
		/// Buildings and cards take their icons from their own data; other entry types fall back to
		/// the base.
		/// </summary>
		protected override string GetAssetIcon(AssetInfo asset)
		{
			if (asset is BuildingInfo)
			{
				return (asset as BuildingInfo).Building.GetComponent<BuildingComponent>().MenuIcon;
			}
			else if (asset is CardInfo)
			{
				return (asset as CardInfo).CardInfos.CardSpellInfos.CardImage;
			}
			else
			{
				return base.GetAssetIcon(asset);
			}
		}

		protected override string GetDisplayName(AssetInfo asset)
		{
			if (asset is BuildingInfo)
			{
				return (asset as BuildingInfo).Building.GetComponent<BuildingComponent>().DisplayNameId;
			}
			else if (asset is CardInfo)
			{
				return (asset as CardInfo).CardInfos.CardSpellInfos.CardNameStr;
			}
			else
			{
				return base.GetDisplayName(asset);
			}
		}

		public override string GetGameObjectName(AssetInfo asset)
		{
			if (asset is BuildingInfo)
			{
				return (asset as BuildingInfo).Building.Name;
			}
			else if (asset is CardInfo)
			{
				return (asset as CardInfo).CardInfos.CardType;
			}
			else
			{
				return base.GetGameObjectName(asset);
			}
		}

		public CardInfo GetCardAsset(CardManagerComponent.CardInfos cardInfo)
		{
			// Finds the card entry whose bound CardInfos equals the argument; returns null when
			// none matches or the entry is still unbound.
			return this.Assets.Where(x => (x is CardInfo) && ((x as CardInfo).CardInfos != null && (x as CardInfo).CardInfos.Equals(cardInfo))).FirstOrDefault() as CardInfo;
		}

		protected override void UpgradeCompleted(object sender, UpgradeCompletedEventArgs args) 
        {
			// Finds the entry by comparing its UpgradeComponent with the event source; null when
			// no entry matches.
			lastUpgradedAsset = Assets.Where(x => x.Asset.GetComponent<UpgradeComponent>() == args.Source as UpgradeComponent).FirstOrDefault();
			base.UpgradeCompleted(sender, args);
        }

		private object GetFlashTokenObject(AssetUpgradeComponent assetUpgrade)
        {
			CurrencyManagerComponent currencyManagerComponent = Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();
			// Only the first cost entry is reported; with no next cost the payload's info field is
			// null.
			if(assetUpgrade.NextCost.Count > 0)
			{
				return new	{ 
									currencyName =	assetUpgrade.NextCost[0].Currency, 
									currentAmount =	currencyManagerComponent.GetCurrencyAmount(assetUpgrade.NextCost[0].Currency).Amount, 
									cost =			assetUpgrade.NextCost[0].Amount	
							};
			}
			return null;
		}

		protected override object NativeGetUpgradeTroopsInfo()
		{
			GameObject game = Scene.GetGameplay();
			HUDComponent hudComponent = game.GetComponent<HUDComponent>();
			CurrencyManagerComponent currencyManager = game.GetComponent<CurrencyManagerComponent>();
			RuneComponent rune = PlayerProfileSceneExtentions.GetPlayer(Scene, false) != null ? PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<RuneComponent>() : null;
			ConstructorComponent constructor = game.GetComponent<ConstructorComponent>();
			
			List<object> flashInfo = new List<object>();
			Dictionary<string, int> tabAssetIndex = new Dictionary<string, int>();

			// Each tuple holds the barrack level used for sorting, the tab id and the HUD payload.
			List<Tuple<int, string, object>> listOfAvailableAssetsForUpgrade = new List<Tuple<int, string, object>>();
			
			foreach (var asset in Assets.Where(x => x is TroopInfo))
			{
				UpgradeConditions upgradeConditions = UpgradeConditions.None;

				AssetUpgradeComponent upgrade = asset.Asset.GetComponent<AssetUpgradeComponent>();
				TroopsTypeComponent.TroopInfos troop = (asset as TroopInfo).Troop;
				
				int requiredBarrackLevel = upgrade.GetValue("BarrackLevelRequired", 1, 0);;
				
				bool isSpirit = asset is PetInfo;
				bool isHero = TroopsType.IsHero(((asset as TroopInfo).Troop.Id));
				
                string availableIn = "";
				// A zero or negative upgrade time shows the localized instant label instead of a
				// formatted duration.
				if(upgrade.NextUpgradeTime <= ConstantTime.Zero)
				{
					availableIn = LocalizationManager.ResolveStringId("menu.InstantUpgradeTime");
				}
				else
				{
                    availableIn = DateTimeUtil.FormatTime(upgrade.NextUpgradeTime);
				}

				// PetInfo is tested first, so a spirit goes to the Spirits tab even if its id is
				// also a hero id; other heroes go to the hero tab and everything else to Troops.
				string currentTabId = isSpirit ? "menu.Spirits" : isHero ? "menu.VanguardWorkshop_HeroTab" : "menu.Troops";
				// Tabs in this loop are created on first use, which starts their counter at zero.
				if (!tabAssetIndex.ContainsKey(currentTabId)) tabAssetIndex.Add(currentTabId, 0);
				
				// The tab counter counts only entries that pass every check, resources included.
				if(upgrade.CanUpgrade(UpgradeConditionsToCheck | UpgradeConditions.Resources, out upgradeConditions))
				{
					tabAssetIndex[currentTabId]++;
				}

				// Initializers run in order: buttonEnabled reads the result of the resources check
				// above, and the later conditionsMissing call overwrites upgradeConditions before
				// unlockConditionsString reads it. The id is the troop id, not an index into
				// Assets.
				listOfAvailableAssetsForUpgrade.Add(new Tuple<int,string,object>(requiredBarrackLevel, currentTabId, new 
				{
					id							= troop.Id.ToString(),
					unitNameString				= troop.NameLabel,
					unitImage					= troop.UnitIconOn,
					curLevelString				=  LocalizationManager.FormatString("menu.LevelBuildingId", upgrade.Level),
					upgrading					= upgrade.Upgrading,
					buttonEnabled				=	upgrade.Upgrading || 
													!(upgradeConditions == UpgradeConditions.MaxLevelReached),
                    conditionsMissing			= !upgrade.CanUpgrade(UpgradeConditionsToCheck, out upgradeConditions),
					unlockConditionsString		= GetUnlockConditionsString(upgradeConditions, upgrade),
					info						= GetFlashTokenObject(upgrade),
					availableInString			= availableIn,
					type						= 0,
					lastUpgrade					= lastUpgradedAsset == asset
				}));
			}

			// Traps and buildings share this tab. It is added before either loop so that both
			// loops can increment it directly.
			tabAssetIndex.Add("menu.VipBuildingsButton", 0);
			foreach (var asset in Assets.Where(x => x is TrapInfo))
			{
				UpgradeConditions upgradeConditions = UpgradeConditions.None;

				BuildingComponent building = (asset as TrapInfo).Trap.GetComponent<BuildingComponent>();

				AssetUpgradeComponent upgrade = asset.Asset.GetComponent<AssetUpgradeComponent>();

				int requiredBarrackLevel = upgrade.GetValue("BarrackLevelRequired", 1, 0);;

				string availableIn = "";
				if(upgrade.NextUpgradeTime <= ConstantTime.Zero)
				{
					availableIn = LocalizationManager.ResolveStringId("menu.InstantUpgradeTime");
				}
				else
				{
                    availableIn = DateTimeUtil.FormatTime(upgrade.NextUpgradeTime);
				}
				
				if(upgrade.CanUpgrade(UpgradeConditionsToCheck | UpgradeConditions.Resources, out upgradeConditions))
				{
					tabAssetIndex["menu.VipBuildingsButton"]++;
				}
				
				// Here conditionsMissing runs before buttonEnabled, so buttonEnabled reads the
				// result of the check without resources. The id is the index in Assets, which the
				// HUD sends back to NativeShowTrapInfos and NativeShowUpgradePrompt.
				listOfAvailableAssetsForUpgrade.Add(new Tuple<int,string,object>(requiredBarrackLevel, "menu.VipBuildingsButton", new 
				{
					id							= Assets.FindIndex(x => x.Equals(asset)).ToString(),
					buildingNameString			= building.DisplayNameId,
					buildingImage				= building.MenuIcon,
					curLevelString				=  LocalizationManager.FormatString("menu.LevelBuildingId", upgrade.Level),
					upgrading					= upgrade.Upgrading,
					conditionsMissing			= !upgrade.CanUpgrade(UpgradeConditionsToCheck, out upgradeConditions),
					buttonEnabled				=	upgrade.Upgrading || 
													!(upgradeConditions == UpgradeConditions.MaxLevelReached),
					unlockConditionsString		= GetUnlockConditionsString(upgradeConditions, upgrade),
					info						= GetFlashTokenObject(upgrade),
					availableInString			= availableIn,
					type						= 1,
					lastUpgrade					= lastUpgradedAsset == asset
				}));
			}

			foreach (var asset in Assets.Where(x => x is BuildingInfo))
			{
				UpgradeConditions upgradeConditions = UpgradeConditions.None;

				BuildingComponent building = (asset as BuildingInfo).Building.GetComponent<BuildingComponent>();

				AssetUpgradeComponent upgrade = asset.Asset.GetComponent<AssetUpgradeComponent>();

				int requiredBarrackLevel = upgrade.GetValue("BarrackLevelRequired", 1, 0);;
                
				string availableIn = "";
				if(upgrade.NextUpgradeTime <= ConstantTime.Zero)
				{
					availableIn = LocalizationManager.ResolveStringId("menu.InstantUpgradeTime");
				}
				else
				{
                    availableIn = DateTimeUtil.FormatTime(upgrade.NextUpgradeTime);
				}
				
				if(upgrade.CanUpgrade(UpgradeConditionsToCheck | UpgradeConditions.Resources, out upgradeConditions))
				{
					tabAssetIndex["menu.VipBuildingsButton"]++;
				}

				listOfAvailableAssetsForUpgrade.Add(new Tuple<int,string,object>(requiredBarrackLevel, "menu.VipBuildingsButton", new 
				{
					id							= Assets.FindIndex(x => x.Equals(asset)).ToString(),
					buildingNameString			= building.DisplayNameId,
					buildingImage				= building.MenuIcon,
					curLevelString				=  LocalizationManager.FormatString("menu.LevelBuildingId", upgrade.Level),
					upgrading					= upgrade.Upgrading,
                    conditionsMissing			= !upgrade.CanUpgrade(UpgradeConditionsToCheck, out upgradeConditions),
					buttonEnabled				=	upgrade.Upgrading || 
													!(upgradeConditions == UpgradeConditions.MaxLevelReached),
					unlockConditionsString		= GetUnlockConditionsString(upgradeConditions, upgrade),
					info						= GetFlashTokenObject(upgrade),
					availableInString			= availableIn,
					type						= 1,
					lastUpgrade					= lastUpgradedAsset == asset
				}));
			}
			
			// Card tab counter, created before the card loop increments it.
			tabAssetIndex.Add("menu.VanguardWorkshop_CardTab", 0);
			foreach (var asset in Assets.Where(x => x is CardInfo))
			{
				UpgradeConditions upgradeConditions = UpgradeConditions.None;

				CardManagerComponent.CardInfos cardInfo = (asset as CardInfo).CardInfos;

				AssetUpgradeComponent upgrade = asset.Asset.GetComponent<AssetUpgradeComponent>();

				int requiredBarrackLevel = upgrade.GetValue("BarrackLevelRequired", 1, 0);;
				
				string availableIn = "";
				if(upgrade.NextUpgradeTime <= ConstantTime.Zero)
				{
					availableIn = LocalizationManager.ResolveStringId("menu.InstantUpgradeTime");
				}
				else
				{
                    availableIn = DateTimeUtil.FormatTime(upgrade.NextUpgradeTime);
				}
				
				if(upgrade.CanUpgrade(UpgradeConditionsToCheck | UpgradeConditions.Resources, out upgradeConditions))
				{
					tabAssetIndex["menu.VanguardWorkshop_CardTab"]++;
				}

				// Type 2 marks a card; NativeShowUpgradePrompt routes it to the card manager using
				// the Assets index in id.
				listOfAvailableAssetsForUpgrade.Add(new Tuple<int,string,object>(requiredBarrackLevel, "menu.VanguardWorkshop_CardTab", new 
				{
					id							= Assets.FindIndex(x => x.Equals(asset)).ToString(),
					unitNameString				= cardInfo.CardSpellInfos.CardNameStr,
					unitImage					= cardInfo.CardSpellInfos.CardImage,
					curLevelString				=  LocalizationManager.FormatString("menu.LevelBuildingId", upgrade.Level),
					upgrading					= upgrade.Upgrading,
                    conditionsMissing			= !upgrade.CanUpgrade(UpgradeConditionsToCheck, out upgradeConditions),
					buttonEnabled				= upgrade.Upgrading || 
													!(upgradeConditions == UpgradeConditions.MaxLevelReached),
					unlockConditionsString		= GetUnlockConditionsString(upgradeConditions, upgrade),
					info						= GetFlashTokenObject(upgrade),
					availableInString			= availableIn,
					type						= 2,
					lastUpgrade					= lastUpgradedAsset == asset
				}));
			}
			
			// OrderBy is a stable sort, so entries with the same barrack level keep the order
			// troops, traps, buildings, cards.
			listOfAvailableAssetsForUpgrade = listOfAvailableAssetsForUpgrade.OrderBy(x => x.Item1).ToList();
			
			// Tabs follow the first occurrence of each tab id after sorting. If a card needs
			// barrack level 1 and every troop needs 2, the card tab comes first. A tab with no
			// entries produces no output even if its counter exists.
			foreach (var tab in listOfAvailableAssetsForUpgrade.Select(x => x.Item2).Distinct())
			{
				var troopsList = listOfAvailableAssetsForUpgrade.Where(x => x.Item2 == tab);
				flashInfo.Add(new { tabButtonId = tab, counter = tabAssetIndex[tab], list = troopsList.Select(x => x.Item3).ToList() });
			}
			
			// Cleared so the lastUpgrade highlight appears in a single refresh only.
			lastUpgradedAsset = null;
			
			return new
			{
				flashInfo = flashInfo,
			};
		}

		protected override void NativeShowUpgradePrompt(int type, int assetId)
		{
			// For a card at its highest level the info screen opens, otherwise the upgrade screen;
			// assetId is an index into Assets.
			if(type == 2)
			{
				CardInfo cardInfo = Assets[assetId] as CardInfo;
				if (cardInfo != null)
				{
					GameObject game = Scene.GetGameplay();
					if (game != null)
					{
						CardManagerComponent cardManager = game.GetComponent<CardManagerComponent>();
						if (cardManager != null) 
						{
							if(cardInfo.CardInfos.CardUpgrade.Level == cardInfo.CardInfos.CardUpgrade.HighestLevel)
							  cardManager.ShowCardInfos(cardInfo.CardInfos.CardType);
							else
							  cardManager.ShowCardUpgrade(cardInfo.CardInfos.CardType);
						}
					}
				}
			}
			else
			{
				base.NativeShowUpgradePrompt(type, assetId);
			}
		}

		public override void NativeShowTrapInfos(int id)
		{
			AssetInfo asset = Assets[id];
			
			if (asset == null) return;
			if (asset is BuildingInfo)
			{
				BuildingInfo buildingInfo = asset as BuildingInfo;
				
				// The building's own upgrade component gets the level from the entry's
				// TroopsUpgradeComponent, with the building object enabled only while the level is
				// set and disabled again before the prompt opens.
				AssetUpgradeComponent assetUpgradeComp = buildingInfo.Building.GetComponent<AssetUpgradeComponent>();

				assetUpgradeComp.GameObject.Enabled = true;
				assetUpgradeComp.Level = buildingInfo.Asset.GetComponent<TroopsUpgradeComponent>().Level;
				assetUpgradeComp.GameObject.Enabled = false;
				assetUpgradeComp.InfoPrompt();
			}
			else
			{
				base.NativeShowTrapInfos(id);
			}
		}

		public void NativeShowCardInfos(int id)
		{
			// Ids that do not point to a card entry are ignored.
			CardInfo cardInfo = Assets[id] as CardInfo;
			if (cardInfo != null)
			{
				GameObject game = Scene.GetGameplay();
				CardManagerComponent cardManager = game.GetComponent<CardManagerComponent>();
				cardManager.ShowCardInfos(cardInfo.CardInfos.CardType);
			}
		}

		void UpdateAssetsLevel()
		{
			// Writes each entry's current level under its table; when two entries share a table,
			// the one later in Assets wins.
			foreach (AssetInfo assetInfo in this.Assets)
			{
	            UpgradeComponent upgradeComp = assetInfo.Asset.GetComponent<UpgradeComponent>();
				if (AssetsLevel.ContainsKey(upgradeComp.Table))
				{
					AssetsLevel[upgradeComp.Table] = upgradeComp.Level;
				}
				else
				{
					AssetsLevel.Add(upgradeComp.Table, upgradeComp.Level);
				} 
			}
		}

		public VanguardData GetData()
        {
			// Refreshes the map first, so the returned data holds current levels. It shares the
			// dictionary instance, so later refreshes change it too.
			UpdateAssetsLevel();
            return new BlacksmithVanguardData
            {
                AssetsLevel = this.AssetsLevel
            };
        }

		public void SetData(List<VanguardData> data)
        {
			// Only the first BlacksmithVanguardData is used; when there is none, the current map
			// stays.
			BlacksmithVanguardData vanguardData = data.FirstOrDefault(x => x is BlacksmithVanguardData) as BlacksmithVanguardData;
            if (vanguardData != null) 
            {
                AssetsLevel = vanguardData.AssetsLevel;
            }
        }
    }
}
