using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    /// <summary>
    /// One gift in the clan gift list, with its expiry and a reward quantity already raised by the
    /// local player's runes.
    /// </summary>
    public class ClanGift
    {
        public class Gift
        {
            public string Item { get; set; }
            public int Qty { get; set; }
        }

        /// <summary>
        /// CloudBook Key id returned from the Async Server
        /// </summary>
        public string Id { get; private set; }
        /// <summary>
        /// Server time when the gift was created
        /// </summary>
        public DateTime Added { get; private set; }
        /// <summary>
        /// Server time when the gift expired and it's not valid anymore
        /// </summary>
        public DateTime Expires { get; private set; }
        /// <summary>
        /// The gift has been sent by this member account
        /// </summary>
        public string From { get; private set; }
        /// <summary>
        /// Contains the reward for this gift
        /// </summary>
        public Gift Reward { get; private set; }
        /// <summary>
        /// Ids of the members who already claimed this gift
        /// </summary>
        public string[] ClaimedBy { get; private set; }

        public ClanGift(Scene scene, string giftId, Dictionary<string, object> gift)
        {
            Id = giftId;
            // Parsing uses the invariant culture, like the other conversions here, so the result
            // does not depend on the device culture.
            Added = DateTime.Parse(gift.GetValueOrDefault("Added", DateTime.MinValue.ToString(CultureInfo.InvariantCulture)).ToString(), CultureInfo.InvariantCulture).ToUniversalTime();
            Expires = DateTime.Parse(gift.GetValueOrDefault("Expires", DateTime.MinValue.ToString(CultureInfo.InvariantCulture)).ToString(), CultureInfo.InvariantCulture).ToUniversalTime();
            From = gift.GetValueOrDefault("From", string.Empty).ToString();
            ClaimedBy = ((object[])gift.GetValueOrDefault("ClaimedBy", new object[] { })).Select(x => x.ToString()).ToArray();
			
			//Grab the Rune component
			RuneComponent runeComponent = scene.GetPlayer(false).GetComponent<RuneComponent>();

            // The reward must be a two-element array of item and base quantity; any other length
            // leaves Reward null.
            object[] reward = (object[])gift.GetValueOrDefault("Reward", new object[0]);
            if (reward.Length == 2)
            {
				bool boosted;
                // The boost comes from the local player's runes, not the sender's, so the same
                // gift can show a different Qty on each device.
                Reward = new Gift() {
                    Item = reward[0].ToString(),
                    Qty = runeComponent.GetBoostedValue(RuneComponent.Type.IncreaseGuildGifts, Convert.ToInt32(reward[1], CultureInfo.InvariantCulture), out boosted)
                };
            }
        }

        public bool IsExpired(Scene scene)
        {
            // Valid up to and including the instant it expires; comparing against
            // Commander.TimeStamp keeps the check on the same clock as the parsed server times.
            return (scene.Commander.TimeStamp > Expires);
        }
    }
}
