namespace Game
{
    /// <summary>
    /// This class is basically a wrapper on the 3 IDs for the guild emblem
    /// </summary>
    public class ClanEmblem
    {
        /// <summary>
        /// Zero for all three parts is the parameterless default; the constructors do no range
        /// checking.
        /// </summary>
        public int Color { get; private set; }
        public int Pattern { get; private set; }
        public int Icon { get; private set; }

        public ClanEmblem()
        {
            Color = 0;
            Pattern = 0;
            Icon = 0;
        }

        public ClanEmblem(int color, int pattern, int icon)
        {
            Color = color;
            Pattern = pattern;
            Icon = icon;
        }
    }
}
