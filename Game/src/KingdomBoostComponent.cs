/*
 * Runs a kingdom boost that lifts the keep straight to a target level and then places any missing
 * academies, traps and barricades, one per update. UpgradeBaseToKeepLevel does the one-time work:
 * it cancels running upgrades, records the target on the player profile, clears some salvageable
 * resources, raises the keep and grants its XP, raises completion events and blocks unlock popups.
 * It then builds an enumerator that OnConstantUpdate advances until it yields a negative wait.
 * That end step clears the profile target, hides the loading overlay, unblocks popups and may show
 * a level-up popup. A nonzero profile target makes OnPostStart resume the boost after a scene
 * reload in the Build phase.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
	[ComponentAttribute( "Game Specific/Meta/Kingdom Boost", false ), KeepInHeadlessMode( true )]
	public partial class KingdomBoostComponent : Component
	{
		/// <summary>
		/// Counts updates left before the next expansion step; each step reloads it from the
		/// enumerator's yielded value.
		/// </summary>
		int expansionWait = 0;
		/// <summary>
		/// Default boost level, replaced in CRM_DataSet when the CRM config names a KingdomBoost_
		/// bundle.
		/// </summary>
		int kingdomKeepLevel = 12;

		[DoNotSerialize]
		public int KingdomBoostKeepLevel { get { return kingdomKeepLevel; } }

		/// <summary>
		/// Non-null exactly while a boost runs; IsBoostingKingdom reads it, and OnConstantUpdate
		/// sets it to null on finish.
		/// </summary>
		IEnumerator<int> cityExpansion;
		ConstructorComponent constructor = null;
		/// <summary>
		/// Player level when the boost starts, compared at the end to decide whether to show the
		/// level-up popup.
		/// </summary>
		int startLevel;
		PlayerProfileComponent playerProfile = null;
		/// <summary>
		/// Target level reported to tracking when the boost finishes.
		/// </summary>
		int targetKeepLevel = 0;

		public static bool IsBoostingKingdom( Scene scene )
		{
			var kingdomBoost = scene.GetGameplay().GetComponent<KingdomBoostComponent>();
			// False both when the gameplay object has no such component and when no expansion is
			// in progress.
			return kingdomBoost != null && kingdomBoost.cityExpansion != null;
		}

		#region Lifecycle
		public override void OnStart()
		{
			base.OnStart();
			Scene.CRM.OnCRMDataSet += new CRMComponent.CRMDataEvent( CRM_DataSet );
			// Called once directly so config that is already loaded is applied without waiting for
			// the event.
			CRM_DataSet( Scene.CRM );

			// caching some components
			constructor = Scene.GetGameplay().GetComponent<ConstructorComponent>();
			// With no player the profile stays null, and OnConstantUpdate then never advances a
			// boost.
			playerProfile = Scene.GetPlayer( false ) != null ? Scene.GetPlayer( false ).GetComponent<PlayerProfileComponent>() : null;
			if ( playerProfile != null )
			{
				startLevel = playerProfile.Level;
			}

			//we listen for the event that IAP Menu is output
			HUDComponent ourHUD = Scene.GetGameplay().GetComponent<HUDComponent>();
			if ( ourHUD != null )
			{
				ourHUD.AddEventListener( "IAPMENU_ANIMATION_CLOSED", (Action<Dictionary<string, object>>)NativeIAPMenuClosed );
			}
		}

		public override void OnPostStart()
		{
			base.OnPostStart();
			// continue boosting on scene reload
			if ( playerProfile != null && playerProfile.TargetKeepLevel > 0 && Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build )
			{
				UpgradeBaseToKeepLevel( playerProfile.TargetKeepLevel, true );
			}
		}

		public override void OnStop()
		{
			base.OnStop();
			Scene.CRM.OnCRMDataSet -= CRM_DataSet;

			//we stop listenning for the event that IAP Menu is output
			HUDComponent ourHUD = Scene.GetGameplay().GetComponent<HUDComponent>();
			if ( ourHUD != null )
			{
				ourHUD.RemoveEventListener( (Action<Dictionary<string, object>>)NativeIAPMenuClosed );
			}
		}

		public override void OnConstantUpdate()
		{
			base.OnConstantUpdate();

			if ( cityExpansion != null && playerProfile != null )
			{
				// Pre-decrement: a yield of 1 runs the next step on the very next update, so with
				// the initial 0 the first update steps at once.
				if ( --expansionWait <= 0 )
				{
					cityExpansion.MoveNext();
					expansionWait = cityExpansion.Current;
					// A negative yield only comes after every building step, and it ends the
					// boost.
					if ( expansionWait < 0 )
					{
						cityExpansion = null; // finished
						// Clearing the profile target stops OnPostStart from resuming a finished
						// boost.
						playerProfile.TargetKeepLevel = 0;
						if ( !Scene.Headless )
						{
							GameTrackingManagerComponent tracking = Scene.GetPlayer( false ).GetComponent<GameTrackingManagerComponent>();
							if ( tracking != null )
							{
								tracking.OnKingdomBoostEvent( targetKeepLevel, playerProfile.Level, true );
								tracking.TrackProgression();
							}
						}
						HUDComponent ourHUD = Scene.GetGameplay().GetComponent<HUDComponent>();
						UnlockNotificationComponent unlockComp = Scene.GetPlayer( false ).GetComponent<UnlockNotificationComponent>();
						if ( ourHUD != null )
						{
							// Hides the overlay shown by UpgradeBaseToKeepLevel or
							// NativeIAPMenuClosed.
							ourHUD.DispatchEvent( "HIDE_LOADING_PENDING", new { } );
						}
						// The level-up popup only appears if the boost actually changed the player
						// level; popups blocked at the start are always unblocked.
						if ( unlockComp != null )
						{
							unlockComp.SetPopupBlockingImmediately( false );
							if ( playerProfile.Level != startLevel )
							{
								unlockComp.ShowLevelUpPopup( playerProfile.Level );
							}
						}
					}
				}
			}
		}
		#endregion /Lifecycle

		#region Event handlers
		private void NativeIAPMenuClosed( Dictionary<string, object> arg )
		{
			// While a boost runs, closing the IAP menu brings the loading overlay back.
			if ( IsBoostingKingdom( Scene ) )
			{
				HUDComponent ourHUD = Scene.GetGameplay().GetComponent<HUDComponent>();
				ourHUD.DispatchEvent( "SHOW_LOADING_PENDING", new { localisedPendingTextKey = "menu.LoadingState" } );
			}
		}

		void CRM_DataSet( CRMComponent component )
		{
			JsonValue crmCfg = component.RawConfig;
			if ( crmCfg != null )
			{
				// Scans the iap prices for the first bundle item starting with "KingdomBoost_",
				// then stops; the text after the first underscore becomes the level, e.g.
				// "KingdomBoost_15" gives 15.
				foreach ( var item in ((JsonValue)crmCfg["iap"]["prices"]) )
				{
					var bundle = item["bundle"].FirstOrDefault( ( x ) => x.SafeGetValue<string>( "item", "" ).StartsWith( "KingdomBoost_" ) );
					if ( bundle != null )
					{
						kingdomKeepLevel = Convert.ToInt32( bundle["item"].AsString().Split( '_' )[1], System.Globalization.CultureInfo.InvariantCulture );
						break;
					}
				}
			}
		}
		#endregion /Event handlers

		[RPC]
		public bool BuildAMetropolis( int keepLevel )
		{
			// Runs only when the cheat command check passes, and returns false otherwise.
			if ( !this.CheatCommand( "BuildAMetropolis", keepLevel ) )
			{
				return false;
			}

			UpgradeBaseToKeepLevel( keepLevel );
			return true;
		}

		public void UpgradeBaseToKeepLevel( int keepLevel, bool force = false, bool showLoading = false )
		{
			// A request made during a running boost is dropped, not queued.
			if ( IsBoostingKingdom( Scene ) ) return;

			if ( showLoading && !Scene.Headless )
			{
				Scene.GetGameplay().GetComponent<HUDComponent>().DispatchEvent( "SHOW_LOADING_PENDING", new { localisedPendingTextKey = "menu.LoadingState" } );
			}

			this.startLevel = playerProfile.Level;

			var keep = Scene.EnumerateActiveComponents<KeepComponent>().FirstOrDefault();
			if ( keep != null )
			{
				var keepBuilding = keep.GetComponent<BuildingUpgradeComponent>();
				if ( keepBuilding != null )
				{
					// Without force, a keep already at or above the target level makes this a
					// no-op that only hides the loading overlay.
					if ( !force && keepBuilding.Level >= keepLevel )
					{
						HideLoadingIfShown( showLoading );
						return;
					}

					// cancel when there is already upgrading elements

					Scene.EnumerateActiveComponents<UpgradeComponent>().Where( x => x.Upgrading ).ForEach( x =>
					{
						// Running upgrades are cancelled unless the object has a guild boat; a
						// guild boat still at level 0 has its timer skipped instead.
						if ( x.GetComponent<GuildBoatComponent>() == null )
						{
							x.CancelUpgradeImmediately( true );
						}
						else if ( x.Level == 0 ) //new building under construction from push ad
						{
							x.SkipTimerFromSkipGift();
						}
					} );

					int keepStartLevel = keepBuilding.Level;
					targetKeepLevel = keepLevel;
					playerProfile.TargetKeepLevel = keepLevel;
					// The purchased level only ever increases.
					if ( keepLevel > playerProfile.BoostedKingdomLevelPurchased ) playerProfile.BoostedKingdomLevelPurchased = keepLevel;
					if ( !Scene.Headless )
					{
						GameTrackingManagerComponent tracking = Scene.GetPlayer( false ).GetComponent<GameTrackingManagerComponent>();
						if ( tracking != null )
						{
							tracking.OnKingdomBoostEvent( keepStartLevel, playerProfile.Level, false );
						}
					}
					// The iterator body, and so GetBuildableBuildingsId, runs only at the first
					// MoveNext, after the keep has been raised below, so the build counts reflect
					// the boosted keep.
					cityExpansion = ExpandCityStep().GetEnumerator();

					// destroy obstruction from some obstructing resources
					var protectorsToDestroy = Scene.EnumerateActiveComponents<SalvageableResourceComponent>().Where( x => x.KeepLevelRequired <= keepLevel ).ToList();
					// Shuffled with the commander's random so the chosen resources vary from boost
					// to boost.
					protectorsToDestroy = protectorsToDestroy.OrderBy( x => Scene.Commander.Random.Next() ).ToList();
					// Removes (2 * count) / 3 in integer maths: 5 resources remove 3, and 1
					// removes none.
					for ( int i = 0; i < ( 2 * protectorsToDestroy.Count / 3 ); i++ )
					{
						protectorsToDestroy[i].GetComponent<BuildingComponent>().UpdateObstruction( false );
						protectorsToDestroy[i].GameObject.Destroy();
					}

					// momentaneially boost keep level for route creation
					int keepXP = 0;
					// XpGain is read before each increment, so going from level 10 to 12 adds two
					// reads.
					while ( keepBuilding.Level < keepLevel )
					{
						keepXP += keepBuilding.XpGain;
						keepBuilding.Level += 1;
					}
					keepBuilding.ShowUpgradeCompletedEffect();
					playerProfile.GainXp( keepXP, keepBuilding.GameObject );
					// call completed events as route can not be created without them
					var completedData = new UpgradeCompletedEventArgs { UpgradeTime = Scene.Commander.TimeStamp, TimerSkipping = new TimerSkippingInfos(), CompletedWhileAwayFromKingdom = false };
					keepBuilding.RaiseEvent( UpgradeComponent.UpgradeCompletedEvent, completedData );
					keepBuilding.RaiseEvent( BuildingUpgradeComponent.UpgradeConfirmedEvent, new BuildingUpgradeComponent.UpgradeConfirmedEventArgs { TimerSkipping = new TimerSkippingInfos() } );

					// pause unlock message, otherwise it prevents building phase switching to hunting
					var unlockComp = Scene.GetPlayer( false ).GetComponent<UnlockNotificationComponent>();
					if ( unlockComp != null )
					{
						unlockComp.SetPopupBlockingImmediately( true );
					}
				}
				else
				{
					HideLoadingIfShown( showLoading );
				}
			}
			else
			{
				HideLoadingIfShown( showLoading );
			}
		}

		/// <summary>
		/// Uses the same condition as the show at the start of UpgradeBaseToKeepLevel, so a hide is
		/// only sent when a show was.
		/// </summary>
		private void HideLoadingIfShown( bool showLoading )
		{
			if ( showLoading && !Scene.Headless )
			{
				Scene.GetGameplay().GetComponent<HUDComponent>().DispatchEvent( "HIDE_LOADING_PENDING", new { } );
			}
		}

		#region Place buildings
		/// <summary>
		/// Returns the ids of unbuilt buildings in constructor
		/// </summary>
		List<int> GetBuildableBuildingsId()
		{
			// 50 is only the initial capacity.
			List<int> constructables = new List<int>( 50 );
			for ( int id = 0; id < constructor.Constructions.Count; id++ )
			{
				var construction = constructor.Constructions[id];
				var building = construction.GetComponent<BuildingComponent>();
				var upg = construction.GetComponent<BuildingUpgradeComponent>();
				// Only visible academies, traps and barricades with a non-empty category qualify.
				if ( building != null && upg != null && !String.IsNullOrEmpty( building.CategoryNameId ) && building.CategoryNameId != "Hidden" && ( building.BuildingType == BuildingComponent.Category.Academy ||
																											building.BuildingType == BuildingComponent.Category.Trap ||
																											building.BuildingType == BuildingComponent.Category.Barricade ) )
				{
					// Process buildings that are already built
					int builtCount, maxCount, level;
					upg.GetBuildingCounts( out builtCount, out maxCount, out level );

					// Adds the id once per missing instance, e.g. max 3 and 1 built add it twice.
					for ( int i = 0; i < ( maxCount - builtCount ); ++i )
					{
						constructables.Add( id );
					}
				}
			}
			return constructables;
		}

		bool GetValidPositionForBuilding( BuildingComponent building, out Vector3 position )
		{
			var rnd = Scene.Commander.Random;
			var placement = Scene.GetGameplay().GetComponent<PlacementGridComponent>();
			var bounds = placement.Field.Bounds;
			// The grid's minimum corner in world units; random tile indices run from 0 up to but
			// not including the width or height.
			var placementOrigin = new Vector3( bounds.MinX * placement.TileSize, 0, bounds.MinY * placement.TileSize );
			var numWidth = bounds.MaxX - bounds.MinX;
			var numHeight = bounds.MaxY - bounds.MinY;
			// The added half-footprint offset centres the building on its tiles.
			Func<Vector3> getRandomPosition = () => placementOrigin
				+ new Vector3( rnd.Next( numWidth ) * placement.TileSize, 0, rnd.Next( numHeight ) * placement.TileSize )
				+ placement.TileSize / 2f * new Vector3( building.Size.X, 0, building.Size.Y );
			// get random position
			position = getRandomPosition();
			int count = 0;
			// get random position while it is not valid
			while ( !building.IsPositionValid( position ) )
			{
				position = getRandomPosition();
				// Post-increment: false is returned once over a thousand redraws have failed,
				// leaving an unchecked candidate in position that callers must ignore.
				if ( ( count++ ) > 1000 ) // let's try 1000 times to find a position
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Places, one per step, each building the boosted keep still allows, at a random valid
		/// spot (one without a spot is left out). Yields the number of updates to wait before the
		/// next step, and -1 once everything is placed.
		/// </summary>
		IEnumerable<int> ExpandCityStep()
		{
			foreach ( int buildingId in GetBuildableBuildingsId() )
			{
				BuildAtRandomPosition( buildingId );
				yield return 1;
			}
			yield return -1;
		}

		bool BuildAtRandomPosition( int buildingId )
		{
			// buildingId indexes both Constructions and ConstructionTemplates, so the two lists
			// are read in parallel.
			BuildingComponent building = constructor.Constructions[buildingId].GetComponent<BuildingComponent>();
			Vector3 position;
			bool found = GetValidPositionForBuilding( building, out position );

			if ( found )
			{
				BuildingComponent newBuilding = Scene.Root.AddGameObject( constructor.ConstructionTemplates[buildingId], position ).GetComponent<BuildingComponent>();
				constructor.DebugWasBuilt( newBuilding );
				return true;
			}

			// ExpandCityStep ignores this result, so a building with no valid spot is simply
			// skipped.
			return false;
		}
		#endregion

	}

}
