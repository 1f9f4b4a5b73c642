/*
 * Shows a black fade overlay and plays effects on a soldier when its cloak state changes. OnStart
 * finds the SoldierComponent on this object or the first parent that has one, plus the overlay
 * handler and meshes. OnUpdate compares soldier.IsCloaked with the previous frame's value. On
 * entry it adds the overlay and plays the cloak sound; on exit it fades the overlay out, spawns
 * the uncloak effect and plays the uncloak sound.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game {
    [Component("Game Specific/Troops/Cloak")]
    public class CloakComponent : Component {
        
        private SoldierComponent soldier;

        private float alpha = 0.5f;
        /// <summary>
        /// The setter pushes the value into cloakOverlay, which the constructor creates, so the
        /// overlay exists before any setter runs.
        /// </summary>
        public float CloakAlpha {
            get {
                return alpha;
            }
            set {
                alpha = value;
                cloakOverlay.SetAlpha(alpha);
            }
        }

        private float fadeDuration = 0.5f;
        public float FadeDuration {
            get {
                return fadeDuration;
            }
            set {
                fadeDuration = value;
                cloakOverlay.SetFadeInDuration(fadeDuration);
                cloakOverlay.SetFadeOutDuration(fadeDuration);
            }
        }

        [PrePoolAttack(1, 100)]
        public Template UncloakVfx { get; set; }

        /// <summary>
        /// Holds the previous frame's cloak state so sounds and effects fire only on a transition,
        /// not every frame.
        /// </summary>
        private bool wasCloaked;

        private ColorOverlayHandlerComponent overlayHandler;
        private SimpleOverlay cloakOverlay;

        private readonly List<MeshComponent> fadableMeshes = new List<MeshComponent>();
        
        [Sound]
        public string CloakSfx { get; set; }
        [Sound]
        public string UncloakSfx { get; set; }

        public CloakComponent() {
            cloakOverlay = new SimpleOverlay(Color.Black, 1, alpha, fadeDuration, fadeDuration);
        }

        protected override void OnCreate() {
            base.OnCreate();
            // Prepares the pooled instances declared by the PrePoolAttack attribute on UncloakVfx.
            PoolHelper.PrePool(this);
        }

        public override void OnStart() {
            base.OnStart();
            soldier = GameObject.AllComponents.OfType<SoldierComponent>().FirstOrDefault();
            if(soldier == null) {
                // Parents are searched in order, and the first SoldierComponent found is used.
                foreach(var parent in GameObject.Parents) {
                    soldier = parent.Components.OfType<SoldierComponent>().FirstOrDefault();
                    if(soldier != null) {
                        break;
                    }
                }
            }
            
            overlayHandler = GetComponent<ColorOverlayHandlerComponent>();
            // The list is cleared first so a restart does not add the same meshes twice.
            fadableMeshes.Clear();
            fadableMeshes.AddRange(GameObject.AllActiveComponents.OfType<MeshComponent>());

            if(Scene.RoomClient.ClientModeType == RoomClient.ClientModeType.Spectator) {
                // Spectators get a zero alpha.
                CloakAlpha = 0f;
            }
        }

        public override void OnUpdate() {
            
            base.OnUpdate();
            // When the state is unchanged, neither branch runs.
            if(wasCloaked && !soldier.IsCloaked) {
                // Uncloak
                if(UncloakVfx != null)
                    Scene.Root.AddGameObject(UncloakVfx, GameObject.WorldPosition, options: CreateOptions.ForcePooled);
                
                if(overlayHandler != null)
                    overlayHandler.FadeOutOverlay(cloakOverlay);
                
                if(!string.IsNullOrEmpty(UncloakSfx))
                    VoxManager.PlaySound(UncloakSfx, GameObject.WorldPosition);
                
            } else if(!wasCloaked && soldier.IsCloaked) {
                // Cloak
                var profileIsGood = PerformanceProfileTraits.IsDeviceSupportingDetailedGraphics();

                // When the overlay's alpha target is not 1 and the object has a
                // Soldier3dAnimatorComponent, it is replaced with a grey overlay that multiplies
                // colours by 0.5.
                if (cloakOverlay.getAlphaTarget() != 1) {
                    if (GameObject != null && GameObject.GetComponent<Soldier3dAnimatorComponent>() != null) {
                        cloakOverlay = new SimpleOverlay(Color.Grey, 0.5f, 1, fadeDuration, fadeDuration);
                        cloakOverlay.SetMultiply(new Vector3(0.5f, 0.5f, 0.5f));
                    }
                }

                if(overlayHandler != null)
                    overlayHandler.AddOverlay(cloakOverlay);
                if(!string.IsNullOrEmpty(CloakSfx))
                    VoxManager.PlaySound(CloakSfx, GameObject.WorldPosition);
            }
            // Recorded after handling so the next frame compares against this one.
            wasCloaked = soldier.IsCloaked;
        }
    }
}
