/*
 * Dispatches debug-menu cheat ids for the HUD menu component. ToggleCheat first matches the id
 * against a fixed switch of named cheats. Each cheat reaches into scene, player or gameplay
 * components (profile, vanguard, lobby, guild boat, CRM, redirection links) to change or display
 * state. Ids that a returning case does not consume then pass through an ordered chain of prefix
 * checks. There, parameterised ids such as "Resources::Gold", "BaseLevel:12" or "Rune::Add100::X"
 * are split and forwarded, two of them to ApplyResourcesCheat and ApplyRandomMapCheat. Most
 * handled ids return true; unknown ids, the cases ending in break and several prefix branches end
 * with false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Sequences;

namespace Game
{
	partial class HUDComponent : MenuComponent
	{
		/// <summary>
		/// Maps a cheat id to its action. Exact ids are tried first in the switch, and a case that
		/// returns ends the call there. Case bodies ending in break, and any id the switch does not
		/// know, continue to the prefix chain below. That chain is tested top to bottom, so an id
		/// is routed to the first prefix it starts with. The method returns true for most handled
		/// cheats and false otherwise. That includes the break cases and the EnablePush,
		/// DisablePush, Guild::, Rune::, CreateCard:, redirection: and GiveToken_ branches, which
		/// act but do not return true.
		/// </summary>
		private bool ToggleCheat ( string id )
		{
			/* INTERNAL ONLY - START */

			switch ( id )
			{
				// Flips the account-info flag on the global info bar, then sets the scene GUI
				// enabled state from the bar's Show value as read after the flip.
				case "ToggleAccountInfo":
					{
						var info_bar = Scene.GetGlobalComponent<InfoBarComponent>();

						if ( info_bar != null )
						{
							info_bar.ShowListAccountInfo = !info_bar.ShowListAccountInfo;
						}

						Scene.GUI.Enabled = info_bar.Show;

						return true;
					}

				// The only flag flipped here is the FPS label flag; as above, the GUI enabled
				// state then follows the info bar's Show value.
				case "ToggleGUI":
					{
						var info_bar = Scene.GetGlobalComponent<InfoBarComponent>();

						if ( info_bar != null )
						{
							info_bar.ShowLabelFPS = !info_bar.ShowLabelFPS;
						}

						Scene.GUI.Enabled = info_bar.Show;

						return true;
					}

				// Same pattern on the game info bar, flipping the raid score flag and then copying
				// its Show value to the GUI.
				case "ToggleRaidScore":
					{
						var raid_bar = Scene.GetGlobalComponent<GameInfoBarComponent>();

						if ( raid_bar != null )
						{
							raid_bar.ShowRaidScore = !raid_bar.ShowRaidScore;
						}

						Scene.GUI.Enabled = raid_bar.Show;

						return true;
					}

				case "DisplayPNInfo":
					{
						// Shows the notification object's pretty-printed text through the error
						// dialog path, passing false as the other text-only displays in this
						// method do.
						DispatchEventOnError( new { text = Scene.Notification.ToPrettyString() }, false );
						return true;
					}

				case "ToggleStaticBatching":
					{
						// The static batching, transparent batching and half-resolution 3D cases
						// each invert one flag in place, so invoking the same id twice restores
						// the earlier state.
						Scene.StaticBatchingComponent.Enabled = !Scene.StaticBatchingComponent.Enabled;
						return true;
					}

				case "ToggleTransparentBatching":
					{
						Scene.TransparentBatchingEnable = !Scene.TransparentBatchingEnable;
						return true;
					}

				case "ToggleLowResolution3D":
					{
						GameApplication.Instance.PostProcessManager.HalfRes3D = !GameApplication.Instance.PostProcessManager.HalfRes3D;
						return true;
					}

				// Places and upgrades every missing defensive building at random valid spots.
				// Phase one lists one entry per building that may still be built. Phase two drops
				// each one on a random valid tile. Phase three upgrades built buildings as far as
				// the keep level allows.
				case "BuildCity":
					{
						// Construct a list of all remaining constructions, so we may shuffle them afterwards
						List<int> constructions = new List<int> ( 50 );

						for ( int i = 0; i < constructor.Constructions.Count; ++i )
						{
							GameObject go = constructor.Constructions [ i ];
							BuildingComponent building = go.GetComponent<BuildingComponent>();
							BuildingUpgradeComponent upgrade = go.GetComponent<BuildingUpgradeComponent>();
							int count, max, next;

							// Only prototypes with both a building and an upgrade component, in
							// the Defense, Trap or Barricade category, qualify; other categories
							// are left out.
							if ( building != null && upgrade != null && ( building.BuildingType == BuildingComponent.Category.Defense || building.BuildingType == BuildingComponent.Category.Trap || building.BuildingType == BuildingComponent.Category.Barricade ) )
							{
								// The prototype index is appended once per missing copy. With
								// count 2 and max 5, index i is added three times, so each list
								// entry stands for one building to place. When count already
								// equals max, nothing is added.
								upgrade.GetBuildingCounts( out count, out max, out next );

								for ( int j = 0; j < max - count; ++j )
								{
									constructions.Add ( i );
								}
							}
						}

						// The seed comes from elapsed time. With TotalTime 125.7 s and DeltaTime
						// 0.016 s, the seed is 125 + 16 = 141. FillUpTroops seeds its generator
						// the same way.
						var rnd = new System.Random( (int)Scene.TotalTime.Seconds + (int)(1000 * Scene.DeltaTime.Seconds) );
						var constructions_ordered = constructions.OrderBy( (u) => rnd.Next( ) );

						// Shuffle
						var placement = gameplay.GetComponent<PlacementGridComponent>();
						// World-space origin of the placement field: the minimum tile corner times
						// TileSize, on the ground plane at y = 0.
						var bounds = placement.Field.Bounds;
						var placement_origin = new Vector3 ( bounds.MinX * placement.TileSize, 0.0f, bounds.MinY * placement.TileSize );
						// The spans are max minus min, and the hop below uses span + 1, so tiles
						// on both the min and max rows can be drawn.
						int num_width = bounds.MaxX - bounds.MinX;
						int num_height = bounds.MaxY - bounds.MinY;

						for ( int idx = 0; idx < constructions.Count; ++idx )
						{
							// proto, read from the prototype list, is used for the validity test.
							// generation_index picks the template to instantiate; both come from
							// the same list entry.
							var proto = constructor.Constructions [ constructions [ idx ] ].GetComponent<BuildingComponent>();
							int generation_index = constructions [ idx ];
							// Draws one random tile from the application-wide generator, not rnd.
							// Example: width 10, height 8 and draw 257 give x = 257 % 11 = 4 and y
							// = (257 / 11) % 9 = 23 % 9 = 5. That is tile (4, 5) from the origin,
							// scaled by TileSize.
							System.Func<Vector3> hop = () =>
							{
								int randomized_index = GameApplication.RandomNumberGenerator.Next( );
								int x = randomized_index % ( num_width + 1 );
								int y = ( randomized_index / ( num_width + 1 ) ) % ( num_height + 1 );

								return placement_origin + new Vector3 ( x * placement.TileSize, 0.0f, y * placement.TileSize );
							};

							var random_location = hop();
							int retry_count = 0;
							// Keeps redrawing until the prototype accepts the spot. After just
							// over a thousand failed draws, the whole cheat returns true at once.
							// Buildings not yet placed are then skipped, and the upgrade pass
							// below does not run.
							while ( !proto.IsPositionValid( random_location ) )
							{
								random_location = hop();
								if ( retry_count++ > 1000 )
								{
									return true;
								}
							}

							// Instantiates the template at the chosen spot under the scene root,
							// then passes the new building to DebugWasBuilt before the next entry
							// is handled.
							GameObject go = Scene.Root.AddGameObject( constructor.ConstructionTemplates[generation_index], random_location, null, null, default( CreateOptions ), null );
							BuildingComponent building = go.GetComponent<BuildingComponent>();

							constructor.DebugWasBuilt( building );
						}

						// The upgrade pass covers every active built building, not only those
						// placed above. Each is raised one level at a time until it reaches
						// HighestLevel or CanUpgrade with KeepLevelRequired refuses. Buildings
						// without an upgrade component give null and are skipped by the null
						// check.
						foreach ( BuildingUpgradeComponent upgrade in Scene.EnumerateActiveComponents<BuildingComponent>().Where( ( x ) => x.IsBuilt ).Select( ( x ) => x.GetComponent<BuildingUpgradeComponent>() ) )
						{
							while ( upgrade != null && upgrade.Level < upgrade.HighestLevel && upgrade.CanUpgrade ( UpgradeConditions.KeepLevelRequired ) )
							{
								upgrade.Level += 1;
							}
						}

						return true;
					}

				case "TestTrack":
					{
						// Sends one disconnect tracking event of the connection-lost kind; nothing
						// happens if the tracking component is missing.
						var global_tracking_component = Scene.GetGlobalComponent<GlobalTrackingComponent>();

						if ( global_tracking_component != null )
						{
							global_tracking_component.TrackDisconnectAction ( GlobalTrackingComponent.DisconnectAction.CLIENT_INTERNET_CONNECTION_LOST );
						}

						return true;
					}

				case "EnterBackground":
					{
						// Invokes the application instance's OnEnterBackground directly from the
						// menu.
						GameApplication.Instance.OnEnterBackground();
						return true;
					}

				case "SaveProfile":
					{
						var profile_comp = Scene.GetGlobalComponent<ProfileComponent>();
						profile_comp.CheatSaveProfile( false, false );
						return true;
					}

				case "SetPvPStarsToZero":
					{
						// The PvP star and chest cases below each call one cheat method on the
						// player's star-chest component. They expect a player with that component
						// to exist.
						Scene.GetPlayer( false ).GetComponent<PvPStarChestRewardComponent>().CheatSetStarsToZero();
						return true;
					}

				case "SetPvPStarsToMaxMinusOne":
					{
						Scene.GetPlayer( false ).GetComponent<PvPStarChestRewardComponent>().CheatSetStarsToMaxMinusOne();
						return true;
					}

				case "SetPvPStarsToMax":
					{
						Scene.GetPlayer( false ).GetComponent<PvPStarChestRewardComponent>().CheatSetStarsToMax();
						return true;
					}

				case "ResetPvPChestToOldChest":
					{
						Scene.GetPlayer( false ).GetComponent<PvPStarChestRewardComponent>().CheatResetPvPChestToOldChest();
						return true;
					}

				case "ResetPvPChestToNewChest":
					{
						Scene.GetPlayer( false ).GetComponent<PvPStarChestRewardComponent>().CheatResetPvPChestToNewChest();
						return true;
					}

				case "ResetPvPChestToCooldown":
					{
						Scene.GetPlayer( false ).GetComponent<PvPStarChestRewardComponent>().CheatResetPvPChestToCooldown();
						return true;
					}

				case "ResetPvPChestToFirstLaunch":
					{
						Scene.GetPlayer( false ).GetComponent<PvPStarChestRewardComponent>().CheatResetPvPChestToFirstLaunch();
						return true;
					}

				case "ShowRateMePopup":
					{
						// Raises the rate-me popup event with no payload.
						DispatchEvent( "SHOW_RATE_ME_POPUP", null );
						return true;
					}

				case "StartRecording":
					{
						// The recording cases forward straight to the static recording manager.
						RecordingManager.StartRecording();
						return true;
					}

				case "StartRecordingWithMicro":
					{
						RecordingManager.StartRecordingWithMicro();
						return true;
					}

				case "StopRecording":
					{
						RecordingManager.StopRecording();
						return true;
					}

				case "UpdateResourcesHUD":
					{
						// Refreshes the resource display through the gameplay object's resources
						// component, skipped when that component is absent.
						var gameplay_resource_component = gameplay.GetComponent<ResourcesComponent>();

						if ( gameplay_resource_component != null )
						{
							gameplay_resource_component.UpdateHUD ( false, false );
						}

						return true;
					}

				case "ResetOpponents":
					{
						// The opponent and neutral PvE resets go through the player's profile
						// component and are skipped when no player exists.
						var player = Scene.GetPlayer( false );
						if ( player != null )
						{
							player.GetComponent<PlayerProfileComponent>().ResetOpponents();
						}

						return true;
					}

				case "ResetNeutralPvE":
					{
						var player = Scene.GetPlayer( false );
						if ( player != null )
						{
							player.GetComponent<PlayerProfileComponent>().ResetNeutralPvEs();
						}

						return true;
					}

				case "ReduceOpponentExpiration":
					{
						var player = Scene.GetPlayer( false );
						if ( player != null )
						{
							player.GetComponent<PlayerProfileComponent>().ReduceOpponentExpiration();
						}

						return true;
					}

				case "Desync":
					{
						// A voluntary desync is requested only when the global profile component
						// exists.
						var profile_comp = Scene.GetGlobalComponent<ProfileComponent>();
						if ( profile_comp != null )
							profile_comp.DoVoluntaryDesync();
						return true;
					}

				case "FindRoom":
					{
						var vanguard_component = Scene.GetPlayer( false ).GetComponent<VanguardComponent>();
						if ( vanguard_component != null )
						{
							// Searches random lobby rooms on the vanguard component's current live
							// PvP matchmaking channel. The two targeted searches below pass the
							// room matcher from the application arguments instead.
							Scene.GetGlobalComponent<ProfileComponent>().LobbyFindRooms( LobbyComponent.LobbyRoomType.Random, vanguard_component.LivePVPMatchmakingChannel );
						}
						return true;
					}

				case "FindNeedAttackerRoom":
					{
						var vanguard_component = Scene.GetPlayer( false ).GetComponent<VanguardComponent>();
						Scene.GetGlobalComponent<ProfileComponent>().LobbyFindRooms( LobbyComponent.LobbyRoomType.NeedAttacking, GameApplication.Instance.Args.LivePVPRoomMatcher );
						return true;
					}

				case "FindNeedDefenderRoom":
					{
						var vanguard_component = Scene.GetPlayer( false ).GetComponent<VanguardComponent>();
						Scene.GetGlobalComponent<ProfileComponent>().LobbyFindRooms( LobbyComponent.LobbyRoomType.NeedDefending, GameApplication.Instance.Args.LivePVPRoomMatcher );
						return true;
					}

				case "IncreaseLivePVPmatchmakingChannel":
					{
						var vanguard_component = Scene.GetPlayer( false ).GetComponent<VanguardComponent>();
						if ( vanguard_component != null )
						{
							// The channel steps up by one from its current value; the reset case
							// below puts it back to 1, not 0.
							vanguard_component.SetLivePVPMatchmakingChannel( vanguard_component.LivePVPMatchmakingChannel + 1 );
						}

						return true;
					}

				case "ResetLivePVPmatchmakingChannel":
					{
						var vanguard_component = Scene.GetPlayer( false ).GetComponent<VanguardComponent>();
						if ( vanguard_component != null )
						{
							vanguard_component.SetLivePVPMatchmakingChannel( 1 );
						}

						return true;
					}

				case "IncreaseVanguardMedals":
					{
						var vanguard_component = Scene.GetPlayer( false ).GetComponent<VanguardComponent>();
						if ( vanguard_component != null )
						{
							// The medal cheats pass a fixed amount: +50, -50, and 0 for the reset
							// case.
							vanguard_component.CheatModifyVanguardMedals( 50 );
						}

						return true;
					}

				case "DecreaseVanguardMedals":
					{
						var vanguard_component = Scene.GetPlayer( false ).GetComponent<VanguardComponent>();
						if ( vanguard_component != null )
						{
							vanguard_component.CheatModifyVanguardMedals( -50 );
						}

						return true;
					}

				case "ResetVanguardmedal":
					{
						var vanguard_component = Scene.GetPlayer( false ).GetComponent<VanguardComponent>();
						if ( vanguard_component != null )
						{
							vanguard_component.CheatModifyVanguardMedals( 0 );
						}

						return true;
					}
				
				case "GetRoomInfo" :
				{
					// The lobby cases each forward to one call on the scene lobby. LaunchGame
					// opens the lobby connection through InitializeConnection.
					Scene.Lobby.GetRoomInfo();
					return true;
				}

				case "FindLobby" :
				{
					Scene.Lobby.FindLobby();
					return true;
				}

				case "LeaveRoom" :
				{
					Scene.Lobby.LeaveRoom();
					return true;
				}

				case "DeleteRoom" :
				{
					Scene.Lobby.DeleteRoom();
					return true;
				}
				
				case "LaunchGame" :
				{
					Scene.Lobby.InitializeConnection();
					return true;
				}

				case "QuitGame" :
				{
					Scene.Lobby.QuitGame();
					return true;
				}

				case "UnlockProgression":
					{
						Scene.GetPlayer( false ).GetComponent<PlayerProfileComponent>().UnlockProgression();
						return true;
					}

				case "CompleteClassicChallenges":
					{
						Scene.GetPlayer( false ).GetComponent<PlayerProfileComponent>().CompleteClassicChallenges();
						return true;
					}
					
					case "PlaytestUnlockProgression":
					{
						// Chains two other cheats through NativeToggleCheat, then marks the
						// player's profile as a playtest profile.
						NativeToggleCheat("UnlockProgression");
						NativeToggleCheat("EnableLoadoutEditor");

						var player = Scene.GetPlayer( false );
						player.GetComponent<PlayerProfileComponent>().IsPlaytest = true;

						return true;
					}

				case "EnableLoadoutEditor":
					{
						var player = Scene.GetPlayer( false );
						// This only turns the troop check off; no case in this method sets it
						// back.
						if ( player != null ) player.GetComponent<PlayerProfileComponent>().DisableTroopCheck = true;
						return true;
					}


				case "CompleteChapter1":
					{
						// The chapter completion cases pass chapter numbers 1 to 3.
						Scene.GetPlayer( false ).GetComponent<PlayerProfileComponent>().CheatCompleteChapter( 1 );
						return true;
					}

				case "CompleteChapter2":
					{
						Scene.GetPlayer( false ).GetComponent<PlayerProfileComponent>().CheatCompleteChapter ( 2 );
						return true;
					}

				case "CompleteChapter3":
					{
						Scene.GetPlayer( false ).GetComponent<PlayerProfileComponent>().CheatCompleteChapter ( 3 );
						return true;
					}

				case "PVPWin99":
					{
						// The battle and defense counters are set to fixed values rather than
						// added to.
						Scene.GetPlayer( false ).GetComponent<PlayerProfileComponent>().SetWonPvPBattles ( 99 );
						return true;
					}

				case "PVPWin999":
					{
						Scene.GetPlayer( false ).GetComponent<PlayerProfileComponent>().SetWonPvPBattles ( 999 );
						return true;
					}

				case "PVPLost49":
					{
						Scene.GetPlayer( false ).GetComponent<PlayerProfileComponent>().SetLostPvPBattles ( 49 );
						return true;
					}

				case "DefensesWon99":
					{
						Scene.GetPlayer( false ).GetComponent<PlayerProfileComponent>().SetSuccessfulDefenses ( 99 );
						return true;
					}

				case "DefensesWon999":
					{
						Scene.GetPlayer( false ).GetComponent<PlayerProfileComponent>().SetSuccessfulDefenses ( 999 );
						return true;
					}

				case "StolenGold999999":
					{
						// Each stolen-resource total is set to 999999 for its resource type.
						Scene.GetPlayer( false ).GetComponent<PlayerProfileComponent>().SetStolenResources( ResourcesComponent.ResourceType.Gold, 999999 );
						return true;
					}

				case "StolenWood999999":
					{
						Scene.GetPlayer( false ).GetComponent<PlayerProfileComponent>().SetStolenResources( ResourcesComponent.ResourceType.Wood, 999999 );
						return true;
					}

				case "StolenStone999999":
					{
						Scene.GetPlayer( false ).GetComponent<PlayerProfileComponent>().SetStolenResources( ResourcesComponent.ResourceType.Stone, 999999 );
						return true;
					}

				case "StolenIron999999":
					{
						Scene.GetPlayer( false ).GetComponent<PlayerProfileComponent>().SetStolenResources( ResourcesComponent.ResourceType.Iron, 999999 );
						return true;
					}

				case "RandomLootChest":
					{
						// Creates a random loot chest for the profile's current keep level, tagged
						// with the "BuildPhase" source.
						Scene.GetPlayer( false ).GetComponent<LootChestsComponent>().CheatCreateRandomLootChest( playerProfile.KeepLevel, "BuildPhase" );
						return true;
					}

				case "RandomSilverVanguardChest":
					{
						// The vanguard chest cases differ only in the rarity passed; the Ultimate
						// id maps to the Legendary rarity.
						Scene.GetPlayer( false ).GetComponent<VanguardChestsComponent>().CheatAddVanguardChest( VanguardChestsComponent.VanguardChestRarity.Silver );
						return true;
					}

				case "RandomGoldenVanguardChest":
					{
						Scene.GetPlayer( false ).GetComponent<VanguardChestsComponent>().CheatAddVanguardChest( VanguardChestsComponent.VanguardChestRarity.Gold );
						return true;
					}

				case "RandomUltimateVanguardChest":
					{
						Scene.GetPlayer( false ).GetComponent<VanguardChestsComponent>().CheatAddVanguardChest( VanguardChestsComponent.VanguardChestRarity.Legendary );
						return true;
					}

				case "RandomTutorialVanguardChest":
					{
						Scene.GetPlayer( false ).GetComponent<VanguardChestsComponent>().CheatAddVanguardChest( VanguardChestsComponent.VanguardChestRarity.Tutorial );
						return true;
					}

				case "UnlockFirstVanguardChest":
					{
						// Unlock and collect both act on slot index 0, the first vanguard chest.
						Scene.GetPlayer( false ).GetComponent<VanguardChestsComponent>().UnlockChest( 0 );
						return true;
					}

				case "CollectFirstVanguardChest":
					{
						Scene.GetPlayer( false ).GetComponent<VanguardChestsComponent>().CollectVanguardChest( 0 );
						return true;
					}

				case "FakeActivityFeed":
					{
						Scene.GetPlayer( false ).GetComponent<PlayerProfileComponent>().CheatActivityFeed();
						return true;
					}

				case "ResetDailyRewards":
						// Resets every active daily reward component, not just the first; with
						// none active, nothing happens.
						foreach( DailyRewardComponent cheated in Scene.EnumerateActiveComponents<DailyRewardComponent>() )
						{
							cheated.CheatResetDailyRewards();
						}
						return true;

                case "ResetFreeRuneSatue":
                    {
                        // Only the first active free rune statue is reset, and only if one exists.
                        var freeRuneStatue = Scene.EnumerateActiveComponents<FreeRuneStatueComponent>().FirstOrDefault();
                        if (freeRuneStatue != null)
                        {
                            freeRuneStatue.CheatResetDailyRewards();
                        }
                        return true;
                    }

				case "TestGacha":
					{
						cheatResetGacha ();
						return true;
					}

				case "ShowGiftDialog":
					{
						// Registers a listener for the confirm event whose body is empty, so the
						// answer is received and ignored. It then opens a confirm dialog titled
						// with the localized warning string and a fixed message, passing true so
						// the event type is attached.
						var popupListener = AddEventListener( "CONFIRM_RESET_GIFT", new System.Action<Dictionary<string, object>>( popupResult =>
						{
						} ) );
						
						var subtitle = LocalizationManager.ResolveStringId("menu.GenericLabelWARNING");
						
						DispatchEventOnError ( new { id = subtitle, eventType = "CONFIRM_RESET_GIFT", message = "Bacon" }, true );
						
						return true;
					}

				case "TogglePathfindingGrid":
					{
						// Flips the pathfinding and island grid display on the gameplay
						// pathfinding component.
						var pathfinding = Scene.GetGameplay().GetComponent<GamePathfindingComponent>();
						pathfinding.TogglePathfindingAndIslandGrids();
						return true;
					}

				case "TogglePlacementOverlap":
					{
						// The child's name holds the toggle state. If a "DebugOverlap" child
						// exists, it is destroyed. Otherwise one is created under the root with a
						// DebugPlacementComponent attached.
						var found_debug_object = Scene.Root.GetChildByName( "DebugOverlap" );
						if ( found_debug_object == null )
						{
							var go = Scene.Root.AddGameObject( null, null, null, "DebugOverlap", default( CreateOptions ), null );
							go.AddComponent<DebugPlacementComponent>();		
						}
						else
						{
							found_debug_object.Destroy();
						}

						return true;
					}

				case "ToggleInputDebugging":
					{
						CameraControlsComponent.ToggleInputDebug( Scene );
						return true;
					}

				case "AttackSelf":
					{
						// When no training ground holds troops, the FillUpTroops cheat is
						// requested first. Then the user scene loads in the Attack phase as a PvP
						// mission.
						if ( Scene.EnumerateActiveComponents<TrainingGroundComponent>().Count( ( x ) => !x.Empty ) == 0 )
							NativeToggleCheat("FillUpTroops");

						Scene.GetGlobalComponent<ProfileComponent>().LoadMission ( "Scenes/User.scene", PhaseComponent.Phase.Attack, PhaseComponent.MissionType.PvP, false, "", "" );

						return true;
					}

				case "VanguardBuild" :
				{
					// In a Build mission this switches to the vanguard build phase; from any other
					// mission type it enters plain build mode.
					if( phase.CurrentMissionType == PhaseComponent.MissionType.Build )
						playerProfile.GoToVanguardBuildPhase();
					else
						playerProfile.EnterBuildMode();
					return true;
				}

				case "ResetProfile":
					{
						// The reset runs only through FadeOutWithAction, which receives the reset
						// command as its action. Without a fader manager, the reset does not
						// happen at all.
						var fader_manager = Scene.GetGlobalComponent<FaderManagerComponent>();
						if(fader_manager != null) {
							fader_manager.FadeOutWithAction( Scene.GetGlobalComponent<ProfileComponent>().GetComponent<ProfileComponent>().ResetProfileCommand );
						}
						
						return true;
					}

				case "ResetChallenges":
					{
						Scene.GetPlayer( false ).GetComponent<PlayerProfileComponent>().ResetChallenges();
						return true;
					}

				case "ClearSentRequest":
					{
						var clan_component = Scene.GetPlayer( false ).GetComponent<ClanComponent>();
						// Deletes the player's pending guild requests through the clan component.
						clan_component.DeletePendingRequestsCommand();
						return true;
					}

				case "FillUpTroops":
					{
						// Random for shuffling
						var rnd = new System.Random( (int)Scene.TotalTime.Seconds + (int)(1000 * Scene.DeltaTime.Seconds) );

						// Find training grounds and troops, we'll add troops randomly
						var all_grounds = TrainingGroundComponent.GetTroopTrainingGrounds( Scene ).ToList();
						// all_heroes holds the hero podiums, while all_heros below holds the hero
						// type infos; the names are close, but the lists are different.
						var all_heroes = Scene.EnumerateActiveComponents<HeroPodiumComponent>().ToList();
						var all_players = Scene.GetGameplay();
						var types = all_players.GetComponent<TroopsTypeComponent>();
						// A shuffled permutation of the troop type indices 0 to NumTroops - 1.
						var troop_generator = Enumerable.Range( 0, types.NumTroops ).OrderBy( (x) => rnd.Next() ).ToList();
						var all_heros = types.HeroInfos.ToList();

						int index = 0;
						foreach ( var grounds in all_grounds )
						{
							// A ground is refilled with its saved soldier type when it has one.
							// Otherwise it takes the next permutation entry, wrapping by modulo.
							// With NumTroops 4 and permutation [2, 0, 3, 1], free grounds get 2,
							// 0, 3, 1, and a fifth gets 2 again.
							if ( grounds.CurrentSoldierType != -1 ) // spawning more than one type of troop is problematic, but if the selection is saved, we can do it
								grounds.DebugAddTroops( grounds.CurrentSoldierType );
							else
								grounds.DebugAddTroops( troop_generator[ index++ % types.NumTroops ] );
						}

						// Each podium's training ground gets one hero id picked by rnd.Next(0,
						// Count), which ranges over 0 to Count - 1.
						foreach ( var ground in all_heroes )
							ground.GetComponent <TrainingGroundComponent>().DebugAddTroops ( all_heros[ rnd.Next( 0, all_heros.Count ) ].Id );
						   
						return true;
					}

				case "KeepMaxLevel":
					{
						var castle = Scene.EnumerateActiveComponents<BuildingComponent>().FirstOrDefault( ( x ) => x.IsMainBuilding );
						// Assigns level 20 to the main building's upgrade component.
						castle.GetComponent<UpgradeComponent>().Level = 20;
						return true;
					}

				case "UpgradeSelectedToMax":
					{
						// The upgrade-to-max and reset-level cases act on the build-phase
						// controls' current target; with no target or no upgrade component,
						// nothing changes. Both end with break, so the id passes through the
						// prefix chain and the call returns false.
						var building = Scene.GetGameplay().GetComponent<BuildPhaseControlsComponent>().TargetObject;

						if ( building != null )
						{
							var upgrade_component = building.GetComponent<UpgradeComponent>();

							if( upgrade_component != null )
								upgrade_component.CheatUpgradeToMax();
						}

						break;
					}

				case "ResetSelectedLevel":
					{
						var building = Scene.GetGameplay().GetComponent<BuildPhaseControlsComponent>().TargetObject;

						if ( building != null )
						{
							var upgrade_component = building.GetComponent<UpgradeComponent>();

							if ( upgrade_component != null )
								upgrade_component.CheatResetLevel();
						}

						break;
					}

				case "ShowCredential":
					{
						// Shows the room credential, data center and client id in one text popup,
						// separated by line breaks.
						DispatchEventOnError ( new { text = "Credential: " + Scene.RoomClient.Credential + "\nDatacenter: " + Scene.CRM.GetDataCenter() + "\nClient Id: " + Scene.CRM.GetClientId() }, false );
						return true;
					}

				case "SetChannel":
					{
						// Raises the matchmaking channel by one from the profile's current value;
						// ResetChannel sets 0.
						Scene.GetGlobalComponent<ProfileComponent>().SetChannel( playerProfile.MatchmakingChannel + 1 );
						return true;
					}

				case "ResetChannel":
					{
						Scene.GetGlobalComponent<ProfileComponent>().SetChannel ( 0 );
						return true;
					}

				case "Add100Medals":
					{
						// The medal cases add a signed amount of plus or minus 100, 10 or 1.
						playerProfile.CommandAddNumMedals( 100 );
						return true;
					}

				case "Sub100Medals":
					{
						playerProfile.CommandAddNumMedals( -100 );
						return true;
					}

				case "Add10Medals":
					{
						playerProfile.CommandAddNumMedals( 10 );
						return true;
					}

				case "Sub10Medals":
					{
						playerProfile.CommandAddNumMedals( -10 );
						return true;
					}

				case "Add1Medal":
					{
						playerProfile.CommandAddNumMedals( 1 );
						return true;
					}

				case "Sub1Medal":
					{
						playerProfile.CommandAddNumMedals( -1 );
						return true;
					}

				case "SaveBotReplay":
					{
						var bot = Scene.GetGlobalComponent<BotClientReplayComponent>();
						if ( bot != null )
						{
							// The folder is created first, which does nothing if it already
							// exists. The file name is the local time formatted yyMMddHHmmss plus
							// ".replay", under BotReplays.
							Directory.CreateDirectory ( "BotReplays" );
							string dir = "BotReplays/" + System.DateTime.Now.ToString ( "yyMMddHHmmss" ) + ".replay";
							var replay = bot.SaveReplay();
							bot.SaveReplayToFile ( dir );
						}

						return true;
					}

				case "ResetTLEs":
				{
					playerProfile.ResetAllTLEs();
					return true;
				}

				case "ResumeGame":
				{
					playerProfile.OnResumeGame( true );
					return true;
				}

				case "IAPRedirection":
				{
					// Each redirect case builds a fixed JSON object whose raw_link names the
					// destination and hands it to RedirectionHandler. The redirection: prefix
					// branch below builds the same shape from a free-form id.
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"show_build_menu:defense\"}") );
					return true;
				}


				case "IAPPurchaseRedirection":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"iap:chest_of_gems\"}") );
					return true;
				}

				case "RedirectWorldMap":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"world_map\"}") );
					return true;
				}

				case "RedirectChapter1":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"pve_map:1\"}") );
					return true;
				}

				case "RedirectChapter2":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"pve_map:2\"}") );
					return true;
				}

				case "RedirectGoldStorage":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"show_build_menu:economy:gold_storage\"}") );
					return true;
				}

				case "RedirectGate":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"show_build_menu:support:gate\"}") );
					return true;
				}

				case "RedirectStoneMine":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"show_build_menu:economy:stone_mine\"}") );
					return true;
				}

				case "RedirectSpikeTrap":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"show_build_menu:defense:spike_trap\"}") );
					return true;
				}
				
				case "RedirectBarricades":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"show_build_menu:defense:barricades\"}") );
					return true;
				}

				case "RedirectCannonTower":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"show_build_menu:defense:cannon_tower\"}") );
					return true;
				}

				case "RedirectWorkshop":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"show_build_menu:support:workshop\"}") );
					return true;
				}

				case "RedirectHeroesAltar":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"show_build_menu:support:heroes_altar\"}") );
					return true;
				}

				case "RedirectBarracks":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"show_build_menu:support:barrack\"}") );
					return true;
				}

				case "RedirectBuildCardCrafter":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"show_build_menu:support:card_crafter\"}") );
					return true;
				}

				case "RedirectCardCrafter":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"menu_cardCrafting\"}") );
					return true;
				}

				case "RedirectLeaderboards":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"menu_leaderboards\"}") );
					return true;
				}

				case "RedirectDeck":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"menu_deck\"}") );
					return true;
				}

				case "RedirectAchievements":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"menu_achievements\"}") );
					return true;
				}

				case "RedirectSupport":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"show_build_menu:support\"}") );
					return true;
				}

				case "RedirectKeep":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"keep\"}") );
					return true;
				}
				
				case "RedirectTLE":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"menu_guild_tle\"}") );
					return true;
				}

				case "RedirectTavern":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"menu_gatcha\"}") );
					return true;
				}

				case "RedirectExtras":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"show_build_menu:extras\"}") );
					return true;
				}

					case "ClearTLE":
					{
						// Clears the player's TLEs through the profile component.
						Scene.GetPlayer ( false ).GetComponent<PlayerProfileComponent> ().ClearTLEs ();
						return true;
					}

				case "RedirectHeroPodium":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"hero_podium\"}") );
					return true;
				}

				case "RedirectCrystalNorth":
					{
						RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString( "{\"raw_link\" : \"crystal_raid:north\"}" ) );
						return true;
					}

				case "ChangeToNoaDc":
					{
						// The data center cases pass a code and region pair to the CRM.
						Scene.CRM.SetDataCenter( "noa", "CA");
						return true;
					}

				case "ChangeToApaDc":
					{
						Scene.CRM.SetDataCenter( "apa", "HK");
						return true;
					}

				case "ChangeToChnDc":
					{
						Scene.CRM.SetDataCenter( "chn", "CN");
						return true;
					}

				case "ChangeToMdcDc":
					{
						Scene.CRM.SetDataCenter( "mdc", "CA");
						return true;
					}

				case "ShowCRMTags":
				{
					// Appends every CRM tag followed by a newline; an empty tag array shows an
					// empty text.
					string tagsSTR = "";
					string[] tags =  Scene.CRM.Tags;
					for (int f = 0; f < tags.Length; ++f){
						string tag = tags[f];
						tagsSTR = tagsSTR + tag + "\n";
					}
					DispatchEventOnError ( new { text = tagsSTR }, false );
					return true;
				}
				
				case "RefreshCRMConfig" :
					{
						// Reloads CRM data through the global profile component.
						Scene.GetGlobalComponent<ProfileComponent>().RefreshCRMData();
						return true;
					}

				case "GetCRMInfos":
					{
						DispatchEventOnError ( new { text = Scene.CRM.GetCRMInfos () }, false );
						return true;
					}

				case "RedirecToBuyBoostKingdomPack":
					{
						RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString( "{\"raw_link\" : \"iap:Kingdom_Promo\"}" ) );
						return true;
					}

				case "About":
				{
					// Pushes the about menu by name.
					DispatchEvent( "PUSH_MENU", new { name = "menu_about" } );
					return true;
				}

				case "EnableSpdUp":
				{
					// The timer-skip cheat is switched on and off through the global profile
					// component.
					Scene.GetGlobalComponent<ProfileComponent>().EnableCheatSkipTimer ( true );
					return true;
				}
				
				case "DisableSpdUp":
				{
					Scene.GetGlobalComponent<ProfileComponent>().EnableCheatSkipTimer ( false );
					return true;
				}

				case "TestRateMe":
				{
					MenuManager.IGBShowRating();
					return true;
				}
				case "TestEULA":
				{
					MenuManager.IGBShowEula();
					return true;
				}
				case "GiveStatue":
				{
					var player = Scene.GetPlayer(false);
					var chests = player.GetComponent<LootChestsComponent>();
					// Builds one reward of a fixed statue id and adds it as a normal loot chest
					// from the "BuildPhase" source.
					chests.AddLootChestWithRewardList(Reward.CreateRewards(1, "Statue_Special07", "", Reward.FromType.Loot, Scene, null).ToList(), "BuildPhase", LootChestsComponent.LootChestType.Normal, true, true, null, null);
					return true;
				}

				case "GetSocialDisplayName" :
				{
					DispatchEventOnError ( new { text = "Social display name : " + Scene.Social.GetSocialDisplayName() }, false );
					return true;
				}			

				case "SendFacebookGameInvitation":
				{
					Scene.Friends.SendFacebookGameRequest();
					return true;
				}			

				case "ShowConflictPopUp":
				{
					// Two fixed sample save summaries stand for the local and the cloud profile.
					// Their gold, wood, medals and engineers differ, so each side of the conflict
					// popup shows different values.
					string local = "{  \"displayName\" : \"d2luMzJfbDsAAI9hAABhAAAAO+UAAA==\",   \"gameData\" : {\t  \"modified\" : \"2015-03-03 19:57:23Z\",\t  \"snapshot\" : {\t\t \"Cards\" : 0,\t\t \"Engineers\" : 5,\t\t \"Gem\" : 35,\t\t \"Gold\" : 508,\t\t \"Iron\" : 0,\t\t \"NumMedals\" : 600,\t\t \"PlayerLevel\" : 1,\t\t \"PlayerName\" : \"totoo\",\t\t \"Stone\" : 0,\t\t \"Wood\" : 334\t  }   }}";
					string cloud = "{  \"displayName\" : \"Sample Player\",   \"gameData\" : {\t  \"modified\" : \"2012-02-04 18:22:57Z\",\t  \"snapshot\" : {\t\t \"Cards\" : 0,\t\t \"Engineers\" : 0,\t\t \"Gem\" : 35,\t\t \"Gold\" : 430,\t\t \"Iron\" : 0,\t\t \"NumMedals\" : 540,\t\t \"PlayerLevel\" : 1,\t\t \"PlayerName\" : \"bibi\",\t\t \"Stone\" : 0,\t\t \"Wood\" : 123\t  }   }}";
					ShowFederationConflictPopUp ( local, cloud );
					return true;
				}

				case "ShowSocialConflictPopup" :
				{
					string localData = "{  \"displayName\" : \"d2luMzJfbDsAAI9hAABhAAAAO+UAAA==\",   \"gameData\" : {\t  \"modified\" : \"2015-03-03 19:57:23Z\",\t  \"snapshot\" : {\t\t \"Cards\" : 0,\t\t \"Engineers\" : 5,\t\t \"Gem\" : 35,\t\t \"Gold\" : 508,\t\t \"Iron\" : 0,\t\t \"NumMedals\" : 600,\t\t \"PlayerLevel\" : 1,\t\t \"PlayerName\" : \"totoo\",\t\t \"Stone\" : 0,\t\t \"Wood\" : 334\t  }   }}";
					string cloudData = "{  \"displayName\" : \"Sample Player\",   \"gameData\" : {\t  \"modified\" : \"2012-02-04 18:22:57Z\",\t  \"snapshot\" : {\t\t \"Cards\" : 0,\t\t \"Engineers\" : 0,\t\t \"Gem\" : 35,\t\t \"Gold\" : 430,\t\t \"Iron\" : 0,\t\t \"NumMedals\" : 540,\t\t \"PlayerLevel\" : 1,\t\t \"PlayerName\" : \"bibi\",\t\t \"Stone\" : 0,\t\t \"Wood\" : 123\t  }   }}";
					// The same two samples are wrapped as {"data": {"local": ..., "cloud": ...}}
					// for the social conflict object.
					string jsonData = "{\"data\" : { \"local\" : " + localData + ", \"cloud\" : " + cloudData + " }}";
					var conflictObject = new global::Ixtarex.Engine.SocialComponent.SocialConflictObject( true, jsonData );
					ShowSocialConflictPopup ( conflictObject );
					return true;
				}

				case "NormalDesyncLeaderboard":
				{
					// The three leaderboard desync cases store 1, 2 or 0 in DesyncLeaderboard.
					playerProfile.DesyncLeaderboard = 1;
					return true;

				}

				case "LivePVPDesyncLeaderboard":
				{
					playerProfile.DesyncLeaderboard = 2;
					return true;
				}

				case "NoDesyncLeaderboard":
				{
					playerProfile.DesyncLeaderboard = 0;
					return true;
				}
				case "TestQAAutomation":
				{
					return true;
				}
                case "TestPing":
                {
                    // Only sets the testPing field.
                    testPing = true;
                    return true;
                }
				case "EnableGamepadController":
				{
					// Sets the gamepad connected flag to the opposite of its current value.
					InputManager.SetGamePadConected(!InputManager.IsGamePadConected());
					return true;
				}
				case "GuildResetRequestTimer":
				{
					var boat = Scene.EnumerateActiveComponents<GuildBoatComponent>().FirstOrDefault();
					// Resets the request timer of the first active guild boat.
					boat.ResetRequestTimer();
					return true;
				}
				case "GuildRequestTroops":
				{
					var boat = Scene.EnumerateActiveComponents<GuildBoatComponent>().FirstOrDefault();
					if (boat != null)
					{
						// Footmen ("Unit01") are requested only when the warship is empty and the
						// request timer allows it. Each other outcome shows a message, either as a
						// localization key or as raw text.
						if (boat.IsWarshipEmpty)
						{
							if(boat.CanRequestTroops)
							{
								boat.RequestTroops("Unit01");
								ShowErrorMessage("Requested footmen");
							}
							else
							{
								ShowErrorMessage("menu.GuildTroopTimerMsg");
							}
						}
						else
						{
							ShowErrorMessage("menu.GuildBattleCampFullTxt");
						}
					}

					
					return true;
				}
				case "GuildDonateTroops":
				{
					// Donates troops from a full footman training ground to the player's own entry
					// in the guild member list.
					var player = Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>();
					var boat = Scene.EnumerateActiveComponents<GuildBoatComponent>().FirstOrDefault();

					if (player != null && boat != null)
					{
						var clanComponent = player.GetComponent<ClanComponent>();
						var types = Scene.GetGameplay().GetComponent<TroopsTypeComponent>();
						// Picks the first soldier info whose code name starts with "Unit01", then
						// the first "Building02" training ground that is full at that unit's
						// level.
						TroopsTypeComponent.TroopInfos footman = types.SoldierInfos.FirstOrDefault(x =>x.UnitCodeName.StartsWith("Unit01"));
						TrainingGroundComponent foot = Scene.EnumerateActiveComponents<BuildingComponent>().Where(x =>x.BuildingName == "Building02").Select(x=> x.GetComponent<TrainingGroundComponent>()).FirstOrDefault(x => x.IsTrainingGroundFull(footman.Level));

						if (foot != null && clanComponent.HasGuild())
						{
							var members = clanComponent.GetMemberList();
							if (members != null)
							{
								string playerCredential = player.AccountId;
								var member = members.FirstOrDefault(x => x.AccountId == playerCredential);
								if (member != null)
								{
									// The unit count is the member's requested food divided by
									// unit size, rounded down: 30 food with unit size 4 gives 7.
									int numberToDonate = member.RequestTroops.Food / footman.UnitSize;
									boat.DonateTroops(foot.NodeIndex, numberToDonate, member.AccountId);
									ShowErrorMessage("Donated troops to " + member.Name);
								}
								else
								{
									ShowErrorMessage("menu.GuildDonateExplainShort");
								}
							}
							else
							{
								// A null member list gives a prompt to open the guild warship
								// first.
								ShowErrorMessage("No members, open the guild warship to load the guild members");
							}
						}
						else
						{
							ShowErrorMessage("No Full training ground with footmen to donate");
						}
					}

					return true;
				}

				case "ResetGuildBoat":
				{
					var boat = Scene.EnumerateActiveComponents<GuildBoatComponent>().FirstOrDefault();
					// Resets the first boat's upgrade level and its troop notification.
					boat.GetComponent<UpgradeComponent>().CheatResetLevel();
					boat.ResetTroopsNotification();
					return true;
				}

				case "FillGuildCamp":
				{
					var player = Scene.EnumerateActiveComponents<GuildTrainingGroundComponent>().FirstOrDefault();
					// Fill and clear both act on the first active guild training ground only.
					player.FillGuildCamp();
					return true;
				}

				case "ClearGuildCamp":
				{
					var player = Scene.EnumerateActiveComponents<GuildTrainingGroundComponent>().FirstOrDefault();
					player.ClearGuildCamp();
					return true;
				}	

				case "ToggleActivityCheck":
				{
					var profile = Scene.GetGlobalComponent<ProfileComponent>();
					// Toggles the activity check on the global profile component.
					profile.ToggleActivityCheck();
					return true;
				}	

				case "ResetDonationTimestamp":
				{
					var boat = Scene.EnumerateActiveComponents<GuildBoatComponent>().FirstOrDefault();
					// Resets the donation timestamp only when a guild boat exists.
					if (boat != null)
						boat.ResetDonationTimestamp();
					return true;
				}	
				case "TestIAPLimitation":
				{
					// Sets the cheat limit to one hour after the CRM's unsynchronized timestamp,
					// then starts the limit display.
					cheatLimitation = Scene.CRM.UnsynchronizedTimesamp + TimeSpan.FromHours ( 1 );
					this.StartTimeLimitDisplayed ();
					return true;
				}

				case "GuildTLERedir":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"menu_guild_tle\"}") );
					return true;
				}

				case "RedirectAgeGate":
				{
					RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString("{\"raw_link\" : \"menu_age_gate\"}") );
					return true;
				}

                case "ReturnMonkeyFromMission":
				{
					var monkey = Scene.EnumerateActiveComponents<Goblin>().FirstOrDefault();
					if (monkey != null)
					{
						// Brings the first active Goblin back from its mission, if one exists.
						monkey.CheatReturnFromMission();
					}
					return true;
				}
				case "SpawnMonkeyImmidiately":
				{
					var spawn = Scene.EnumerateActiveComponents<GoblinSpawnLocatorManager>().FirstOrDefault();
					if (spawn != null)
					{
						// Spawns through the first active spawn locator manager, if one exists.
						spawn.CheatSpawnGoblinCommand();
					}
					return true;
				}

				case "ResetIncentivizedAdsTimers":
				{
					var ads = Scene.GetPlayer( false ).GetComponent<AdsProfileComponent>();
					// Resets the incentivized ad timers on the player's ads profile component.
					ads.ResetIncentivizedAdsTimers();
					return true;
				}

				case "ForceEnableGeolocation":
				{
					// Enables geolocation in the tracking manager.
					BITrackingManager.EnableGeoLocator();
					return true;
				}

				case "Applecalypse":
				{
					// Dispatches the welcome screen event with no payload.
					DispatchEvent( "SHOW_UI_WELCOME_SCREEN", null );
					return true;
				}
				
				case "SetSelfAsSponsor":
				{
					// The sponsor cheats each call one method and end with break, so they return
					// false through the prefix chain.
					Scene.GetPlayer( false ).GetComponent<SponsorComponent> ().CheatSetSelfAsSponsor ();			
					break;
				}
				case "ResetSponsor":
				{
					Scene.GetPlayer( false ).GetComponent<SponsorComponent> ().CheatResetSponsor ();
					break;
				}
				case "SendFakeGift":
				{
					Scene.GetPlayer( false ).GetComponent<SponsorComponent> ().CheatSendFakeGift ();
					break;
				}

				case "RemoveHiredArchers":
				{
					var holder = Scene.EnumerateActiveComponents<GateComponent>().FirstOrDefault();
					// Resets hired archers on the first active gate, if one exists.
					if(holder!=null) holder.ResetArchers();
					break;
				}
				case "ShowAnonymousSharingChoicePopupCheat" :
				{
					NativeShowAnonymousSharingChoicePopup();
					break;
				}
				case "ToggleTransferCodeRequestFailureCheat" : 
				{
					// The three anonymous sharing failure toggles are static calls on
					// AnonymousSharing.
					Ixtarex.Engine.AnonymousSharing.ToggleTransferCodeRequestFailureCheat();
					break;
				}
				case "ToggleTransferCodeExpiryCheat" : 
				{
					Ixtarex.Engine.AnonymousSharing.ToggleTransferCodeExpiryCheat();
					break;
				}
				case "ToggleAnonymousSharingFailureCheat" : 
				{
					Ixtarex.Engine.AnonymousSharing.ToggleAnonymousSharingFailureCheat();
					break;
				}
				case "ResetCards":
				{
					var deck = Scene.GetPlayer( false ).GetComponent<CardDeckComponent>();
					// Destroys every card in the player's deck.
					deck.DestroyAllCards();
					break;
				}
				case "CycleObtainedAnonymousTransferCodePopupImplementation":
				{
					// Cycles between 0 and 1: (0 + 1) % 2 = 1, then (1 + 1) % 2 = 0.
					OBTAINED_ANONYMOUS_TRANSFER_CODE_POPUP_IMPLEMENTATION = (OBTAINED_ANONYMOUS_TRANSFER_CODE_POPUP_IMPLEMENTATION + 1) % 2;
					break;
				}
				case "ToggleDisconnectingBeforeAnonymousSharing" : 
				{
					// Flips the instance field for disconnecting before anonymous sharing.
					m_isDisconnectingBeforeAnonymousSharing = !m_isDisconnectingBeforeAnonymousSharing;
					
					break;
				}
			}

			if ( id.StartsWith( "Resources::" ) )
			{
				// The remainder after the prefix is the resource name: "Resources::Gold" yields
				// "Gold".
				string val = id.Substring ( "Resources::".Length );

				return ApplyResourcesCheat ( val );
			}

			else if ( id.StartsWith ( "RandomMap::" ) )
			{
				// Both prefixes are eleven characters long, so this length also strips
				// "RandomMap::": "RandomMap::3" yields "3".
				string val = id.Substring ( "Resources::".Length );

				return ApplyRandomMapCheat ( val );
			}

			else if( id.StartsWith ( "EnablePush" ) )
			{
					var player = Scene.GetPlayer( false ).GetComponent<PlayerProfileComponent>();
					// The text after the prefix is the notification group name: "EnablePushRaid"
					// enables group "Raid", and DisablePush passes false for the same kind of
					// name.
					player.EnableNotificationGroup ( id.Substring("EnablePush".Length), true );
			}
			else if ( id.StartsWith ( "DisablePush" ) )
			{
					var player = Scene.GetPlayer( false ).GetComponent<PlayerProfileComponent>();
					player.EnableNotificationGroup ( id.Substring("DisablePush".Length), false );
			}

			else if( id.StartsWith ( "BaseLevel:" ) )
			{
				// Splits on ':' and parses the second part with invariant culture: "BaseLevel:12"
				// builds a metropolis for level 12. int.Parse throws FormatException on a
				// non-numeric part.
				int keepLevel = int.Parse ( id.Split( ":".ToCharArray() )[1], CultureInfo.InvariantCulture );
				Scene.GetGameplay().GetComponent<KingdomBoostComponent>().BuildAMetropolis ( keepLevel );
				return true;
			}

			else if ( id.StartsWith ( "Guild::" ) )
			{
				var player = Scene.GetPlayer( false ).GetComponent<ClanComponent>();

				switch ( id )
				{
					// Only DestroyZombies is handled here; any other Guild:: id does nothing and
					// returns false.
					case "Guild::DestroyZombies" 	 : player.CheatDestroyZombies(); break;
				}
			}
			else if( id.StartsWith ("Rune::") ) //runeSkillId = "Rune_Skill19"
			{
				var runeComponent = Scene.GetPlayer( false ).GetComponent<RuneComponent>();
				// Splits on "::" and drops empty entries. "Rune::Add100::Rune_Skill19" gives
				// ["Rune", "Add100", "Rune_Skill19"], so op is "Add100" and the skill id is the
				// third part. Add100 gives 100; Reset passes 0.
				string[] runeSkillSplits = id.Split(new string[]{ "::" }, StringSplitOptions.RemoveEmptyEntries);
				string op = runeSkillSplits[1];
				string runeSkillId = runeSkillSplits[2];

				if(op == "Add100")	runeComponent.GiveRune(runeSkillId, 100);
				else if(op == "Reset") runeComponent.ResetRune(runeSkillId, 0);
			}
			else if ( id.StartsWith ( "Raid::" ) )
			{
				// Raid:: ids listed in the switch return from inside it; any other Raid:: id goes
				// on to start a crystal raid mission for the current event.
				var player = Scene.GetPlayer( false ).GetComponent<ClanComponent>();

				uint starsDestroyed = 0;
				bool setTo100 = false;

				switch ( id )
				{
					case "Raid::ShowRaidMenu" :
					{

						// The raid menu opens only while a Forgotten City event is in progress;
						// true is returned either way.
						var cry = Scene.TimeLimitedEvents.GetInProgressEvents<ForgottenCityEvent>().FirstOrDefault();
						if ( cry != null )
						{
							DispatchEvent( "SHOW_CRYSTAL_RAID_MENU", new { eventId = cry.Id } );
						}

						return true;
					}

					case "Raid::ShowRaidMap" :
					{
						// Opens the world map with chapter -1 and region 0.
						DispatchEvent( "SHOW_WORLD_MAP", new { chapter = -1, region = 0 } );
						return true;
					}

					case "Raid::LoseRaid" :
					{
						// The stop-raid cases pass a win flag and a fraction: lose at 0.0, half at
						// 0.5, win at 1.0.
						player.CheatStopRaid( false, 0.0f );
						return true;
					}

					case "Raid::Raid50Percent" :
					{
						player.CheatStopRaid( true, 0.5f );
						return true;
					}

					case "Raid::WinRaid" :
					{
						player.CheatStopRaid( true, 1.0f );
						return true;
					}

					case "Raid::ClearStartRaidTimer" :
					{
						player.CheatClearStartRaidTimer();
						return true;
					}

					case "Raid::UnlockCities" :
					{
						player.CheatUnlockRaidCities();
						return true;
					}

					case "Raid::DestroyCities" :
					{
						player.CheatDestoyRaidCities();
						return true;
					}

					case "Raid::ClearAttackTimer" :
					{
						player.CheatClearAttackRaidMissionTimer();
						return true;
					}

					case "Raid::SetAttackTimer" :
					{
						player.CheatSetAttackRaidMissionTimer();
						return true;
					}
				}

				//get the current crystal event
				ForgottenCityEvent grouped = Scene.TimeLimitedEvents.GetInProgressEvents<ForgottenCityEvent>().FirstOrDefault();
				
				// setTo100 stays false in this method. So whenever the clan has an active raid,
				// the crystal count of that raid's configuration is added to starsDestroyed.
				if(!setTo100)
				{
					//were active, we need to subtract the already destroyed crystals
					if ( player.ClanRaidManager.HasActiveRaid )
					{
						//destroyed so far
						starsDestroyed += (uint)grouped.Configurations[ player.ClanRaidManager.ActiveRaid.ConfigIndex ].Crystals.Count();
					}
				}

				// Starts the mission for the event id with the count as a string; with no active
				// raid, "0" is passed.
				player.NativeStartCrystalRaidMission ( grouped.Id, starsDestroyed.ToString(), false );
				
				return true;
			}
			else if ( id.StartsWith ( "Load:" ) )
			{
				int keepLevel = int.Parse ( id.Split( ":".ToCharArray() )[1], CultureInfo.InvariantCulture );
				// "Load:3" loads level index 3; the same int.Parse rule as BaseLevel applies.
				Scene.LoadLevelFromIndex ( keepLevel, false, false );
				return true;
			}

			else if ( id.StartsWith ( "Tle:" ) )
			{
				// "Tle:abc" starts TLE abc with the flag false, and the ScoutTle branch passes
				// true. "ScoutTle:" does not begin with "Tle:", so the two never collide.
				string tleId = id.Split( ":".ToCharArray() )[1];
				playerProfile.NativeStartTleMission ( tleId, false );
				return true;
			}

			else if ( id.StartsWith ( "ScoutTle:" ) )
			{
				string tleId = id.Split( ":".ToCharArray() )[1];
				playerProfile.NativeStartTleMission ( tleId, true );
				return true;
			}

			else if ( id.StartsWith ( "CreateCard:" ) ) 
			{
				string[] cardData = id.Split( ":".ToCharArray());
				var cardManager = GetComponent<CardManagerComponent>();
				// The card type is the second part. Standard card infos are checked first, so a
				// type in both lists goes only to the standard deck; a type in neither does
				// nothing.
				if( cardManager.StandardCardInfos.FirstOrDefault(x=>x.CardType == cardData[1]) != null )
				{
					CardDeckComponent cardDeck = Scene.GetPlayer( false ) != null ? Scene.GetPlayer( false ).GetComponent<CardDeckComponent>() : null;
					if(cardDeck != null)
					{
						cardDeck.AddCardCheat(cardData[1]);
					}
				}
				else if(cardManager.VanguardCardInfos.FirstOrDefault(x=>x.CardType == cardData[1] ) != null)
				{
					VanguardComponent vanguardCards = Scene.GetPlayer( false ) != null ? Scene.GetPlayer( false ).GetComponent<VanguardComponent>() : null;
					if(vanguardCards != null)
					{
						vanguardCards.AddCardCheat(cardData[1]);
					}
				}
			}
			else if( id.StartsWith ("redirection:") )
			{
				// Doubled braces are literal braces in string.Format: "redirection:world_map"
				// becomes {"raw_link" : "world_map"}.
				string raw_link = string.Format("{{\"raw_link\" : \"{0}\"}}", id.Substring("redirection:".Length));
				RedirectionHandler( Ixtarex.Engine.JsonValue.FromJSONString( raw_link ) );
			}

			else if( id.StartsWith ("GiveToken_") ) {
				// Only "Give" is stripped, so "GiveToken_X" grants 1000 of the token id "Token_X".
				string tokenId = id.Substring("Give".Length);
				var tokenComponent = playerProfile.GetComponent<TokenComponent>();
				if(tokenComponent != null) {
					tokenComponent.CheatGiveTokens(tokenId, 1000);
				}
			}
			
			/* INTERNAL ONLY - END */
			return false;
		}

		/// <summary>
		/// "Gold", "Wood", ... : adds 999999 of that resource, as the stolen-resource cheats set.
		/// </summary>
		private bool ApplyResourcesCheat ( string resourceName )
		{
			ResourcesComponent.ResourceType type;
			// Enum.TryParse is case-sensitive here and also accepts a numeric string. An unknown
			// name returns false, which ToggleCheat returns in turn.
			if ( !Enum.TryParse ( resourceName, out type ) )
				return false;

			// Adds the amount through the gameplay object's resources component.
			Scene.GetGameplay().GetComponent<ResourcesComponent>().AddResources ( type, 999999 );
			return true;
		}

		/// <summary>
		/// Starts the map of the given index from the running random map event.
		/// </summary>
		private bool ApplyRandomMapCheat ( string mapIndex )
		{
			int index;
			// Parses with invariant culture; text that is not an integer returns false without
			// touching the profile.
			if ( !int.TryParse ( mapIndex, NumberStyles.Integer, CultureInfo.InvariantCulture, out index ) )
				return false;

			// The result of StartRandomlyGeneratedMap is passed straight back to ToggleCheat's
			// caller.
			return Scene.GetPlayer( false ).GetComponent<PlayerProfileComponent>().StartRandomlyGeneratedMap ( index );
		}
	}
}
