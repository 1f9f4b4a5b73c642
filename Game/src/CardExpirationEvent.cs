/*
 * A time-limited event that is never playable; on initialization it reads two lists of card item
 * names from the event data, one for attack cards and one for defense cards.
 */
using Ixtarex.Engine;
using System.Collections.Generic;

namespace Game
{
    public class CardExpirationEvent : TimeLimitedEvent
    {
        public static readonly string TemplateType = "CARD_EXPIRATION";

        public List<string> NewAtkCards { get; set; }
        public List<string> NewDefCards { get; set; }

        public override string GetTemplateType()
        {
            return TemplateType;
        }

        public override bool IsPlayable()
        {
            return false;
        }

        public override bool Initialize(JsonValue data, Scene scene)
        {
            // Base initialization runs first, but its result is only returned after both lists are
            // filled, so a false result from the base does not stop the card parsing.
            bool toReturn = base.Initialize(data, scene);
            NewAtkCards = new List<string>();
            var new_atk_cards = data.GetValue("new_atk_cards");
            foreach (var new_atk_card in new_atk_cards)
            {
                // An entry without an "item" key adds null instead of being skipped, so list
                // positions stay in step with the data entries.
                string item = new_atk_card.SafeGetValue<string>("item", null);
                NewAtkCards.Add(item);
            }

            NewDefCards = new List<string>();
            var new_def_cards = data.GetValue("new_def_cards");
            foreach (var new_def_card in new_def_cards)
            {
                string item = new_def_card.SafeGetValue<string>("item", null);
                NewDefCards.Add(item);
            }

            return toReturn;
        }
    }
}
