/*
 * Spawns outpost soldiers and marks the outpost as always open to takeover. OnCreate pre-pools the
 * highlight effect template. On a non-headless defending client in a PVP duel, when the outpost
 * can be controlled, OnPostStart places that effect at the outpost and ties it to the inherited
 * health component: death hides it and revival shows it again. OnStop removes both health handlers
 * and destroys the effect.
 */
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
	[Component("Game Specific/Buildings/OutpostSoldierSpawner")]
	[KeepInHeadlessMode]
	class OutpostSoldierSpawnerComponent : SoldierSpawnerComponent, ITakeover, ITeam
	{
		/// <summary>
		/// Highlight effect instance; null unless OnPostStart created it for a defending duel
		/// client.
		/// </summary>
		GameObject DefenseHighlightVFX;

		public bool CanBeTakenOver
		{
			get { return true; }
		}

		Template defenseHighlightVFX_Template;

		[PrePoolAttack(1, 5)]
		[PassCheckSum]
		public Template DefenseHighlightVFX_Template
		{
			get { return defenseHighlightVFX_Template; }
			set { defenseHighlightVFX_Template = value;}
		}

		protected override void OnCreate()
		{
			base.OnCreate();
			PoolHelper.PrePool(this);
		}

		public override void OnPostStart()
		{
			base.OnPostStart();
	        if (!Scene.Headless)
	        {
				AttackPhaseComponent attackPhase = Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
				if (CanBeControlled && attackPhase != null && attackPhase.IsPVPDuel && Scene.RoomClient.ClientModeType == RoomClient.ClientModeType.Defending)
				{
					if(health != null)
					{
						health.OnDeathEvent += HealthComponent_OnDeath;
						health.OnReviveEvent += HealthComponent_OnRevive;
					}
					// The effect is added under the scene root, so it is not destroyed with the
					// outpost and must be destroyed in OnStop.
					DefenseHighlightVFX = Scene.Root.AddGameObject(DefenseHighlightVFX_Template, GameObject.WorldPosition, null, null, CreateOptions.None);
				}
			}
		}

		public override void OnStop()
		{
			base.OnStop();
			if (health != null)
			{
				health.OnDeathEvent -= HealthComponent_OnDeath;
				health.OnReviveEvent -= HealthComponent_OnRevive;
			}
			if (DefenseHighlightVFX != null)
			{
				DefenseHighlightVFX.Destroy();
				DefenseHighlightVFX = null;
			}
		}

		void HealthComponent_OnDeath(object sender, HealthComponent.DeathEventArgs args)
		{
			if (DefenseHighlightVFX != null)
			{
				// Hidden rather than destroyed so that a revive can show the same instance again.
				DefenseHighlightVFX.Enabled = false;
			}
		}
		void HealthComponent_OnRevive(GameObject obj)
		{
			if (DefenseHighlightVFX != null)
			{
				DefenseHighlightVFX.Enabled = true;
			}
		}
	}
}
