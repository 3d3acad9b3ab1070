// Stand-in for the Supabase project's tables (auth.users, auth sessions, public.profiles), kept in a JSON file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AccountServer
{
    public class User
    {
        public string Id, Email, Salt, Hash, ConfirmedAt, CreatedAt;
        public JsonObject Meta = new JsonObject();
        public string Code, CodeType;          // the newest emailed code; "signup" or "email"
        public DateTime CodeExpires;
    }

    public class Session
    {
        public string Id, UserId, Access, Refresh;
        public DateTime AccessExpires;
        public List<string> UsedRefresh = new List<string>();
    }

    public class Profile
    {
        public string Id, Username;
    }

    public class Store
    {
        public List<User> Users = new List<User>();
        public List<Session> Sessions = new List<Session>();
        public List<Profile> Profiles = new List<Profile>();

        static readonly JsonSerializerOptions Opts = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
        static readonly Regex NameRule = new Regex("^[A-Za-z0-9_]{3,16}$");
        string _file, _outbox;

        public static Store Open(string dataDir)
        {
            Directory.CreateDirectory(dataDir);
            string file = Path.Combine(dataDir, "accounts.json");
            var s = File.Exists(file) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(file), Opts) : new Store();
            s._file = file;
            s._outbox = Path.Combine(dataDir, "outbox.txt");
            return s;
        }

        public void Save()
        {
            File.WriteAllText(_file + ".tmp", JsonSerializer.Serialize(this, Opts));
            File.Move(_file + ".tmp", _file, true);
        }

        public User ByEmail(string email) =>
            Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));

        public static string Now => DateTime.UtcNow.ToString("o");
        public static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public static void SetPassword(User u, string password)
        {
            u.Salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
            u.Hash = HashOf(password, u.Salt);
        }

        public static bool PasswordOk(User u, string password) =>
            CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(HashOf(password ?? "", u.Salt)), Encoding.ASCII.GetBytes(u.Hash));

        /// <summary>
        /// Supabase Auth stores bcrypt hashes of passwords, while this stub keeps a Base64
        /// PBKDF2-SHA256 key of 32 bytes made with 100,000 rounds, so its stored hashes are not in
        /// Supabase's format.
        /// </summary>
        static string HashOf(string password, string salt) => Convert.ToBase64String(
            Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), Convert.FromBase64String(salt), 100_000, HashAlgorithmName.SHA256, 32));

        /// <summary>"Emails" a fresh 6-digit code: printed to the console and appended to outbox.txt; only the newest one works.</summary>
        public void SendCode(User u, string type)
        {
            u.Code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            u.CodeType = type;
            u.CodeExpires = DateTime.UtcNow.AddHours(1);
            string line = Now + "  " + u.Email + "  " + type + "  " + u.Code;
            Console.WriteLine("[AccountServer] email to " + u.Email + ": your " + type + " code is " + u.Code);
            File.AppendAllText(_outbox, line + Environment.NewLine);
        }

        public Session NewSession(User u)
        {
            var s = new Session { Id = Guid.NewGuid().ToString(), UserId = u.Id };
            Sessions.Add(s);
            Rotate(s);
            return s;
        }

        public static void Rotate(Session s)
        {
            if (s.Refresh != null) s.UsedRefresh.Add(s.Refresh);
            s.Refresh = Token();
            // Supabase Auth issues signed JWTs as access tokens, but here both tokens are opaque
            // random strings, so a caller learns nothing from the token itself and the user is
            // found only by looking the token up in Sessions through ByAccess.
            s.Access = Token();
            s.AccessExpires = DateTime.UtcNow.AddHours(1);
        }

        public Session ByAccess(string token) =>
            token == null ? null : Sessions.FirstOrDefault(s => s.Access == token && s.AccessExpires > DateTime.UtcNow);

        /// <summary>Upserts the profile row of a user; returns the Postgres error code ("23505" taken, "23514" bad name) or null.</summary>
        public string ClaimName(string userId, string name)
        {
            if (name == null || !NameRule.IsMatch(name)) return "23514";
            if (Profiles.Any(p => p.Id != userId && string.Equals(p.Username, name, StringComparison.OrdinalIgnoreCase))) return "23505";
            var row = Profiles.FirstOrDefault(p => p.Id == userId);
            if (row == null) Profiles.Add(row = new Profile { Id = userId });
            row.Username = name;
            return null;
        }
    }
}
