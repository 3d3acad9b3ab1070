/*
 * Talks to the account server over plain HTTP. Every call goes through Send, which builds a
 * UnityWebRequest with the key and bearer headers and turns its completion callback into a
 * Task<Response>. The auth methods serialize small body classes with JsonUtility, post them to the
 * auth endpoints, and turn the reply into an AuthResult: FromSession and ParseSession handle
 * success, while Fail and Friendly map an error body to a short code and a user-facing sentence.
 * The profile methods send the session's access token to read or upsert the caller's profiles row,
 * and SetUsername then updates the name on the session object it was given. OnlineConfig.I is read
 * again on every request, so config changes apply to the next call.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Graphite.Online
{
    /// <summary>
    /// The account server (Supabase - see ONLINE_SETUP.md) over its plain HTTP API.
    ///
    /// WHY RAW HTTP: UnityWebRequest is the proven web-safe path, so this file speaks the
    /// open GoTrue (/auth/v1) and PostgREST (/rest/v1) protocols directly: no package,
    /// works identically in the editor, the native build, and the WebGL build.
    ///
    /// Accounts live in auth.users; the chosen username is kept in the public `profiles`
    /// table so names stay unique.
    /// </summary>
    public static class SupabaseClient
    {
        // ---- config ----
        static string Base => OnlineConfig.I.supabaseUrl;   // https://<ref>.supabase.co
        static string Key => OnlineConfig.I.supabaseAnonKey; // the PUBLISHABLE key (the old "anon" JWT)

        // ---- low level ----

        static Task<Response> Send(string method, string path, string json, string bearer = null, string prefer = null)
        {
            // The TaskCompletionSource turns the callback-based request into a Task. Awaiting
            // callers resume once the completed handler below sets the result.
            var tcs = new TaskCompletionSource<Response>();
            UnityWebRequest req;
            try
            {
                // Path may carry a query string. If building the request or setting a header
                // throws, the exception is caught below and becomes a resolved status-0 network
                // failure, so callers never see it.
                req = new UnityWebRequest(Base + path, method);
                if (json != null)
                {
                    req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json))
                    {
                        contentType = "application/json"
                    };
                }
                // A buffer handler is needed so the handler below can read the reply as text.
                req.downloadHandler = new DownloadHandlerBuffer();
                // Unity aborts any request still running after 20 seconds.
                req.timeout = 20;
                req.SetRequestHeader("apikey", Key);
                // Without a user token the key itself goes out as the bearer. Sign-up, login and
                // the username RPC all rely on this.
                req.SetRequestHeader("Authorization", "Bearer " + (bearer ?? Key));
                req.SetRequestHeader("Content-Type", "application/json");
                req.SetRequestHeader("Accept", "application/json");
                if (prefer != null) req.SetRequestHeader("Prefer", prefer);
            }
            catch (Exception ex)
            {
                // Status 0 with networkError set makes Fail report the "network" message instead
                // of parsing the exception text.
                tcs.SetResult(new Response { status = 0, body = ex.Message, networkError = true });
                return tcs.Task;
            }

            // Runs when the request finishes, whether it succeeded, failed or timed out. A
            // Response is produced in every case, so the task always completes.
            req.SendWebRequest().completed += _ =>
            {
                var r = new Response
                {
                    status = req.responseCode,
                    body = req.downloadHandler != null ? req.downloadHandler.text : "",
                    // transport failure only - NOT "not success": Supabase answers plain 4xx with
                    // results we want to read. DownloadHandlerBuffer keeps the body even on error responses.
                    networkError = req.result == UnityWebRequest.Result.ConnectionError
                                || req.result == UnityWebRequest.Result.DataProcessingError,
                };
                // On a transport failure with no body, Unity's error string is kept so the caller
                // still has some text.
                if (r.networkError && string.IsNullOrEmpty(r.body)) r.body = req.error;
                // The request is disposed only after its code, text and result have been copied
                // into r; nothing touches req afterwards.
                req.Dispose();
                tcs.TrySetResult(r);
            };
            return tcs.Task;
        }

        // ---- GoTrue JSON shapes (JsonUtility can't do dynamic types or $literals) ----

        [Serializable] class Meta { public string username; }
        /// <summary>
        /// JsonUtility fills only the public fields whose names match JSON keys, and ignores the
        /// rest of the reply.
        /// </summary>
        [Serializable] class User
        {
            public string id;
            public string email;
            public string email_confirmed_at;
            public Meta user_metadata;
        }
        /// <summary>
        /// expires_at is an absolute Unix time in seconds; expires_in is a lifetime relative to
        /// now. ParseSession uses whichever one it gets.
        /// </summary>
        [Serializable] class SessionJson
        {
            public string access_token;
            public string refresh_token;
            public int expires_in;
            public long expires_at;
            public User user;
        }
        [Serializable] class ErrorJson
        {
            public int code;            // numeric HTTP code (v1 errors)
            public string error_code;   // stable machine code (v2 errors) - match on THIS, not the text
            public string msg, error_description, message, error;
        }

        /// <summary>
        /// Builds a failed AuthResult that keeps the raw status and body and adds a short machine
        /// code plus a sentence for the player.
        /// </summary>
        static AuthResult Fail(Response r)
        {
            var a = new AuthResult { ok = false, status = r.status, body = r.body };
            // No HTTP reply at all, so there is no body worth parsing.
            if (r.networkError || r.status == 0) { a.code = "network"; a.error = "can't reach the account server - check your internet connection"; return a; }

            ErrorJson e = null;
            // A body that isn't JSON leaves e null, and the raw body then serves as the message.
            try { e = JsonUtility.FromJson<ErrorJson>(r.body); } catch (Exception) { }
            string code = e?.error_code ?? "";
            // Takes the first non-null of msg, error_description, message and error, since
            // different endpoints put the text in different fields.
            string msg = e != null ? (e.msg ?? e.error_description ?? e.message ?? e.error ?? "") : (r.body ?? "");
            // When error_code is absent, the `error` field doubles as the code.
            if (string.IsNullOrEmpty(code) && e != null && !string.IsNullOrEmpty(e.error)) code = e.error;
            a.code = code;
            a.error = Friendly(r.status, code, msg);
            return a;
        }

        /// <summary>
        /// The checks run in order and the first match wins, so order matters. Example: status 429
        /// with message "email rate limit exceeded" hits the mailer rule before the generic 429
        /// rule. Example: status 400, no code, message "Invalid login credentials" gives "wrong
        /// email or password".
        /// </summary>
        static string Friendly(long status, string code, string msg)
        {
            string m = (msg ?? "").ToLowerInvariant();
            if (code == "over_email_send_rate_limit" || m.Contains("email rate limit") || (status == 429 && m.Contains("email")))
                return "too many emails right now - Supabase's free mailer only sends a few an hour. wait a bit, or set up custom SMTP (ONLINE_SETUP.md)";
            if (m.Contains("for security purposes") || m.Contains("only request this after"))
                return "a code was just sent - wait a minute before asking for another";
            if (status == 429 || code == "over_request_rate_limit")
                return "too many tries - wait a minute and try again";
            if (code == "invalid_credentials" || m.Contains("invalid login credentials"))
                return "wrong email or password";
            if (code == "email_not_confirmed" || m.Contains("email not confirmed"))
                return "this account isn't verified yet - enter the code from the sign-up email";
            if (code == "user_already_exists" || code == "email_exists" || m.Contains("already registered"))
                return "that email already has an account - sign in instead";
            // The server's own wording is appended in lower case; the 8-character hint is used
            // only when there is no message.
            if (code == "weak_password" || m.Contains("password should"))
                return "that password is too weak - " + (string.IsNullOrEmpty(msg) ? "use at least 8 characters" : msg.ToLowerInvariant());
            if (code == "otp_expired" || m.Contains("token has expired") || (m.Contains("otp") && m.Contains("invalid")))
                return "that code is wrong or has expired - check the newest email, or send a new code";
            if (code == "email_address_invalid" || (code == "validation_failed" && m.Contains("email")) || m.Contains("unable to validate email"))
                return "that doesn't look like a valid email address";
            // Within this branch, a message that mentions otp is reported as an unknown email
            // rather than as sign-ups being off.
            if (code == "signup_disabled" || m.Contains("signups not allowed"))
                return code == "otp_disabled" || m.Contains("otp") ? "no account uses that email" : "sign-ups are switched off in the Supabase project (Authentication ▸ Sign In / Providers ▸ Email)";
            if (code == "user_not_found" || m.Contains("user not found"))
                return "no account uses that email";
            if (m.Contains("database error saving new user") || code == "unexpected_failure")
                return "that username was just taken - pick another (or the profiles SQL from ONLINE_SETUP.md hasn't been run)";
            if (code == "refresh_token_not_found" || code == "refresh_token_already_used" || m.Contains("refresh token"))
                return "your saved sign-in expired - please sign in again";
            if (status == 401 && m.Contains("api key"))
                return "the supabaseAnonKey in OnlineConfig.json is wrong";
            if (status == 404)
                return "the supabaseUrl in OnlineConfig.json looks wrong (404)";
            if (status >= 500)
                return "the account server had a problem (" + status + ") - try again in a moment";
            // Fallback is the server's message in lower case, or a generic line with the status,
            // e.g. "something went wrong (418)".
            return !string.IsNullOrEmpty(msg) ? msg.ToLowerInvariant() : ("something went wrong (" + status + ")");
        }

        // ---- auth ----

        static SupabaseSession ParseSession(string body)
        {
            SessionJson j = null;
            try { j = JsonUtility.FromJson<SessionJson>(body); } catch (Exception) { }
            // A reply with no access token gives null. FromSession turns that into a "parse"
            // failure; SignUp treats it as the code-sent case.
            if (j == null || string.IsNullOrEmpty(j.access_token)) return null;
            // expires_at wins when it is present. Otherwise expiry is now plus expires_in, floored
            // at 60 seconds: expires_in 3600 gives now+3600, and 0 gives now+60.
            double expAt = j.expires_at > 0 ? j.expires_at : SupabaseSession.UnixNow() + Mathf.Max(60, j.expires_in);
            return new SupabaseSession
            {
                accessToken = j.access_token,
                refreshToken = j.refresh_token,
                expiresAt = expAt,
                userId = j.user?.id,
                email = j.user?.email,
                username = j.user?.user_metadata?.username,
            };
        }

        static AuthResult FromSession(Response r)
        {
            // Any non-2xx reply goes to Fail, and a 2xx without a usable token becomes a "parse"
            // failure.
            if (r.status < 200 || r.status >= 300) return Fail(r);
            var s = ParseSession(r.body);
            if (s == null) return new AuthResult { ok = false, status = r.status, code = "parse", error = "unexpected reply from the account server", body = r.body };
            return new AuthResult { ok = true, status = r.status, session = s, body = r.body };
        }

        /// <summary>Create an unverified account + send the 6-digit email code. When email confirmations
        /// are on, a repeat sign-up returns a fake OK with "identities": [] - we turn that into the
        /// friendly 'exists' result.</summary>
        public static async Task<AuthResult> SignUp(string email, string password, string username)
        {
            // The username goes under data, and ParseSession later reads it back from
            // user.user_metadata.username.
            string body = JsonUtility.ToJson(new SignUpBody { email = email, password = password, data = new SignUpData { username = username } });
            var r = await Send("POST", "/auth/v1/signup", body);
            if (r.status < 200 || r.status >= 300) return Fail(r);
            var s = ParseSession(r.body);
            // A session in the reply means the account can be used at once, with no code step.
            if (s != null) return new AuthResult { ok = true, status = r.status, session = s, body = r.body };
            // Spaces are stripped so both `"identities": []` and `"identities":[]` match.
            if (r.body.Replace(" ", "").Contains("\"identities\":[]"))
                return new AuthResult { ok = false, status = r.status, code = "exists", error = "that email already has an account - sign in instead", body = r.body };
            // ok with no session: the caller still has to pass the emailed code to Verify.
            return new AuthResult { ok = true, status = r.status, body = r.body };  // code sent, account unverified
        }

        public static async Task<AuthResult> Verify(string email, string code, string type)
        {
            // type is sent to the server unchanged, and code becomes the token field. A correct
            // code returns a session through FromSession.
            string body = JsonUtility.ToJson(new VerifyBody { type = type, email = email, token = code });
            return FromSession(await Send("POST", "/auth/v1/verify", body));
        }

        public static async Task<AuthResult> ResendSignup(string email)
        {
            var r = await Send("POST", "/auth/v1/resend", JsonUtility.ToJson(new ResendBody { type = "signup", email = email }));
            // Success carries only the status, with no session or body.
            return r.status >= 200 && r.status < 300 ? new AuthResult { ok = true, status = r.status } : Fail(r);
        }

        public static async Task<AuthResult> PasswordLogin(string email, string password)
        {
            string body = JsonUtility.ToJson(new PasswordBody { email = email, password = password });
            // The grant type rides in the query string; the body holds only the credentials.
            return FromSession(await Send("POST", "/auth/v1/token?grant_type=password", body));
        }

        /// <summary>Passwordless alternative: email the 6-digit code (create_user false = no code to strangers).</summary>
        public static async Task<AuthResult> SendLoginCode(string email)
        {
            var r = await Send("POST", "/auth/v1/otp", JsonUtility.ToJson(new OtpBody { email = email, create_user = false }));
            // Like ResendSignup, success is just an ok status; the session comes later from
            // Verify.
            return r.status >= 200 && r.status < 300 ? new AuthResult { ok = true, status = r.status } : Fail(r);
        }

        /// <summary>Called on startup with the saved refresh token; a dead token -> Fail("expired/revoked").</summary>
        public static async Task<AuthResult> Refresh(string refreshToken)
        {
            string body = JsonUtility.ToJson(new RefreshBody { refresh_token = refreshToken });
            // The reply is a full new session with its own refresh token. Friendly maps the "not
            // found" and "already used" token codes to a sign-in-again message.
            return FromSession(await Send("POST", "/auth/v1/token?grant_type=refresh_token", body));
        }

        /// <summary>Local sign-out: revokes this device's session only (other devices stay signed in).</summary>
        public static async Task Logout(string accessToken)
        {
            // With no token nothing is sent. The reply is never inspected, so a failed logout goes
            // unreported.
            if (string.IsNullOrEmpty(accessToken)) return;
            await Send("POST", "/auth/v1/logout?scope=local", "{}", accessToken);
        }

        // ---- usernames / profiles (the `profiles` table) ----

        /// <summary>Taken-check via the username_available() RPC (true = free).
        /// (null, problem) when the project doesn't have the profiles SQL yet, or the server can't be reached.</summary>
        public static async Task<(bool? free, string problem)> UsernameAvailable(string name)
        {
            // The RPC argument is passed as a JSON object {"name": ...}, and the reply body is a
            // bare JSON true or false.
            var r = await Send("POST", "/rest/v1/rpc/username_available", JsonUtility.ToJson(new NameBody { name = name }));
            if (r.status >= 200 && r.status < 300)
            {
                string b = (r.body ?? "").Trim();
                // Any other 2xx body falls through and is reported through Fail as a problem.
                if (b == "true") return (true, null);
                if (b == "false") return (false, null);
            }
            // 404 is read as the function not existing on the server.
            if (r.status == 404) return (null, "username check isn't set up (run the SQL from ONLINE_SETUP.md)");
            return (null, Fail(r).error);
        }

        [Serializable] class ProfileRow { public string username; }
        [Serializable] class ProfileRows { public ProfileRow[] rows; }

        /// <summary>Whose username does this account hold? (null = none chosen yet.)</summary>
        public static async Task<(string username, string problem)> FetchUsername(SupabaseSession s)
        {
            // Sent with the user's access token, not the key, and filtered to the row whose id
            // equals the session's userId.
            var r = await Send("GET", "/rest/v1/profiles?select=username&id=eq." + s.userId, null, s.accessToken);
            if (r.status < 200 || r.status >= 300) return (null, Fail(r).error);
            try
            {
                // The reply is a top-level JSON array, which JsonUtility cannot parse, so it is
                // wrapped as {"rows": [...]} first.
                var wrapped = JsonUtility.FromJson<ProfileRows>("{\"rows\":" + r.body + "}");
                if (wrapped?.rows != null && wrapped.rows.Length > 0) return (wrapped.rows[0].username, null);
            }
            catch (Exception) { }
            // An empty array and an unparseable body both give (null, null), which callers read as
            // no username chosen yet.
            return (null, null);
        }

        /// <summary>Claim (or change) the public username: upsert the profile row, then mirror it into
        /// auth user_metadata. Unique conflict -> 'taken'.</summary>
        public static async Task<AuthResult> SetUsername(SupabaseSession s, string name)
        {
            // object-form upsert so the session's userId rides along
            string obj = JsonUtility.ToJson(new UsernameBody { username = name });
            // Splices the id into the serialized object. {"username":"ada"} becomes
            // [{"username":"ada","id":"<userId>"}].
            string body = "[" + obj.TrimEnd('}') + ",\"id\":\"" + s.userId + "\"}]";
            // on_conflict=id with merge-duplicates makes the POST insert a new row or update the
            // one with that id. return=minimal asks for no row in the reply.
            var r = await Send("POST", "/rest/v1/profiles?on_conflict=id", body, s.accessToken, "resolution=merge-duplicates,return=minimal");
            if (r.status < 200 || r.status >= 300)
            {
                var f = Fail(r);
                // A 409, or a body containing 23505, becomes "taken"; a body containing 23514
                // becomes "invalid". Other failures keep Fail's wording.
                if (r.status == 409 || (r.body ?? "").Contains("23505")) { f.code = "taken"; f.error = "that username is taken"; }
                else if ((r.body ?? "").Contains("23514")) { f.code = "invalid"; f.error = "usernames are 3-16 letters, numbers or _"; }
                return f;
            }
            // best-effort metadata mirror (the profiles row stays the source of truth)
            await Send("PUT", "/auth/v1/user",
                       JsonUtility.ToJson(new UserUpdateBody { data = new SignUpData { username = name } }),
                       s.accessToken);
            // The passed session is changed in place, and only after the upsert succeeded. The
            // metadata call's result does not affect this.
            s.username = name;
            return new AuthResult { ok = true, status = r.status, session = s };
        }

        /// <summary>
        /// Request bodies: JsonUtility writes each public field name as the JSON key, so these
        /// names must match what the server expects.
        /// </summary>
        [Serializable] class SignUpData { public string username; }
        [Serializable] class SignUpBody { public string email; public string password; public SignUpData data; }
        [Serializable] class PasswordBody { public string email; public string password; }
        [Serializable] class VerifyBody { public string type; public string email; public string token; }
        [Serializable] class ResendBody { public string type; public string email; }
        [Serializable] class OtpBody { public string email; public bool create_user; }
        [Serializable] class RefreshBody { public string refresh_token; }
        [Serializable] class NameBody { public string name; }
        [Serializable] class UsernameBody { public string username; }
        [Serializable] class UserUpdateBody { public SignUpData data; }
        /// <summary>
        /// status 0 with networkError true means no HTTP reply was received.
        /// </summary>
        struct Response { public long status; public string body; public bool networkError; }
    }
}
