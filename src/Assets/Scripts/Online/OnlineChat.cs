using System;
using System.Collections.Generic;
using Graphite.AI;
using UnityEngine;

namespace Graphite.Online
{
    /// <summary>
    /// Chat riding on the session rather than its own channel: a typed line is cleaned
    /// up and handed to the session, and every delivered line is kept in a short
    /// history, shown in the match's chat box and raised to any listener.
    /// </summary>
    public static class OnlineChat
    {
        public struct Line { public string from, text; public bool system; public float time; }
        public static readonly List<Line> History = new List<Line>();
        public static event Action<string, string, bool> Received;

        static bool _wired;

        public static void Send(string text)
        {
            text = Sanitize(text);
            if (text.Length == 0) return;
            var n = NetSession.I;
            if (n == null || !n.InSession) return;
            n.SendChat(text);
        }

        // The chat box only gets lines that are not the sender's own, and only during a match.
        internal static void Deliver(string from, string text, bool system, bool mine = false)
        {
            History.Add(new Line { from = from, text = text, system = system, time = Time.unscaledTime });
            // History keeps at most 60 lines, dropping the oldest first, so the 61st delivered
            // line evicts the first.
            if (History.Count > 60) History.RemoveAt(0);
            if (!mine && OnlineMatch.I != null) Graphite.UI.ChatBox.Post(from, text, system);
            // A listener that throws is logged here, so the line is still kept in history and the
            // chat box, and the exception never reaches the caller.
            try { Received?.Invoke(from, text, system); } catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Notices have no sender and count as someone else's line, so during a match they always
        /// reach the chat box.
        /// </summary>
        public static void Notice(string text) => Deliver("", text, true);

        public static string Sanitize(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Line breaks and tabs become spaces before trimming, so a line is always one row. A
            // 200-character line is cut to its first 160.
            text = text.Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ').Trim();
            return text.Length <= 160 ? text : text.Substring(0, 160);
        }

        internal static void Wire()
        {
            // Wiring twice would add Send to ChatBox.Sent again and send each typed line twice.
            if (_wired) return;
            _wired = true;
            Graphite.UI.ChatBox.Sent += Send;
        }
    }

    /// <summary>
    /// Who-is-wearing-the-mannequin lookup. Another part of the game supplies the
    /// local look and paints a look onto a mannequin through these hooks; while
    /// they are unset the look stays empty and nothing is painted.
    /// </summary>
    public static class OnlineCosmetics
    {
        public static Func<string> LocalLook;
        public static Action<Mannequin, string> ApplyLook;

        internal static string Local()
        {
            // An unset hook, a null result and a throwing hook all come back as an empty look.
            try { return LocalLook?.Invoke() ?? ""; } catch (Exception e) { Debug.LogException(e); return ""; }
        }

        internal static void Apply(Mannequin m, string look)
        {
            if (ApplyLook == null || m == null || string.IsNullOrEmpty(look)) return;
            try { ApplyLook(m, look); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
