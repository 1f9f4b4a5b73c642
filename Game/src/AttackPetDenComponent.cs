/*
 * Tracks whether a building may hold attack pets during the build phase and lets the HUD explain
 * why it cannot. OnStart caches the sibling upgrade component; in regular build missions it
 * listens for every completed upgrade in the scene, and in vanguard build missions it seeds
 * availability from the player profile. CheckAvailability can only switch availability from false
 * to true and records the failing-condition text that ShowLockedMessage later displays. When an
 * upgrade flips availability on, the training ground's notification icon is raised.
 */
using Ixtarex.Engine;
using Game.Components;
using Ixtarex.Util;

namespace Game
{
	[Component("Game Specific/Buildings/Attack Pet Den")]
	[KeepInHeadlessMode]
	class AttackPetDenComponent : Component
	{
		UpgradeComponent upgrade;
		/// <summary>
		/// Set by CheckAvailability from the failing upgrade conditions; stays null until a check
		/// finds at least one failing condition.
		/// </summary>
		string lockedConditionString = null;

		float petRespawnTime;
		[DisplayableParameter("SpiritRespawnTime")]
		public float PetRespawnTime
		{
			get { return petRespawnTime; }
			set { petRespawnTime = value;}
		}

		/// <summary>
		/// Nothing in this class sets this back to false once it becomes true.
		/// </summary>
		bool available;
		public bool Available
		{
			get { return available; }
			private set { available = value; }
		}

		public override void OnStart()
		{
			base.OnStart();
			upgrade = GetComponent<UpgradeComponent>();

			// Outside the build phase no handler is added and availability keeps its default of
			// false.
			if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
			{
				if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build)
				{
					Scene.AddHandler<UpgradeCompletedEventArgs>(UpgradeComponent.UpgradeCompletedEvent, UpgradeComponent_UpgradeCompleted);
				}
				else if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
				{
					// VANGUARD_BUILD
					PlayerProfileComponent playerProfile = Scene.GetPlayer(false)?.GetComponent<PlayerProfileComponent>();
					if (playerProfile != null)
					{
						// CheckAvailability still runs after this, so a false profile value can
						// still be overridden by the level requirements.
						Available = playerProfile.LastKnownCanHavePets;
					}
				}
				CheckAvailability();
			}
		}

		public override void OnStop()
		{
			base.OnStop();
			Scene.RemoveHandler<UpgradeCompletedEventArgs>(UpgradeComponent.UpgradeCompletedEvent, UpgradeComponent_UpgradeCompleted);
		}

		public void CheckAvailability()
		{
			if (!Available)
			{
				UpgradeConditions conditions;
				// Tests whether level 1 is reachable given the keep and barrack level
				// requirements; the out flags name whichever of those requirements fail.
				Available = upgrade.CanUpgradeToLevel(UpgradeConditions.KeepLevelRequired | UpgradeConditions.BarrackLevelRequired, out conditions, 1);
				if (conditions != UpgradeConditions.None)
					lockedConditionString = upgrade.GetFailingConditionString(conditions, 1);
			}
		}

		public void ShowLockedMessage()
		{
			HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
			if (hud != null && Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
			{
				hud.ShowErrorMessage(lockedConditionString);
			}
		}

		void UpgradeComponent_UpgradeCompleted(object sender, UpgradeCompletedEventArgs args)
		{
			bool wasAvailable = Available;
			CheckAvailability();
			// The icon is raised only on a false-to-true transition, so later upgrades do not
			// raise it again.
			if (!wasAvailable && Available) GetComponent<TrainingGroundComponent>().ShowNotificationIcon = true;
		}
	}
}
