/*
 * Keeps a hero barbarian guarding a fight area centred on the outpost. On each fixed update, an
 * idle living barbarian outside the area is sent back, and one inside is turned to face Back. When
 * its health turns critical, it gets temporary invincibility, the outpost is marked Defeated, the
 * attack phase is told of the defender's defeat, and the barbarian walks to the outpost. Barbarian
 * must be set before OnPostStart.
 */
using System;
using Ixtarex.Engine;

namespace Game
{
    [Component("Game Specific/Buildings/Barbarian Outpost")]
    [KeepInHeadlessMode]
    public class BarbarianOutpostComponent:Component
    {
        private GamePathfindingComponent pathfinder;
        private Func<int, int> walkCostFunc = GamePathfindingComponent.MakeCostFunc(-1, -1, -1, -1, -1);
        
        private SoldierComponent barbarian;
        private HealthComponent barbarianHealth;
        public bool Defeated = false;

        public GameObject Barbarian { get; set; }

        public Vector2 FightAreaDimensions { get; set; }

        private Rect Area
        {
            get
            {
                // FightAreaDimensions X spans world X and Y spans world Z.
                return new Rect(GameObject.WorldPosition.X - FightAreaDimensions.X/2, GameObject.WorldPosition.Z - FightAreaDimensions.Y/2,
                                FightAreaDimensions.X, FightAreaDimensions.Y);
            }
        }

        private bool BarbarianIsInArea
        {
            get
            {
                return Area.Contains(new Vector2(Barbarian.WorldPosition.X, Barbarian.WorldPosition.Z));
            }
        }

        public override void OnPostStart()
        {
            base.OnPostStart();

            pathfinder = Scene.GetGameplay().GetComponent<GamePathfindingComponent>();
            
            barbarian = Barbarian.GetComponent<SoldierComponent>();
            barbarianHealth = Barbarian.GetComponent<HealthComponent>();
            barbarianHealth.OnCriticalHealth += barbarianHealth_OnCriticalHealth;
            Barbarian.GetComponent<HeroComponent>().TouchControlEnabled = false;
        }

        private void barbarianHealth_OnCriticalHealth(object sender, EventArgs e)
        {
            // The counter is incremented, not set, so the invincibility lasts until something
            // decrements it.
            barbarianHealth.TemporaryInvincibilityCount++;
            Defeated = true;
            Scene.GetGameplay().GetComponent<AttackPhaseComponent>().OnDefenderDefeat(GameObject);
            barbarian.GoTo(GameObject.WorldPosition, false);
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            if (!Defeated && barbarianHealth.Alive && !barbarian.Attacking && !barbarian.Moving && !BarbarianIsInArea)
                barbarian.PatrolTo(GameObject.WorldPosition);

            // Rotates about Up by the angle from the current front to Back, leaving it facing
            // Back. This still runs after Defeated.
            if (barbarianHealth.Alive && !barbarian.Attacking && !barbarian.Moving && BarbarianIsInArea)
                Barbarian.WorldRotation *= Quaternion.FromAngleAxis(Vector3.AngleAroundAxis(Barbarian.Front, Vector3.Back, Vector3.Up), Vector3.Up);
        }

        public override void OnStop()
        {
            base.OnStop();
            barbarianHealth.OnCriticalHealth -= barbarianHealth_OnCriticalHealth;
        }
    }
}
