/*
 * Keeps one bonus entry per bonus type in the player's profile while this statue lives. When the
 * statue spawns, the entry is created or overwritten, and expired entries are pruned when it
 * spawns and unspawns. Each constant update also toggles a boostApplied flag to follow the base
 * IsActive, which is true while the statue is alive and either infinite or not yet expired.
 */
using System.Linq;
using System.ComponentModel;
using Ixtarex.Engine;
using System.Collections.Generic;

namespace Game
{
    #region Class BoosterStatueComponent

    [Component("Game Specific/Buildings/Booster Statue")]
    [KeepInHeadlessMode(true)]
    class BoosterStatueComponent : StatueComponent
    {
        [DisplayableParameter(ParameterHandlerComponent.Selectors.StatueBonus)]
        public float BonusMultiplier { get; set; }

        /// <summary>
        /// Records whether IsActive was true on the previous tick, so ApplyBoost and RemoveBoost
        /// run only on a change.
        /// </summary>
        bool boostApplied;

        public BoosterStatueComponent()
        {
            BonusMultiplier = 1.25f;
        }

        public override void OnConstantUpdate()
        {
            // The base runs first, so an expired statue in build phase is unspawned and destroyed
            // before the flag is compared.
            base.OnConstantUpdate();

            // don't do anything for templates inside the construction folder
            if (isConstruction) return;

            if(!boostApplied && IsActive)
            {
                ApplyBoost();
            }
            else if(boostApplied && !IsActive)
            {
                RemoveBoost();
            }
        }

        public override void OnStop()
        {
            base.OnStop();

            RemoveBoost();
        }

        protected override void OnStatueSpawned()
        {
            base.OnStatueSpawned();

            GameObject player = Scene.GetPlayer();
            if (player != null)
            {
                PlayerProfileComponent playerProfile = player.GetComponent<PlayerProfileComponent>();
                // The list is created lazily because a profile may not have one yet.
                if(playerProfile.Bonus == null)
                    playerProfile.Bonus = new List<BonusInfo>();

                // Expired entries are pruned first, so a stale entry of the same type is dropped
                // rather than reused.
                playerProfile.Bonus.RemoveAll(x => !x.IsActive(Scene.Commander.TimeStamp));
                // There is only one entry per type, so a second statue of the same type overwrites
                // the expiry and multiplier instead of stacking them.
                BonusInfo foundBonus = playerProfile.Bonus.FirstOrDefault(x => x.BonusType == Type);

                if (foundBonus == null)
                {
                    playerProfile.Bonus.Add(new BonusInfo { BonusType = Type, ExpirationTime = ExpirationTimestamp, Multiplier = BonusMultiplier, Infinite = Infinite });
                }
                else
                {
                    foundBonus.Infinite = Infinite;
                    foundBonus.ExpirationTime = ExpirationTimestamp;
                    foundBonus.Multiplier = BonusMultiplier;
                }
            }
        }

        protected override void OnStatueUnspawned()
        {
            base.OnStatueUnspawned();

            GameObject player = Scene.GetPlayer();
            if (player != null)
            {
                PlayerProfileComponent playerProfile = player.GetComponent<PlayerProfileComponent>();
                // Only expired entries are removed, so an infinite or still-running entry stays in
                // the profile.
                if(playerProfile.Bonus != null)
                    playerProfile.Bonus.RemoveAll(x => !x.IsActive(Scene.Commander.TimeStamp));
            }
        }

        private void ApplyBoost()
        {
            // The early return makes repeated calls harmless.
            if (boostApplied) return;
            boostApplied = true;
        }

        private void RemoveBoost()
        {
            if (!boostApplied) return;
            boostApplied = false;
        }
    }
    #endregion
}
