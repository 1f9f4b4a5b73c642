/*
 * Abstract base for hub-listed time-limited events. After the base initialization it adds a hub
 * category, a featured icon, a banner and a featured item list. It also maps the category to a
 * menu localization key.
 */
using Ixtarex.Engine;
using System;
using System.Collections.Generic;

namespace Game
{
    public abstract class HubTimeLimitedEvent : TimeLimitedEvent
    {
        public enum EventType
        {
            Resource,
            Challenge,
            Social,
            Featured
        }

        public string HubFeaturedIcon { get; private set; }

        public string HubBanner { get; private set; }

        public EventType HubEventType { get; private set; }

        public IEnumerable<string> HubFeaturedItems { get; private set; }

        /// <summary>
        /// Each category maps to a menu key, but Resource and Social use differently worded keys
        /// ("Resources" and "Guild"); an unlisted value gives an empty string.
        /// </summary>
        public string HubTypeLocalized
        {
            get
            {
                switch(HubEventType)
                {
                    case EventType.Challenge:
                        return "menu.TLEHUB_Challenge";
                    case EventType.Featured:
                        return "menu.TLEHUB_Featured";
                    case EventType.Resource:
                        return "menu.TLEHUB_Resources";
                    case EventType.Social:
                        return "menu.TLEHUB_Guild";
                    default:
                        return "";
                }
            }
        }

        public override bool Initialize( JsonValue data, Scene scene )
        {
            var result = base.Initialize( data, scene );
        
            // A missing "event_hub_type" gives Social. A present value must match a member name
            // with the same case, since this Enum.Parse call is case-sensitive; any other string
            // makes it throw.
            if ( data.Has( "event_hub_type" ) )
                HubEventType = (EventType) Enum.Parse( typeof(EventType) , data.SafeGetValue<string>( "event_hub_type" , EventType.Social.ToString() ) );
            else
                HubEventType = EventType.Social;

            HubFeaturedIcon = data.SafeGetValue<string>( "event_featured_icon" , string.Empty );
            HubBanner = data.SafeGetValue<string>( "event_bg" , string.Empty );
            HubFeaturedItems = data.SafeGetValue<IEnumerable<string>>( "event_featured_items" , new List<string>() );

            return result;
        }
    }
}
