// Stand-in for the Supabase project's HTTP API: the GoTrue (/auth/v1) and PostgREST (/rest/v1) calls of the game's SupabaseClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AccountServer
{
    public sealed class Server : IDisposable
    {
        public const int DefaultPort = 54321;
        public const string DefaultKey = "graphite-local-anon-key";

        public int Port { get; private set; }
        public string Url => "https://127.0.0.1:" + Port;
        internal WebApplication App;

        readonly Store _db;
        readonly string _key;
        readonly object _lock = new object();
        static readonly JsonSerializerOptions Out = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        static readonly Regex EmailRule = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        Server(Store db, string key) { _db = db; _key = key; }

        /// <summary>Starts the server on 127.0.0.1:port (0 = a free port), state and outbox in dataDir.</summary>
        public static Server Start(int port, string dataDir, string key = DefaultKey)
        {
            var s = new Server(Store.Open(dataDir), key);
            var b = WebApplication.CreateSlimBuilder();
            b.Logging.ClearProviders();
            var cert = SelfSigned();
            b.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
            s.App = b.Build();
            s.App.Run(s.Handle);
            Task.Run(() => s.App.StartAsync()).GetAwaiter().GetResult();   // off any caller's SynchronizationContext
            s.Port = new Uri(s.App.Urls.First()).Port;
            return s;
        }

        public void Dispose()
        {
            Task.Run(async () =>
            {
                await App.StopAsync();
                await App.DisposeAsync();
            }).GetAwaiter().GetResult();
        }

        static X509Certificate2 SelfSigned()
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var req = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
            var san = new SubjectAlternativeNameBuilder();
            san.AddIpAddress(IPAddress.Loopback);
            san.AddDnsName("localhost");
            req.CertificateExtensions.Add(san.Build());
            using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
        }

        readonly struct Reply
        {
            public readonly int Status;
            public readonly object Body;
            public Reply(int status, object body) { Status = status; Body = body; }
        }

        async Task Handle(HttpContext ctx)
        {
            var req = ctx.Request;
            string text = await new StreamReader(req.Body).ReadToEndAsync();
            string auth = req.Headers.Authorization;
            string bearer = auth != null && auth.StartsWith("Bearer ") ? auth.Substring(7) : null;
            Reply r;
            lock (_lock)
            {
                JsonNode j = null;
                try { j = text.Length > 0 ? JsonNode.Parse(text) : null; r = Route(req.Method, req.Path.Value, req.Query, j, bearer, req.Headers["apikey"]); }
                catch (JsonException) { r = Err(400, "bad_json", "Could not parse request body as JSON"); }
                if (req.Method != "GET") _db.Save();
            }
            ctx.Response.StatusCode = r.Status;
            if (r.Body == null) return;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.WriteAsync(JsonSerializer.Serialize(r.Body, Out));
        }

        Reply Route(string method, string path, IQueryCollection q, JsonNode j, string bearer, string apikey)
        {
            if (string.IsNullOrEmpty(apikey)) return new Reply(401, new { message = "No API key found in request" });
            if (apikey != _key) return new Reply(401, new { message = "Invalid API key" });
            string grant = q["grant_type"];
            switch (method + " " + path)
            {
                case "POST /auth/v1/signup": return SignUp(Str(j, "email"), Str(j, "password"), (j as JsonObject)?["data"] as JsonObject);
                case "POST /auth/v1/verify": return Verify(Str(j, "email"), Str(j, "token"), Str(j, "type"));
                case "POST /auth/v1/resend": return Resend(Str(j, "email"), Str(j, "type"));
                case "POST /auth/v1/otp": return Otp(Str(j, "email"));
                case "POST /auth/v1/token" when grant == "password": return Password(Str(j, "email"), Str(j, "password"));
                case "POST /auth/v1/token" when grant == "refresh_token": return Refresh(Str(j, "refresh_token"));
                case "POST /auth/v1/token": return Err(400, "validation_failed", "unsupported_grant_type");
                case "POST /auth/v1/logout": return Logout(bearer);
                case "PUT /auth/v1/user": return UpdateUser(bearer, (j as JsonObject)?["data"] as JsonObject);
            }
            if (!path.StartsWith("/rest/v1/")) return new Reply(404, new { message = "no Route matched with those values" });
            // PostgREST: the bearer is the key (anon role) or a signed-in user's access token
            string uid = null;
            if (bearer != _key)
            {
                var s = _db.ByAccess(bearer);
                if (s == null) return PgErr(401, "PGRST301", "JWT expired");
                uid = s.UserId;
            }
            switch (method + " " + path)
            {
                case "POST /rest/v1/rpc/username_available":
                    string name = Str(j, "name");
                    return new Reply(200, !_db.Profiles.Any(p => string.Equals(p.Username, name, StringComparison.OrdinalIgnoreCase)));
                case "GET /rest/v1/profiles": return Profiles(q);
                case "POST /rest/v1/profiles": return Upsert(uid, j as JsonArray ?? new JsonArray(j));
            }
            return PgErr(404, "PGRST202", "Could not find " + path);
        }

        static string Str(JsonNode j, string key) =>
            (j as JsonObject)?[key] is JsonValue v && v.TryGetValue(out string s) ? s : null;

        static Reply Err(int status, string code, string msg) => new Reply(status, new { code = status, error_code = code, msg });
        static Reply PgErr(int status, string code, string message) => new Reply(status, new { code, message });

        static object UserJson(User u) => new
        {
            id = u.Id,
            email = u.Email,
            email_confirmed_at = u.ConfirmedAt,
            user_metadata = u.Meta,
            identities = new[] { new { id = u.Id, user_id = u.Id, provider = "email" } },
        };

        Reply SessionReply(Session s)
        {
            var u = _db.Users.First(x => x.Id == s.UserId);
            return new Reply(200, new
            {
                access_token = s.Access,
                token_type = "bearer",
                expires_in = (int)(s.AccessExpires - DateTime.UtcNow).TotalSeconds,
                expires_at = new DateTimeOffset(s.AccessExpires).ToUnixTimeSeconds(),
                refresh_token = s.Refresh,
                user = UserJson(u),
            });
        }

        Reply SignUp(string email, string password, JsonObject data)
        {
            if (email == null || !EmailRule.IsMatch(email)) return Err(400, "email_address_invalid", "Unable to validate email address: invalid format");
            if ((password ?? "").Length < 6) return Err(422, "weak_password", "Password should be at least 6 characters.");
            var u = _db.ByEmail(email);
            // a verified address gets a look-alike reply with no identities, so nobody learns who has an account
            if (u != null && u.ConfirmedAt != null)
                return new Reply(200, new { id = Guid.NewGuid().ToString(), email = u.Email, user_metadata = new { }, identities = new object[0] });
            if (u == null)
            {
                u = new User { Id = Guid.NewGuid().ToString(), Email = email.ToLowerInvariant(), CreatedAt = Store.Now };
                u.Meta = data?.DeepClone() as JsonObject ?? new JsonObject();
                // the profiles row is made with the account, from the chosen username (unique in any case)
                string name = Str(data, "username");
                if (name != null && _db.ClaimName(u.Id, name) != null) return Err(500, "unexpected_failure", "Database error saving new user");
                _db.Users.Add(u);
            }
            Store.SetPassword(u, password);
            _db.SendCode(u, "signup");
            return new Reply(200, UserJson(u));
        }

        Reply Verify(string email, string token, string type)
        {
            var u = _db.ByEmail(email ?? "");
            if (u?.Code == null || u.Code != token || u.CodeExpires < DateTime.UtcNow || (type != "email" && type != u.CodeType))
                return Err(403, "otp_expired", "Token has expired or is invalid");
            u.Code = null;
            u.ConfirmedAt ??= Store.Now;
            return SessionReply(_db.NewSession(u));
        }

        Reply Resend(string email, string type)
        {
            if (type != "signup") return Err(400, "validation_failed", "Unsupported type");
            var u = _db.ByEmail(email ?? "");
            if (u != null && u.ConfirmedAt == null) _db.SendCode(u, "signup");
            return new Reply(200, new { });
        }

        Reply Otp(string email)
        {
            // This stub refuses every address with no account and ignores any create_user field in
            // the body. GoTrue itself signs an unknown address up when create_user is true.
            var u = _db.ByEmail(email ?? "");
            if (u == null) return Err(422, "otp_disabled", "Signups not allowed for otp");
            _db.SendCode(u, "email");
            return new Reply(200, new { });
        }

        Reply Password(string email, string password)
        {
            var u = _db.ByEmail(email ?? "");
            if (u == null || !Store.PasswordOk(u, password)) return Err(400, "invalid_credentials", "Invalid login credentials");
            if (u.ConfirmedAt == null) return Err(400, "email_not_confirmed", "Email not confirmed");
            return SessionReply(_db.NewSession(u));
        }

        Reply Refresh(string token)
        {
            var s = _db.Sessions.FirstOrDefault(x => x.Refresh == token);
            if (s != null)
            {
                Store.Rotate(s);
                return SessionReply(s);
            }
            var reused = _db.Sessions.FirstOrDefault(x => x.UsedRefresh.Contains(token));
            if (reused == null) return Err(400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found");
            _db.Sessions.Remove(reused);   // a reused token revokes its whole session
            return Err(400, "refresh_token_already_used", "Invalid Refresh Token: Already Used");
        }

        Reply Logout(string bearer)
        {
            var s = _db.ByAccess(bearer);
            if (s == null) return Err(403, "bad_jwt", "invalid JWT: unable to parse or verify signature");
            _db.Sessions.Remove(s);
            return new Reply(204, null);
        }

        Reply UpdateUser(string bearer, JsonObject data)
        {
            var s = _db.ByAccess(bearer);
            if (s == null) return Err(403, "bad_jwt", "invalid JWT: unable to parse or verify signature");
            var u = _db.Users.First(x => x.Id == s.UserId);
            foreach (var kv in data ?? new JsonObject()) u.Meta[kv.Key] = kv.Value?.DeepClone();
            return new Reply(200, UserJson(u));
        }

        Reply Profiles(IQueryCollection q)
        {
            IEnumerable<Profile> rows = _db.Profiles;
            foreach (var kv in q)
            {
                string v = kv.Value;
                // This stub applies only eq. filters and skips filters with any other operator, so
                // those match every row. PostgREST also applies its other operators, such as neq,
                // like and in.
                if (kv.Key != "select" && v.StartsWith("eq.")) rows = rows.Where(p => Column(p, kv.Key) == v.Substring(3));
            }
            string sel = q["select"];
            var cols = (string.IsNullOrEmpty(sel) || sel == "*" ? "id,username" : sel).Split(',');
            return new Reply(200, rows.Select(p => cols.ToDictionary(c => c, c => Column(p, c))).ToList());
        }

        /// <summary>
        /// Any column other than id and username gives null here: in select it is returned as null,
        /// and an eq. filter on it matches no row. PostgREST answers with an error for a column the
        /// table does not have.
        /// </summary>
        static string Column(Profile p, string c) => c == "id" ? p.Id : c == "username" ? p.Username : null;

        Reply Upsert(string uid, JsonArray rows)
        {
            foreach (var row in rows)
            {
                if (uid == null || Str(row, "id") != uid)
                    return PgErr(uid == null ? 401 : 403, "42501", "new row violates row-level security policy for table \"profiles\"");
                string err = _db.ClaimName(uid, Str(row, "username"));
                if (err == "23505") return PgErr(409, err, "duplicate key value violates unique constraint \"profiles_username_key\"");
                if (err != null) return PgErr(400, err, "new row for relation \"profiles\" violates check constraint \"profiles_username_check\"");
            }
            return new Reply(201, null);
        }
    }
}
