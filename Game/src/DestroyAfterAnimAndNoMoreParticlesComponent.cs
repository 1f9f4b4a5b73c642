/*
 * Destroys its game object once the linked embedded animator's Time has reached 1 and no particle
 * system on the animator's object still has live particles. OnStart snapshots those particle
 * systems, OnUpdate checks both conditions every frame, and OnStop empties the list.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;

namespace Game
{
	[Component("Game Specific/Utils/Unspawn/Destroy After Anim And No More Particles", false)]
	public class DestroyAfterAnimAndNoMoreParticlesComponent : Component
	{
        private readonly List<ParticleSystemComponent> WaitParticleStop = new List<ParticleSystemComponent>(8);

        public EmbeddedAnimatorComponent EmbeddedAnimator { get; set; }

        public override void OnStart()
		{
			base.OnStart();
			WaitParticleStop.Clear();
			if (this.EmbeddedAnimator != null)
			{
				WaitParticleStop.AddRange(EmbeddedAnimator.GameObject.AllComponents.OfType<ParticleSystemComponent>());
			}
        }

		public override void OnUpdate()
		{
			base.OnUpdate();
			// With no animator assigned this never destroys; with no particle systems found, All
			// is true and only the animator condition counts.
			if(this.EmbeddedAnimator != null && this.EmbeddedAnimator.Time >= 1f &&
				WaitParticleStop.All(x => !x.HasParticlesAlive)) 
                this.GameObject.Destroy();
		}

        public override void OnStop()
        {
            base.OnStop();
            this.WaitParticleStop.Clear();
        }
	}
}
