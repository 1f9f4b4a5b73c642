/*
 * Drives a soldier's sprite animation from a small state machine. OnStart rebuilds the table from
 * state to animation names, based on which animations the sprite offers. It also subscribes to the
 * soldier's attack event and, when a special attacker exists and the sprite has a dash animation,
 * to its start and stop events; these handlers set State. OnUpdate copies the soldier's speed
 * handicap to the sprite. It also leaves Attack when the clip ends or the soldier stops attacking,
 * and switches between Run and Idle from the agent's movement. AttackSpecial is left untouched
 * until its stop event. OnStop removes the handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Random = System.Random;

namespace Game
{
    [Component("Game Specific/Troops/Soldier Animator", false)]
    public class SoldierAnimatorComponent : Component
    {
        public enum CurrentState { Idle, Run, Attack, AttackSpecial };

        const string idleAnim = "idle";
        const string attackAnim = "attack";
        const string attack2Anim = "attack_alt";
        const string deathAnim = "death";
        const string moveAnim = "run";
        const string specialAnim = "dash";

        /// <summary>
        /// Static, so every soldier instance draws from one generator.
        /// </summary>
        static Random random = new Random();
        /// <summary>
        /// OnStart clears and refills this table, and only OnStart adds AttackSpecial.
        /// </summary>
        Dictionary<CurrentState, List<string>> stateAnims = new Dictionary<CurrentState, List<string>>
        { 
        { CurrentState.Idle, new List<string> { idleAnim } },
        { CurrentState.Run, new List<string> { moveAnim } },
        { CurrentState.Attack, new List<string> { attackAnim } }
        };

        SoldierComponent soldier = null;
        ReadOnlyPathfindingAgentComponent agent = null;
        IAnimatedSpecialAttacker special;

        public SpriteComponent SoldierSprite { get; set; }

        [DoNotSerialize]
        [System.ComponentModel.Browsable(false)]
        public CurrentState State
        {
            get { return state; }
            set 
            {
                // Attack passes even when already attacking, so every attack event restarts the
                // clip and draws a fresh variant. Example: with attack and attack_alt listed,
                // random.Next(2) picks index 0 or 1. AttackSpecial is only set by handlers that
                // are subscribed once its entry exists.
                if (state != value || value == CurrentState.Attack)
                {
                    state = value;
                    List<string> spriteAnims = stateAnims[state];
                    SoldierSprite.Animation = spriteAnims[random.Next(spriteAnims.Count)];
                    // Attack plays once, so its normalized time can reach 1, which OnUpdate uses
                    // to leave the state.
                    SoldierSprite.Loop = state != CurrentState.Attack;
                    SoldierSprite.NormalizedTime = 0;
                    SoldierSprite.TimeScale = 1;
                }
            }
        }

        [DoNotSerialize]
        [System.ComponentModel.Browsable(false)]
        public float AnimationSpeed
        {
            // Reads as normal speed and ignores writes when there is no sprite.
            get { return SoldierSprite != null ? SoldierSprite.TimeScale : 1f; }
            set { if (SoldierSprite != null) SoldierSprite.TimeScale = value; }
        }

        CurrentState state = CurrentState.Idle;

        public override void OnStart()
        {
            base.OnStart();

            // Emptied first so the Add calls below do not collide with the entries from the field
            // initializer.
            stateAnims.Clear();

            if (SoldierSprite == null)
                SoldierSprite = GetComponent<SpriteComponent>();

            soldier = GetComponent<SoldierComponent>();
            if (soldier != null)
            {
                soldier.DoVisualAttackNEvent += DoVisualAttackN;

                // Takes the first component on the soldier's object that implements the special
                // attacker interface.
                special = soldier.GameObject.Components.FirstOrDefault(x => x is IAnimatedSpecialAttacker) as IAnimatedSpecialAttacker;
                if (special != null && SoldierSprite.Animation_Values.ContainsKey(specialAnim))
                {
                    stateAnims.Add(CurrentState.AttackSpecial, new List<string> { specialAnim });
                    special.StartSpecialAttackEvent += StartAttackSpecial;
                    special.StopSpecialAttackEvent += StopAttackSpecial;
                }
            }

            agent = GetComponent<ReadOnlyPathfindingAgentComponent>();

            // While state is still Idle, the State assignment below fails the setter's condition
            // and does nothing, so the idle look is applied here directly.
            SoldierSprite.Animation = idleAnim;
            SoldierSprite.Direction = GameObject.Front;

            stateAnims.Add(CurrentState.Idle, new List<string> { idleAnim });
            stateAnims.Add(CurrentState.Run, new List<string> { moveAnim });
            // Attack gets two variants only when the sprite has an attack_alt animation.
            if (SoldierSprite.Animation_Values.ContainsKey(attack2Anim))
                stateAnims.Add(CurrentState.Attack, new List<string> { attackAnim, attack2Anim });
            else
                stateAnims.Add(CurrentState.Attack, new List<string> { attackAnim });

            SoldierSprite.Loop = true;
            SoldierSprite.NormalizedTime = 0;
            SoldierSprite.TimeScale = 1;
            State = CurrentState.Idle;
        }

        public override void OnStop()
        {
            if (soldier != null)
            {
                soldier.DoVisualAttackNEvent -= DoVisualAttackN;
                soldier = null;
            }

            if (special != null)
            {
                special.StartSpecialAttackEvent -= StartAttackSpecial;
                special.StopSpecialAttackEvent -= StopAttackSpecial;
            }

            base.OnStop();
        }
        /// <summary>
        /// The attack number is not used; every visual attack restarts the Attack state.
        /// </summary>
        public void DoVisualAttackN(int n)
        {
            State = CurrentState.Attack;
        }

        public void StartAttackSpecial()
        {
            State = CurrentState.AttackSpecial;
        }

        public void StopAttackSpecial()
        {
            State = CurrentState.Idle;
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            // Runs every frame, so the handicap overrides the time scale of 1 set by the State
            // setter.
            if (soldier != null) AnimationSpeed = soldier.SpeedHandicap;

            if (State == CurrentState.Attack)
            {
                // Returns to Idle once the one-shot clip is at its end or the soldier reports it
                // is no longer attacking.
                if (SoldierSprite.NormalizedTime == 1f || !soldier.Attacking)
                {
                    State = CurrentState.Idle;
                }
            }
            else if (agent.IsMoving && State != CurrentState.AttackSpecial)
            {
                // Assigning only on a change keeps the looping run clip from restarting every
                // frame.
                if (State != CurrentState.Run)
                {
                    State = CurrentState.Run;
                }
            }
            else if (State != CurrentState.Idle && State != CurrentState.AttackSpecial)
            {
                State = CurrentState.Idle;
            }

            // Facing follows the object's front every frame, whatever the state.
            SoldierSprite.Direction = GameObject.Front;
        }
    }
}
