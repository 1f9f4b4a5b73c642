/*
 * Keeps a menu component in step with the application's loading menu. It recycles the loading menu
 * once when the component is created, and again each time GameApplication raises
 * LoadingMenuChanged, until the component is destroyed.
 */
using Ixtarex.Engine;

namespace Ixtarex.Engine
{
    [Component("UI/Loading Menu",false)]
    public partial class LoadingMenuComponent : MenuComponent 
    {
        [System.ComponentModel.Browsable(false)]
        public string File { get; set; }

        protected override void OnCreate()
        {
            base.OnCreate();

            // Recycle the loading menu!
            RecycleLoadingMenu_private();

            // Get notified if loading menu ever changes!
            GameApplication.Instance.LoadingMenuChanged += new System.EventHandler(Instance_LoadingMenuChanged);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Without this, the application's event would keep a reference to the destroyed
            // component and go on calling its handler; the new delegate matches the subscribed one
            // by target and method.
            GameApplication.Instance.LoadingMenuChanged -= new System.EventHandler(Instance_LoadingMenuChanged);
        }

        void Instance_LoadingMenuChanged(object sender, System.EventArgs e)
        {
            // Recycle the loading menu!
            RecycleLoadingMenu_private();
        }

    }
}
