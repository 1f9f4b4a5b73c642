/*
 * Manages the archers posted in wall towers, either granted through AddDefaultArchers or hired
 * with gems for a duration read from the "HireArchers" table. On start the component registers
 * three HUD native callbacks and an upgrade listener, and it removes them on stop. Each constant
 * update during the Build phase checks whether the hire has run out; if so it clears the flag,
 * refreshes the towers and queues an expiry popup. UpdateArchers is the single place that pushes
 * the current troop count to every built, living wall tower. The gate's movability also depends on
 * whether any built, immovable wall exists.
 */
#pragma warning disable CS0660 // Type defines operator == or operator != but does not override Object.Equals(object o)
#pragma warning disable CS0661 // Type defines operator == or operator != but does not override Object.GetHashCode()
#define USE_ZOOMING
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Component = Ixtarex.Engine.Component;
using System.Linq;
using Game.Components.Utils;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
[Component("Game Specific/Buildings/Gate", false)]
[KeepInHeadlessMode]
class GateComponent : Component
{
	private Database database;
	/// <summary>
	/// Stays null when the sheet has no "HireArchers" table; the menu, info callback, hiring and
	/// GetIdForHours then do nothing or fall back to defaults.
	/// </summary>
	private Database.Table table;

	bool defaultArchersActive = false;	// This component determines if the gate archers are active on the building (awarded by mission only, not by purchase)

    // Gets or sets in which day/time does the hired archers expire. If this is in the past, the archers are deactivated.
    [Browsable(false)]
    public DateTime TowerArchersExpirationTime { get; set; }
    
    // Gets a gameplay flag that is set to true if residents have been hired to be in archer towers
    public bool ArchersHired { get; private set; }

    /// <summary>
    /// Passed to the towers only while default archers are off; default archers spawn with a null
    /// template instead.
    /// </summary>
    public Template HiredArchersTemplate { get; set; }
    
    /// <summary>
    /// Not saved because UpdateArchers recomputes it from the expiration time and the default flag.
    /// </summary>
    [DoNotSerialize]
    public bool CurrentlyHasArchers { get; private set; }

    public GateComponent()
	{
		database = Database.GetDatabase("Design/Siege_Data.xls");
		database.Tables.TryGetValue("HireArchers", out table);
	}

	public override void OnStart()
	{
		base.OnStart();

		// Gate movability is settled at start, from the walls already present.
		UpdateIsMovable();

		HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
		if (hud != null)
		{
			hud.OverrideNativeFunction("NativeGetHireArchersInfo", (Func<object>)NativeGetHireArchersInfo);
			hud.OverrideNativeFunction("NativeHireArchers", (Func<int, bool>)NativeHireArchers);
			hud.OverrideNativeFunction("NativeGetArchersTimer", (Func<string>)NativeGetArchersTimer);
		}
	}

	public override void OnPostStart()
	{
		base.OnPostStart();

		// Runs after every component has started, so a loaded expiration time is applied to the
		// towers without playing VFX.
		UpdateArchers(false);

		BuildingUpgradeComponent upgrade = GetComponent<BuildingUpgradeComponent>();
		upgrade.UpgradeConfirmed += new RoutedEventHandler<BuildingUpgradeComponent.UpgradeConfirmedEventArgs>(upgrade_UpgradeConfirmed);
	}

	public override void OnStop()
	{
		base.OnStop();

		HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
		if (hud != null)
		{
			hud.RemoveNativeFunctionOverride("NativeGetHireArchersInfo");
			hud.RemoveNativeFunctionOverride("NativeHireArchers");
			hud.RemoveNativeFunctionOverride("NativeGetArchersTimer");
		}

		BuildingUpgradeComponent upgrade = GetComponent<BuildingUpgradeComponent>();
		// Unsubscribing with a new delegate instance works because delegates with the same target
		// and method compare equal.
		upgrade.UpgradeConfirmed -= new RoutedEventHandler<BuildingUpgradeComponent.UpgradeConfirmedEventArgs>(upgrade_UpgradeConfirmed);
	}


	void upgrade_UpgradeConfirmed(object sender, BuildingUpgradeComponent.UpgradeConfirmedEventArgs e)
	{
		// An upgrade can change the towers, so troops are spawned again, without VFX.
		UpdateArchers(false);
	}

	public override void OnConstantUpdate()
	{
		base.OnConstantUpdate();

		// Expiry is only checked in the Build phase, so outside it ArchersHired can stay true
		// after the time has passed.
		if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
		{
			// Expire troops and fire an event to that player knows that there are no temporary troops in the towers
			if (ArchersHired && TowerArchersExpirationTime < Scene.Commander.TimeStamp)
			{
				ArchersHired = false;
				// Refreshes the towers before the popup is queued, so the troops are already gone
				// when the player sees it.
				UpdateArchers(false);

				UnlockNotificationComponent notis = Scene.GetPlayer().GetComponent<UnlockNotificationComponent>();
				if (notis != null)
					notis.QueueSerializablePopupImmediately("SHOW_COMING_SOON_POPUP", UnlockNotificationComponent.PopupPriority.Unlock,
						new Dictionary<string, object>()
						{
							{"title", HiredArchersExpiredTitle},
							{"img", HiredArchersExpiredIcon},
							{"name", HiredArchersExpiredShort},
							{"desc", HiredArchersExpiredDescription}
						});
			}


		}
	}

	public void UpdateIsMovable()
	{
		// Looks for any built wall that is not movable and has no gate of its own.
		BuildingComponent attachedWall = Scene.EnumerateActiveComponents<BuildingComponent>().FirstOrDefault(x => x.IsBuilt && x.BuildingType == BuildingComponent.Category.Wall &&
			!x.GetComponent<BuildingPlacementComponent>().Movable && x.GetComponent<GateComponent>() == null);
		// If such a wall exists, this gate is locked in place; if none exists, it can be moved.
		GetComponent<BuildingPlacementComponent>().Movable = (attachedWall == null);
	}
	
	bool NativeHireArchers(int id)
	{
		HireArchers(id);
		// The HUD always gets true, whatever HireArchers returns.
		return true;
	}
	
	public void ShowHireArchersMenu(HUDComponent hud)
	{
		if (table != null)
			hud.DispatchEvent("SHOW_HIRE_ARCHERS");
	}
	
	object NativeGetHireArchersInfo()
	{
		object result = null;
		if (table != null)
		{
			int n = table.Rows.Length;
			object[] upgrades = new object[n];
			for (int i = 0; i < n; i++)
			{
				// Each row becomes one menu entry, and its id is the row index that HireArchers
				// expects back.
				string name = table.Rows[i][table.GetFieldIndex("PackName")] as string ?? "Pack name id missing from table";
				int gemCost = Convert.ToInt32(table.Rows[i][table.GetFieldIndex("GemCost")], System.Globalization.CultureInfo.InvariantCulture);
				bool enoughGems = false;
				GameObject player = Scene.GetPlayer();
				if (player != null)
					enoughGems = player.GetComponent<PlayerProfileComponent>().Gems >= gemCost;

				upgrades[i] = new
				{
					id = i,
					title = LocalizationManager.ResolveStringId(name),
					time = DateTimeUtil.FormatTime(Time.FromSeconds(Convert.ToInt32(table.Rows[i][table.GetFieldIndex("DurationSeconds")], System.Globalization.CultureInfo.InvariantCulture)), true),
					price = new
					{
						type = "gem",
						amount = gemCost,
						enough = enoughGems
					}
				};
			}
			// archerTowerLocked mirrors ArchersHired, so the menu shows a hire as already running.
			result = new
			{
				list = upgrades,
				archerTowerLocked = ArchersHired
			};
		}
		return result;
	}

	string NativeGetArchersTimer()
	{
		// Remaining seconds are clamped at zero once the expiration time is not in the future, so
		// an expired hire shows a zero timer.
		int seconds = TowerArchersExpirationTime > Scene.Commander.TimeStamp ? GameMath.RoundInt((float)(TowerArchersExpirationTime - Scene.Commander.TimeStamp).TotalSeconds) : 0;
		return LocalizationManager.FormatString("menu.HireArchersTime", DateTimeUtil.FormatTime(Time.FromSeconds(seconds), true));
	}

    public static readonly RoutedEvent<ArchersHiredEventArgs> ArchersHiredEvent = new RoutedEvent<ArchersHiredEventArgs>();
    public class ArchersHiredEventArgs : RoutedEventArgs
    {
        public int ArcherID { get; set; }
        public int GemsPaid { get; set; }
        public int DurationSeconds { get; set; }
    }

    /// Actually spawns extra archers and enables them in the towers
    /// @param id Row index in the archers mercenary table
	[RPC()]
	public bool HireArchers(int id)
    {
		// Hiring is refused outside Build missions before Command is called.
		if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType != PhaseComponent.MissionType.Build)
			return false;
        // The rest runs only when Command returns true.
        if (!this.Command("HireArchers", id))
            return false;

			if (table != null && id >= 0 && id < table.Rows.Length)
			{
				// Get info from the table
				int gemCost = Convert.ToInt32(table.Rows[id][table.GetFieldIndex("GemCost")], System.Globalization.CultureInfo.InvariantCulture);
				int seconds = Convert.ToInt32(table.Rows[id][table.GetFieldIndex("DurationSeconds")], System.Globalization.CultureInfo.InvariantCulture);

                // Subtract from gems
                GameObject player = Scene.GetPlayer();
                if (player != null)
				{
					PlayerProfileComponent profile = player.GetComponent<PlayerProfileComponent>();

                    // Gems are checked and removed here, and extending the hire happens
                    // afterwards. For example, a cost of 50 with 30 gems owned skips this block
                    // and reports a shortfall of 20.
                    if (profile.Gems >= gemCost)
					{
						profile.RemoveGems(gemCost);

                        Scene.CRM.OfflinePurchase("GateArchers", 1);

                        HireArchersFor(seconds);
                        RaiseEvent(ArchersHiredEvent, new ArchersHiredEventArgs
						{
							ArcherID = id,
							GemsPaid = gemCost,
							DurationSeconds = seconds
						});

						return true == true;
					}
					profile.DispatchEventNoGems(gemCost - profile.Gems);
				}
			}

		// Also reached for an id outside the table, a missing table or a missing player, none of
		// which charges anything.
		return false;
	}
	
	public int GetIdForHours(int hours)
	{
		int amount = 3600* hours;
		int idToReturn = 0;
		if (table != null)
		{

			// Scans from the last row back and takes the first row whose duration fits within the
			// hours asked for. For example, with durations 3600, 10800 and 28800, hours = 4 gives
			// 14400 and picks row 1. If no row fits, row 0 is returned.
			for (int i = table.Rows.Length - 1; i >= 0 ; i--)
			{
				int timeSec = Convert.ToInt32(table.Rows[i][table.GetFieldIndex("DurationSeconds")], System.Globalization.CultureInfo.InvariantCulture);
				if (amount >= timeSec)
				{
					idToReturn = i;
					break;
				}
			}
		}
		return idToReturn;
	}

	public void HireArchersFor(int seconds)
	{
		// Set the new expiration time (frop current gameplay time)
		if (TowerArchersExpirationTime > Scene.Commander.TimeStamp)
			TowerArchersExpirationTime = TowerArchersExpirationTime.AddSeconds(seconds);
		else
			TowerArchersExpirationTime = Scene.Commander.TimeStamp.AddSeconds(seconds);
        ArchersHired = true;
        Scene.CRM.ItemAcquired("GateArchers");

		// Spawns with VFX because this follows a purchase the player can see.
		UpdateArchers(true);
	}

	public void UpdateArchers(bool useVFX)
    {
        // Each tower holds at most one troop, and it counts when default archers are on or the
        // hire has not yet expired.
        int numTroops = (AddDefaultArchers || TowerArchersExpirationTime > Scene.Commander.TimeStamp) ? 1 : 0;
		CurrentlyHasArchers = numTroops == 1;

		// Only built wall towers that are still alive are refreshed.
		MoreLinq.ForEach(
            from x in Scene.EnumerateActiveComponents<BuildingComponent>()
			where x.IsBuilt && x.BuildingType == BuildingComponent.Category.WallTower && x.GetComponent<HealthComponent>().Alive
			select x.GetComponent<TowerContainerComponent>(),
            x => x.SpawnTroopsWithVFX(numTroops, useVFX, AddDefaultArchers ? null : HiredArchersTemplate));
    }

    public bool AddDefaultArchers {
        get
        {
            return defaultArchersActive;
        }
        set
        {
            // The towers are refreshed only when the value actually changes.
            if (value != defaultArchersActive)
            {
                defaultArchersActive = value;
                UpdateArchers(true);
            }
        }
    }

    [RPC()]
    public bool ResetArchers()
    {
        if (!this.CheatCommand("ResetArchers"))
            return false;
        // Moves expiry to now, so the hire is cleared by the Build-phase check once the timestamp
        // passes it.
        TowerArchersExpirationTime = Scene.Commander.TimeStamp;
        return true;
	}

    [LocalizationString]
    public string HiredArchersExpiredTitle { get; set; }
	public string HiredArchersExpiredIcon { get; set; }
	[LocalizationString]
	public string HiredArchersExpiredShort { get; set; }
	[LocalizationString]
	public string HiredArchersExpiredDescription { get; set; }
	public int MaximumNumberOfWalls { get; set; }
}
}
