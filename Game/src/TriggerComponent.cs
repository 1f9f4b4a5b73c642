/*
 * Base for one-shot area triggers. OnStart fetches the gameplay ObjectTrackerComponent that
 * subclasses query in GetObjectsInTrigger. Each constant update, until the trigger fires, it scans
 * the returned objects for one whose base template is in TriggeringUnits, or for any non-null
 * object if that list is null. The first match raises Triggered once, and scanning stops until
 * OnStart runs again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;
using Ixtarex.Sequences;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Scriptable]
    abstract class TriggerComponent : Component
    {
        #region Parameters

        [Scriptable]
        public event EventHandler<EventArgs> Triggered;

        /// <summary>
        /// A null list lets any object fire the trigger; an empty list lets none.
        /// </summary>
        List<Template> _triggeringUnits;
        public List<Template> TriggeringUnits { get { return _triggeringUnits; } set { _triggeringUnits = value; } }

        TrackedObject _trackedObjects;
        public TrackedObject TrackedObjects { get { return _trackedObjects; } set { _trackedObjects = value; } }

        ObjectTrackerComponent.ExcludeFilter _excludeFilter;
        public ObjectTrackerComponent.ExcludeFilter ExcludeFilters { get { return _excludeFilter; } set { _excludeFilter = value; } }

        /// <summary>
        /// The groups (objects) this trigger area belongs to.
        /// </summary>
        public List<TriggerGroupComponent> Groups { get; set; }

        #endregion

        #region Local variables
        /// <summary>
        /// Null until OnStart; subclasses use it in GetObjectsInTrigger.
        /// </summary>
        protected ObjectTrackerComponent objectTracker;
        private bool isTriggered;

        #endregion

        #region Constructors
        public TriggerComponent()
        {
            TrackedObjects = TrackedObject.AllSoldiers;
            ExcludeFilters = ObjectTrackerComponent.ExcludeFilter.None;
            Groups = new List<TriggerGroupComponent>();
        }
        #endregion

        #region Methods
        public override void OnStart()
        {
            base.OnStart();
            objectTracker = this.Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();
            isTriggered = false;
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();
            if (!isTriggered)
            {
                IEnumerable<GameObject> objectsInTrigger = GetObjectsInTrigger();
                foreach (GameObject obj in objectsInTrigger)
                {
                    if (obj != null && (TriggeringUnits == null || TriggeringUnits.Contains(obj.Template.GetTemplateFromBase())))
                    {
                        Trigger();
                        // Stopping at the first match keeps the event to a single raise per start.
                        break;
                    }
                }     
            }
        }

        protected abstract IEnumerable<GameObject> GetObjectsInTrigger();

        private void Trigger()
        {
            // Set before handlers run, so the trigger is already closed while they execute.
            isTriggered = true;
            if (Triggered != null)
                Triggered(this, EventArgs.Empty);
        }
        #endregion
    }
}
