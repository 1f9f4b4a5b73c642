using System.Linq;

namespace Ixtarex.Engine
{
    public abstract class OfflineStoreBase : Component
    {
        #region Fields
        /// <summary>
        /// Offline store data received from CRM
        /// </summary>
        public OfflineStoreData Data { get; private set; }
        #endregion

        #region Ctor
        public OfflineStoreBase() : base()
        {
            // Holds placeholder data until the CRM sends its first data.
            Data = new OfflineStoreData(Scene);
        }
        #endregion

        #region Methods
        /// <summary>
        /// The platform specific method that buys the specified item
        /// </summary>
        /// <param name="item">The item's internal name as specified in the CRM server</param>
        /// <param name="quantity">The quantity of this item to buy. Must be positive</param>
        public abstract bool BuyItem(string item, int quantity);

        private void OnNewCrmData(CRMComponent component)
        {
            // Replaces the whole object, so callers holding the old Data keep stale values.
            Data = component.OfflineStore;
        }

        public override void OnStart()
        {
            // No base.OnStart or base.OnStop call here, unlike the other components.
            Scene.CRM.OnCRMDataSet += OnNewCrmData;
        }

        public override void OnStop()
        {
            Scene.CRM.OnCRMDataSet -= OnNewCrmData;
        }
        #endregion
    }
}
