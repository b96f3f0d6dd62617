using System;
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
            string login = "hero" + Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                AccountStore.AddOrUpdate(login, "first");
                var all = AccountStore.AddOrUpdate(login.ToUpperInvariant(), "second");

                var saved = AccountStore.Load().Single(a => string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase));
                Assert.Equal(all.Count, AccountStore.Load().Count);
                Assert.Equal(login.ToUpperInvariant(), saved.Login);
                Assert.NotEqual("second", saved.ProtectedPassword);
                Assert.Equal("second", AccountStore.GetPassword(saved));
            }
            finally
            {
                AccountStore.Remove(login);
            }
            Assert.DoesNotContain(AccountStore.Load(), a => string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase));
        }

        [Theory]
        [InlineData("", false)]
        [InlineData("my hero", false)]
        [InlineData("my\"hero", false)]
        [InlineData("my'hero", false)]
        [InlineData("myhero", true)]
        public void CredentialsHoldNoSpacesOrQuotes(string value, bool valid)
        {
            Assert.Equal(valid, AccountStore.IsValidCredential(value));
        }
    }
}
