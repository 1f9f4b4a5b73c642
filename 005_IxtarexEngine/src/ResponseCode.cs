namespace Ixtarex.Engine
{
	/// <summary>
	/// RESPONSE_OK is 0 and the next codes count up from it. Custom codes are fixed at 1000, so
	/// codes added in between will not collide with it.
	/// </summary>
	public enum ResponseCode
	{
		RESPONSE_OK,
		RESPONSE_UNPROCESSED,
		RESPONSE_TIMED_OUT,
		RESPONSE_CANCELLED,
		RESPONSE_NETWORK_ERROR,
		RESPONSE_INTERNET_NOT_AVAILABLE,
		RESPONSE_BAD_PARAMS,
		RESPONSE_NOT_AUTHENTICATED,
		RESPONSE_UNKNOWN_ERROR,
		RESPONSE_RESOURCE_NOT_FOUND,
		RESPONSE_UNAUTHORIZED,
		RESPONSE_REFUSED,
		RESPONSE_FORBIDDEN,
		RESPONSE_NOT_INITIALIZED,
		RESPONSE_NOT_DELIVERED,
		RESPONSE_ERRORCUSTOM = 1000,

		// Name other versions use for the value above.
		PAYMENT_CANCELED = RESPONSE_CANCELLED
	}
}
