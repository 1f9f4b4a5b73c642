/*
 * Keeps a second animator of effects in step with a primary animation animator. OnStart pairs each
 * primary clip with the effects clip of the same name and with a child object of the effects
 * animator's object bearing that name. Each update then copies time scale and time across, and
 * switches the effects clip whenever the primary clip changes, enabling that clip's child.
 * Children of other clips stay enabled until none of their particle systems has live particles, so
 * effects can finish after a switch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Util;
using Ixtarex.Engine;

namespace Game
{
    [Component("Game Specific/Troops/Soldier 3d Vfx Animation", false)]
    class Soldier3dVfxAnimationComponent : Component
    {
        public EmbeddedAnimatorComponent AnimAnimator { get; set; }
        public EmbeddedAnimatorComponent VfxAnimator { get; set; }

        public class AnimToVfx
        {
            public string AnimName { get; set; }
            public string VfxName { get; set; }
        }

        /// <summary>
        /// Key is a primary clip index; value is the matching effects clip index and the named
        /// child object, which may be null. Clips with no same-named effects clip get no entry.
        /// </summary>
        Dictionary<int, Tuple<int, GameObject>> animMap = new Dictionary<int, Tuple<int, GameObject>>();
        /// <summary>
        /// Last primary clip handled. Starting at -1, which no index from the OnStart loop can
        /// equal, makes the first valid clip count as a change.
        /// </summary>
        int currentClip = -1;

        public override void OnStart()
        {
            base.OnStart();

            // Dictionary.Add throws on a duplicate key, so a restarted component must empty the
            // map before refilling it.
            animMap.Clear();
            for (int animClipIndx = 0; animClipIndx < AnimAnimator.ClipCount; ++animClipIndx)
            {
                int vfxClipIndx = -1;
                string clipName = AnimAnimator.GetClipName(animClipIndx);
                if (VfxAnimator.CurrentClip_Values.TryGetValue(clipName, out vfxClipIndx))
                {
                    GameObject newGameObject = VfxAnimator.GameObject.GetChildByName(clipName, false);
                    // The entry is stored even when no child was found; later code checks Item2
                    // for null.
                    animMap.Add(animClipIndx, new Tuple<int, GameObject>(vfxClipIndx, newGameObject));
                }
            }
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            VfxAnimator.TimeScale = AnimAnimator.TimeScale;

            int clipToSet = AnimAnimator.CurrentClip;
            
            // Work is done only on a change. An unmapped clip leaves the effects clip as it was,
            // but is still recorded so the check does not repeat every frame.
            if (clipToSet != currentClip)
            {
                Tuple<int, GameObject> mappedValue;
                if (animMap.TryGetValue(clipToSet, out mappedValue))
                {
                    //activate the child game object of the clip if there is one
                    if (mappedValue.Item2 != null)
                    {
                        mappedValue.Item2.Enabled = true;
                    }

                    VfxAnimator.CurrentClip = mappedValue.Item1;
                }
                
                currentClip = clipToSet;
            }

            // actualize animation time
            VfxAnimator.Time = AnimAnimator.Time;

            //check if all particle systems got to the end of their lifetime. if so disable their gameobject
            foreach (KeyValuePair<int, Tuple<int, GameObject>> item in animMap)
			{
                // Example: after switching from clip 2 to clip 3, clip 2's child stays enabled
                // while any of its particle systems has particles alive, and is disabled on the
                // first update where none do.
                if(item.Key != currentClip)
                {
                    GameObject newGameObject = item.Value.Item2;
                    if(newGameObject != null && newGameObject.Enabled)
                    {
                        var psessToCheck = newGameObject.AllComponents.OfType<ParticleSystemComponent>();
                        bool particlesFound = false;
                        foreach(var psToCheck in psessToCheck)
                        {
                            if(psToCheck.HasParticlesAlive)
                            {
                                particlesFound = true;
                                break;
                            }
                        }

                        if(particlesFound == false)
                        {
                            newGameObject.Enabled = false;
                        }
                    }
                }
			}

            // if the vfx animation has a null timescale, then it's vfxs are ending so they are about to be disabled. To prevent that disable the animator gameobject
            VfxAnimator.GameObject.Enabled = VfxAnimator.TimeScale != 0.0f;
        }
    }
}
