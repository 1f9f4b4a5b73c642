/*
 * Trigger that fires when a tracked object enters an axis-aligned box around its game object.
 * GetObjectsInTrigger turns the box's X and Z range into a ground rectangle and queries the object
 * tracker, so height is ignored. In the editor it also keeps a yellow wireframe in step with the
 * box.
 */
using System.Collections.Generic;
using Ixtarex.Engine;
using Ixtarex.Util;
using Ixtarex.Sequences;

namespace Game
{
    [Component("Game Specific/Utils/Trigger Box", false)]
    [KeepInHeadlessMode(true)]
    [Scriptable]
    class TriggerBoxComponent : TriggerComponent
    {
        #region Local variables
        private BoxWireframe displayBox;
        #endregion

        #region Parameters

        public AxisBox3 Box { get; set; }

        #endregion
        #region Constructors
        public TriggerBoxComponent()
        {
            this.Box = AxisBox3.FromPoints(-Vector3.One, Vector3.One);
        }
        #endregion

        #region Methods

        protected override IEnumerable<GameObject> GetObjectsInTrigger()
        {
            // Example: at world position (10, y, 20) with the default box from -1 to 1, the
            // rectangle's corner is (9, 19) and its size is the box Extent along X and Z.
            return this.objectTracker.GetAll(this.TrackedObjects, 
                new Rect(this.GameObject.WorldPosition.X + Box.MinEdge.X, this.GameObject.WorldPosition.Z + Box.MinEdge.Z, this.Box.Extent.X, this.Box.Extent.Z),
                this.ExcludeFilters);
        }

        public override void OnEditorUpdate()
        {
            base.OnEditorUpdate();
            // The wireframe object is created once, editor-only and not kept on load; later calls
            // only move its corners.
            if (displayBox == null)
            {
                GameObject go = this.GameObject.AddGameObject(
                    null, //template
                    this.GameObject.WorldPosition, //position
                    null, //quaternion
                    null, //Name
                    CreateOptions.EditorOnly, //Create options
                    null);
                displayBox = go.AddComponent<BoxWireframe>((Color32)Color.Yellow);
                go.KeepOnLoad = false;
            }
            displayBox.Min = this.Box.MinEdge;
            displayBox.Max = this.Box.MaxEdge;
        }
        #endregion
    }
}
