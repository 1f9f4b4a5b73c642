/*
 * Lets a particle effect fade out before it is destroyed. On the first start, OnStart splits the
 * object's children into objects to hide and particle systems to wait on. Objects to hide are
 * children with no particle system and no "Editor" in their name, plus ForceGameObjectsHidden; the
 * systems waited on are those not on or under a hidden object. TriggerEnd sets each waited-on
 * emitter's BirthRate to 0 and disables the hideable objects, recording what it changed. OnUpdate
 * then destroys the object once no waited-on system has live particles, and OnStop undoes the
 * recorded changes.
 */
using Ixtarex.Engine;
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Util;

namespace Game
{
	[Component("Game Specific/Utils/Unspawn/Destroy When No More Particles", false)]
	public class DestroyWhenNoMoreParticles: Component, IVfxEndTrigger
	{
        readonly List<KeyValuePair<ParticleSystemComponent, float>> StoppedEmitters = new List<KeyValuePair<ParticleSystemComponent, float>>(8);
        readonly List<GameObject> HiddenGameObjects = new List<GameObject>();

        List<ParticleSystemComponent> WaitParticleStop;
        List<GameObject> GameObjectsToHide;
        
        bool isTriggered;

		public List<GameObject> ForceGameObjectsHidden { get; set; }
		
		

		public override void OnStart()
		{
			base.OnStart();
            if(GameObjectsToHide == null) GameObjectsToHide = this.GameObject.AllChildren.Where(x => x.AllComponents.OfType<ParticleSystemComponent>().Count() == 0 && !x.Name.Contains("Editor")).ToList();
            // Runs on every start, but the Contains filter keeps forced objects from being added
            // twice.
            if (ForceGameObjectsHidden != null && ForceGameObjectsHidden.Count > 0) GameObjectsToHide.AddRange(ForceGameObjectsHidden.Where(x => x != null && !GameObjectsToHide.Contains(x)));
            if(WaitParticleStop == null) WaitParticleStop = this.GameObject.AllComponents.OfType<ParticleSystemComponent>().Where(x => !GameObjectsToHide.Contains(x.GameObject) && x.GameObject.Parents.All(p => !GameObjectsToHide.Contains(p))).ToList();
            isTriggered = false;
        }

		public override void OnUpdate()
		{
			base.OnUpdate();
			if (isTriggered && WaitParticleStop.All(x => !x.HasParticlesAlive))
			{
				this.GameObject.Destroy();
			}
		}

        public override void OnStop()
        {
            base.OnStop();
            if (isTriggered)
            {
                foreach (GameObject go in HiddenGameObjects)
                    go.Enabled = true;
                HiddenGameObjects.Clear();
                // Emitters whose game object has been disposed are skipped rather than restored.
                foreach (KeyValuePair<ParticleSystemComponent, float> pair in StoppedEmitters)
                    if(!pair.Key.GameObject.IsDisposed()) pair.Key.BirthRate = pair.Value;
                
                StoppedEmitters.Clear();
            }
        }

		public void TriggerEnd()
        {
            if (!isTriggered)
            {
				// Stop emitting
				foreach(var particleEmitter in this.WaitParticleStop)
                {
                    if (!particleEmitter.GameObject.IsDisposed())
                    {
                        this.StoppedEmitters.Add(new KeyValuePair<ParticleSystemComponent, float>(particleEmitter, particleEmitter.BirthRate));
                        particleEmitter.BirthRate = 0;
                    }
                }
                foreach (GameObject go in this.GameObjectsToHide)
                {
                    // Only objects that were enabled are recorded, so OnStop does not enable
                    // objects that were already disabled before the trigger.
                    if (go.Enabled)
                    {
                        go.Enabled = false;
                        HiddenGameObjects.Add(go);
                    }
                }
				isTriggered = true;
			}
		}
	}
}
