/*
 * Bridges tracking social messages from native code to managed subscribers: the static event
 * stores handlers in trackingEventHandler, and the native callback parses its JSON string and
 * invokes them when any are attached.
 */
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
	        add { trackingEventHandler += value; }
	        remove { trackingEventHandler -= value; }
	    }

		/*
		 * Callbacks
		 */        
        [MonoTouch.MonoPInvokeCallback(typeof(BITrackingManager.TrackSocialMessageFunction))] 
        private static void _TrackSocialMessageNativeCallback(string jsonData)
        {
            if (trackingEventHandler != null)
                trackingEventHandler(JsonValue.FromJSONString(jsonData));
        }
    }
}
