/*
 * Holds per-id replacement data for visual effects: one list pairs ids with effect templates, and
 * another pairs ids with color table names. Both lists are empty, not null, after construction. On
 * creation the component passes itself to PoolHelper.PrePool. The soldier variant adds templates
 * for the attack projectile, its spawn effect and hit marks on wood, stone and iron.
 */
using Ixtarex.Engine;
using System.Collections.Generic;

namespace Game
{
    [Component("Game Specific/VFX Override")]
    class VFXOverrideComponent : Component
    {
        /// <summary>
        /// One entry in the list; nothing here enforces unique IDs, so duplicate entries can
        /// coexist.
        /// </summary>
        public class VFXOverride
        {
            private string id;
            public string ID { get { return id; } set { id = value; } }

            private Template vfx;
            [PrePoolAttack(1, 2)]
            public Template VFX { get { return vfx; } set { vfx = value; } }
        } //class VFXOverride
        private List<VFXOverride> vfxOverrides;
        public List<VFXOverride> VFXOverrides { get { return vfxOverrides; } set { vfxOverrides = value; } }

        public class ColorTableOverride
        {
            private string id;
            public string ID { get { return id; } set { id = value; } }

            private string colorTableName;
            public string ColorTableName { get { return colorTableName; } set { colorTableName = value; } }
        } //class ColorTableOverride
        private List<ColorTableOverride> colorTableOverrides;
        public List<ColorTableOverride> ColorTableOverrides { get { return colorTableOverrides; } set { colorTableOverrides = value; } }

        /// <summary>
        /// Starts both lists empty so callers can add entries without a null check; the setters can
        /// still assign null.
        /// </summary>
        public VFXOverrideComponent()
        {
            VFXOverrides = new List<VFXOverride>();
            ColorTableOverrides = new List<ColorTableOverride>();
        }
        /// <summary>
        /// The base runs first, then PrePool receives the whole component, including any
        /// PrePoolAttack-marked templates declared by a subclass.
        /// </summary>
        protected override void OnCreate()
        {
            base.OnCreate();
            PoolHelper.PrePool(this);
        }
    } //class VFXOverrideComponent

    /// <summary>
    /// Adds soldier attack templates on top of the inherited override lists; each one carries
    /// PrePoolAttack with its own argument pair.
    /// </summary>
    [Component("Game Specific/Soldier VFX Override")]
    class SoldierVFXOverrideComponent : VFXOverrideComponent
    {
        private Template attackProjectileVisual;
        [PrePoolAttack(1, 2)]
        public Template AttackProjectileVisual
        {
            get { return attackProjectileVisual; }
            set { attackProjectileVisual = value; }
        }

        private Template attackProjectileSpawnVfx;
        [PrePoolAttack(1, 60)]
        public Template AttackProjectileSpawnVfx
        {
            get { return attackProjectileSpawnVfx; }
            set { attackProjectileSpawnVfx = value; }
        }

        private Template hitMarkWood;
        [PrePoolAttack(1, 60)]
        public Template HitMarkWood
        {
            get { return hitMarkWood; }
            set { hitMarkWood = value; }
        }

        private Template hitMarkStone;
        [PrePoolAttack(1, 60)]
        public Template HitMarkStone
        {
            get { return hitMarkStone; }
            set { hitMarkStone = value; }
        }

        private Template hitMarkIron;
        [PrePoolAttack(1, 60)]
        public Template HitMarkIron
        {
            get { return hitMarkIron; }
            set { hitMarkIron = value; }
        }
    } //class SoldierVFXOverrideComponent
}
