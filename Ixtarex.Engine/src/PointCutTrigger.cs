namespace Ixtarex.Engine {
	/// <summary>
	/// Used to trigger or set a custom PointCut
	/// </summary>
	public class PointCutTrigger {
		
		public string Location  { get; private set; }
		public object Data      { get; private set; }
		public uint Delay;

		/// <summary>
		/// The delay defaults to 1, so a trigger is delayed unless zero is passed explicitly.
		/// </summary>
		public PointCutTrigger (string location, object data, uint delay = 1) {
			Location  = location;
			Data      = data;
			Delay     = delay;
		}
	}


}
