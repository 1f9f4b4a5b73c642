/*
 * Filters a string for profanity and reports the result through the routed OnStringVerifiedEvent,
 * tagged with the caller's callback id so listeners can match each reply to its request. In free
 * command flow the string is filtered locally and the event is raised at once. Otherwise the
 * request goes by RPC to SendFilterStringToServer, which filters it and calls
 * SendFilterStringToClient, which raises the event. The hard-filter flag is only carried through
 * to the event args.
 */
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [Component("Game Specific/Meta/Profanity", false)]
    [KeepInHeadlessMode(true)]
    public class ProfanityComponent : Ixtarex.Engine.Component
    {
        /* Routed Events */
        public static readonly RoutedEvent<ProfanityArgs> OnStringVerifiedEvent = new RoutedEvent<ProfanityArgs>();

        /* Events */
        public event RoutedEventHandler<RoutedEventArgs> OnStringVerified
        {
            add { AddHandler(OnStringVerifiedEvent, (RoutedEventHandler<ProfanityArgs>)value); }
            remove { RemoveHandler(OnStringVerifiedEvent, (RoutedEventHandler<ProfanityArgs>)value); }
        }

        public void VerifyString( string input, string callbackId, bool hardFilter )
        {
            // Free command flow skips the server round trip entirely.
            if (Scene.Synchronization.CommandFlow == Ixtarex.Engine.SynchronizationComponent.CommandFlowType.Free)
            {
                var output = Ixtarex.Engine.LocalizationManager.FilterString(input);
                RaiseEvent(OnStringVerifiedEvent, new ProfanityArgs
                {
                    Filtered = output,
                    Input = input,
                    HardFilter = hardFilter,
                    Id = callbackId,
                });
            }
            else
            {
                SendFilterStringToServer(input, callbackId, hardFilter);
            }
        }

        [RPC]
        public bool SendFilterStringToServer(string input, string callbackId, bool hardFilter )
        {
            // When RPC returns false, this method returns false without filtering; filtering and
            // the reply happen only when it returns true.
            if (!this.RPC("SendFilterStringToServer", input, callbackId, hardFilter))
            {
                return false;
            }

            var output = Ixtarex.Engine.LocalizationManager.FilterString(input);
            SendFilterStringToClient(input, output, callbackId, hardFilter);
            return true;
        }

        [RPC]
        public bool SendFilterStringToClient(string input, string filteredInput, string callbackId, bool hardFilter)
        {
            // The event is raised on this side only when RPC returns true.
            if (!this.RPC("SendFilterStringToClient", input, filteredInput, callbackId, hardFilter))
            {
                return false;
            }

            RaiseEvent(OnStringVerifiedEvent, new ProfanityArgs
            {
                Input = input,
                Filtered = filteredInput,
                HardFilter = hardFilter,
                Id = callbackId,
            });

            return true;
        }

        /// <summary>
        /// Id echoes the callback id, Input holds the original text, Filtered holds the result, and
        /// HardFilter is passed through unchanged.
        /// </summary>
        public class ProfanityArgs : RoutedEventArgs
        {
            public string Id { get; set; }
            public string Input { get; set; }
            public string Filtered { get; set; }
            public bool HardFilter { get; set; }
        }
    }
}
