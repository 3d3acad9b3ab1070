/*
 * Tests drive the game's SupabaseClient against an in-process account server, with a fresh
 * temporary directory for each test instance, and point OnlineConfig at that server until Dispose
 * clears the override. Run pumps engine frames until a client call finishes, because replies are
 * delivered on the main thread. LastCode reads the code the server writes to outbox.txt so an
 * account can be verified.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Graphite.Online;
using UnityEngine;
using Xunit;

namespace Graphite.Tests
{
    /// <summary>The game's SupabaseClient against the account server stand-in started in-process on a free port.</summary>
    [Collection("engine")]
    public class AccountServerTests : IDisposable
    {
        const string Password = "correct horse";
        readonly string _dir = Path.Combine(Path.GetTempPath(), "graphite-accounts-" + Guid.NewGuid().ToString("N"));
        readonly AccountServer.Server _server;

        public AccountServerTests()
        {
            // Port 0 lets the server take a free port, and _dir keeps this instance's accounts and
            // outbox apart from other tests.
            _server = AccountServer.Server.Start(0, _dir);
            OnlineConfig.Override(new OnlineConfig { supabaseUrl = _server.Url, supabaseAnonKey = AccountServer.Server.DefaultKey });
        }

        public void Dispose()
        {
            _server.Dispose();
            // Clears the override set in the constructor so later tests in the engine collection
            // do not reach the stopped server.
            OnlineConfig.Override(null);
            Directory.Delete(_dir, true);
        }

        // the client's replies come on the main thread: run engine frames until the call is answered
        internal static T Run<T>(Func<Task<T>> call)
        {
            EngineLoop.RunFrame();
            var task = call();
            var until = DateTime.UtcNow.AddSeconds(20);
            // Polls every 2 ms for up to 20 s, and a timeout fails the assert instead of blocking
            // on task.Result.
            while (!task.IsCompleted && DateTime.UtcNow < until)
            {
                Thread.Sleep(2);
                EngineLoop.RunFrame();
            }
            Assert.True(task.IsCompleted, "no reply within 20 s");
            return task.Result;
        }

        // the code the server last "emailed" to this address
        internal static string LastCode(string dir, string email) =>
            File.ReadAllLines(Path.Combine(dir, "outbox.txt")).Last(l => l.Contains(" " + email + " ")).Split(' ').Last();

        SupabaseSession NewAccount(string email, string username)
        {
            Assert.True(Run(() => SupabaseClient.SignUp(email, Password, username)).ok);
            // LastCode takes the last outbox line with the address between spaces and returns that
            // line's final space-separated word.
            var r = Run(() => SupabaseClient.Verify(email, LastCode(_dir, email), "signup"));
            Assert.True(r.ok, r.error);
            return r.session;
        }

        // sign-up, codes, log-in and taken names through Account are in AccountTests
        [Fact]
        public void PasswordLoginRefusesAnUnverifiedAccountAndAWrongPassword()
        {
            const string email = "inky@example.com";
            Assert.True(Run(() => SupabaseClient.SignUp(email, Password, "Inky")).ok);
            // Sign-up alone does not allow a password login until the emailed code is verified.
            Assert.Equal("email_not_confirmed", Run(() => SupabaseClient.PasswordLogin(email, Password)).code);

            Assert.True(Run(() => SupabaseClient.Verify(email, LastCode(_dir, email), "signup")).ok);
            var wrongPass = Run(() => SupabaseClient.PasswordLogin(email, "not the password"));
            Assert.Equal("invalid_credentials", wrongPass.code);
            Assert.Equal("wrong email or password", wrongPass.error);
        }

        [Fact]
        public void RefreshTokenWorksOnce()
        {
            var s = NewAccount("once@example.com", "Once");
            var fresh = Run(() => SupabaseClient.Refresh(s.refreshToken));
            Assert.True(fresh.ok, fresh.error);
            Assert.NotEqual(s.refreshToken, fresh.session.refreshToken);

            // The first refresh issued a different token, and reusing the original one is refused.
            var again = Run(() => SupabaseClient.Refresh(s.refreshToken));
            Assert.Equal("refresh_token_already_used", again.code);
            Assert.Equal("your saved sign-in expired - please sign in again", again.error);
        }
    }
}
