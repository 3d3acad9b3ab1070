/*
 * Runs the game's Account calls against a local account server that each test starts in its own
 * temp folder, with OnlineConfig pointed at that server's URL. Each test makes an Account call,
 * then Settle runs engine frames until Account is no longer busy, and only then checks State,
 * Error and Username. Emailed codes are read back from the server's folder through
 * AccountServerTests.LastCode. Dispose waits out any reply, cancels, logs out, clears the config
 * override and deletes the folder.
 */
using System;
using System.IO;
using System.Threading;
using Graphite.Game;
using Graphite.Online;
using UnityEngine;
using Xunit;

namespace Graphite.Tests
{
    /// <summary>The game's Account (what the account pages call) against the account server stand-in started by the test.</summary>
    [Collection("engine")]
    public class AccountTests : IDisposable
    {
        const string Password = "correct horse";
        /// <summary>
        /// PlayerPrefs key for the stored session: it must be non-empty after sign-in and gone
        /// after logout.
        /// </summary>
        const string SavedSession = "graphite.online.refresh";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh folder and fresh
        /// server data; the "N" format gives 32 hex digits with no dashes.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "graphite-account-" + Guid.NewGuid().ToString("N"));
        readonly AccountServer.Server _server;

        public AccountTests()
        {
            // The server has to exist before Configure, which reads its Url.
            _server = AccountServer.Server.Start(0, _dir);
            Configure(requireLoginCode: true);
            Account.Volatile = false;
            EngineLoop.RunFrame();
        }

        public void Dispose()
        {
            // Settling first lets a reply still in flight land before Cancel and LogOut; the
            // second Settle covers anything LogOut leaves busy.
            Settle();
            Account.Cancel();
            Account.LogOut();
            Settle();
            _server.Dispose();
            // The override is cleared so later tests in the collection do not keep this server's
            // URL; the recursive delete removes the server's stored data.
            OnlineConfig.Override(null);
            Directory.Delete(_dir, true);
        }

        void Configure(bool requireLoginCode) => OnlineConfig.Override(new OnlineConfig
        {
            supabaseUrl = _server.Url, supabaseAnonKey = AccountServer.Server.DefaultKey, requireLoginCode = requireLoginCode,
        });

        // Account's replies come on the main thread: run frames until nothing is in flight
        static void Settle()
        {
            // Wall-clock limit of 20 s. The do-while always runs at least one frame, and the 2 ms
            // sleep gives the server thread time to answer.
            var until = DateTime.UtcNow.AddSeconds(20);
            do
            {
                Thread.Sleep(2);
                EngineLoop.RunFrame();
            } while (Account.Busy && DateTime.UtcNow < until);
            Assert.False(Account.Busy, "no reply within 20 s");
        }

        string LastCode(string email) => AccountServerTests.LastCode(_dir, email);

        [Fact]
        public void SignUpWithTheEmailedCodeThenLogOutAndLogInWithANewCode()
        {
            const string email = "inky@example.com";
            Account.SignUp("Inky", email, Password);
            Settle();
            Assert.Equal(AccountState.NeedsSignupCode, Account.State);

            string code = LastCode(email);
            // The wrong code is the right one plus 1, wrapped at a million and padded to six
            // digits, so it always differs: "004217" becomes "004218" and "999999" becomes
            // "000000".
            Account.Verify(((int.Parse(code) + 1) % 1000000).ToString("D6"));
            Settle();
            Assert.StartsWith("that code is wrong", Account.Error);
            Assert.Equal(AccountState.NeedsSignupCode, Account.State);

            Account.Verify(code);
            Settle();
            Assert.True(Account.SignedIn, Account.Error);
            Assert.Equal("Inky", Account.Username);
            // A non-empty saved session shows that the sign-in was stored.
            Assert.NotEqual("", PlayerPrefs.GetString(SavedSession, ""));

            Account.LogOut();
            Assert.Equal(AccountState.SignedOut, Account.State);
            Assert.False(PlayerPrefs.HasKey(SavedSession));

            Account.LogIn(email, Password);
            Settle();
            Assert.Equal(AccountState.NeedsLoginCode, Account.State);
            // With requireLoginCode on, the login sends a fresh code, which must differ from the
            // signup code.
            Assert.NotEqual(code, LastCode(email));
            Account.Verify(LastCode(email));
            Settle();
            Assert.True(Account.SignedIn, Account.Error);
            Assert.Equal("Inky", Account.Username);
        }

        [Fact]
        public void TakenUsernameIsRefusedAtSignUpAndOnChange()
        {
            // Both accounts are created and verified directly through SupabaseClient, without
            // going through Account, so only the conflicting request below passes through Account.
            foreach (var (email, name) in new[] { ("inky@example.com", "Inky"), ("pencil@example.com", "Pencil") })
            {
                Assert.True(AccountServerTests.Run(() => SupabaseClient.SignUp(email, Password, name)).ok);
                Assert.True(AccountServerTests.Run(() => SupabaseClient.Verify(email, LastCode(email), "signup")).ok);
            }
            // "inky" differs from the taken "Inky" only by case, and "INKY" below does too; both
            // are expected to be refused.
            Account.SignUp("inky", "other@example.com", Password);
            Settle();
            Assert.Equal("that username is taken", Account.Error);
            Assert.Equal(AccountState.SignedOut, Account.State);

            // With login codes off, LogIn goes straight to SignedIn with no Verify step.
            Configure(requireLoginCode: false);
            Account.LogIn("pencil@example.com", Password);
            Settle();
            Assert.True(Account.SignedIn, Account.Error);
            Account.ChangeUsername("INKY");
            Settle();
            Assert.Equal("that username is taken", Account.Error);
            // A refused change keeps the old name.
            Assert.Equal("Pencil", Account.Username);
        }

        [Fact]
        public void ASignedInPlayerReachesLogOutFromTheMainMenuBadge()
        {
            var d = Game.Boot();
            ArtStyle.Set(ArtStyle.Look.Graphite);
            Account.DevSignIn("Inky");
            d.Menu.ShowMain();
            Game.Run(0.5f);
            // Each Press runs half a second of frames so the next page is up before the next
            // button is looked for.
            Game.Press("Button account");
            Game.Press("Button log out");
            Assert.Equal(AccountState.SignedOut, Account.State);
        }
    }
}
