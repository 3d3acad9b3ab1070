/*
 * Drives sign-up, password login, emailed-code verification, username changes and sign-out against
 * SupabaseClient, and reports progress to the UI through the Changed event. Every network
 * operation is bracketed by Begin and End. Begin refuses to start while Busy or unconfigured, and
 * otherwise clears Error and sets Status. End clears Busy, records the outcome and fires Changed.
 * The public entry points are async void, so callers never await them; they read State, Error and
 * Status when Changed fires. Each successful sign-in path ends in Finish, which settles a
 * username, persists the refresh token and email unless Volatile, and sets SignedIn. A login that
 * needs a code parks its password session in _passwordSession until Verify or Cancel logs it out.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;

namespace Graphite.Online
{
    public static class Account
    {
        // ---------- state ----------

        /// <summary>When set (dev menu flag, e.g. previews), nothing account-related ever
        /// touches the machine: no session is resumed, and a "keep me signed in" should not keep.</summary>
        public static bool Volatile;

        /// <summary>
        /// PlayerPrefs keys. The refresh token is what ResumeSaved signs back in with; the email
        /// only prefills the login box.
        /// </summary>
        const string PrefRefresh = "graphite.online.refresh";
        const string PrefEmail = "graphite.online.email";

        /// <summary>
        /// Username and UserId read through this field, so they are null whenever it is.
        /// </summary>
        static SupabaseSession _session;           // only once verified + named
        /// <summary>
        /// It never becomes _session itself: Verify logs it out and finishes with the session the
        /// code returns.
        /// </summary>
        static SupabaseSession _passwordSession;   // held while the second (login code) part runs
        /// <summary>
        /// Finish clears this whether or not applying it succeeded.
        /// </summary>
        static string _pendingUsername;            // chosen at sign-up; applied on first verify

        public static AccountState State { get; private set; } = AccountState.SignedOut;
        public static bool Busy { get; private set; }          // any network op is in flight
        public static string Error { get; private set; }       // last failure, human-readable
        public static string Status { get; private set; }      // calm follow-up line ("code sent to…")

        public static string Username => _session?.username;
        public static string Email { get; private set; }
        public static string UserId => _session?.userId;
        /// <summary>
        /// Both conditions are needed, because State can read SignedIn from TestState or DevSignIn
        /// with whatever session they leave.
        /// </summary>
        public static bool SignedIn => State == AccountState.SignedIn && _session != null;

        public static event Action Changed;

        public static bool Configured => OnlineConfig.I.AccountsConfigured;

        /// <summary>Prefill for the login box - convenience only, never a login by itself.
        /// Nothing comes back for volatile (preview) machines: a shared machine must not prefill the
        /// next visitor's login box either.</summary>
        public static string SavedEmail => Volatile ? "" : PlayerPrefs.GetString(PrefEmail, "");

        /// <summary>
        /// NameRule is anchored, so the whole name must match: "ab" fails (too short), "Ink_Pot7"
        /// passes and "ink-pot" fails on the dash.
        /// </summary>
        public static bool ValidUsername(string name) => !string.IsNullOrEmpty(name) && NameRule.IsMatch(name);
        public static bool ValidEmail(string email) => !string.IsNullOrEmpty(email) && EmailRule.IsMatch(email.Trim());

        static readonly Regex NameRule = new Regex("^[A-Za-z0-9_]{3,16}$");
        static readonly Regex EmailRule = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        static void Set(AccountState s) { State = s; Fire(); }
        /// <summary>
        /// Listener exceptions are logged and swallowed. Otherwise a throwing handler inside Begin
        /// would escape after Busy was set but before the caller's try, leaving Busy stuck at true.
        /// </summary>
        static void Fire() { try { Changed?.Invoke(); } catch (Exception e) { Debug.LogException(e); } }

        static bool Begin(string status = null)
        {
            // A request made while another is running is dropped silently, with no error and no
            // event.
            if (Busy) return false;
            // The unconfigured case reports an error but never sets Busy, so End must not follow.
            if (!Configured) { Error = "online accounts aren't set up yet - see ONLINE_SETUP.md"; Fire(); return false; }
            Busy = true; Error = null; Status = status; Fire();
            return true;
        }

        static void End(string error = null, string status = null)
        {
            Busy = false;
            Error = error;
            // Status rule: an explicit status wins, including "" which blanks it. An error with no
            // status clears Status. With neither, the previous Status stays.
            if (status != null) Status = status; else if (error != null) Status = null;
            Fire();
        }

        // ---------- lifecycle ----------

        /// <summary>Try to sign the saved refresh token back in (async, non-blocking, silent).</summary>
        public static async void ResumeSaved()
        {
            // _resumed is set before the first await, so a second call made while the first is
            // still running also exits here.
            if (_resumed || Volatile || !Configured) return;    // volatile (preview) never resumes
            _resumed = true;                                    // and nothing resumes twice
            string saved = PlayerPrefs.GetString(PrefRefresh, "");
            // With no saved token it returns before Begin, so nothing fires and the player stays
            // SignedOut.
            if (string.IsNullOrEmpty(saved)) return;
            if (!Begin("signing you back in...")) return;
            try
            {
                AuthResult r = await SupabaseClient.Refresh(saved);
                if (!r.ok)
                {
                    // Any refresh failure other than "network" deletes the token. A network
                    // failure keeps it for the next launch, since _resumed blocks a retry in this
                    // run.
                    if (r.code != "network") ClearSaved();            // token's confirmed dead
                    End(r.code == "network" ? "couldn't reach the account server - you're offline for now" : null);
                    return;
                }
                await Finish(r.session);
                End(status: "");
            }
            catch (Exception e) { Debug.LogException(e); End("sign-in failed: " + e.Message); }
        }
        static bool _resumed;

        // ---------- two-step auth ----------

        public static async void SignUp(string username, string email, string password)
        {
            // The email is trimmed and lowercased once here, so validation, the server calls and
            // the saved prefill all see the same form.
            username = (username ?? "").Trim(); email = (email ?? "").Trim().ToLowerInvariant();
            if (!ValidUsername(username)) { Error = "usernames are 3-16 letters, numbers or _"; Fire(); return; }
            if (!ValidEmail(email)) { Error = "that doesn't look like a valid email address"; Fire(); return; }
            if (string.IsNullOrEmpty(password) || password.Length < 8)
            { Error = "use a password of at least 8 characters"; Fire(); return; }
            if (!Begin("creating your account...")) return;
            try
            {
                // Only an explicit false blocks sign-up. A null availability (lookup failed) lets
                // it continue, and the server decides.
                var taken = await SupabaseClient.UsernameAvailable(username);
                if (taken.Item1 == false) { End("that username is taken"); return; }
                AuthResult r = await SupabaseClient.SignUp(email, password, username);
                if (!r.ok) { End(r.error); return; }
                // Both are recorded before the branch because Verify and Resend later send to
                // Email, and Finish applies _pendingUsername.
                Email = email; _pendingUsername = username;
                if (r.session != null)       // confirm-email is off on the project: verified already
                {
                    await Finish(r.session);
                    End(status: "account created");
                    return;
                }
                // State is set directly rather than through Set, since End fires Changed right
                // after.
                State = AccountState.NeedsSignupCode;
                End(status: "we emailed a 6-digit code to " + email);
            }
            catch (Exception e) { Debug.LogException(e); End("sign-up failed: " + e.Message); }
        }

        public static async void LogIn(string email, string password)
        {
            email = (email ?? "").Trim().ToLowerInvariant();
            if (!ValidEmail(email)) { Error = "that doesn't look like a valid email address"; Fire(); return; }
            if (string.IsNullOrEmpty(password)) { Error = "type your password"; Fire(); return; }
            if (!Begin("checking your password...")) return;
            try
            {
                AuthResult r = await SupabaseClient.PasswordLogin(email, password);
                // Email is kept even when login fails, so the unverified branch below can verify
                // or resend to this address.
                Email = email;
                if (!r.ok)
                {
                    if (r.code == "email_not_confirmed")     // they signed up but never verified
                    {
                        State = AccountState.NeedsSignupCode;
                        End("this account isn't verified yet - enter the code from the sign-up email, or send a new one");
                        return;
                    }
                    End(r.error);
                    return;
                }
                // Without requireLoginCode, the password session is final and signs in straight
                // away.
                if (!OnlineConfig.I.requireLoginCode)
                {
                    await Finish(r.session);
                    End(status: "");
                    return;
                }
                // second part: hold the session until the email code is confirmed
                _passwordSession = r.session;
                AuthResult s = await SupabaseClient.SendLoginCode(email);
                // The state moves to the code screen even when sending fails, so the player can
                // use Resend from there.
                State = AccountState.NeedsLoginCode;
                if (!s.ok) { End(s.error + " - press \"send a new code\" to try again"); return; }
                End(status: "password ok - we emailed a login code to " + email);
            }
            catch (Exception e) { Debug.LogException(e); End("sign-in failed: " + e.Message); }
        }

        public static async void Verify(string code)
        {
            // Spaces are stripped, so "123 456" becomes "123456"; anything shorter than 6 or
            // longer than 10 characters is rejected before any state check.
            code = (code ?? "").Replace(" ", "").Trim();
            if (code.Length < 6 || code.Length > 10) { Error = "the code is the 6 digits from the email"; Fire(); return; }
            // Outside a code screen a call does nothing, silently.
            if (State != AccountState.NeedsSignupCode && State != AccountState.NeedsLoginCode) return;
            if (!Begin("checking the code...")) return;
            try
            {
                // The state is read once before any await, so the verify type and the final status
                // agree.
                bool signup = State == AccountState.NeedsSignupCode;
                AuthResult r = await SupabaseClient.Verify(Email, code, signup ? "signup" : "email");
                // a signup code may also verify as an email code - retry the other type once
                if (!r.ok && signup && r.code != "network")
                {
                    // If the retry also fails, r keeps the first attempt's error, and that is what
                    // the player sees.
                    var alt = await SupabaseClient.Verify(Email, code, "email");
                    if (alt.ok) r = alt;
                }
                if (!r.ok) { End(r.error); return; }
                if (_passwordSession != null)        // the password half is still standing: release it
                {
                    var old = _passwordSession; _passwordSession = null;
                    // The logout is not awaited; signing in continues without waiting for it.
                    SupabaseClient.Logout(old.accessToken);
                }
                await Finish(r.session);
                End(status: signup ? "you're verified - welcome!" : "");
            }
            catch (Exception e) { Debug.LogException(e); End("verification failed: " + e.Message); }
        }

        public static async void Resend()
        {
            if (State != AccountState.NeedsSignupCode && State != AccountState.NeedsLoginCode) return;
            if (!Begin("sending a new code...")) return;
            try
            {
                var r = State == AccountState.NeedsSignupCode
                    ? await SupabaseClient.ResendSignup(Email)
                    : await SupabaseClient.SendLoginCode(Email);
                // On failure the status is null and the error set, so End clears the old status
                // line.
                End(r.ok ? null : r.error, r.ok ? "new code sent to " + Email + " (only the newest one works)" : null);
            }
            catch (Exception e) { Debug.LogException(e); End("couldn't send: " + e.Message); }
        }

        /// <summary>Bail out of a code screen back to the form.</summary>
        public static void Cancel()
        {
            // Ignored while Busy, so a request in flight is never orphaned from its screen.
            if (Busy) return;
            if (_passwordSession != null)
            {
                SupabaseClient.Logout(_passwordSession.accessToken);      // release it early
                _passwordSession = null;
            }
            Error = null; Status = null;
            Set(AccountState.SignedOut);
        }

        public static async void LogOut()
        {
            if (Busy) return;                    // not while a request is in flight
            // Local state is cleared before any network call, so the UI shows signed out at once.
            // Failures of the later revoke are swallowed.
            var revoke = _session;
            _session = null;
            ClearSaved();
            Error = null;
            Status = "signed out";
            Set(AccountState.SignedOut);
            if (NetSession.I != null) NetSession.I.Leave();
            UgsServices.SignOut();
            if (revoke != null) { try { await SupabaseClient.Logout(revoke.accessToken); } catch (Exception) { } }
        }

        // ---------- username ----------

        public static async void ChangeUsername(string name)
        {
            name = (name ?? "").Trim();
            if (!SignedIn) return;
            if (!ValidUsername(name)) { Error = "usernames are 3-16 letters, numbers or _"; Fire(); return; }
            // The comparison is case-sensitive, so "Ink" to "ink" still goes to the server.
            if (name == Username) return;
            if (!Begin("saving your username...")) return;
            try
            {
                var tok = await FreshSession();
                // FreshSession returns null when there is no session or the refresh was refused
                // outright.
                if (tok == null) { End("please sign in again"); return; }
                var r = await SupabaseClient.SetUsername(tok, name);
                End(r.ok ? null : r.error, r.ok ? "you're now " + name : null);
                // The UGS name is updated only after the server accepted the change.
                if (r.ok) UgsServices.Rename(name);
            }
            catch (Exception e) { Debug.LogException(e); End("couldn't save: " + e.Message); }
        }

        /// <summary>
        /// Invalid names and unconfigured builds resolve at once to (null, null), meaning
        /// "unknown", with no network call.
        /// </summary>
        public static Task<(bool? available, string error)> CheckUsername(string name) =>
            Configured && ValidUsername(name) ? SupabaseClient.UsernameAvailable(name) : Task.FromResult<(bool?, string)>((null, null));

        // ---------- internals ----------

        static async Task Finish(SupabaseSession s)
        {
            // _session is assigned before the awaits below, so UserId is readable while the
            // username is resolved.
            _session = s;
            if (string.IsNullOrEmpty(s.username))
                s.username = (await SupabaseClient.FetchUsername(s)).Item1;
            if (string.IsNullOrEmpty(s.username) && !string.IsNullOrEmpty(_pendingUsername))
            {
                var r = await SupabaseClient.SetUsername(s, _pendingUsername);
                if (r.ok) s.username = _pendingUsername;
            }
            // Fallback chain: the session's own name, then the server's stored one, then the
            // pending sign-up name if SetUsername succeeds, and last "player" plus a number from
            // 1000 to 9998 (the upper bound is exclusive).
            if (string.IsNullOrEmpty(s.username)) s.username = "player" + UnityEngine.Random.Range(1000, 9999);
            // Cleared even when unused, so it cannot apply to a later, different sign-in.
            _pendingUsername = null;
            Email = s.email ?? Email;
            Save();
            // No Fire here; every caller calls End next, which fires once with the final status.
            State = AccountState.SignedIn;
        }

        /// <summary>A token that's safe to send right now: refreshed if it's expired.</summary>
        public static async Task<SupabaseSession> FreshSession()
        {
            var s = _session;
            if (s == null) return null;
            if (!s.Expired) return s;
            var r = await SupabaseClient.Refresh(s.refreshToken);
            // An offline failure hands back the expired session to keep going. Any other failure
            // returns null but leaves _session in place.
            if (!r.ok) return r.code == "network" ? s : null;     // offline: ride the old token out
            // The known username is copied onto the refreshed session before it replaces the old
            // one.
            r.session.username = s.username;
            _session = r.session;
            // Saving here persists the new refresh token, so the next ResumeSaved uses it.
            Save();
            return _session;
        }

        static void Save()
        {
            if (Volatile || _session == null) return;            // volatile (preview) never keeps anyone
            // A null token is stored as "", which ResumeSaved treats as nothing saved.
            PlayerPrefs.SetString(PrefRefresh, _session.refreshToken ?? "");
            PlayerPrefs.SetString(PrefEmail, Email ?? "");
            PlayerPrefs.Save();
        }

        static void ClearSaved()
        {
            // Only the refresh token is deleted; the saved email stays as a prefill.
            if (Volatile) return;
            PlayerPrefs.DeleteKey(PrefRefresh);
            PlayerPrefs.Save();
        }

        // ---------- dev preview (tools only) ----------

        /// <summary>Previews (dev menu) may set any visible state. Real code paths never call these.</summary>
        internal static void TestState(AccountState state, string email, string status, string error)
        {
            // Does nothing unless Volatile, so real sessions are never overwritten by previews.
            if (!Volatile) return;
            Email = email; Status = status; Error = error;
            if (state == AccountState.SignedIn && _session == null)
                _session = new SupabaseSession { username = "inky", userId = "test", email = email, expiresAt = double.MaxValue };
            if (state != AccountState.SignedIn) _session = null;
            Set(state);
        }

        /// <summary>Dev loop only: pretend a verified session is already established.</summary>
        internal static void DevSignIn(string username)
        {
            // It neither checks Volatile nor calls Save, so this session lives only in memory.
            _session = new SupabaseSession { username = username, userId = "dev-" + username, expiresAt = double.MaxValue };
            State = AccountState.SignedIn;
            Fire();
        }
    }
}
