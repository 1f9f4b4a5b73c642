/*
 * Keeps a one-shot camera look-at override for the next transition, plus a record of where the
 * world map should return to after a mission. SetNextTransitionLookAtOverride stores the time,
 * position and field of view and raises HasOverride. UseOverride lowers that flag, and OnPostStart
 * lowers it at start. ShowWorldMapIfNecessary reads the ReturnToWorldMap record during the Build
 * phase. It then either sends a SHOW_WORLD_MAP event to the HUD, with data chosen by mission type,
 * or enters a build section, and clears the record afterwards.
 */
using Ixtarex.Engine;

namespace Game
{
	[Component("Game Specific/Redirection")]
	internal class RedirectionComponent : Component
	{
		public class ReturnToWorldMapInfo
		{
			public int ChapterId
			{
				get;
				set;
			}

			public int MissionId
			{
				get;
				set;
			}

			public int WorldMapNodePosition
			{
				get;
				set;
			}
			public PhaseComponent.MissionType MissionType
			{
				get;
				set;
			}
			public bool WasScoutingOrVisiting
			{
				get;
				set;
			}

			public ReturnToWorldMapInfo()
			{
				this.Reset();
			}

			/// <summary>
			/// Uses -1 to mean "not set" for both ids and the node position, and
			/// ShowWorldMapIfNecessary checks for -1 before sending any of them.
			/// </summary>
			public void Reset()
			{
				this.ChapterId = -1;
				this.MissionId = -1;
				this.WorldMapNodePosition = -1;
				this.MissionType = PhaseComponent.MissionType.Build;
				this.WasScoutingOrVisiting = false;
			}
		}
		public float TransitionTime
		{
			get;
			private set;
		}

		public Vector3 TargetPosition
		{
			get;
			private set;
		}

		public float TargetFov
		{
			get;
			private set;
		}

		public bool HasOverride
		{
			get;
			private set;
		}

		public string FlashMenuRedirection
		{
			get;
			set;
		}

		public RedirectionComponent.ReturnToWorldMapInfo ReturnToWorldMap
		{
			get;
			set;
		}

		public RedirectionComponent()
		{
			this.HasOverride = false;
			this.ReturnToWorldMap = new RedirectionComponent.ReturnToWorldMapInfo();
		}

		public override void OnPostStart()
		{
			base.OnPostStart();
			// Drops any override raised before start, so only overrides set afterwards are used.
			this.HasOverride = false;
		}

		/// <summary>
		/// UseOverride only lowers HasOverride, so the time, position and field of view stay
		/// readable after it.
		/// </summary>
		public void SetNextTransitionLookAtOverride(float time, Vector3 position, float fov)
		{
			this.HasOverride = true;
			this.TransitionTime = time;
			this.TargetPosition = position;
			this.TargetFov = fov;
		}

		public void UseOverride()
		{
			this.HasOverride = false;
		}

		public void ShowWorldMapIfNecessary()
		{
			PhaseComponent phase = base.Scene.GetGlobalComponent<PhaseComponent>();
			// Outside the Build phase nothing happens and ReturnToWorldMap is kept for a later
			// call.
			if (phase != null && phase.CurrentPhase == PhaseComponent.Phase.Build)
			{
				// After scouting or visiting, no event is sent and the record is not reset.
				if (!this.ReturnToWorldMap.WasScoutingOrVisiting)
				{
					GameObject gameplay = base.Scene.GetGameplay();
					HUDComponent hud = (gameplay == null) ? null : gameplay.GetComponent<HUDComponent>();
					if (this.ReturnToWorldMap.MissionType == PhaseComponent.MissionType.Challenge)
					{
						if (hud != null)
						{
							hud.DispatchEvent("SHOW_WORLD_MAP", null);
						}
					}
					else if (this.ReturnToWorldMap.MissionType == PhaseComponent.MissionType.PvE)
					{
						// A set node position wins over the chapter and mission pair; if neither
						// is set, no event is sent.
						if (this.ReturnToWorldMap.WorldMapNodePosition != -1)
						{
							if (hud != null)
							{
								hud.DispatchEvent("SHOW_WORLD_MAP", new { this.ReturnToWorldMap.WorldMapNodePosition });
							}
						}
						else if (this.ReturnToWorldMap.ChapterId != -1 && this.ReturnToWorldMap.MissionId != -1 && hud != null)
						{
							hud.DispatchEvent("SHOW_WORLD_MAP", new { this.ReturnToWorldMap.ChapterId, this.ReturnToWorldMap.MissionId });
						}
					}
					else if (this.ReturnToWorldMap.MissionType == PhaseComponent.MissionType.PvP)
					{
						if (this.ReturnToWorldMap.WorldMapNodePosition != -1 && hud != null)
						{
							hud.DispatchEvent("SHOW_WORLD_MAP", new { this.ReturnToWorldMap.WorldMapNodePosition });
						}
					}
					else if (this.ReturnToWorldMap.MissionType == PhaseComponent.MissionType.Raid)
					{
						// Raid data comes from the player's clan, not from ReturnToWorldMap.
						ClanComponent clanComponent = ((base.Scene.GetPlayer(false) == null) ? null : base.Scene.GetPlayer(false).GetComponent<ClanComponent>());
						if (clanComponent != null && clanComponent.ClanRaidManager.HasActiveRaid && hud != null)
						{
							hud.DispatchEvent("SHOW_WORLD_MAP", new { clanComponent.ClanRaidManager.ActiveRaid.EventId, ConfigIndex = clanComponent.ClanRaidManager.ActiveRaid.ConfigIndex.ToString() });
						}
					}
					else if (phase.CurrentMissionType == PhaseComponent.MissionType.Build)
					{
						// These last two branches test the phase's current mission type, not the
						// stored one. They run only when the stored type matches none of the four
						// above.
						base.Scene.CRM.EnterSectionCommand("BuildPhase");
					}
					else if (phase.CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
					{
						base.Scene.CRM.EnterSectionCommand("VanguardBuildPhase");
					}
					// Runs in every branch, even when the HUD was missing and nothing was sent, so
					// the record is used at most once.
					this.ReturnToWorldMap.Reset();
				}
			}
		}
	}
}
