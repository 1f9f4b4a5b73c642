/*
 * Plain data for one league division and its medal bounds.
 */
namespace Game
{
    public class LeagueInfo
    {
        public int league;
        public int division;
        public string name;
        public string icon;
        public int minMedals;
        public int maxMedals;
    }
}
