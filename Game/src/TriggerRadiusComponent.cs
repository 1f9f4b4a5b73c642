/*
 * Trigger that fires when a tracked object is within Radius of its game object's world position;
 * it hands the distance query to the object tracker, and the base class holds all firing logic.
 */
using System.Collections.Generic;
using Ixtarex.Engine;
using Ixtarex.Util;
using Ixtarex.Sequences;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Utils/Trigger Radius", false)]
    [Scriptable]
    class TriggerRadiusComponent : TriggerComponent
    {
        #region Parameters
        [Radius]
        [DisplayableParameter("TriggerArea")]
        public float Radius { get; set; }

        #endregion

        #region Methods
        protected override IEnumerable<GameObject> GetObjectsInTrigger()
        {
            return this.objectTracker.GetAll(this.TrackedObjects, this.GameObject.WorldPosition, this.Radius, this.ExcludeFilters);
        }
        #endregion
    }
}
