/*
 * Plain per-player data: public fields for identity, team, readiness and score, plus internal
 * bookkeeping fields.
 */
namespace Graphite.Online
{
    // One connected player.
    public class NetPlayer
    {
        public byte id;
        public string name = "";
        public byte team;
        public bool ready;
        public bool host;

        public int ping;
        public int kills;
        public int deaths;

        public string look = "";

        public string ugsId = "";

        /// <summary>
        /// Starts at -1 rather than 0, so an unset value differs from peer 0.
        /// </summary>
        internal int peer = -1;
        internal bool loaded;
        internal float lastChat = -10f;
    }
}
