/*
 * Lets the player choose which defensive pet a den holds: it supplies the HUD pet menu with data,
 * handles spawn and purchase requests, configures the spawners and upgrade table for the chosen
 * pet, and shows a summon bubble while the den is empty. OnStart caches sibling and gameplay
 * components and registers HUD native functions, menu listeners and a blacksmith upgrade handler,
 * which OnStop removes again. The chosen pet lives in CurrentPetType, where -1 means none;
 * vanguard data can restore it before OnPostStart respawns it. Buying a locked pet is deferred:
 * NativeSpawnPet stores a closure, OnPetBought sets a flag, and the next OnUpdate runs the
 * closure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Game.Components;
using Game.Components.Utils;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
	[Component("Game Specific/Buildings/Defense Pet Den")]
	[KeepInHeadlessMode]
	class DefensePetDenComponent : Component, IInnerRange, IEffectRange, IVanguardDataUser
	{
		WorkerSpawnerComponent workerSpawner;
		PetSpawnerComponent soldierSpawner;
		DenUpgradeComponent upgrade;
		AttackRangeComponent attackRange;
		HUDComponent hud;
		TroopsTypeComponent troopsType;
		BuildPhaseControlsComponent buildControls;
		/// <summary>
		/// Set by OnPetBought and cleared in OnUpdate, so the deferred spawn runs during the update
		/// loop rather than inside the purchase callback.
		/// </summary>
		bool shouldCallSummonPet = false;
		/// <summary>
		/// Pending spawn captured when a purchase succeeds; run and cleared by CallSummonPet.
		/// </summary>
		Action summonPet;
		/// <summary>
		/// Floating summon bubble; null whenever it is not on screen.
		/// </summary>
		HUDComponent.FloatingElement bubble;
		/// <summary>
		/// -1 means the den holds no pet.
		/// </summary>
		int currentPetType;

		public int CurrentPetType
		{
			get
			{
				return currentPetType;
			}
			set
			{
				currentPetType = value;
			}
		}

		[Sound]
		public string SpawnSFX { get; set; }

		[LocalizationString]
		public string SummonBubbleStringId { get; set; }

		public DefensePetDenComponent()
		{
			CurrentPetType = -1;
			// With a limit of 1, each pet type can occupy at most one active den at a time.
			MaximumNumberOftheSamePetOnDifferentDefenseDens = 1;
		}
		/// <summary>
		/// An Earth-category pet uses the spawner's outpost watch range, while any other category
		/// uses the attack range of the pet template's example instance; an empty den reports 1.
		/// </summary>
		public float InnerRange
		{
			get
			{
				if (CurrentPetType != -1)
				{
					TroopsTypeComponent.TroopInfos petInfos = troopsType.GetTroopInfos(CurrentPetType);
					GameObject petPrefab = petInfos.Template.GetExampleInstance().RootObject;
					AttackPetComponent petInstanceAttacker = petPrefab.GetComponent<AttackPetComponent>();
					if (petInstanceAttacker.Category == AttackPetComponent.PetCategory.Earth)
						return soldierSpawner.OutpostWatchRange;
					else
						return petInstanceAttacker.AttackRange;
				}
				return 1; // Default range
			}
		}

		/// <summary>
		/// Takes the first component on the pet template's example instance that implements
		/// IEffectRange; 1 when the den is empty or the pet has no such component.
		/// </summary>
		public float EffectRange
		{
			get
			{
				if (CurrentPetType != -1)
				{
					TroopsTypeComponent.TroopInfos petInfos = troopsType.GetTroopInfos(CurrentPetType);
					GameObject petPrefab = petInfos.Template.GetExampleInstance().RootObject;
					IEffectRange effectRange = petPrefab.AllComponents.FirstOrDefault(x => x is IEffectRange) as IEffectRange;
					if (effectRange != null)
						return effectRange.EffectRange;
				}
				return 1; // Default range
			}
		}

		public override void OnStart()
		{
			base.OnStart();

			workerSpawner = GetComponent<WorkerSpawnerComponent>();
			soldierSpawner = GetComponent<PetSpawnerComponent>();
			upgrade = GetComponent<DenUpgradeComponent>();
			attackRange = GetComponent<AttackRangeComponent>();
			hud = Scene.GetGameplay().GetComponent<HUDComponent>();
			troopsType = Scene.GetGameplay().GetComponent<TroopsTypeComponent>();
			buildControls = Scene.GetGameplay().GetComponent<BuildPhaseControlsComponent>();

			if (hud != null)
			{
				// Every den registers these same HUD entry points, so each handler first compares
				// the den id it is given with its own component id.
				hud.OverrideNativeFunction("NativeGetPetSummoningInfo", new Func<int, object>(NativeGetPetSummoningInfo), false, false);
				hud.OverrideNativeFunction("NativeSpawnPet", new Func<string, int, bool>(NativeSpawnPet), false, false);
				hud.AddEventListener("SUMMON_PET_MENU_OPEN", new Action<Dictionary<string, object>>(SummonPetMenuOpened));
				hud.AddEventListener("SUMMON_PET_MENU_CLOSED", new Action<Dictionary<string, object>>(SummonPetMenuClosed));
			}
			Scene.AddHandler<BlacksmithComponent.UpgradeEventArgs>(BlacksmithComponent.AnyUpgradeCompletedEvent, BlacksmithComponent_AnyUpgradeCompletedEvent);
		}

		/// <summary>
		/// CurrentPetType may already have been restored by SetData, so the pet is respawned
		/// silently here; a locked pet still fails because the spawn is not forced.
		/// </summary>
		public override void OnPostStart()
		{
			base.OnPostStart();
			if (CurrentPetType != -1)
			{
				SpawnDefensePetImmediately(CurrentPetType, true);
			}
		}

		public override void OnUpdate()
		{
			base.OnUpdate();

			// The bubble appears only when the den is empty, not upgrading, has no
			// upgrade-completed bubble, is not the build target, no selected building is being
			// moved, the phase is build and the building is intact; any other case removes it each
			// frame.
			if(CurrentPetType == -1 &&
				!upgrade.Upgrading &&
				!upgrade.ShowUpgradeCompletedBubble &&
				buildControls != null &&
				buildControls.TargetObject != GameObject &&
				(buildControls.TargetObject == null || !buildControls.Target.TargetBuildingPlacement.IsMoving) &&
				Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build &&
				!GetComponent<BuildingComponent>().IsDestroyed)
			{
				ShowBubble();
			}
			else
			{
				HideBubble();
			}
			
			if(shouldCallSummonPet)
			{
				shouldCallSummonPet = false;
				CallSummonPet();
			}
		}

		public override void OnStop()
		{
			base.OnStop();

			if (hud != null)
			{
				hud.RemoveNativeFunctionOverride(new Func<int, object>(NativeGetPetSummoningInfo));
				hud.RemoveNativeFunctionOverride(new Func<string, int, bool>(NativeSpawnPet));
				hud.RemoveEventListener(new Action<Dictionary<string, object>>(SummonPetMenuOpened));
				hud.RemoveEventListener(new Action<Dictionary<string, object>>(SummonPetMenuClosed));
			}
			Scene.RemoveHandler<BlacksmithComponent.UpgradeEventArgs>(BlacksmithComponent.AnyUpgradeCompletedEvent, BlacksmithComponent_AnyUpgradeCompletedEvent);

			// Unsubscribes in case a purchase was still pending when the den stopped.
			PetManagerComponent petManager = Scene.GetPlayer(false)?.GetComponent<PetManagerComponent>();
			if (petManager != null)
			{
				petManager.OnPetBought -= OnPetBought;
			}
		}

		/// <summary>
		/// Ignored while the den is empty. A pet upgrade whose defensive troop matches the current
		/// pet updates the spawn level; a vanguard building upgrade whose asset name equals this
		/// den's template path copies that building's level.
		/// </summary>
		void BlacksmithComponent_AnyUpgradeCompletedEvent(object sender, BlacksmithComponent.UpgradeEventArgs args)
		{
			if(CurrentPetType != -1)
			{
				if(args.Asset is BlacksmithComponent.PetInfo)
				{
					BlacksmithComponent.PetInfo petInfo = args.Asset as BlacksmithComponent.PetInfo;
					if (petInfo.DefensiveTroop.Id == CurrentPetType)
					{
						soldierSpawner.SpawnedTroopLevelOverride = petInfo.Asset.GetComponent<UpgradeComponent>().Level;
					}
				}
				else if(args.Asset is VanguardBlacksmithComponent.BuildingInfo)
				{
					VanguardBlacksmithComponent.BuildingInfo buildingInfo = args.Asset as VanguardBlacksmithComponent.BuildingInfo;
					if (args.AssetName == GameObject.Template.RelativePath)
					{
						upgrade.Level = buildingInfo.Asset.GetComponent<UpgradeComponent>().Level;
					}
				}
			}
		}

		/// <summary>
		/// Forces a spawn even of a locked pet and skips the per-type den limit; it reports false
		/// only when the den already holds that pet type.
		/// </summary>
		public bool RandomMapGeneratorForcePetSpawn(int petType)
		{
			if (petType == CurrentPetType)
				return false;

			SpawnDefensePetImmediately(petType, true, true);
			return true;
		}

		[RPC]
		bool SpawnDefensePet(int petType)
		{
			if (petType == CurrentPetType)
				return false;

			// Example: with a limit of 1 and another active den already holding type 3, the count
			// is 1 >= 1, so a request for type 3 is refused.
			if (Scene.EnumerateActiveComponents<DefensePetDenComponent>().Count(x => x.CurrentPetType == petType) >= MaximumNumberOftheSamePetOnDifferentDefenseDens)
				return false;

			// When Command reports false the request goes no further and the local spawn is not
			// run.
			if (!this.Command("SpawnDefensePet", petType))
			{

				return false;
			}

			return SpawnDefensePetImmediately(petType, false);
		}

		/// <summary>
		/// Performs the actual pet change without the limit check; it rejects ids that are not
		/// pets, and locked pets unless forceSpawn is set.
		/// </summary>
		bool SpawnDefensePetImmediately(int petType, bool automaticSpawn, bool forceSpawn = false)
		{
			TroopsTypeComponent.PetInfo petInfo = troopsType.GetTroopInfos(petType) as TroopsTypeComponent.PetInfo;
			if (petInfo == null || (petInfo.Locked && !forceSpawn))
				return false;

			CurrentPetType = petType;
			soldierSpawner.SpawnedTroop = petInfo.Template;
			soldierSpawner.SpawnedTroopLevelOverride = petInfo.Level;

			AttackPetComponent.PetCategory petCategory = petInfo.Template.GetExampleInstance().RootObject.GetComponent<AttackPetComponent>().Category;
			PhaseComponent phase = Scene.GetGlobalComponent<PhaseComponent>();
			// Example: a den object named X holding an Earth pet in a vanguard build or PVP duel
			// mission uses table "Vanguard_X_Earth"; in other missions it is "X_Earth".
			string petTable = ((phase.CurrentMissionType == PhaseComponent.MissionType.VanguardBuild || phase.CurrentMissionType == PhaseComponent.MissionType.PVPDuel) ? "Vanguard_" : "") + GameObject.Name + "_" + petCategory.ToString();
			if (petTable != upgrade.Table)
				upgrade.Table = petTable;

			if (phase.CurrentPhase == PhaseComponent.Phase.Build)
			{
				// In the build phase the worker template is swapped and a worker is spawned
				// straight away so the den shows the new pet's worker.
				if (workerSpawner != null)
				{
					workerSpawner.WorkerTemplate = petInfo.WorkerTemplate;
					workerSpawner.ForceSpawn();
				}

				if (!automaticSpawn && attackRange != null)
				{
					attackRange.DisplayRange(true);
				}
			}

			// Only player-driven spawns play the sound, raise the summoned event and, in the build
			// phase, display the attack range; restores and forced spawns stay silent.
			if(!automaticSpawn)
			{
				if (!Scene.Headless && !string.IsNullOrEmpty(SpawnSFX))
					VoxManager.PlaySound(SpawnSFX);
				RaiseEvent<DefensePetSummonedArgs>(OnDefensePetSummoned, new DefensePetSummonedArgs() { PetName = petInfo.UnitCodeName });
			}
			return true;
		}

		public void ShowPetMenu()
		{
			// The den's component id travels with the menu so the menu callbacks and native
			// functions can tell which den they concern.
			hud.DispatchEvent("SHOW_PETS_SUMMONING_MENU", new { show = true, objectID = GetComponent<IdComponent>().ComponentId });
		}

		/// <summary>
		/// Returns null for any other den's id. Builds one menu entry per skin of every defense
		/// pet, then adds the den's current selection, whether it holds a pet, and the player's
		/// orbs.
		/// </summary>
		object NativeGetPetSummoningInfo(int denId)
		{
			if (denId != GetComponent<IdComponent>().ComponentId)
				return null;

			VIPComponent vip = Scene.GetPlayer(false).GetComponent<VIPComponent>();
			PetManagerComponent petManager = Scene.GetPlayer(false).GetComponent<PetManagerComponent>();

			List<object> troopMenus = new List<object>();
			foreach (TroopsTypeComponent.PetInfo info in troopsType.DefensePetInfos)
			{
				List<object> abilityIconAndDescription = info.Abilities.Select(x => (object)new
				{
					icon = x.Icon,
					name = x.Name,
					description = x.Description
				}).ToList();

				CurrencyManagerComponent currencyManager = Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();
				CurrencyAmount costBody = new CurrencyAmount { Currency = "", Amount = 0 };
				TroopsTypeComponent.TroopInfos attackMenuInfo = troopsType.GetTroopInfos(info.AttackId);
				GameObject exampleInstance = attackMenuInfo.Template.GetExampleInstance().RootObject;
				TroopsUpgradeComponent spawnedObjectUpgrade = exampleInstance.GetComponent<TroopsUpgradeComponent>();
				// The shown cost is the first currency of the level-1 cost of the pet's attack
				// counterpart, and it is zeroed for unlocked pets so only locked pets show a
				// price.
				List<CurrencyAmount> requiredCost = spawnedObjectUpgrade.CostForLevel(1);
				if (requiredCost.Count > 0)
					costBody = new CurrencyAmount { Currency = requiredCost[0].Currency, Amount = requiredCost[0].Amount };
				if (!info.Locked)
					costBody.Amount = 0;

				string unitLevel = null;
				// The level label appears only in regular build missions; elsewhere it stays null.
				if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build)
					unitLevel = LocalizationManager.FormatString("menu.ArmyPreviewPetLevelLabel", info.Level);

				bool limitReached = Scene.EnumerateActiveComponents<DefensePetDenComponent>().Count(x => x.CurrentPetType == info.Id) >= MaximumNumberOftheSamePetOnDifferentDefenseDens;

				foreach (SoldierComponent.Skin skin in info.Skins)
				{
					// An entry is disabled when the pet is locked, the skin is not unlocked, or
					// the type limit is reached on another den; the den's own current pet stays
					// selectable.
					bool disabled = !(!info.Locked && skin.IsSkinUnlocked(Scene)) || (limitReached && CurrentPetType != info.Id);
					string message = "";
					// Messages take precedence in order: the pet's locked text, then the VIP level
					// required for the skin (0 without a VIP component), then the shrine warning
					// string id.
					if(info.Locked)
					{
						message = info.LockedString;
					}
					else if (!skin.IsSkinUnlocked(Scene))
					{
						message = LocalizationManager.FormatString("menu.VipLevelRequired", vip?.GetLevelToUnlockPerk(skin.SkinID) ?? 0);
					}
					else if(limitReached && CurrentPetType != info.Id)
					{
						message = "menu.Vanguard_ShrineWarning";
					}

					// A training time of zero or less shows the instant-time label instead of a
					// formatted duration.
					string researchTime = info.TrainingTime <= ConstantTime.Zero ? LocalizationManager.ResolveStringId("menu.InstantUpgradeTime") : DateTimeUtil.FormatTime(info.TrainingTime);
					// Purchasable only for locked pets in regular build missions whose sole locked
					// condition is an inventory item; the equality test excludes combined
					// conditions.
					bool purchasable = info.Locked && Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build
						&& info.conditionsForLocked == UpgradeConditions.ItemInInventory;
					troopMenus.Add(new
					{
						id = info.Id + "/" + skin.SkinID,
						nameString = info.NameLabel,
						iconName = skin.UnitPortraitIcon,
						unitIconOn = skin.UnitIconOn,
						unitLevelString = unitLevel,
						disabled = disabled,
						message = message,
						purchasable = purchasable,
						abilityDescription = abilityIconAndDescription,
						researchTime = researchTime,
						showTimer = false,
						cost = currencyManager.CurrencyToFlashButton(costBody),
						menuSelectSFX = skin.MenuSelectSFX,
						menuLoopSFX = skin.MenuLoopSFX,
						menuForegroundVFX = skin.MenuForegroundVFX,
						menuBackgroundVFX = skin.MenuBackgroundVFX
					});
				}
			}

			return new
			{
				closeWheel = false,
				troops = troopMenus,
				currentTroopId = CurrentPetType + "/Default",
				hasTroops = CurrentPetType != -1,
				showInfoBtn = !hud.DisableInfoButtons,
				orbs = petManager.Orbs
			};
		}

		bool NativeSpawnPet(string petAndSkinId, int denId)
		{
			if (denId != GetComponent<IdComponent>().ComponentId)
				return false;

			string[] strings = petAndSkinId.Split('/');
			int petId = 4096;
			int.TryParse(strings[0], out petId);

			// A locked pet is bought first; on a successful purchase the spawn is stored and waits
			// for OnPetBought, and the purchase result is returned.
			if (troopsType.GetTroopInfos(petId).Locked) // Needs to be bought
			{
				PetManagerComponent petManager = Scene.GetPlayer(false)?.GetComponent<PetManagerComponent>();
				if (petManager != null)
				{
					bool bought = petManager.NativeBuyPet(petId);
					if (bought)
					{
						// Wait for request to be completed before trying to spawn
						summonPet = () =>
						{
							SpawnDefensePet(petId);
						};
						petManager.OnPetBought += OnPetBought;
					}
					return bought;
				}
			}
			else
			{
				SpawnDefensePet(petId);
			}

			return false;
		}

		void OnPetBought(object sender, PetManagerComponent.PetBoughtArgs e)
		{
			PetManagerComponent petManager = Scene.GetPlayer(false).GetComponent<PetManagerComponent>();
			// Unsubscribing here means one purchase triggers at most one deferred spawn.
			petManager.OnPetBought -= OnPetBought;
			shouldCallSummonPet = true;
		}
		/// <summary>
		/// Clears the closure after running it so a stored spawn runs only once.
		/// </summary>
		void CallSummonPet()
		{
			if (summonPet != null)
				summonPet();
			summonPet = null;
		}

		void SummonPetMenuOpened(Dictionary<string, object> data)
		{
			// Convert.ToInt32 accepts whichever numeric type the HUD boxes the id as; while this
			// den's menu is open, unlock pop-ups are blocked, and closing it unblocks them.
			if (Convert.ToInt32(data["id"], CultureInfo.InvariantCulture) == GetComponent<IdComponent>().ComponentId)
			{
				UnlockNotificationComponent popUpQueue = Scene.GetPlayer(false)?.GetComponent<UnlockNotificationComponent>();
				if (popUpQueue != null)
				{
					popUpQueue.SetPopupBlocking(true);
				}
			}
		}

		void SummonPetMenuClosed(Dictionary<string, object> data)
		{
			if (Convert.ToInt32(data["id"], CultureInfo.InvariantCulture) == GetComponent<IdComponent>().ComponentId)
			{
				UnlockNotificationComponent popUpQueue = Scene.GetPlayer(false)?.GetComponent<UnlockNotificationComponent>();
				if (popUpQueue != null)
				{
					popUpQueue.SetPopupBlocking(false);
				}
			}
		}

		/// <summary>
		/// Projects the building's bubble anchor to screen ratio each frame; the bubble is created
		/// once and afterwards only moved, rescaled and shown or hidden, and it is hidden while the
		/// den is the build target.
		/// </summary>
		void ShowBubble()
		{
			if (hud == null || Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase != PhaseComponent.Phase.Build)
				return;

			Vector2 ScreenPosition = Scene.MainCamera.WorldToScreenRatio(GameObject.WorldPosition + GetComponent<BuildingComponent>().BubbleOffset);
			float scale = hud.GetElementScale(hud.ScaleNotificationIconBubble);

			if (bubble == null)
	        {
				int componentId = GetComponent<IdComponent>().ComponentId;
				bubble = hud.CreateFloatingElement("SHOW_INFO_BUBBLE", componentId, new
				{
					objectID = componentId,
					text = SummonBubbleStringId,
					posX = ScreenPosition.X,
					posY = ScreenPosition.Y,
					scale = scale,
					visible = buildControls == null || buildControls.Target == null || buildControls.Target.TargetObject != GameObject,
					isVanguardBuilding = false
				}
				);
	        }
			else
			{
				if (bubble.Character != null)
				{
					bubble.Character.ScreenPosition = ScreenPosition;
					bubble.Character.Scale = new Vector2(scale, scale);
					bubble.Character.IsVisible = buildControls == null || buildControls.Target == null || buildControls.Target.TargetObject != GameObject;
				}
				else
					HideBubble();
			}
		}

		/// <summary>
		/// Does nothing when no bubble exists, so OnUpdate can call it every frame.
		/// </summary>
		void HideBubble()
		{
			if(bubble != null)
			{
				bubble.Dispose();
				bubble = null;
			}
		}

		/// <summary>
		/// Raised only for player-driven spawns and carries the pet's unit code name.
		/// </summary>
		public static readonly RoutedEvent<DefensePetSummonedArgs> OnDefensePetSummoned = new RoutedEvent<DefensePetSummonedArgs>();
		public class DefensePetSummonedArgs : RoutedEventArgs
		{
			public string PetName { get; set; }
		}

		#region IVanguardDataUser

		public VanguardData GetData()
		{
			return new DefensePetDenVanguardData()
			{
				PetType = CurrentPetType
			};
		}

		/// <summary>
		/// Takes the first den entry in the list and leaves the pet type unchanged when there is
		/// none; it only sets the type, and the spawn happens in OnPostStart.
		/// </summary>
		public void SetData(List<VanguardData> data)
		{
			DefensePetDenVanguardData petDenData = data.FirstOrDefault(x => x is DefensePetDenVanguardData) as DefensePetDenVanguardData;
			if (petDenData != null)
			{
				CurrentPetType = petDenData.PetType;
			}
		}
		public class DefensePetDenVanguardData : VanguardData
		{
			public int PetType { get; set; }
		}
		#endregion

		/// <summary>
		/// Set to 1 in the constructor and compared with &gt;= against the number of active dens
		/// holding a given pet type.
		/// </summary>
		public int MaximumNumberOftheSamePetOnDifferentDefenseDens { get; set; }
	}
}
