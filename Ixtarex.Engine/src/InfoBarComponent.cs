/*
 * Draws a debug overlay on the current scene's GUI: a label with render cost, draw calls,
 * triangles and FPS, and a list of account debug lines. It subscribes to scene loading events in
 * OnStart. Before a load it remembers whether the GUI was enabled and forgets its widget ids.
 * After the load it binds to the new GUI and restores that enabled state. Each OnUpdate creates a
 * widget the first time it is needed and then refreshes its contents.
 */
using System;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
    [Component("Global Components/Info Bar", true)]
    public class InfoBarComponent : Component
    {
        public float LabelScale { get; set; }

        /// <summary>
        /// -1 means no label exists yet on the active GUI.
        /// </summary>
        private int label = -1;
        
        private bool isShowingLabelFPS = false;
        public bool ShowLabelFPS
        {
            get { return isShowingLabelFPS; }
            set { isShowingLabelFPS = value; }
        }

        /// <summary>
        /// These limits are checked in ascending order against the computed cost. LimitColors must
        /// have at least as many entries as LimitCosts.
        /// </summary>
        public List<int> LimitCosts = new List<int> { 25000, 35000, 40000, 56500 };
        public List<Color> LimitColors = new List<Color> { Color.Grey, Color.Yellow, Color.Orange, Color.Red };
        public Color TextColor = Color.Black;

        private int listId = -1;
        
        // Method for callback
        public static void OnSelected(int index)
        {
        }

        // Use this to instantiate callback
        GUIComponent.OnSelected OnSelect = new GUIComponent.OnSelected(OnSelected);

        private bool isShowingListAccountInfo = false;
        public bool ShowListAccountInfo
        {
            get { return isShowingListAccountInfo; }
            set { isShowingListAccountInfo = value; }
        }

        public virtual bool Show
        {
            get
            {
                return isShowingListAccountInfo || isShowingLabelFPS;    
            }
        }

        public InfoBarComponent()
        {
            LabelScale = 0.5f;
        }

        public override void OnStart()
        {
            base.OnStart();
            Scene.LoadingScene += new System.EventHandler(Scene_LoadingScene);
            Scene.LoadedScene += new System.EventHandler(Scene_LoadedScene);
        }

        public override void OnStop()
        {
            base.OnStop();
            // Removing a new delegate works because delegates compare equal by target and method.
            Scene.LoadingScene -= new System.EventHandler(Scene_LoadingScene);
            Scene.LoadedScene -= new System.EventHandler(Scene_LoadedScene);
        }

        bool guiEnabled = false;
        protected GUIComponent activeGUI = null;
        void Scene_LoadedScene(object sender, System.EventArgs e)
        {
            activeGUI = Scene.GUI;
            if (activeGUI != null)
            {
                activeGUI.Enabled = guiEnabled;
            }
            
        }

        void Scene_LoadingScene(object sender, System.EventArgs e)
        {
            if (Scene.GUI != null)
            {
                // Saved before the old GUI goes away, so Scene_LoadedScene can apply the same
                // enabled state to the new one.
                guiEnabled = Scene.GUI.Enabled;
            }
            Reset();
        }

        /// <summary>
        /// Clearing the ids makes OnUpdate recreate the label and list on the next GUI rather than
        /// reuse ids from the old one.
        /// </summary>
        protected virtual void Reset()
        {
            activeGUI = null;
            label = -1;
            listId = -1;
        }

        public override void OnUpdate()
        {
            if (activeGUI == null)
            {
                return;
            }

            if (ShowLabelFPS)
            {
                // If AddLabel returns -1 it is tried again on the next update.
                if (label==-1)
                    label = activeGUI.AddLabel("");
                if (label != -1)
                {
                    GameApplication.RenderStatsType rs = GameApplication.Instance.RenderStats;

                    // Each draw call counts as 200 triangles. For example, 100 draw calls and
                    // 12000 triangles give 32000, which is not below 25000 but is below 35000, so
                    // the colour is Yellow. A cost of 56500 or more matches no limit and stays
                    // Magenta.
                    int cost = rs.DrawCalls*200 + rs.Triangles;
                    Color color = Color.Magenta;
                    for (int i = 0; i < LimitCosts.Count; ++i)
                    {
                        if (cost < LimitCosts[i])
                        {
                            color = LimitColors[i];
                            break;
                        }
                    }
                    activeGUI.UpdateLabel(label, "Cost: "+ cost +" Draw Calls: "+ rs.DrawCalls + " Triangles: "+ rs.Triangles + " FPS: " + rs.FPS, LabelScale, TextColor, color);
                }
            }
            if (ShowListAccountInfo)
            {
                if (listId == -1)
                {
                    string[] lines = { "" };
                    listId = activeGUI.AddList("Accounts Info", OnSelect, lines, 1);
                }
                if (listId != -1)
                {
                    // Each newline-separated line becomes one list row, so a trailing newline adds
                    // an empty last row.
                    string[] lines = Scene.Social.GetDebugInfoAccounts().Split(new[] { '\n' });
                    activeGUI.UpdateList(listId, "Accounts Info", OnSelect, lines, 1);
                }
            }
        }
    }
}
