namespace Ixtarex.Engine
{
	public enum ReachabilityStatus
	{
		/// <summary>
		/// Invalid is -1, so NotReachable is 0 and the WiFi and WWAN values follow from it.
		/// </summary>
		Invalid = -1,
		NotReachable,
		ReachableViaWiFi,
		ReachableViaWWAN,

		// Name other versions use for the value above.
		Cellular = ReachableViaWWAN
	}
}
