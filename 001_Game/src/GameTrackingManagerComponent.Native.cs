using System;

using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    partial class GameTrackingManagerComponent
    {
		/*
		 * Events
		 */
	    public static event Action<JsonValue> _TrackSocialMessageCallbackEvent
	    {
	        add { fgm += value; }
	        remove { fgm -= value; }
	    }

		/*
		 * Callbacks
		 */        
        [MonoTouch.MonoPInvokeCallback(typeof(BITrackingManager.TrackSocialMessageFunction))] 
        private static void _TrackSocialMessageNativeCallback(string jsonData)
        {
            // The native JSON string is parsed before it is raised to listeners. With no
            // subscribers, the callback is ignored.
            if (fgm != null)
                fgm(JsonValue.FromJSONString(jsonData));
        }
    }
}
