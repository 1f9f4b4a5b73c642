/*
 * At start, enables the target objects only if the global phase equals Phase and disables them
 * otherwise; the override list replaces the component's own object when it is non-empty.
 */
using Ixtarex.Engine;
using System.Collections.Generic;

namespace Game
{
    [Component("Game Specific/Utils/Enable During Phase", false)]
    public class EnableDuringPhase : Component
    {
        List<GameObject> _GameObjectOverride;
        private PhaseComponent.Phase phase;

        public PhaseComponent.Phase Phase
        {
            get { return phase; }
            set { phase = value; }
        }
        public List<GameObject> GameObjectOverride
        {
            get { return _GameObjectOverride; }
            set { _GameObjectOverride = value; }
        }

        /// <summary>
        /// The phase is checked only once here, so later phase changes do not toggle anything.
        /// Entries in the override list must be non-null.
        /// </summary>
        public override void OnStart()
        {
            PhaseComponent.Phase currentPhase = this.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;
            if (this.GameObjectOverride != null && this.GameObjectOverride.Count > 0)
            {
                foreach (GameObject gameObject in this.GameObjectOverride)
                    gameObject.Enabled = currentPhase == this.Phase;
            }
            else
            {
                this.GameObject.Enabled = this.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == this.Phase;
            }
        }

    }
}
