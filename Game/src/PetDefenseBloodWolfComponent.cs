/*
 * Curses targets near the pet. On each constant update while it is alive, it finds tracked
 * attacking soldiers (if defensive) or defending buildings within CurseRange, starts a curse on
 * each new one and ends curses on those that left. A curse also ends when its target dies, through
 * a death subscription made in StartCurse and removed in RemoveCurse, and OnStop ends all curses.
 * The curse colour table is loaded only outside headless mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Game.Ai;
using Ixtarex.Util;

namespace Game
{
    [Component("Game Specific/Troops/Pet Defense Blood Wolf", true)]
    [KeepInHeadlessMode(true)]
    class PetDefenseBloodWolfComponent : AttackPetComponent
    {
        /// <summary>
        /// Cached across starts and reloaded only when its name no longer matches
        /// CurseColorTableFilePath.
        /// </summary>
        IColorTable curseColorTable;

        [Radius]
        public float CurseRange { get; set; }

        public float CurseStrength { get; set; }

        public Template CurseVFX { get; set; }

        public string CurseColorTableFilePath { get; set; }

        [DoNotSerialize]
        public List<CurseEffect> CurrentCurses { get; set; }

        public PetDefenseBloodWolfComponent()
        {
            CurrentCurses = new List<CurseEffect>();
            CurseRange = 50;
            CurseStrength = 2;
        }

        public override void OnStart()
        {
            base.OnStart();

            if (!Scene.Headless)
            {
                if (curseColorTable == null || curseColorTable.Name != CurseColorTableFilePath)
                {
                    // Cleared first, so a missing path or composer leaves curses without a colour
                    // table.
                    curseColorTable = null;

                    if (!string.IsNullOrEmpty(CurseColorTableFilePath))
                    {
                        if (Scene.ColorTableComposer != null)
                            curseColorTable = Scene.ColorTableComposer.GetColorTableFromFile(CurseColorTableFilePath);
                    }
                }
            }
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            if (health.Alive)
            {
                var objectsInRadius = objectTracker.GetAll(IsDefensive ? TrackedObject.AttackingSoldier : TrackedObject.DefendingBuilding, GameObject.WorldPosition, CurseRange).ToList();
                var newCurses = new List<CurseEffect>();
                // Targets that already have a curse are skipped, and Except also drops duplicate
                // objects.
                foreach (var go in objectsInRadius.Except(CurrentCurses.Select(x => x.Target.GameObject)))
                {
                    newCurses.Add(StartCurse(new AttackTarget(go)));
                }

                // Computed from CurrentCurses before the new curses are appended, so curses
                // started this update are never removed in the same pass.
                var curseToRemove = CurrentCurses.Where(x => !objectsInRadius.Contains(x.Target.GameObject)).ToList();
                foreach (var curse in curseToRemove)
                {
                    RemoveCurse(curse);
                }

                CurrentCurses.AddRange(newCurses);
            }
        }

        public override void OnStop()
        {
            base.OnStop();

            // Walks backwards because RemoveCurse removes entries from this list.
            for (var i = CurrentCurses.Count - 1; i >= 0; i--)
            {
                RemoveCurse(CurrentCurses[i]);
            }

            curseColorTable = null;
        }

        public CurseEffect StartCurse(AttackTarget target)
        {
            var newCurse = new CurseEffect(target, CurseStrength, 1, curseColorTable, CurseVFX);
            newCurse.Target.HealthComp.OnDeathEvent += HealthComp_OnDeathEvent;
            newCurse.StartCurse();
            return newCurse;
        }

        void HealthComp_OnDeathEvent(object sender, HealthComponent.DeathEventArgs e)
        {
            // Null if the dead object has no curse, which RemoveCurse ignores.
            var curseToRemove = CurrentCurses.FirstOrDefault(x => x.Target.GameObject == e.DeadGo);
            RemoveCurse(curseToRemove);
        }

        void RemoveCurse(CurseEffect curseToRemove)
        {
            if (curseToRemove != null)
            {
                // Unsubscribing from the death event happens before the curse ends, so each
                // target's handler is attached at most once per curse.
                curseToRemove.Target.HealthComp.OnDeathEvent -= HealthComp_OnDeathEvent;
                curseToRemove.EndCurse();
                CurrentCurses.Remove(curseToRemove);
            }
        }

        /// <summary>
        /// Unlike the offensive wolf, the non-static case does not call base.RegisterSoldier, so
        /// nothing is registered here.
        /// </summary>
        protected override void RegisterSoldier()
        {
            // Don't want static defenses to be targeted
            if (IsDefensive && StaticDefense)
            {
                objectTracker.UnregisterAttackingSoldier(GameObject);
                objectTracker.UnregisterDefendingSoldier(GameObject);
            }
        }
    }
}
