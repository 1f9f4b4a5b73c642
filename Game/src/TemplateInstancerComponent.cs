using Ixtarex.Engine;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Component = Ixtarex.Engine.Component;
using System.Linq;

namespace Game
{
    /// <summary>
    /// Add to a GameObject and put templates in inpector to Instanciate matching the level of the building
    /// </summary>
    [Component("Game Specific/Buildings/Template Instancer")]
    class TemplateInstancerComponent : Component
    {
        /// <summary>
        /// Explicit parent for instances; when null, InstanceParent falls back to this GameObject.
        /// </summary>
        GameObject instanceParent = null;

        /// <summary>
        /// Created lazily under InstanceParent so every level instance shares one container; its
        /// CanSave flag is cleared, so the instances are not saved with the scene.
        /// </summary>
        private GameObject NotSavedObject
        {
            get
            {
                if (notSavedObject == null)
                {
                    notSavedObject = InstanceParent.AddGameObject();
                    notSavedObject.SetFlag(GameObject.FlagsType.CanSave, false);
                }

                return notSavedObject;
            }
        }

        GameObject notSavedObject = null;
        GameObject currentInstance = null;
        int currentLevel;
        bool started;

        /// <summary>
        /// The parent for the Instances, if empty, the instance is parented to this GameObject
        /// </summary>
        public GameObject InstanceParent
        {
            get
            {
                if (instanceParent != null) return instanceParent;
                return GameObject;
            }
            set
            {
                if (instanceParent != value)
                {
                    // Moving an existing container keeps current instances under the new parent
                    // instead of leaving them behind.
                    instanceParent = value;
                    if (notSavedObject != null)
                        notSavedObject.Parent = instanceParent;
                }
            }
        }

        public int CurrentLevel
        {
            get
            {
                return currentLevel;
            }
            set
            {
                // The null check lets setting the same level rebuild a missing instance, e.g.
                // after the previous one was destroyed.
                if (currentLevel != value || currentInstance == null)
                {
                    currentLevel = value;

                    // Before OnStart only the level is recorded; OnStart builds the instance from
                    // it.
                    if (started)
                    {
                        if (currentInstance != null)
                        {
                            currentInstance.Destroy();
                            currentInstance = null;
                        }

                        // A level with no template (level >= count) leaves no instance and raises
                        // no event; negative levels are not guarded.
                        if (currentLevel < TemplatePerLevel.Count)
                        {
                            currentInstance = NotSavedObject.AddGameObject(TemplatePerLevel[currentLevel]);

                            if (OnChangeTemplateInstance != null)
                                OnChangeTemplateInstance(this, EventArgs.Empty);
                        }
                    }
                }
            }
        }

        public event EventHandler OnChangeTemplateInstance;

        public List<Template> TemplatePerLevel { get; set; }

        /// <summary>
        /// The Template to be instantiate when not in the gameplay
        /// </summary>
        public int EditorTemplate { get; set; }

        public TemplateInstancerComponent()
        {
            TemplatePerLevel = new List<Template>();
        }

        public override void OnStart()
        {
            base.OnStart();
                        
            started = true;

            // An instance left over from editor mode is dropped so gameplay starts from the
            // template for CurrentLevel.
            if (currentInstance != null)
            {
                //make sure to remove all the mesh from the StaticBatchingComponentIgnoreList
                if( Scene.StaticBatchingComponent != null) Scene.StaticBatchingComponent.RemoveFromIgnoreList(currentInstance.AllComponents.OfType<MeshComponent>());

                currentInstance.Destroy();
                currentInstance = null;
            }

            if (CurrentLevel < TemplatePerLevel.Count)
            {
                currentInstance = NotSavedObject.AddGameObject(TemplatePerLevel[CurrentLevel]);

                if (OnChangeTemplateInstance != null)
                    OnChangeTemplateInstance(this, EventArgs.Empty);
            }
        }

        public override void OnStop()
        {
            base.OnStop();
            started = false;
        }

        // display the current template instance while not in the gameplay if the editor template is set
        public override void OnEditorUpdate()
        {
            base.OnEditorUpdate();

            // a refresh is needed if the reference is null due to the fact that currentInstance cannot be serialized into the scene
            if (currentInstance == null && TemplatePerLevel.Count > 0)
            {
                currentInstance = NotSavedObject.AddGameObject(TemplatePerLevel[EditorTemplate]);
            }
        }
    }
}
