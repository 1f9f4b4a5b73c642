/*
 * Gives an attack pet tiered damage and speed boosts that grow with the share of the raid's
 * building score already destroyed. The tiers are read from the upgrade table for the current
 * level in OnStart, and again whenever BloodRageDPS1 is set, and are kept sorted by percentage. In
 * the attack phase, OnPostStart seeds the destroyed and total scores and subscribes to each
 * tracked building's destruction event. Each scoring destruction recomputes the percentage, and on
 * a tier change the modifiers are swapped; outside headless mode it also tints the overlay and
 * plays VFX and sound. OnStop removes the overlay and drops the remaining subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using JsonFx.Json;
using Ixtarex.Util;
using Game.Ai;
using Ixtarex.Logs;

namespace Game
{
    [Component("Game Specific/Troops/Pet Blood Wolf")]
    [KeepInHeadlessMode(true)]
    class PetBloodWolfComponent : AttackPetComponent
    {
        /// <summary>
        /// One tier of blood rage. A boost of -1, the constructor default, means the column was
        /// absent, because UpdateBloodRage only applies boosts above zero. A ColorMultiplier of 1
        /// leaves the overlay's green and blue channels unchanged.
        /// </summary>
        public class BloodRageThreshold
        {
            public float DestructionPercentage { get; set; }
            public float DamageBoost { get; set; }
            public float SpeedBoost { get; set; }
            public float ColorMultiplier { get; set; }

            [Sound]
            public string Sound { get; set; }

            public float DPS { get; set; }

            public BloodRageThreshold()
            {
                DamageBoost = -1;
                SpeedBoost = -1;
                ColorMultiplier = 1;
            }
        }

        /// <summary>
        /// Sorted by ascending DestructionPercentage at the end of CreateBloodRageThresholds.
        /// UpdateBloodRage relies on that order to pick the highest tier reached and to recognise
        /// the final tier.
        /// </summary>
        [DoNotSerialize()]
        public List<BloodRageThreshold> BloodRageThresholds { get; private set; }

        /// <summary>
        /// Null until some tier is reached. Changes are detected by comparing references against
        /// the tier UpdateBloodRage picks.
        /// </summary>
        [DoNotSerialize]
        public BloodRageThreshold CurrentBloodRageThreshold { get; private set; }

        SimpleOverlay m_overlay;

        VfxHandlerComponent vfxHandler;

        [DisplayableParameter("BloodRage1DPS")]
        [DoNotSerialize()]
        public int BloodRageDPS1
        {
            get
            {
                return 0;
            }
            // Any assignment ignores the value and rebuilds the tier list from the upgrade table.
            set
            {
                CreateBloodRageThresholds();
            }
        }

        [DoNotSerialize()]
        public int TotalRaidScore { get; set; }

        [DoNotSerialize()]
        public int DestroyedBuildingScore { get; set; }

        [PrePoolAttack(1, 2)]
        public Template BurstTransitionVFX { get; set; }

        [PrePoolAttack(1, 2)]
        public Template LoopingFinalStageVFX { get; set; }

        public float FadeInDurationSecs { get; set; }

        public PetBloodWolfComponent()
        {
            BloodRageThresholds = new List<BloodRageThreshold>();
            FadeInDurationSecs = 1f;
        }

        public override void OnStart()
        {
            base.OnStart();

            vfxHandler = GetComponent<VfxHandlerComponent>();

            if (!Scene.Headless)
            {
                // Created only outside headless mode, which is why UpdateBloodRage checks
                // m_overlay for null.
                m_overlay = new SimpleOverlay(Color.Black, 1f, 1f, FadeInDurationSecs, FadeInDurationSecs);

                var overlayHandler = GetComponent<ColorOverlayHandlerComponent>();
                if (overlayHandler != null)
                {
                    overlayHandler.AddOverlay(m_overlay);
                }
            }

            // Built here so the tier list is ready before OnPostStart picks the starting tier.
            CreateBloodRageThresholds();
        }

        public override void OnPostStart()
        {
            base.OnPostStart();

            var objectTracker = Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();
            var phase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;

            // Outside the attack phase both scores keep their current values and no buildings are
            // subscribed, yet UpdateBloodRage still runs once below.
            if (phase == PhaseComponent.Phase.Attack)
            {
                // Score destroyed before this pet started counts toward the rage, so the pet can
                // begin above the first tier.
                DestroyedBuildingScore = Scene.GetGameplay().GetComponent<RaidScoreManagerComponent>().destroyedBuildingScore.RoundInt();
                TotalRaidScore = objectTracker.AllBuildings.Sum(x => x.RaidScore);
                // Each subscription is removed either when that building is destroyed or in
                // OnStop.
                objectTracker.AllBuildings.ForEach(x => x.OnBuildingDestroyed += OnBuildingDestroyed);
            }

            UpdateBloodRage();
        }

        public override void OnStop()
        {
            base.OnStop();

            var overlayHandler = GetComponent<ColorOverlayHandlerComponent>();
            if (!Scene.Headless && overlayHandler != null)
            {
                overlayHandler.RemoveOverlay(m_overlay);
            }

            var objectTracker = Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();
            objectTracker.AllBuildings.ForEach(x => x.OnBuildingDestroyed -= OnBuildingDestroyed);
        }

        /// <summary>
        /// A static defensive pet is unregistered from both attacking and defending soldier
        /// tracking so nothing targets it. Every other case falls through to the base registration.
        /// </summary>
        protected override void RegisterSoldier()
        {
            // Don't want static buildings to be targeted
            if (IsDefensive && StaticDefense)
            {
                objectTracker.UnregisterAttackingSoldier(GameObject);
                objectTracker.UnregisterDefendingSoldier(GameObject);
            }
            // But attack pets have to be targetable
            else
            {
                base.RegisterSoldier();
            }
        }

        void UpdateBloodRage()
        {
            // For example, 300 destroyed out of 1200 gives 25, which reaches any threshold at 25
            // or less. With TotalRaidScore at 0 the division gives NaN or infinity, not an
            // exception.
            var percentage = (float)DestroyedBuildingScore * 100 / TotalRaidScore;
            // The list is ascending, so LastOrDefault gives the highest tier reached: with tiers
            // at 10, 25 and 50, a percentage of 30 selects 25. A NaN percentage fails every
            // comparison and yields null, while positive infinity passes all of them and yields
            // the last tier.
            var newThreshold = BloodRageThresholds.LastOrDefault(x => percentage >= x.DestructionPercentage);

            if (newThreshold != CurrentBloodRageThreshold)
            {
                // The old tier's boosts are removed with the same values they were added with, so
                // add and remove calls stay paired.
                if (CurrentBloodRageThreshold != null)
                {
                    if (CurrentBloodRageThreshold.DamageBoost > 0)
                        DPSModifier.RemoveModifier(AttackModifier.BloodRage, CurrentBloodRageThreshold.DamageBoost);
                    if (CurrentBloodRageThreshold.SpeedBoost > 0)
                        SpeedModifiers.RemoveModifier(SpeedModifier.BloodRage, CurrentBloodRageThreshold.SpeedBoost);
                }

                CurrentBloodRageThreshold = newThreshold;

                // Below every tier the pet keeps no boosts, and the overlay and effects are left
                // as they were.
                if (CurrentBloodRageThreshold == null)
                    return;

                if (CurrentBloodRageThreshold.DamageBoost > 0)
                    DPSModifier.AddModifier(AttackModifier.BloodRage, CurrentBloodRageThreshold.DamageBoost);
                if (CurrentBloodRageThreshold.SpeedBoost > 0)
                    SpeedModifiers.AddModifier(SpeedModifier.BloodRage, CurrentBloodRageThreshold.SpeedBoost);

                if (!Scene.Headless)
                {
                    if (m_overlay != null)
                    {
                        // Only green and blue are scaled. For example, a multiplier of 0.4 gives
                        // (1, 0.4, 0.4), which shifts the tint toward red, and Clamp01 keeps table
                        // values outside 0..1 in range.
                        var colorMultiplier = CurrentBloodRageThreshold.ColorMultiplier.Clamp01();
                        m_overlay.SetMultiply(new Vector3(1, colorMultiplier, colorMultiplier));
                        m_overlay.FadeIn();
                    }

                    if (BurstTransitionVFX != null)
                    {
                        // Plays on every tier change, whether the new tier is higher or lower.
                        vfxHandler.Add(BurstTransitionVFX, Time.FromSeconds(1));
                    }

                    if (!string.IsNullOrEmpty(CurrentBloodRageThreshold.Sound))
                    {
                        VoxManager.PlaySound(CurrentBloodRageThreshold.Sound);
                    }

                    // The looping effect is added only when the newly reached tier is the last and
                    // highest one in the sorted list.
                    if (CurrentBloodRageThreshold == BloodRageThresholds.LastOrDefault() && LoopingFinalStageVFX != null)
                    {
                        vfxHandler.Add(LoopingFinalStageVFX, default(Time));
                    }
                }
            }
        }

        void OnBuildingDestroyed(object sender, BuildingComponent building)
        {
            // Unsubscribing first means a building's score can be counted only once.
            building.OnBuildingDestroyed -= OnBuildingDestroyed;
            // Zero-score buildings are still added, but they do not trigger a recalculation.
            DestroyedBuildingScore += building.RaidScore;

            // Don't want a whole bunch of machine gun procs (worm towers!)
            if (building.RaidScore > 0)
                UpdateBloodRage();
        }
        
        /// <summary>
        /// Reads numbered column sets (1, 2, 3, and so on) for the upgrade's current level. The
        /// loop stops at the first index whose destruction-percentage column is missing, so columns
        /// 1, 2 and 4 give only tiers 1 and 2. The other columns are optional for each index and
        /// keep the class defaults when absent.
        /// </summary>
        void CreateBloodRageThresholds()
        {
            var upgrade = GetComponent<UpgradeComponent>();
            var table = upgrade.Database.Tables[upgrade.Table];
            // Clearing makes repeated calls, from OnStart and from the BloodRageDPS1 setter,
            // rebuild the list instead of appending to it.
            BloodRageThresholds.Clear();

            for (var i = 1;; ++i)
            {
                if (table.GetFieldIndex("PetBloodWolf.BloodRageDestructionPercentage" + i) == -1)
                {
                    break;
                }

                var threshold = new BloodRageThreshold();
                threshold.DestructionPercentage = Convert.ToSingle(table.GetCellByFieldValue<int>("Level", upgrade.Level, "PetBloodWolf.BloodRageDestructionPercentage" + i));

                // When two indexes share a percentage, the first one wins and the later one is
                // skipped entirely.
                if (!BloodRageThresholds.Any(x => x.DestructionPercentage == threshold.DestructionPercentage))
                {
                    BloodRageThresholds.Add(threshold);

                    if (table.GetFieldIndex("PetBloodWolf.BloodRageDamageBoost" + i) != -1)
                    {
                        threshold.DamageBoost = Convert.ToSingle(table.GetCellByFieldValue<int>("Level", upgrade.Level, "PetBloodWolf.BloodRageDamageBoost" + i));
                    }

                    if (table.GetFieldIndex("PetBloodWolf.BloodRageSpeedBoost" + i) != -1)
                    {
                        threshold.SpeedBoost = Convert.ToSingle(table.GetCellByFieldValue<int>("Level", upgrade.Level, "PetBloodWolf.BloodRageSpeedBoost" + i));
                    }

                    if (table.GetFieldIndex("PetBloodWolf.BloodRageColorMultiplier" + i) != -1)
                    {
                        threshold.ColorMultiplier = Convert.ToSingle(table.GetCellByFieldValue<int>("Level", upgrade.Level, "PetBloodWolf.BloodRageColorMultiplier" + i));
                    }

                    if (table.GetFieldIndex("PetBloodWolf.BloodRageTransitionSound" + i) != -1)
                    {
                        threshold.Sound = Convert.ToString(table.GetCellByFieldValue<int>("Level", upgrade.Level, "PetBloodWolf.BloodRageTransitionSound" + i));
                    }

                    if (table.GetFieldIndex("PetBloodWolf.BloodRageDPS" + i) != -1)
                    {
                        threshold.DPS = Convert.ToSingle(table.GetCellByFieldValue<int>("Level", upgrade.Level, "PetBloodWolf.BloodRageDPS" + i));
                    }
                }
            }

            // Sorting here lets the table list tiers in any order.
            BloodRageThresholds = BloodRageThresholds.OrderBy(x => x.DestructionPercentage).ToList();
        }
    }
}
