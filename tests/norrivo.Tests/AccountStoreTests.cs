/*
 * Exercises AccountStore against the user's accounts file under ApplicationData\GF. The tests
 * cover adding and updating by a case-insensitive login, storing the password in protected form,
 * refusing to overwrite a file that can't be parsed, and the credential format check.
 */
using System;
using System.IO;
using System.Linq;
using Drasavex.Classes;
using Xunit;

namespace norrivo.Tests
{
    public class AccountStoreTests
    {
        [Fact]
        public void AnAccountIsAddedUpdatedReadBackAndRemoved()
        {
            // The random suffix keeps this login apart from any account already stored, since the
            // test runs on the real file.
            string login = "hero" + Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                AccountStore.AddOrUpdate(login, "first");
                // The upper-cased login updates the same account instead of adding one; Single
                // below fails if two rows match, and the stored login takes the newer spelling.
                var all = AccountStore.AddOrUpdate(login.ToUpperInvariant(), "second");

                var saved = AccountStore.Load().Single(a => string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase));
                Assert.Equal(all.Count, AccountStore.Load().Count);
                Assert.Equal(login.ToUpperInvariant(), saved.Login);
                // The stored password differs from the plain text, yet GetPassword gives the plain
                // text back.
                Assert.NotEqual("second", saved.ProtectedPassword);
                Assert.Equal("second", AccountStore.GetPassword(saved));
            }
            finally
            {
                // Removing in finally keeps a failed assertion from leaving the test account in
                // the file.
                AccountStore.Remove(login);
            }
            Assert.DoesNotContain(AccountStore.Load(), a => string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void AnUnreadableAccountsFileIsNeverSavedOver()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GF", "accounts.json");
            // The existing file is held in memory and written back in finally, or the file is
            // deleted if there was none.
            string kept = File.Exists(path) ? File.ReadAllText(path) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The JSON is cut short. Load reports no accounts, but both writers throw instead of
            // saving over the file, and the last assertion checks it is unchanged.
            string broken = "[{\"Login\":\"hero\",";
            File.WriteAllText(path, broken);
            try
            {
                Assert.Empty(AccountStore.Load());
                Assert.ThrowsAny<Exception>(() => AccountStore.AddOrUpdate("other", "secret"));
                Assert.ThrowsAny<Exception>(() => AccountStore.Remove("hero"));
                Assert.Equal(broken, File.ReadAllText(path));
            }
            finally
            {
                if (kept == null) File.Delete(path); else File.WriteAllText(path, kept);
            }
        }

        [Theory]
        [InlineData("", false)]
        [InlineData("my hero", false)]
        [InlineData("my\"hero", false)]
        [InlineData("my'hero", false)]
        [InlineData("myhero", true)]
        public void CredentialsHoldNoSpacesOrQuotes(string value, bool valid)
        {
            // Empty text, a space, a double quote or a single quote each make a credential
            // invalid.
            Assert.Equal(valid, AccountStore.IsValidCredential(value));
        }
    }
}
