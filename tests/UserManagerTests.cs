/*
 * Runs UserManager through registration, password and external login, the offline fallback,
 * remembered logins across a simulated restart, session refresh, profile and password changes,
 * push subscriptions and logout. All of it runs against the fixture's SFServer. Failure cases are
 * made by changing the server (IsReachable, SessionLength), by swapping Users.WebRepository for
 * NoUserDetailRepository, or by fixing the offline answer.
 * LoginAssistant<User>.CheckAndRefreshLogin is called statically with no manager argument. The
 * tests expect it to return null on success and an exception object on failure, and they observe
 * its effect through Users.CurrentUser.
 */
using System;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Skeleton.Mobile.Framework.Data.SF.Contracts.Models;
using Skeleton.Mobile.Framework.Data.SF.Managers;
using Xunit;

namespace Skeleton.Mobile.Framework.Tests
{
    using Device = Skeleton.Mobile.Framework.Device.Device;

    public class UserManagerTests : ManagerTests
    {
        #region Register, sign in

        [Fact]
        public async Task NewRegistration_WithPasswordOrOutsideAccount_AndRefusesATakenName()
        {
            Assert.True(await Users.NewRegistration("Ann Example", "ann", "ann@example.org", "secret", "+100", Token));
            // The seven-argument overload registers an account with an outside provider name and
            // an outside id instead of a password.
            Assert.True(await Users.NewRegistration("Bob Outside", "bob", "OutsideApp", "ext-42", "bob@example.org", "+102", Token));
            // Reusing a username fails even when the email differs.
            Assert.False(await Users.NewRegistration("Another Ann", "ann", "ann2@example.org", "other", "+103", Token));
        }

        [Fact]
        public async Task Login_SignsInAndFillsTheUser_WrongPasswordGivesFalse()
        {
            Assert.True(await Users.NewRegistration("Ann Example", "ann", "ann@example.org", "secret", "+100", Token));

            Assert.False(await Users.Login("ann", "wrong", false, Token));
            // A refused login leaves CurrentUser null.
            Assert.Null(Users.CurrentUser);

            Assert.True(await Users.Login("ann", "secret", false, Token));
            Assert.Equal("Ann Example", Users.CurrentUser.UserDisplayName);
            // A successful login sets DateLogout in the future.
            Assert.True(Users.CurrentUser.DateLogout > DateTime.Now);

            // When the server returns no user detail, a login with correct credentials still fails
            // and leaves CurrentUser null.
            Users.WebRepository = NoUserDetailRepository.Around(Server);
            Assert.False(await Users.Login("ann", "secret", false, Token));
            Assert.Null(Users.CurrentUser);
        }

        /// <summary>
        /// No account is registered, so when OfflineAnswer is null the base offline login is
        /// expected to refuse; otherwise the result follows the fixed answer.
        /// </summary>
        [Theory]
        [InlineData(null, false)]
        [InlineData(OfflineLoginResult.Success, true)]
        [InlineData(OfflineLoginResult.WrongPassword, false)]
        public async Task Login_ServerUnreachable_TheOfflineLoginDecides(OfflineLoginResult? offlineAnswer, bool expected)
        {
            Server.IsReachable = false;
            Users.OfflineAnswer = offlineAnswer;

            Assert.Equal(expected, await Users.Login("ann", "secret", false, Token));
        }

        [Fact]
        public async Task TryPermanentLogin_AfterARestart_SignsInFromTheRememberedLogin()
        {
            // Before any persistent login there is nothing remembered to sign in from.
            Assert.False(await Users.TryPermanentLogin(Token));
            await SignIn(isPersistent: true);

            // A new Device over the same settings file and a new TestUserManager simulate an app
            // restart; only the settings file and the server carry state across.
            Device.Instance = new Device(AppSignature, 3, SettingsFile);
            Users = new TestUserManager(Server, Factory) { WebRepository = NoUserDetailRepository.Around(Server) };
            // With no user detail the permanent login fails, yet the next call still succeeds, so
            // a failed attempt keeps the remembered login.
            Assert.False(await Users.TryPermanentLogin(Token));

            Users.WebRepository = Server;
            Assert.True(await Users.TryPermanentLogin(Token));
            Assert.Equal("ann", Users.CurrentUser.Username);
        }

        [Fact]
        public async Task ExternalLogin_SignsInTheLinkedAccount()
        {
            Assert.True(await Users.NewRegistration("Bob Outside", "bob", "OutsideApp", "ext-42", "bob@example.org", "+102", Token));

            // The outside id alone is not enough; the provider name must match the one used at
            // registration.
            Assert.False(await Users.ExternalLogin("ext-42", "OtherApp", false, Token));
            Assert.True(await Users.ExternalLogin("ext-42", "OutsideApp", false, Token));
            Assert.Equal("bob", Users.CurrentUser.Username);
        }

        #endregion

        #region Keep the login valid

        [Fact]
        public async Task CheckAndRefreshLogin_TenMinutesLeft_RefreshesTheLogin()
        {
            Server.SessionLength = TimeSpan.FromMinutes(10);
            await SignIn();
            DateTime? before = Users.CurrentUser.DateLogout;
            // Lengthening the session before the refresh lets the test tell a refreshed DateLogout
            // from the old one: roughly 10 minutes later, checked with a 5-minute margin.
            Server.SessionLength = TimeSpan.FromMinutes(20);

            Assert.Null(await LoginAssistant<User>.CheckAndRefreshLogin(Token));
            Assert.True(Users.CurrentUser.DateLogout > before.Value.AddMinutes(5));

            // A fresh 10-minute login, then a server with no user detail, makes the refresh fail,
            // and the failure is returned as a non-null exception.
            Server.SessionLength = TimeSpan.FromMinutes(10);
            Assert.True(await Users.Login("ann", "secret", false, Token));
            Users.WebRepository = NoUserDetailRepository.Around(Server);
            Assert.NotNull(await LoginAssistant<User>.CheckAndRefreshLogin(Token));
        }

        [Fact]
        public async Task CheckAndRefreshLogin_OneMinuteLeft_LogsInAgainFromTheRememberedLogin()
        {
            // With one minute left, the test expects a new login from the remembered one rather
            // than a refresh. The new login shows up as a different IdLogin.
            Server.SessionLength = TimeSpan.FromMinutes(1);
            await SignIn(isPersistent: true);
            Guid before = Users.CurrentUser.IdLogin;

            Assert.Null(await LoginAssistant<User>.CheckAndRefreshLogin(Token));
            Assert.NotEqual(before, Users.CurrentUser.IdLogin);
        }

        [Fact]
        public async Task CheckAndRefreshLogin_OneMinuteLeftAndNothingRemembered_Fails()
        {
            Server.SessionLength = TimeSpan.FromMinutes(1);
            await SignIn();

            // With nothing remembered, a VerificationException is returned. EditUser then fails,
            // showing the session can no longer be used.
            Assert.IsType<VerificationException>(await LoginAssistant<User>.CheckAndRefreshLogin(Token));
            Assert.False(await Users.EditUser("Ann E.", "ann", "ann@example.com", "+101", Token));
        }

        #endregion

        #region Profile and password

        [Fact]
        public async Task EditUser_StoresTheProfileLocallyAndOnTheServer()
        {
            await SignIn();

            Assert.True(await Users.EditUser("Ann E.", "anne", "anne@example.com", "+101", Token));
            Assert.Equal("Ann E.", Users.CurrentUser.UserDisplayName);
            // Logging in under the new username with the unchanged password shows the server
            // stored the profile too.
            Assert.True(await Users.Login("anne", "secret", false, Token));
            Assert.Equal("anne@example.com", Users.CurrentUser.Email);
        }

        [Fact]
        public async Task ChangePassword_NeedsTheOldPassword()
        {
            await SignIn();

            // The new password comes first and the current one second; a wrong current password is
            // refused.
            Assert.False(await Users.ChangePassword("new", "wrong", Token));
            Assert.True(await Users.ChangePassword("new", "secret", Token));
            Assert.True(await Users.Login("ann", "new", false, Token));
        }

        [Fact]
        public async Task ResetPassword_NeedsTheNameAndEmailOfOneAccount()
        {
            Assert.True(await Users.NewRegistration("Ann Example", "ann", "ann@example.org", "secret", "+100", Token));
            Assert.True(await Users.NewRegistration("Bob Example", "bob", "bob@example.org", "secret", "+102", Token));

            // The email and the username must belong to the same account; only the matching
            // request is recorded.
            Assert.False(await Users.ResetPassword("bob@example.org", "ann", Token));
            Assert.True(await Users.ResetPassword("ann@example.org", "ann", Token));
            Assert.Equal(new[] { "ann" }, Server.PasswordResetRequests);
        }

        #endregion

        #region Push, sign out

        [Fact]
        public async Task RegisterDevice_ANewTokenReplacesTheOld_AndUnregisterRemovesIt()
        {
            // Registering a token before anyone signs in leaves the server with no subscription.
            await Users.RegisterDevice("app", "token-1", Token);
            Assert.Empty(Server.Subscriptions);

            await SignIn();
            await Users.RegisterDevice("app", Token);
            Assert.True(await Users.EditUser("Ann Example", "anne", "ann@example.org", "+100", Token));
            await Users.RegisterDevice("app", "token-2", Token);
            // After the username change and a second token, exactly one subscription remains,
            // carrying the new username, the 3 from the Device constructor and the latest token,
            // so a new token replaces the old.
            Assert.Equal(("app", "anne", 3, "token-2"), Server.Subscriptions.Single());

            await Users.UnregisterDevice("app", Token);
            Assert.Empty(Server.Subscriptions);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task Logout_EndsTheRunningSessionOnTheServerAndForgetsTheRememberedLogin(bool dateLogoutInUTC)
        {
            // With DateLogout in UTC, the device's clock stands two hours ahead of UTC.
            string timeZone = Environment.GetEnvironmentVariable("TZ");
            // TimeZoneInfo caches the local zone, so the cache is cleared after TZ changes here
            // and again after it is restored in finally; the variable is shared by the whole
            // process.
            Environment.SetEnvironmentVariable("TZ", dateLogoutInUTC ? "Etc/GMT-2" : timeZone);
            TimeZoneInfo.ClearCachedData();
            // The flag is set on the shared factory before SignIn, so the login and the logout
            // both run under it.
            Factory.SFMConfiguration.DateLogoutInUTC = dateLogoutInUTC;
            try
            {
                await SignIn(isPersistent: true);
                Guid idLogin = Users.CurrentUser.IdLogin;

                Assert.True(await Users.Logout(Token));
                Assert.False(Users.IsUserLogin);
                // The server has ended the session of that IdLogin, so refreshing it throws.
                await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Server.RefreshLogin(idLogin, Token));
                // Logout also removes the remembered login, so no permanent login is possible
                // afterwards.
                Assert.False(await Users.TryPermanentLogin(Token));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", timeZone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        #endregion
    }
}
