/*
 * Lets particle lifetimes be overridden at run time and puts them back when the component stops.
 * Each system's lifetime is recorded the first time it is changed, and OnStop writes every
 * recorded value back.
 */
using Ixtarex.Engine;
using System.Collections.Generic;

namespace Game
{
    [Component("Game Specific/Utils/Particles Lifetime Modifier", false)]
    public class ParticlesLifetimeModifierComponent : Component
    {
        public ParticleSystemComponent ParticleSystemToAdjust { get; set; }
        public Dictionary<ParticleSystemComponent, float> originalLifetimes = new Dictionary<ParticleSystemComponent, float>();

        public void SetLifetime(Time lifetime)
        {
            if (ParticleSystemToAdjust != null)
            {
                // The lifetime is stored only on the first change, so later calls cannot overwrite
                // the true original with a value set earlier.
                if (!originalLifetimes.ContainsKey(ParticleSystemToAdjust))
                    originalLifetimes.Add(ParticleSystemToAdjust, ParticleSystemToAdjust.Lifetime);

                ParticleSystemToAdjust.Lifetime = lifetime.Seconds;
            }
        }

        public override void OnStop()
        {
            base.OnStop();
            // This covers every system adjusted through this component, including ones that were
            // ParticleSystemToAdjust before it was reassigned.
            foreach (var pair in originalLifetimes)
            {
                pair.Key.Lifetime = pair.Value;
            }
        }
    }
}
