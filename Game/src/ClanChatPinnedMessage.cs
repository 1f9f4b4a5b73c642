/*
 * Holds a pinned clan chat message and when it was pinned, built empty, from an optional time or
 * from a timestamp string, and formats how long ago it was pinned against the commander's clock.
 */
using System;
using System.Globalization;
using Ixtarex.Engine;
using Game.Components.Utils;

namespace Game
{
    public class ClanChatPinnedMessage
    {
        public string Message { get; private set; }
        public DateTime Timestamp { get; private set; }
        public ClanChatPinnedMessage()
        {
            Message = string.Empty;
            Timestamp = DateTime.MinValue;
        }
        public ClanChatPinnedMessage(string message, DateTime? timestamp)
        {
            Message = message;
            Timestamp = !timestamp.HasValue ? DateTime.MinValue : timestamp.Value;
        }
        public ClanChatPinnedMessage(string message, string timestamp)
        {
            Message = message;
            // Any string not matching this exact pattern makes ParseExact throw a FormatException.
            Timestamp = DateTime.ParseExact(timestamp, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture).ToUniversalTime();
        }
        public string GetStringTimestamp(Scene scene)
        {
            // With the default MinValue timestamp, the elapsed seconds come out huge rather than
            // failing.
            double elapsedTime = (scene.Commander.TimeStamp - Timestamp).TotalSeconds;
            return DateTimeUtil.FormatChatTime(Time.FromSeconds((float)elapsedTime));
        }
    }
}
