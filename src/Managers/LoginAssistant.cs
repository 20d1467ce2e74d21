/*
 * Keeps the login of the user held by a shared UserManager valid before web requests are made.
 * CheckAndRefreshLogin reads the user's logout time and then either gets a new login, refreshes
 * the current one, or does nothing. It returns any exception instead of throwing it. A static
 * semaphore lets only one check run at a time per TUser, so parallel manager calls cannot start
 * overlapping logins. UserManagerInstance must be assigned before the first check.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Skeleton.Mobile.Framework.Data.SF.Contracts.Models;
using Skeleton.Mobile.Framework.Error;
using Skeleton.Mobile.Framework.Error.Log;

namespace Skeleton.Mobile.Framework.Data.SF.Managers
{
    public static class LoginAssistant<TUser> where TUser : User
	{
		#region Properties

        private static UserManager<TUser> userManagerInstance;

        /// <summary>
        ///     Store the needed userManager.
        /// </summary>
        public static UserManager<TUser> UserManagerInstance
        {
            get { return userManagerInstance; }
            set { userManagerInstance = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        ///     Checks the login and refreshes it if needed. This does not work properly while working offline or if there has not
        ///     been a login before. The return of string in the Exception may contain information about an error.
        /// </summary>
        public static async Task<Exception> CheckAndRefreshLogin(CancellationToken token)
        {
            // If token is cancelled during the wait, WaitAsync throws before the try block is
            // entered, so no Release is owed.
            await semaphore.WaitAsync(token);
            try
            {
                Exception loginException = null;
                UserManager<TUser> manager = UserManagerInstance;
                // With no current user there is no logout time, so a new login is requested and
                // DateTime.MinValue is logged.
                if (manager.CurrentUser == null)
                {
                    loginException = await GetNewLogin(manager, DateTime.MinValue, token);
                }
                else
                {
                    //Check Login
                    DateTime dateLogout = GetDateLogout(manager);
                    // Example: with logout at 10:10 and now at 10:00, 10:10 < 10:03 is false and
                    // 10:10 < 10:18 is true, so a refresh runs. At 10:08 the first test holds and
                    // a new login is fetched. When logout is more than 18 minutes away, nothing
                    // happens.
                    if (dateLogout < DateTime.Now.AddMinutes(3)) loginException = await GetNewLogin(manager, dateLogout, token);
                    else if (dateLogout < DateTime.Now.AddMinutes(18)) loginException = await RefreshLogin(manager, manager.CurrentUser, dateLogout, token);
                }
                return loginException;
            }
            finally
            {
                semaphore.Release();
            }
        }
        private static async Task<Exception> GetNewLogin(UserManager<TUser> manager, DateTime dateLogout, CancellationToken token)
        {
            Exception exception = await manager.GetNewIdLogin(token);
            await ErrorLog.Instance.AddRecord(ErrorTypes.INFO, $"DateLogout={dateLogout}", string.Empty, "GettingNewIdLogin, because of expiration");
            return exception;
        }
        private static async Task<Exception> RefreshLogin(UserManager<TUser> manager, User user, DateTime dateLogout, CancellationToken token)
        {
            // User detail is reloaded only when the refresh succeeded, and the first non-null
            // exception is returned.
            Exception exception = await manager.RefreshIdLogin(token);
            await ErrorLog.Instance.AddRecord(ErrorTypes.INFO, $"DateLogout={dateLogout}", string.Empty, "RefreshingIdLogin, because of near expiration");
            if (exception == null)
            {
                exception = await manager.ReloadUserDetail(token);
            }
            return exception;
        }

        private static DateTime GetDateLogout(UserManager<TUser> manager)
        {
            if (manager.CurrentUser.DateLogout.HasValue)
            {
                DateTime dateLogout = manager.CurrentUser.DateLogout.Value;
                // DateTime.Now is local time, so a logout stored in UTC is converted with
                // ToLocalTime before the comparison.
                if (userManagerInstance.ConfigurationFactory.SFMConfiguration.DateLogoutInUTC) dateLogout = manager.CurrentUser.DateLogout.Value.ToLocalTime();
                return dateLogout;
            }
            else
            {
                ErrorLog.Instance.StartAddRecord(ErrorTypes.ERROR, "User.DateLogout is null", false);
                // MinValue is earlier than any now-plus-3-minutes, so a missing logout always
                // leads to a new login.
                return DateTime.MinValue;
            }
        }

        #endregion

        /// <summary>
        /// An initial count of 1 makes this a single-holder lock, and as a static in a generic
        /// class each TUser has its own.
        /// </summary>
        static SemaphoreSlim semaphore = new SemaphoreSlim(1);
    }
}
