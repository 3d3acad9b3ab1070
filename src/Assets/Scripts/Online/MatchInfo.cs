/*
 * Plain data record of one match's settings, with no behavior of its own.
 */
namespace Graphite.Online
{
    public class MatchInfo
    {
        public int id;
        public OnlineMode mode;
        public int map;
        public int killLimit;
        public float timeLimit;
    }
}
