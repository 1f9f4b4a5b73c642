/*
 * Runs the attack phase's battle state machine and its per-frame checks. OnConstantUpdate runs on
 * fixed ticks: it pays any pending attack cost, counts down phaseTimer and moves through Fade,
 * BattleIntro, Deploy or DuelDeploy, battle, retreat and results. Along the way it pushes timer
 * updates to hud and forces a duel to end once a pending result frame has passed. OnUpdate runs
 * every frame: a client that drifts out of sync raises SynchronizationError, and the server ends
 * battles that run too long and sends duel ping offsets once. It then refreshes the hero health
 * display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Ixtarex.Engine;
using Ixtarex.Util;
using Ixtarex.Sequences;
using Game;

#region Disable Warnings
#pragma warning disable 0649
#pragma warning disable 0219
#pragma warning disable 1591
#endregion

namespace Game
{
	internal partial class AttackPhaseComponent : Component
	{
		public override void OnConstantUpdate()
		{
			base.OnConstantUpdate();

			if (shouldPayAttackCost)
			{
				// The flag is cleared first, so each request pays the cost on a single tick.
				shouldPayAttackCost = false;
				PlayerProfileComponent player = Scene.GetPlayer(false) != null ? Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>() : null;  
				if (player != null)
				{
					player.PayAttackCost();
		}
				// In a duel both sides pay: GetPlayer(false) above and GetPlayer(true) here, the
				// same pair that DuelDeploy treats as defender and attacker.
				if (IsPVPDuel)
				{
					PlayerProfileComponent opPlayer = Scene.GetPlayer(true) != null ? Scene.GetPlayer(true).GetComponent<PlayerProfileComponent>() : null;
					if (opPlayer != null)
					{
						opPlayer.PayAttackCost();
					}
				}
			}

			// The listed phases always count down; any other phase counts down only while its
			// timer is positive. Example: Battle with 0.5s left and a 1s delta reaches -0.5, then
			// the Battle case clamps the timer to zero, and this block no longer runs for that
			// phase.
			if (CurrentBattlePhase == BattlePhase.Deploy || currentBattlePhase == BattlePhase.DuelDeploy || CurrentBattlePhase == BattlePhase.Fade ||
				CurrentBattlePhase == BattlePhase.BattleIntro || CurrentBattlePhase == BattlePhase.DuelWaitingBattle || CurrentBattlePhase == BattlePhase.DuelResults ||
				phaseTimer > ConstantTime.Zero)
			{
				phaseTimer -= Scene.ConstantDeltaTime;
		
				switch (CurrentBattlePhase)
				{
					case BattlePhase.Fade:
						if (phaseTimer <= ConstantTime.Zero)
							CurrentBattlePhase = BattlePhase.BattleIntro;
						break;
					case BattlePhase.BattleIntro:
						if (phaseTimer <= ConstantTime.Zero)
						{
							if (IsPVPDuel)
							{
								CurrentBattlePhase = BattlePhase.DuelDeploy;
							}
							else
							{
								CurrentBattlePhase = BattlePhase.Deploy;
							}
						}
						break;
					case BattlePhase.Deploy:
						if (phaseTimer <= ConstantTime.Zero)
						{
							StartBattlePhase(false);
						}
						else if (hud != null)
						{
							// normalizedValue is elapsed progress: with PreparationPhaseLength 30
							// and 12s left it is 1 - 12/30 = 0.6.
							hud.DispatchEvent("UPDATE_BATTLE_TIMER", new
                            {
                                timerOn = true,
                                normalizedValue = 1f - phaseTimer.Seconds / PreparationPhaseLength,
                                timerText1Id = PreparationPhaseTimerMsgId,
                                timerText2 = FormatTimer(phaseTimer),
                                bigText1 = phaseTimer.Seconds <= DeployPhaseBigTextTime,
                                bigText2 = false,
			});
		}
						break;
					case BattlePhase.DuelDeploy:
						if (phaseTimer <= ConstantTime.Zero)
						{
							GameObject defendingPlayer = Scene.GetPlayer(false);
							GameObject attackingPlayer = Scene.GetPlayer(true);
							BetManagerComponent defendingBetMan = defendingPlayer != null ? defendingPlayer.GetComponent<BetManagerComponent>() : null;
							BetManagerComponent attackingBetMan = attackingPlayer != null ? attackingPlayer.GetComponent<BetManagerComponent>() : null;
							// A side needs bets only when its bet manager is Idle; a missing
							// player or component counts as not needing bets.
							bool attackerNeedsBets = (attackingBetMan != null) ? (attackingBetMan.CurrentState == BetManagerComponent.State.Idle) : false;
							bool defenderNeedsBets = (defendingBetMan != null) ? (defendingBetMan.CurrentState == BetManagerComponent.State.Idle) : false;
							
							if (hud != null)
							{
								hud.DispatchEvent("UPDATE_BATTLE_TIMER", new { timerOn = false });
							}

							if (attackerNeedsBets || defenderNeedsBets)
							{
								// Bet flows start only on clients, defender first and then
								// attacker.
								if ((Scene.IsServer() == false) && (defenderNeedsBets == true))
								{
									StartBetFlow(false);
								}
								if ((Scene.IsServer() == false) && (attackerNeedsBets == true))
								{
									StartBetFlow(true);
								}
							}
						}
						else if (hud != null && phaseTimer > ConstantTime.Zero && isDefendingPlayerReadyForBetCommandSent == false && isAttackerPlayerReadyForBetCommandSent == false)
						{
							hud.DispatchEvent("UPDATE_BATTLE_TIMER", new
					{
						timerOn = true,
						normalizedValue = 1f - phaseTimer.Seconds / PreparationPhaseLength,
						timerText1Id = PreparationPhaseTimerMsgId,
						timerText2 = FormatTimer(phaseTimer),
						bigText1 = phaseTimer.Seconds <= DeployPhaseBigTextTime,
						bigText2 = false,
					});
				}
						// Shows the hint once, when 3 seconds of the duel preparation time have
						// passed. With a length of 20 it fires once fewer than 17 seconds remain.
						if (IsPVPDuel && needToDisplayPrepareMessage && phaseTimer.Seconds < DuelPreparationPhaseLength - 3.0f)
						{
							if (hud != null)
							{
								hud.ShowTextHint(LocalizationManager.ResolveStringId("menu.PrepareForBattleHint"), 3, 3, null, true);
							}
							// Clearing the flag keeps the hint from showing again on later ticks.
							needToDisplayPrepareMessage = false;
						}
						break;
					case BattlePhase.Battle:
					case BattlePhase.DuelBattle:
						if (phaseTimer <= ConstantTime.Zero)
						{
							// Clamping to zero stops the countdown block from running for this
							// phase again.
							phaseTimer = ConstantTime.Zero;
							StartResultPhase(false, StrIdLossTimeOutMsg, GameTrackingManagerComponent.TrackingAttackResult.LossTimeExpired);
						}else if (hud != null)
						{
							// Update battle timer
							hud.DispatchEvent("UPDATE_BATTLE_TIMER", new
							{
								timerOn = true,
								timerText1Id = BattlePhaseTimerMsgId,
								timerText2 = FormatTimer(phaseTimer),
								bigText1 = false,
								bigText2 = phaseTimer.Seconds <= BattlePhaseRedTextTime,
							});

							if(phaseTimer.Seconds <= BattleTimerRunningLowTime)
							{
								VoxManager.PlaySound(TimeRunningLowSfx);
								// Zeroing the threshold makes the low-time sound play once,
								// because later ticks in this branch have positive time and no
								// longer match.
								BattleTimerRunningLowTime = 0.0f;
							}
						}
						break;
					case BattlePhase.DuelWaitingBattle:
						break;
					case BattlePhase.Retreat:
					case BattlePhase.Surrender:
						// Counts attacking soldiers still on the field, meaning deployed and not
						// retreated; disposed objects are skipped.
						int retreaters = 0;
						foreach (GameObject go in objectTracker.AttackingSoldiers)
						{
							if (!go.IsDisposed())
							{
								SoldierComponent soldier = go.GetComponent<SoldierComponent>();
								if (soldier.Deployed && !soldier.Retreated)
									++retreaters;
							}
						}

						// The retreat ends when its timer runs out or no soldier is left to
						// retreat.
						if (phaseTimer <= ConstantTime.Zero || retreaters == 0)
						{
							phaseTimer = ConstantTime.Zero;
							if (IsPVPDuel)
							{
								if (CurrentBattlePhase == BattlePhase.Surrender)
								{
									// In a duel, Surrender reports an attacker win with the
									// WinRetreat result. A plain retreat reports LossRetreat
									// through the same call on either client.
									StartResultPhase(true, StrIdLossRetreatMsg, GameTrackingManagerComponent.TrackingAttackResult.WinRetreat);
								}
								else
								{
									if (Scene.Synchronization.IsDefendingClient)
									{
										StartResultPhase(false, StrIdLossRetreatMsg, GameTrackingManagerComponent.TrackingAttackResult.LossRetreat);
									}
									else
									{
										StartResultPhase(false, StrIdLossRetreatMsg, GameTrackingManagerComponent.TrackingAttackResult.LossRetreat);
									}
								}
							}
							else
							{
								StartResultPhase(false, StrIdLossRetreatMsg, GameTrackingManagerComponent.TrackingAttackResult.LossRetreat);
							}
						}
						else if (hud != null)
						{
							// Update retreat timer
							hud.DispatchEvent("UPDATE_BATTLE_TIMER", new
							{
								timerOn = true,
								timerText1Id = RetreatPhaseTimerMsgId,
								timerText2 = FormatTimer(phaseTimer)
							});
						}
						break;
					case BattlePhase.Results:
					case BattlePhase.DuelResults:
						// Results are calculated only while resultsCalculated is false.
						if (!resultsCalculated)
						{
							if (IsPVPDuel)
							{
						CalculateDuelBattleResults();
					}
							else
							{
								CalculateBattleResults();
							}
						}
						// A duel also waits for canDisplayDuelResult. Clearing that flag
						// afterwards keeps the results from showing twice.
						if ((phaseTimer <= ConstantTime.Zero) && (!IsPVPDuel || canDisplayDuelResult))
						{
							phaseTimer = ConstantTime.Zero;
							ShowResults();
							AddRespawnAfterBattle();
							canDisplayDuelResult = false;
						}
						break;
				}
			}

			// A value of -1 means no result is pending. Once the commander's frame passes the
			// pending frame without reaching DuelResults, the battle is forced to end with the
			// stored winner.
			if (IsPVPDuel && pendingShowResultFrameId != -1 && Scene.Commander.FrameId > pendingShowResultFrameId && CurrentBattlePhase != BattlePhase.DuelResults)
			{
				ForceBattleEnd(pendingResultAttackerWins,false,-1);
			}
		}

		[RPC]
		public bool SynchronizationError()
		{
			// If Command declines the call, the error is not shown and false is returned.
			if (!this.Command("SynchronizationError"))
				return false;

			if (hud != null)
			{
				hud.DispatchEventShowLoading(new Pair<string, string>(LocalizationManager.ResolveStringId("menu.BattleSynchronizationErrorTitle"), LocalizationManager.ResolveStringId("menu.BattleSynchronizationError")), false);
				hud.DispatchEvent("HIDE_LOADING_CANCEL_BUTTON", new { });
			}

			// Only a server in a non-duel battle schedules the fallback return to build after 10
			// seconds.
			if (Scene.Synchronization.IsServer && !IsPVPDuel)
			{
				SwitchToBuildPhaseDelay(10);
			}

			return true;
		}

		/// <summary>
		/// Callers do not await this async void method: it waits seconds * 1000 ms and then forces
		/// the battle to end with the attacker winning.
		/// </summary>
		private async void SwitchToBuildPhaseDelay(int seconds)
		{
			await Task.Delay(seconds * 1000);

			ForceBattleEnd(true, false, -1);
			
		}

		public override void OnUpdate()
		{
			base.OnUpdate();
			// This check applies only to clients in a non-duel attack phase whose command flow is
			// not Free.
			if (Scene.Synchronization.CommandFlow != SynchronizationComponent.CommandFlowType.Free && Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack && Scene.Synchronization.IsClient && !IsPVPDuel)
			{
				if (currentBattlePhase != BattlePhase.None && currentBattlePhase != BattlePhase.Fade && currentBattlePhase != BattlePhase.Scout && currentBattlePhase != BattlePhase.Visit)
				{
					// Measures drift as the commander timestamp minus now, against
					// battleStartTimeSpan. Example: with a span of 10s and a current difference of
					// 25s, the drift is 15s, which trips an allowance of 10s.
					if (Math.Abs((Scene.Commander.TimeStamp - DateTime.Now - battleStartTimeSpan).TotalSeconds) > TimeAllowedInBackgroundSec)
					{
						if (Scene.GetGlobalComponent<ProfileComponent>().TutorialCompleted)
						{
							SynchronizationError();
							// Setting the phase to None stops the check from firing again on the
							// next frame.
							currentBattlePhase = BattlePhase.None;
						}
					}
				}
			}
			if (Scene.Synchronization.IsServer && Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack)
			{
				if (currentBattlePhase != BattlePhase.None && currentBattlePhase != BattlePhase.Fade && currentBattlePhase != BattlePhase.Scout && currentBattlePhase != BattlePhase.Visit)
				{
					// The server caps battle length. Resetting the timestamp keeps the end from
					// being scheduled every frame and allows another attempt only after a further
					// full interval.
					if ((DateTime.Now - battleStartTimeStamp).TotalSeconds > MaximumTimeAllowedInBattleSec)
					{
						SwitchToBuildPhaseDelay(1);
						battleStartTimeStamp = DateTime.Now;
					}
				}
			}

			// When every room client reports ready, the ping offset is sent once, guarded by the
			// flag. The start timestamp also resets, which restarts the server's duration cap.
			if (Scene.Synchronization.IsServer && IsPVPDuel && RoomClient.AllClients.Where(X => X.Value.isClientReady).Count()== RoomClient.AllClients.Count && !Scene.Synchronization.IsPVPDuelPingComputed)
			{
				Scene.Synchronization.IsPVPDuelPingComputed = true;
				Scene.Synchronization.SendClientPingTimeOffset();
				battleStartTimeStamp = DateTime.Now;
			}

			// Headless scenes skip all UI work below.
			if (Scene.Headless)
				return;

			this.UpdateScoutingAttackOverlay();
            
			if (hud != null && currentHero != null && healthBarOptions != null)
			{
				HealthComponent healthComp = currentHero.GetComponent<HealthComponent>();
				float ratio = healthComp.Health / healthComp.MaxHealth;
				// The HUD is updated only when the ratio changes.
				if (ratio != currentHealthRatio)
				{
					// Convert.ToInt32 rounds, so a ratio of 0.456 gives 46; the result is capped
					// at 100.
					int textValue = GameMath.Min(Convert.ToInt32(ratio * 100, CultureInfo.InvariantCulture), 100);
					hud.DispatchEvent("UPDATE_HERO_LIFE_PERCENTAGE", new Dictionary<string, object>
					{
						{ "hpLeft", ratio },
						{ "hpLeftString", Ixtarex.Engine.LocalizationManager.FormatString("menu.PercentageFormat", textValue) },
						{ "barColor", ((Color32)healthBarOptions.GetHealthColor(HealthBarOptionsComponent.HealthType.Soldier, ratio)).ToUInt(PixelFormat.A8R8G8B8) }
					});
					currentHealthRatio = ratio;
				}
			}
		}
	}
}
