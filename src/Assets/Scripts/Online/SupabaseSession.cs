/*
 * Holds a Supabase Auth session's tokens, user fields and expiry in Unix seconds.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace Graphite.Online
{
    /// <summary>A cached Supabase Auth session.</summary>
    public class SupabaseSession
    {
        public string accessToken;
        public string refreshToken;
        public string userId;
        public string email;
        public string username;
        public double expiresAt;   // unix seconds

        /// <summary>
        /// Reports expiry 60 s early: with expiresAt at 1000, Expired turns true once now passes
        /// 940.
        /// </summary>
        public bool Expired => UnixNow() > expiresAt - 60;

        public static double UnixNow() => (DateTime.UtcNow -
            new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
    }
}
