using Ixtarex.Engine;
using static Ixtarex.Engine.Database;
using Ixtarex.Logs;
using Ixtarex.Sequences;
using Ixtarex.Util;
using Game.Components;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Game
{
	partial class PlayerProfileComponent : PropertyTableComponent
	{
		void PlayerProfileComponent_OnUnlockTroop( object sender, UnlockTroopArgs args )
		{
			UnlockChallengeMissions();
		}

		void PlayerProfileComponent_OnUnlockCard( object sender, UnlockCardArgs args )
		{
			UnlockChallengeMissions();
		}

		public override void OnPostStart()
		{
			base.OnPostStart();

			OnLoadProfile();

			string battleId = "";
			foreach (var info in OldBattlesTrackingInfos)
			{
				// An entry whose raw loot list is empty or of another length is skipped, so only an
				// equal non-empty list counts as a match for the current loot.
				if (info.RawLootedRessources == null || info.RawLootedRessources.Count == 0 || info.RawLootedRessources.Count != LootedResources.Count )
				{
					continue;
				}
				bool sameLoot = true;
				for (int k = 0; k < info.RawLootedRessources.Count; ++k )
				{
					if (info.RawLootedRessources[k] != LootedResources[k])
					{
						sameLoot = false;
						break;
					}
				}
				if (!sameLoot)
				{
					continue;
				}
				battleId = info.BattleId;
				break;
			}
			// Like the loop above, this lookup needs a non-empty raw loot list equal to
			// LootedResources, as well as the chosen battle id.
			GameTrackingManagerComponent.BattleCompletedTrackingInfos firstInfo = OldBattlesTrackingInfos.FirstOrDefault( x => 
				x.RawLootedRessources != null && x.RawLootedRessources.Count > 0  && x.RawLootedRessources.SequenceEqual( LootedResources ) && x.BattleId.Equals( battleId ) );

			bool withinBuildPhase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build;
			if ( withinBuildPhase )
			{
				InitActiveTLEList();
				// Rewards are claimed only on return to the build phase, so they can change
				// resources before this battle's loot is settled below.
				foreach ( var reward in AllBattleRewards.Where( x => x.CanClaim( Scene ) ) )
				{
					reward.Claim( Scene, GameObject );
				}

				var phase = Scene.GetGlobalComponent<PhaseComponent>();
				//for try pvp battle or other battle don't count looted resources
				if( phase.CurrentMissionType == PhaseComponent.MissionType.Build ) 
				{
					var res = Scene.GetGameplay().GetComponent<ResourcesComponent>();
					// Remove the currency amount we paid in a non-attack build phase
					currencyManager.RemoveCurrency( PaidInNonBuildPhase.Concat( currencyManager.ResourcesToCurrency( ResourceAttackCostPaid.ToArray() ) ).ToList() );

					// Add the LootedResources to the res
					for ( int i = 0; i < LootedResources.Count; i++ )
					{
						if ( LootedResources[i] > 0 )
						{
							if ( LastBattleWasPVP )
							{
								// For example, a capacity of 1000 gives a threshold of 500, so
								// looting 501 or more of one resource in a PvP battle triggers the
								// rating.
								int zeroRatingThreshold = ( int )( res.GetResource( (ResourcesComponent.ResourceType)i ).Capacity * 0.5f ); // The equivalent of at least half a storage of that resource was taken so now player can't rate on server
								if ( LootedResources[i] > zeroRatingThreshold )
								{
									GameRating.TryTrigger();
								}
							}

							// Looting beyond capacity does not discard resources but reduces the amount of attackable resources,
							// so only the remaining capacity is looted.
							int lootable = GameMath.Min( LootedResources[i], res.Resources[i].AvailableCapacity );
							// This keeps the amount AddResources returns, so the tracking data
							// below records what was stored rather than what was looted.
							LootedResources[i] = res.AddResources( (ResourcesComponent.ResourceType)i, lootable );
						}
						else if ( LootedResources[i] < 0 )
						{
							// The array has one slot per resource type, and only slot i is set, so
							// a single resource is removed. For example, i = 2 with loot -30
							// removes { 0, 0, 30, 0 }.
							res.RemoveResources( new int[] { i == 0 ? -LootedResources[i] : 0, i == 1 ? -LootedResources[i] : 0, i == 2 ? -LootedResources[i] : 0, i == 3 ? -LootedResources[i] : 0 } );
							// A loss is zeroed after it is charged, so it never counts as loot in
							// the tracking data.
							LootedResources[i] = 0;
						}
					}
					int medalsWon = NumMedals - PreviousNumMedals;
					// Tracking is updated only when the battle gained something. Medals are
					// clamped to zero because the medal count can fall.
					if ( LootedResources.Any( x => x > 0 )
						|| medalsWon > 0 || XPWonDuringBattle > 0 || MapPiecesWonDuringBattle > 0 )
					{
						if ( firstInfo != null )
						{
							firstInfo.LootedRessources = new GameTrackingManagerComponent.BattleLootCollected()
							{
								GameMode = LootLocation,
								ResourcesLooted = LootedResources,
								XPEarned = XPWonDuringBattle,
								MedalsEarned = GameMath.Max( 0, medalsWon ),
								MapPieces = MapPiecesWonDuringBattle
							};
						}
					}
					
					// Per-battle rewards replace the tracked loot entry of the battle with a
					// matching id. Battles without a tracking entry are skipped.
					foreach ( BattleRewards battleReward in RewardsPerBattle )
					{
						GameTrackingManagerComponent.BattleCompletedTrackingInfos oldInfo = OldBattlesTrackingInfos.FirstOrDefault( x => x.BattleId.Equals( battleReward.BattleID ) );
						if ( oldInfo != null )
						{
							oldInfo.LootedRessources = new GameTrackingManagerComponent.BattleLootCollected()
							{
								BattleRewards = battleReward.Rewards
							};
						}
					}

					// These resets make sure the same loot and costs are not settled again on the
					// next return to the build phase.
					LootLocation = GameTrackingManagerComponent.GameMode.BuildPhase;
					LootedResources = new List<int> { 0, 0, 0, 0 };
					ResourceAttackCostPaid = new List<int> { 0, 0, 0, 0 };
					PaidInNonBuildPhase = new List<CurrencyAmount>();
					PreviousNumMedals = NumMedals;

					if ( UnlockedFeatures != UnlockedFeaturesShownInBuildPhase && !Scene.Headless )
					{
						// for some reason in dev, when resuming the game the hud has
						// been destroyed before OnPostStart of other components is called.
						// Take 2 additional frames for safety (2 because 1 frame has just been elapsed )
						shouldStartUnlockedWorldMapFeaturesShownInBuildPhaseFlowDelay = 2;
					}
					// XP is zeroed after it is granted so it is not granted twice.
					if ( XPWonDuringBattle > 0 )
					{
						GainXp( XPWonDuringBattle );
						XPWonDuringBattle = 0;
					}
					UpdateUnlockedWorldMapFeatures();

					// Unhide POIs that are no longer the first POI of the chapter			
					CurrentNeutralPVEs.Where( x => x.Value.Position < 20 ).ForEach( x => x.Value.Position = -1 );
					Opponents.Where( x => x.Position >= 20 ).ForEach( x => x.Position = -1 );
					var groupedOppo = Opponents.GroupBy( x => x.Position );
					// If two opponents share a position, every opponent is released rather than
					// only the duplicates.
					if ( groupedOppo.Any( x => x.Count() >= 2 && x.Key != -1 ) )
						Opponents.ForEach( x => x.Position = -1 );

					// Released targets get new positions only after all releases are done, so a
					// position freed above can be reused.
					CurrentNeutralPVEs.Where( x => x.Value.Position == -1 ).ForEach( x => x.Value.Position = GetRandomFreeWorldMapPosition(true) );
					Opponents.Where( x => x.Position == -1 ).ForEach( x => x.Position = GetRandomFreeWorldMapPosition(false) );
				}
				// Battle state is cleared in every return to the build phase, including mission
				// types that skip the loot settlement.
				profile.ExitBattle = false;
				CurrentTLEId = "";
				CurrentRaidId = "";
				CurrentRevenge = -1;
				if ( string.IsNullOrEmpty( PlayerName ) )
				{
					// relaunch flow to enter the name
					UnlockNotificationComponent unlock = GetComponent<UnlockNotificationComponent>();
					if ( unlock != null )
					{
						if ( hud != null )
						{
							hud.TutorialStepBegin( "ENTER_NAME" );
							// The variable is declared before the handler so the handler can
							// remove itself. It is assigned only after AddEventListener returns
							// the listener.
							Action unsubscribe = null;
							var popupListener = hud.AddEventListener( "ON_ENTER_NAME", new Action<Dictionary<string, object>>( arg =>
							{
								unsubscribe();
								hud.TutorialStepEnd( "ENTER_NAME" );
							} ) );
							unsubscribe = () => hud.RemoveEventListener(popupListener);
						}
						unlock.QueueNonSerializablePopupImmediately( "SHOW_ENTERNAME", UnlockNotificationComponent.PopupPriority.EnterName, new Dictionary<string, object> { { "firstTime", true }, { "confirmEvent", "ON_ENTER_NAME" } } );
					}
				}

				sendLastTutorialStepReached = 2; // wait two frames to seen if the tutorial is running
				UnlockChallengeMissions();
				checkUnlockChapterTable();

				if ( TriggeredMapViewOpenedFirstTime )
					TriggeredMapViewClosedFirstTime = true;
			}
			

			// This runs in every phase, not only after returning to the build phase.
			SetInventory( new Dictionary<string, int>( PendingCollection ), true );
		}
		/// <summary>
		/// Every chapter whose required keep level has been reached is unlocked again on each call.
		/// UnlockBeginningOfChapter skips maps that already have progression.
		/// </summary>
		private void checkUnlockChapterTable()
		{
			Table tableChapter;
			if( Database.Tables.TryGetValue( "Chapters", out tableChapter ) )
			{
				int chapNumberField = tableChapter.GetFieldIndex( "ChapterNumber" );
				int keepLeveField = tableChapter.GetFieldIndex( "KeepLevelRequired" );
				if( chapNumberField >= 0 && keepLeveField >= 0 )
				{
					foreach( var row in tableChapter.Rows )
					{
						int chapNumber = Convert.ToInt32( row[chapNumberField], CultureInfo.InvariantCulture );

						int keepLevel = Convert.ToInt32( row[keepLeveField], CultureInfo.InvariantCulture );

						if( KeepLevel >= keepLevel )
						{
							UnlockBeginningOfChapter( chapNumber );
						}
					}
				}
			}

		}

		/// <summary>
		/// Chapters are walked in order. The first chapter with maps always gets its first map.
		/// Each later chapter opens its first map only when the last map of the chapter before it
		/// was won.
		/// </summary>
		private void CheckUnlockPve()
		{
			// remove progression of maps that no longer exist
			var pveMaps = SinglePlayerProgression.Where(x => 
			                                            	singlePlayerMaps.GetPvEMapByName(x.Key) == null).ToList();
			foreach(var x in pveMaps)
			{
				SinglePlayerProgression.Remove(x.Key);
			}

			if (SinglePlayerProgression.Count == 0)
			{
				// unlock first map of first chapter
				var chapterNumber = singlePlayerMaps.GetChapterNumbers().Min();
				var mapInfo = singlePlayerMaps.GetAllMapsByChapter(chapterNumber).FirstOrDefault();
				if (mapInfo != null)
				{
					SinglePlayerProgression[mapInfo.MapFile] = new MapProgression();
					NewlyUnlocked = mapInfo.MapFile;
				}
			}
			// unlock maps in chapters with completed ones
			var noMapInChapterCompleted = true;

			foreach(var chapterNumber in singlePlayerMaps.GetChapterNumbers())
			{
				var mapsInThisChapter = singlePlayerMaps.GetAllMapsByChapter(chapterNumber).ToList();
				if (mapsInThisChapter.Count == 0)
				{
					continue;
				}

				if (noMapInChapterCompleted)
				{
					var mapInfo = mapsInThisChapter.First();
					var mapPath = mapInfo.MapFile;
					// for new chapter, unlock first map
					if (!SinglePlayerProgression.ContainsKey(mapPath))
					{
						SinglePlayerProgression[mapPath] = new MapProgression();
						NewlyUnlocked = mapPath;
					}

					noMapInChapterCompleted = false;
				}

				// find the last map that has been completed
				var idx = -1;
				// For example, with five maps where the one at index 2 is the last won, maps 3, 0
				// and 1 are unlocked, and map 4 stays locked.
				for (var i = mapsInThisChapter.Count - 1; i >= 0; --i)
				{
					MapProgression progress;
					if (SinglePlayerProgression.TryGetValue(mapsInThisChapter[i].MapFile, out progress) && progress.Won)
					{
						idx = i;
						break;
					}
				}
				if (idx != -1)
				{
					var incompleteIndices = new List<int>();
					if (idx + 1 != mapsInThisChapter.Count)
						// don't unlock the boss until others maps are won
						incompleteIndices.Add(idx + 1);
					if (idx != 0)
						// don't unlock maps incorrectly (e.g. if player manage to win boss)
						// won maps should have been unlocked already
						incompleteIndices.AddRange(Enumerable.Range(0, idx));
					foreach (var incompleteIndex in incompleteIndices) 
					{
						var incompleteMapPath = mapsInThisChapter[incompleteIndex].MapFile;

						// for new chapter, unlock first map
						if (!SinglePlayerProgression.ContainsKey(incompleteMapPath))
						{
							SinglePlayerProgression[incompleteMapPath] = new MapProgression();
							NewlyUnlocked = incompleteMapPath;
						}
					}
				}

				MapProgression lastProgress;
				// This decides whether the next chapter's first map is unlocked.
				noMapInChapterCompleted = SinglePlayerProgression.TryGetValue(mapsInThisChapter.Last().MapFile, out lastProgress) && lastProgress.Won;
			}
		}


		void TimeLimitedEvents_OnReceiveEvents( object sender, EventArgs arg )
		{
			if( Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build )
			{
				InitActiveTLEList();
			}
		}

		void AdsComponent_DefeatTimerUpdate( ButtonUpdatedEventArgs args )
		{
			// The handler removes itself, so only the first button update sets the timer.
			AdsComponent.OnVideoAdsButtonUpdatedEvent -= AdsComponent_DefeatTimerUpdate;
			isTimerReady = args.CanShowButton;
			isTimerReadyTimer = 3;
		}

		void RoomClient_ConnectionStateWillChange( object sender, RoomClientComponent.ConnectionState newState )
		{
			if( newState == RoomClientComponent.ConnectionState.AUTHENTICATED )
			{
				var hud = Scene.GetGameplay().GetComponent<HUDComponent>();
				if( hud != null ) hud.DispatchEvent( "HIDE_LOADING", new { } );
			}
		}

		[Scriptable]
		public event EventHandler<ChapterMissionEventArgs> OnChapterMissionUnlock
		{
			add { onChapterMissionUnlock += value; }
			remove { onChapterMissionUnlock -= value; }
		}

		void UnlockBeginningOfChapter( int chapNumber )
		{
			var listChapterNumber = singlePlayerMaps.GetChapterNumbers().ToList();
			// chapNumber is a 1-based position in the ordered list of chapter numbers, so chapter
			// 1 reads index 0. A number outside the list throws.
			var number = listChapterNumber[chapNumber - 1];
			var mapInfo = singlePlayerMaps.GetAllMapsByChapter( number ).FirstOrDefault();
			if( mapInfo != null )
			{
				if( !SinglePlayerProgression.ContainsKey( mapInfo.MapFile ) )
				{
					SinglePlayerProgression[mapInfo.MapFile] = new MapProgression();
					NewlyUnlocked = mapInfo.MapFile;
					if( onChapterMissionUnlock != null )
						onChapterMissionUnlock( this, new ChapterMissionEventArgs {
							Chapter = number,
							Mission = 1
						} );
				}
			}
		}

		void BuildingUpgradeComponent_AnyUpgradeConfirmed( object sender, RoutedEventArgs args )
		{
			UpgradeComponent upgrd = (UpgradeComponent)args.Source;
			GainXp( upgrd.XpGain, upgrd.GameObject );
		}

		void MultiUpgraderComponent_AnyUpgradeConfirmed( object sender, MultiUpgradeManagerComponent.UpgradeConfirmedEventArgs args )
		{
			UpgradeComponent upgrd = args.ActualUpgrader;
			GainXp( upgrd.XpGain, upgrd.GameObject );
		}

		void UpgradeComponent_AnyUpgradeCompleted( object sender, UpgradeCompletedEventArgs args )
		{
			UpgradeComponent upgrd = (UpgradeComponent)args.Source;
			if( upgrd != null )
			{
				KeepComponent keep = upgrd.GetComponent<KeepComponent>();
				if( keep != null )
				{
					if( upgrd.Level == 2 ) //lvl 1 is 0
					{
						IsSuggestedToDownloadHdData = true;
					}

					profile.SaveProfile( false, false );
					UnlockChallengeMissions();
					checkUnlockChapterTable();
					UpdateUnlockedWorldMapFeatures();
				}
			}
		}


		[RPC]
		public bool CommandGainXp( int xp )
		{
			if( !this.CheatCommand( "CommandGainXp", xp ) ) return false;
			GainXp( xp );
			return true;
		}


		/**
		* Granting XP will update the XP bar, play a sound and grant particles that converge
		* to it on impact. An optionally given upgradeObj will help with calculating particle
		* stream positioning. If the object is given, the animation will also return a delay
		* estimation. This delay can be used to synchronize the XP bar animation with the end
		* of the particle flight (e.g. updating XP bar old-new values only when particles hit
		* their target
		*/
		public void GainXp( int xp, GameObject upgradeObj = null )
		{
			xp = UpgradeComponent.applyBonusOnXPFromScene( xp, Scene );
			int xpBefore = XP.Count;
			XP.Count += xp;
			Scene.CRM.ItemAcquired( "Xp" );
			if( xpChanged != null ) xpChanged( this, new ProgressEventArgs {
				OldValue = xpBefore,
				NewValue = XP.Count,
				DelayAnimation = ( upgradeObj != null )
			} );
			// For example, 250 XP with 100 per particle gives 3 particles, capped by
			// MaxParticleCount, or by 1 while the kingdom is boosting. The Max with 1 avoids
			// dividing by zero.
			int particleCount = GameMath.Min( KingdomBoostComponent.IsBoostingKingdom( Scene ) ? 1 : XP.MaxParticleCount, GameMath.CeilInt( ( float )xp / GameMath.Max( XP.CountPerParticle, 1 ) ) );
			if( hud != null && upgradeObj != null && XP.Particle != null )
			{
				if( !string.IsNullOrEmpty( XP.XpParticleSound ) ) VoxManager.PlaySound( XP.XpParticleSound );
				hud.SpawnParticles( new HUDComponent.SpawnInfo {
					ParticleTemplate = XP.Particle,
					Amount = particleCount,
					Position = upgradeObj.WorldPosition,
					SpawnInterval = XP.ParticleSpawnInterval
				} );
			}
		}

		bool IsOldSession( CGameTime.Session x )
		{
			// A session counts as old once it ended more than 24 hours before the commander's
			// current time stamp.
			return ( Scene.Commander.TimeStamp - x.EndTime ) > TimeSpan.FromHours( 24d );
		}

		/// <summary>
		/// Old sessions are merged into one session per calendar day of their end time. Each merged
		/// session starts at midnight and lasts the sum of the durations, so two 30-minute sessions
		/// on one day become 00:00 to 01:00.
		/// </summary>
		void CleanupSessions()
		{
			var oldSessions = Sessions.Where( IsOldSession ).ToList();
			Sessions.RemoveAll( IsOldSession );
			// group old sessions by day
			Dictionary<DateTime, CGameTime.Session> sessionsGroupedByStartDay = new Dictionary<DateTime, CGameTime.Session>();
			foreach( var oldSession in oldSessions )
			{
				var date = oldSession.EndTime.Date;
				if( sessionsGroupedByStartDay.ContainsKey( date ) )
				{
					var combinedSession = sessionsGroupedByStartDay[date];
					// Extending EndTime lengthens the combined session by this session's duration.
					combinedSession.EndTime += oldSession.Duration.Value;
				}
				else
				{
					CGameTime.Session session = new CGameTime.Session( date );
					session.EndTime = session.StartTime + oldSession.Duration.Value;
					sessionsGroupedByStartDay[date] = session;
				}
			}
			foreach( var s in sessionsGroupedByStartDay )
			{
				Sessions.Add( s.Value );
			}
		}

		void profile_OnSessionEnd( CGameTime.Session gameSession )
		{
			Sessions.Add( gameSession );
			// The total is added before cleanup, so merging sessions never changes the accumulated
			// playtime.
			TotalGameplayTime += ( int )gameSession.Duration.Value.TotalSeconds;
			CleanupSessions();
		}

		public void OnLoadProfile()
		{
			foreach( var tracker in Trackers )
			{
				tracker.Value.Cleanup();
			}
			// Sessions that ended more than seven days ago are dropped outright before the
			// remaining old ones are merged by day.
			Sessions.RemoveAll( x => Scene.Commander.TimeStamp - x.EndTime > new TimeSpan( 7, 0, 0, 0 ) );
			CleanupSessions();
		}
	}
}
