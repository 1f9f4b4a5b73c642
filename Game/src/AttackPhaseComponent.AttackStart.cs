/*
 * Sets up and starts the attack phase of a battle scene. After start it enters scouting, visiting
 * or a direct attack, builds the PvP and guild-raid activity records, and subscribes to respawn
 * events of deploy nodes. Leaving scout mode runs NativeAttackFromScoutMode, then
 * FadeToAttackFromScoutMode, then StartAttackFromScout. For PvP on the server this first asks the
 * game portal to lock the opponent's profile. GamePortal_RequestCompleted then drives
 * NotifyClientToStartAttack and AttackFromScout, which ends scouting and runs StartAttack once
 * pools are loaded. The remaining members feed the HUD with hero icons, respawn and brick counts,
 * retreat timing and army status.
 */
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
	partial class AttackPhaseComponent : Ixtarex.Engine.Component
	{
		/// <summary>
		/// Kills at most one target and returns true only when it did. It acts only during the
		/// attack phase while in Deploy, DuelDeploy or Battle; otherwise, or with no candidate, it
		/// returns false.
		/// </summary>
		public bool DestroyNonObjective()
		{
			if (base.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack && (this.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.Deploy || this.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelDeploy || this.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.Battle))
			{
				// Objectives are the game objects of the buildings to destroy and the enemies to
				// defeat for the current WinningCondition, joined into one list.
				List<Ixtarex.Engine.GameObject> missionObjectives = (from x in this.GetBuildingsToDestroy(this.WinningCondition)
				select x.GameObject).Concat(from x in this.GetEnemiesToDefeat(this.WinningCondition)
				select x.GameObject).ToList<Ixtarex.Engine.GameObject>();
				// A candidate is an active health component whose object has a trigger in a group
				// whose game object is in that list. Ordering by negated Z makes the candidate
				// with the largest world Z come first.
				HealthComponent target = (from x in base.Scene.EnumerateActiveComponents<HealthComponent>()
				where x.GameObject.Components.OfType<TriggerComponent>().SelectMany((TriggerComponent z) => z.Groups).Any((TriggerGroupComponent w) => missionObjectives.Contains(w.GameObject))
				orderby -x.GameObject.WorldPosition.Z
				select x).FirstOrDefault(delegate(HealthComponent x)
				{
					// An object with no ITeam component qualifies as well as one whose team is
					// defensive.
					ITeam team = x.GameObject.Components.FirstOrDefault((Ixtarex.Engine.Component c) => c is ITeam) as ITeam;
					return team == null || team.IsDefensive;
				});
				if (target != null)
				{
					// The temporary invincibility counter is zeroed before Kill, so the target no
					// longer counts as temporarily invincible when it is killed.
					target.TemporaryInvincibilityCount = 0;
					target.Kill();
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// In the attack phase, scouting wins over visiting, and neither flag means the attack
		/// begins at once through StartAttack(false). The PvP, guild-raid and deploy-node setup
		/// below runs whatever the phase.
		/// </summary>
		public override void OnPostStart()
		{
			base.OnPostStart();
			if (base.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack)
			{
				if (base.Scene.GetGlobalComponent<PhaseComponent>().IsScouting)
				{
					this.CurrentBattlePhase = AttackPhaseComponent.BattlePhase.Scout;
					if (this.hud != null)
					{
						this.hud.DispatchEvent("ON_MODE_CHANGE", new MultiReturn<int>(HUDComponent.HudMode.Scout.ToInt()));
					}
					// In a headless scene troops are not marked hidden. StartAttack(true) reads
					// hideTroopsScout to turn their meshes and particles back on.
					if (!base.Scene.Headless)
					{
						this.hideTroopsScout = true;
						this.UpdateScoutingAttackOverlay();
					}
				}
				else
				{
					if (base.Scene.GetGlobalComponent<PhaseComponent>().IsVisiting)
					{
						this.CurrentBattlePhase = AttackPhaseComponent.BattlePhase.Visit;
						if (this.hud != null)
						{
							this.hud.DispatchEvent("ON_MODE_CHANGE", new MultiReturn<int>(HUDComponent.HudMode.Visit.ToInt()));
						}
					}
					else
					{
						this.StartAttack(false);
					}
				}
				// The hero HUD is set up in all three modes: scout, visit and attack.
				this.InitializeHeroHUD();
			}
			// activity holds the local player's data with LastKnownKeepLevel. attackActivity holds
			// the opponent's name, credential and KeepLevel, and is only made when an opponent
			// exists. Both take the card count and level from the local player's deck.
			// RegisterInitialTroops writes PvP units only when both records exist.
			if (this.IsPVP)
			{
				PlayerProfileComponent playerProfile = base.Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>();
				this.activity = new PlayerProfileComponent.Activity();
				this.activity.AttackerName = playerProfile.PlayerName;
				this.activity.AttackerCredential = playerProfile.Credential;
				this.activity.AttackerKeepLevel = playerProfile.LastKnownKeepLevel;
				this.activity.MomentOfAttack = base.Scene.Commander.TimeStamp;
				CardDeckComponent cardDeck = base.Scene.GetPlayer(false).GetComponent<CardDeckComponent>();
				this.activity.CardsNumber = cardDeck.CardDeck.Count;
				this.activity.CardsLevel = cardDeck.GetCardLevel(null);
				if (base.Scene.GetPlayer(true) != null)
				{
					PlayerProfileComponent opponentProfile = base.Scene.GetPlayer(true).GetComponent<PlayerProfileComponent>();
					this.attackActivity = new PlayerProfileComponent.Activity();
					this.attackActivity.AttackerName = opponentProfile.PlayerName;
					this.attackActivity.AttackerCredential = opponentProfile.Credential;
					this.attackActivity.AttackerKeepLevel = opponentProfile.KeepLevel;
					this.attackActivity.MomentOfAttack = base.Scene.Commander.TimeStamp;
					this.attackActivity.CardsNumber = cardDeck.CardDeck.Count;
					this.attackActivity.CardsLevel = cardDeck.GetCardLevel(null);
				}
			}
			// The raid record lives on the player's ClanComponent and is replaced each time this
			// runs. Without a clan nothing is recorded.
			if (this.IsGuildRaid)
			{
				ClanComponent clan = base.Scene.GetPlayer(false).GetComponent<ClanComponent>();
				if (clan != null)
				{
					PlayerProfileComponent playerProfile = base.Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>();
					clan.raidActivity = new ClanComponent.RaidActivity();
					clan.raidActivity.AttackerName = playerProfile.PlayerName;
					clan.raidActivity.AttackerCredential = playerProfile.Credential;
					clan.raidActivity.AttackerKeepLevel = playerProfile.LastKnownKeepLevel;
					clan.raidActivity.MomentOfAttack = base.Scene.Commander.TimeStamp;
					CardDeckComponent cardDeck = base.Scene.GetPlayer(false).GetComponent<CardDeckComponent>();
					clan.raidActivity.CardsNumber = cardDeck.CardDeck.Count;
					clan.raidActivity.CardsLevel = cardDeck.GetCardLevel(null);
				}
			}
			// Only deploy nodes active at this moment are subscribed to respawn events.
			foreach (DeployNodeComponent current in base.Scene.EnumerateActiveComponents<DeployNodeComponent>())
			{
				current.OnRespawnEvent += new EventHandler<DeployNodeComponent.RespawnEventArgs>(this.deployNode_OnRespawnEvent);
			}
			this.CalculateRespawnAfterBattleInfo();
		}

		/// <summary>
		/// currentHero is the first attacking soldier with a HeroComponent, or null. It is set even
		/// when there is no HUD.
		/// </summary>
		public void InitializeHeroHUD()
		{
			this.currentHero = this.objectTracker.AttackingSoldiers.FirstOrDefault((Ixtarex.Engine.GameObject x) => x.GetComponent<HeroComponent>() != null);
			if (this.hud != null)
			{
				Ixtarex.Engine.GameObject petObject = this.objectTracker.AttackingSoldiers.FirstOrDefault((Ixtarex.Engine.GameObject x) => x.GetComponent<AttackPetComponent>() != null);
				AttackPetComponent attackPetComponent = (petObject != null) ? petObject.GetComponent<AttackPetComponent>() : null;
				// The hero icon is empty when there is no hero or the hero's soldier is defensive.
				// The pet icon is shown only for a pet whose Master is that hero; a pet serving
				// another master gives an empty string.
				string heroIcon = (this.currentHero != null && !this.currentHero.GetComponent<SoldierComponent>().IsDefensive) ? this.currentHero.GetComponent<SoldierComponent>().GetIcon() : "";
				string petIcon = (attackPetComponent != null && attackPetComponent.Master == this.currentHero) ? attackPetComponent.GetIcon() : "";
				// On the defending client of a PvP duel the icon event is sent with a null payload
				// instead of the pair.
				if (this.IsPVPDuel && base.Scene.Synchronization.IsDefendingClient)
				{
					this.hud.DispatchEvent("SET_HERO_ICON", null);
					return;
				}
				this.hud.DispatchEvent("SET_HERO_ICON", new Pair<string, string>(heroIcon, petIcon));
			}
		}

		/// <summary>
		/// Builds one Unit record and stores it by kind: hero and pet replace the previous entry,
		/// while other troops are appended to Army. In PvP the same instance goes into both
		/// activity records, so a change made through the returned reference shows in both. Returns
		/// null when neither the PvP nor the raid branch applies.
		/// </summary>
		public PlayerProfileComponent.Activity.Unit RegisterInitialTroops(bool isHero, bool isPet, int unitId, string unitSkinId, int unitLevel, int numberOfTroops)
		{
			if (this.IsPVP && this.activity != null && this.attackActivity != null)
			{
				if (isHero)
				{
					PlayerProfileComponent.Activity.Unit heroUnit = new PlayerProfileComponent.Activity.Unit();
					heroUnit.ID = unitId;
					heroUnit.SkinID = unitSkinId;
					heroUnit.Level = unitLevel;
					heroUnit.Quantity = numberOfTroops;
					this.activity.Hero = heroUnit;
					this.attackActivity.Hero = heroUnit;
					return heroUnit;
				}
				if (isPet)
				{
					PlayerProfileComponent.Activity.Unit petUnit = new PlayerProfileComponent.Activity.Unit();
					petUnit.ID = unitId;
					petUnit.SkinID = unitSkinId;
					petUnit.Level = unitLevel;
					petUnit.Quantity = numberOfTroops;
					this.activity.Pet = petUnit;
					this.attackActivity.Pet = petUnit;
					return petUnit;
				}
				PlayerProfileComponent.Activity.Unit armyUnit = new PlayerProfileComponent.Activity.Unit();
				armyUnit.ID = unitId;
				armyUnit.SkinID = unitSkinId;
				armyUnit.Level = unitLevel;
				armyUnit.Quantity = numberOfTroops;
				this.activity.Army.Add(armyUnit);
				this.attackActivity.Army.Add(armyUnit);
				return armyUnit;
			}
			else
			{
				// This branch is also reached for PvP when either activity record is missing,
				// provided IsGuildRaid is set. Only clan.raidActivity is written here.
				if (this.IsGuildRaid)
				{
					ClanComponent clan = base.Scene.GetPlayer(false).GetComponent<ClanComponent>();
					if (clan != null && clan.raidActivity != null)
					{
						if (isHero)
						{
							PlayerProfileComponent.Activity.Unit heroUnit = new PlayerProfileComponent.Activity.Unit();
							heroUnit.ID = unitId;
							heroUnit.SkinID = unitSkinId;
							heroUnit.Level = unitLevel;
							heroUnit.Quantity = numberOfTroops;
							clan.raidActivity.Hero = heroUnit;
							return heroUnit;
						}
						if (isPet)
						{
							PlayerProfileComponent.Activity.Unit petUnit = new PlayerProfileComponent.Activity.Unit();
							petUnit.ID = unitId;
							petUnit.SkinID = unitSkinId;
							petUnit.Level = unitLevel;
							petUnit.Quantity = numberOfTroops;
							clan.raidActivity.Pet = petUnit;
							return petUnit;
						}
						PlayerProfileComponent.Activity.Unit armyUnit = new PlayerProfileComponent.Activity.Unit();
						armyUnit.ID = unitId;
						armyUnit.SkinID = unitSkinId;
						armyUnit.Level = unitLevel;
						armyUnit.Quantity = numberOfTroops;
						clan.raidActivity.Army.Add(armyUnit);
						return armyUnit;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Entry point from the scout-mode attack button. It stops with no troops or while a guild
		/// raid is on cooldown; otherwise it may ask the player to pay for the attack before fading
		/// in.
		/// </summary>
		public void NativeAttackFromScoutMode()
		{
			if (!HasTroops())
			{
				return;
			}
			ClanComponent clan = base.Scene.GetPlayer(false).GetComponent<ClanComponent>();
			if (this.IsGuildRaid && clan.ClanRaidManager.HasActiveRaid)
			{
				// A positive remaining wait blocks the attack. For example, 90 seconds left is
				// turned into Time.FromSeconds(90), formatted and shown in the wait-time error.
				TimeSpan raidCannotAttackUntil = clan.ClanRaidManager.ActiveRaid.GetRaidCannotAttackUntil(base.Scene);
				if (raidCannotAttackUntil.TotalSeconds > 0.0)
				{
					if (this.hud != null)
					{
						Ixtarex.Engine.Time time = Ixtarex.Engine.Time.FromSeconds((float)raidCannotAttackUntil.TotalSeconds);
						this.hud.DispatchEvent("SHOW_ERROR_MESSAGE", new Pair<string, bool>(LocalizationManager.FormatString("menu.CrystalRaid_WaitTime", new object[]
						{
							Game.Components.Utils.DateTimeUtil.FormatTime(time, true)
						}), true));
					}
					return;
				}
			}
			PlayerProfileComponent playerProfile = (base.Scene.GetPlayer(false) != null) ? base.Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>() : null;
			CurrencyManagerComponent currencyManager = base.GetComponent<CurrencyManagerComponent>();
			// Only the out list of missing currencies is used; the boolean result is ignored.
			currencyManager.HasCurrency(playerProfile.AttackCostCurrency, out var missingCurrencies, playerProfile.GameObject, false);
			// The listener is registered before the popup so the player's answer reaches it. It
			// proceeds only when "continue" is true and removes itself in either case.
			this.popupListener = this.hud.AddEventListener("PAYGEM_POPUP_PROMPT", new Action<Dictionary<string, object>>(delegate(Dictionary<string, object> cbArgs)
			{
				if ((bool)cbArgs["continue"])
				{
					this.FadeToAttackFromScoutMode();
				}
				this.hud.RemoveEventListener(this.popupListener);
				this.popupListener = null;
			}));
			// When no popup is shown, nothing will answer the listener. The attack then proceeds
			// at once and the listener is removed right away.
			if (playerProfile == null || !this.hud.ShowPayAttackCostPopup(missingCurrencies))
			{
				this.FadeToAttackFromScoutMode();
				this.hud.RemoveEventListener(this.popupListener);
				this.popupListener = null;
			}
		}

		/// <summary>
		/// With a fader the screen fades out before StartAttackFromScout runs; without one it runs
		/// immediately.
		/// </summary>
		public void FadeToAttackFromScoutMode()
		{
			FaderManagerComponent fader = base.Scene.GetGlobalComponent<FaderManagerComponent>();
			if (fader != null)
			{
				fader.FadeThenDoAction(FaderManagerComponent.Fade.Out, delegate
				{
					this.StartAttackFromScout();
				});
				return;
			}
			this.StartAttackFromScout();
		}

		/// <summary>
		/// Re-checks attack cost and troops before going on. A non-raid client with no opponent
		/// attacks locally and returns false. A raid client starts the next raid mission when the
		/// index is not -1 and returns false. Other callers need scouting and a successful Command
		/// to reach the end.
		/// </summary>
		[RPC]
		public bool StartAttackFromScout()
		{
			PlayerProfileComponent playerProfileComponent = (base.Scene.GetPlayer(false) != null) ? base.Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>() : null;
			if ((playerProfileComponent != null && !playerProfileComponent.CanPayAttackCost(playerProfileComponent.AttackCostCurrency)) || !this.HasTroops())
			{
				return false;
			}
			if (!this.IsGuildRaid && base.Scene.Synchronization.IsClient && base.Scene.GetPlayer(true) == null)
			{
				this.AttackFromScout();
				return false;
			}
			if (this.IsGuildRaid && base.Scene.Synchronization.IsClient)
			{
				int nextRaidIndex = playerProfileComponent.GetNextRaidIndex(base.Scene.CurrentLevelPath);
				if (nextRaidIndex != -1)
				{
					playerProfileComponent.StartRaidMission(nextRaidIndex, false);
				}
				return false;
			}
			if (!base.Scene.GetGlobalComponent<PhaseComponent>().IsScouting)
			{
				return false;
			}
			if (!this.Command("StartAttackFromScout", new object[0]))
			{
				return false;
			}
			ProfileComponent profile = base.Scene.GetGlobalComponent<ProfileComponent>();
			if (profile != null)
			{
				profile.AttackedFromScout = true;
				this.AttackedFromScout = true;
			}
			GlobalTrackingComponent globalTracking = base.Scene.GetGlobalComponent<GlobalTrackingComponent>();
			if (globalTracking != null)
			{
				globalTracking.StartAttackLoadingTimer(false);
			}
			if (this.redirection != null)
			{
				this.redirection.ReturnToWorldMap.WasScoutingOrVisiting = false;
			}
			// For PvP on the server outside replay, the attack is not started here. It waits for
			// the portal to answer the opponent-profile lock request in
			// GamePortal_RequestCompleted.
			if (base.Scene.Synchronization.IsServer && !profile.InReplayMode && this.IsPVP)
			{
				base.Scene.GamePortal.RequestCompleted += new GamePortalComponent.RequestCompletedFunction(this.GamePortal_RequestCompleted);
				GamePortalRequest request = new GamePortalRequest("GSLockOpponentProfile");
				base.Scene.GamePortal.SendRequest(request);
			}
			return true;
		}

		/// <summary>
		/// Starts from the profile's troop check. When the current level is a single-player map
		/// that requires a hero, it also needs an active hero deploy node that can deploy, and
		/// shows "menu.NoHeroSelect" when there is none. Levels not found in the map list keep the
		/// base result.
		/// </summary>
		private bool HasTroops()
		{
			PlayerProfileComponent playerProfileComponent = (base.Scene.GetPlayer(false) != null) ? base.Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>() : null;
			bool result = playerProfileComponent.HasTroopsCheck(false, true);
			if (result)
			{
				SinglePlayerMapsComponent singlePlayerMaps = base.GetComponent<SinglePlayerMapsComponent>();
				SinglePlayerMapsComponent.MapInfo mapInfo = singlePlayerMaps.Maps.FirstOrDefault((SinglePlayerMapsComponent.MapInfo x) => x.MapFile == base.Scene.CurrentLevelPath);
				if (mapInfo != null)
				{
					bool canDeployHero = base.Scene.EnumerateActiveComponents<DeployNodeComponent>().Any((DeployNodeComponent x) => this.troopsType.IsHero(x.TroopType) && x.CanDeploy);
					if (mapInfo.RequireHero && !canDeployHero && this.hud != null)
					{
						this.hud.ShowErrorMessage("menu.NoHeroSelect");
					}
					return !mapInfo.RequireHero || canDeployHero;
				}
			}
			return result;
		}

		/// <summary>
		/// Other request names are ignored. The handler unsubscribes on the lock reply whatever its
		/// code, so it runs once per lock request. Only ResponseCode 0 notifies the client and sets
		/// profileLockAcquired.
		/// </summary>
		private void GamePortal_RequestCompleted(GamePortalRequest request)
		{
			if (request.Request == "GSLockOpponentProfile")
			{
				base.Scene.GamePortal.RequestCompleted -= new GamePortalComponent.RequestCompletedFunction(this.GamePortal_RequestCompleted);
				if (request.ResponseCode == 0)
				{
					this.NotifyClientToStartAttack();
					this.profileLockAcquired = true;
				}
			}
		}

		/// <summary>
		/// When the RPC call returns true, AttackFromScout also runs on this side.
		/// </summary>
		[RPC]
		private bool NotifyClientToStartAttack()
		{
			if (!this.RPC("NotifyClientToStartAttack", new object[0]))
			{
				return false;
			}
			this.AttackFromScout();
			return true;
		}

		/// <summary>
		/// Requires scouting, an affordable cost and troops. On a PvP server outside replay it also
		/// requires profileLockAcquired. On success it ends scouting, marks the tracking phase as
		/// Attack and queues StartAttack(true).
		/// </summary>
		[RPC]
		public bool AttackFromScout()
		{
			if (!base.Scene.GetGlobalComponent<PhaseComponent>().IsScouting)
			{
				return false;
			}
			PlayerProfileComponent playerProfileComponent = (base.Scene.GetPlayer(false) != null) ? base.Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>() : null;
			if ((playerProfileComponent != null && !playerProfileComponent.CanPayAttackCost(playerProfileComponent.AttackCostCurrency)) || !this.HasTroops())
			{
				return false;
			}
			if (this.IsPVP && !base.Scene.GetGlobalComponent<PhaseComponent>().IsInReplay && base.Scene.IsServer() && !this.profileLockAcquired)
			{
				return false;
			}
			if (!this.Command("AttackFromScout", new object[0]))
			{
				return false;
			}
			ProfileComponent profile = base.Scene.GetGlobalComponent<ProfileComponent>();
			if (profile != null)
			{
				profile.AttackedFromScout = true;
				this.AttackedFromScout = true;
			}
			base.Scene.GetGlobalComponent<PhaseComponent>().EndScouting();
			Action cont = delegate
			{
				this.StartAttack(true);
			};
			GlobalTrackingComponent globalTracking = base.Scene.GetGlobalComponent<GlobalTrackingComponent>();
			if (globalTracking != null)
			{
				globalTracking.ConnectAction_Phase = PhaseComponent.Phase.Attack;
			}
			// A replay starts the attack at once; otherwise StartAttack waits until queued pools
			// have loaded.
			if (base.Scene.GetGlobalComponent<PhaseComponent>().IsInReplay)
			{
				cont();
			}
			else
			{
				base.Scene.StartLoadQueuedPools(cont);
			}
			return true;
		}

		/// <summary>
		/// Switches the HUD into attack or defence mode and resets the per-battle counters. The
		/// attack cost is charged unless the static isReplay flag was set; that flag is read and
		/// cleared only when a HUD exists.
		/// </summary>
		private void StartAttack(bool fromScout)
		{
			this.shouldPayAttackCost = true;
			if (this.hud != null)
			{
				Ixtarex.Engine.RecordingManager.TryStartRecordBattle(this.IsPVPDuel);
				this.hud.DispatchEvent("HIDE_WORLD_MAP", new { });
				if (!this.isInReplay)
				{
					if (this.IsPVPDuel && base.Scene.Synchronization.IsDefendingClient)
					{
						this.hud.DispatchEvent("ON_MODE_CHANGE", new MultiReturn<int>(HUDComponent.HudMode.Defence.ToInt()), true);
					}
					else
					{
						this.hud.DispatchEvent("ON_MODE_CHANGE", new MultiReturn<int>(HUDComponent.HudMode.Attack.ToInt()), true);
					}
				}
				if (AttackPhaseComponent.isReplay)
				{
					this.shouldPayAttackCost = false;
					AttackPhaseComponent.isReplay = false;
				}
			}
			// On a non-server side of a PvP duel the battle phase is left unchanged here.
			if (!this.IsPVPDuel || base.Scene.IsServer())
			{
				this.CurrentBattlePhase = AttackPhaseComponent.BattlePhase.Fade;
			}
			// Respawn and brick counts restart from zero for every attack start.
			this.numRespawns = 0;
			this.maxRespawns = 0;
			this.hudRespawns = 0;
			this.numBricks = 0;
			this.maxBricks = 0;
			this.hudBricks = 0;
			// Coming from scout mode, the screen fades in and troops hidden during scouting get
			// their hero glow, particles and meshes back. Deploy nodes and camera controls are
			// then re-initialized for the battle.
			if (fromScout)
			{
				if (this.hud != null)
				{
					FaderManagerComponent fader = base.Scene.GetGlobalComponent<FaderManagerComponent>();
					if (fader != null)
					{
						fader.FadeThenDoAction(FaderManagerComponent.Fade.In, null);
					}
				}
				if (this.hideTroopsScout)
				{
					this.objectTracker.AttackingSoldiers.ForEach(delegate(Ixtarex.Engine.GameObject x)
					{
						HeroComponent heroComponent = x.GetComponent<HeroComponent>();
						if (heroComponent != null)
						{
							heroComponent.HideHeroGlow(false);
						}
						x.AllComponents.OfType<Ixtarex.Engine.ParticleSystemComponent>().ForEach(delegate(Ixtarex.Engine.ParticleSystemComponent y)
						{
							y.Enabled = true;
						});
						x.AllComponents.OfType<Ixtarex.Engine.MeshComponent>().ForEach(delegate(Ixtarex.Engine.MeshComponent y)
						{
							y.Enabled = true;
						});
					});
					this.hideTroopsScout = false;
				}
				(from x in base.Scene.EnumerateActiveComponents<DeployNodeComponent>()
				select x).ForEach(delegate(DeployNodeComponent x)
				{
					x.InitializeNode();
				});
				(from x in base.Scene.Root.AllComponents.OfType<CameraControlsComponent>()
				select x).ForEach(delegate(CameraControlsComponent x)
				{
					x.InitializeActive();
				});
			}
			// Outside a duel the start time is taken from the local clock. In a duel, readiness is
			// signalled to synchronization instead and battleStartTimeStamp is not set here.
			if (!this.IsPVPDuel)
			{
				this.battleStartTimeStamp = System.DateTime.Now;
				return;
			}
			base.Scene.Synchronization.SendClientIsReady();
		}

		private float NativeGetRetreatButtonHoldDuration()
		{
			// Returns only the Seconds component of the duration.
			return this.RetreatButtonHoldingDuration.Seconds;
		}

		private void NativeUpdateRespawnCount()
		{
			this.UpdateRespawnHud();
		}

		private void NativeUpdateReviveCount()
		{
			this.UpdateBrickHud();
		}

		/// <summary>
		/// Builds the army summary for the HUD under the keys "hero", "troops" and "cards".
		/// </summary>
		private Dictionary<string, object> NativeGetArmyStatus()
		{
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			TrainingGroundComponent[] trainingGrounds = base.Scene.EnumerateActiveComponents<TrainingGroundComponent>().ToArray<TrainingGroundComponent>();
			TrainingGroundComponent trainingGroundComponent = trainingGrounds.FirstOrDefault((TrainingGroundComponent x) => x.GetComponent<HeroPodiumComponent>() != null);
			// The hero counts as trained when the training ground with a hero podium has built at
			// least one troop. Its icon comes from the current soldier type and skin.
			bool heroTrained = trainingGroundComponent != null && trainingGroundComponent.NumberTroopsBuilt > 0;
			dictionary["hero"] = new Pair<bool, string>(heroTrained, heroTrained ? this.troopsType.GetTroopInfos(trainingGroundComponent.CurrentSoldierType).GetIconForSkin(trainingGroundComponent.CurrentSoldierSkin) : "");
			TrainingGroundComponent[] troopTrainingGrounds = TrainingGroundComponent.GetTroopTrainingGrounds(trainingGrounds).ToArray<TrainingGroundComponent>();
			int value = 1;
			// Troop status is 0 when every troop ground is empty, 2 when every one is full and 1
			// otherwise. With no troop grounds, All is true, so the value is 0.
			if (troopTrainingGrounds.All((TrainingGroundComponent x) => x.Empty))
			{
				value = 0;
			}
			else
			{
				if (troopTrainingGrounds.All((TrainingGroundComponent x) => x.Full))
				{
					value = 2;
				}
			}
			dictionary["troops"] = new MultiReturn<int>(value);
			Ixtarex.Engine.GameObject player = base.Scene.GetPlayer(false);
			CardDeckComponent cardDeckComponent = (player != null) ? player.GetComponent<CardDeckComponent>() : null;
			int cardsInDeck = (cardDeckComponent != null) ? cardDeckComponent.CardDeck.Count : 0;
			int maxCardsInDeck = (cardDeckComponent != null) ? cardDeckComponent.MaximumCardsInDeck : 0;
			// The deck fill ratio sets the colour: up to 0.33 is red, up to 0.67 is orange, and
			// above that is white. For example, 9 of 30 (0.30) is red, 10 of 30 (about 0.333) is
			// orange and 21 of 30 (0.70) is white. A deck maximum of 0 gives a ratio of 0 and
			// shows red "0/0".
			float deckFillRatio = (maxCardsInDeck > 0) ? ((float)cardsInDeck / maxCardsInDeck) : 0f;
			Ixtarex.Engine.Color color = Ixtarex.Engine.Color.White;
			if (deckFillRatio <= 0.33f)
			{
				color = Ixtarex.Engine.Color.Red;
			}
			else
			{
				if (deckFillRatio <= 0.67f)
				{
					color = Ixtarex.Engine.Color.Orange;
				}
			}
			// The colour is written as its A8R8G8B8 unsigned value in decimal inside the font tag,
			// followed by count/maximum.
			dictionary["cards"] = new MultiReturn<string>(string.Concat(new object[]
			{
				"<font color='",
				((Ixtarex.Engine.Color32)color).ToUInt(Ixtarex.Engine.PixelFormat.A8R8G8B8),
				"'>",
				cardsInDeck,
				"/",
				maxCardsInDeck,
				"</font>"
			}));
			return dictionary;
		}
	}
}
