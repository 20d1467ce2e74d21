/*
 * Manages the signed-in user for a mobile app: online and persistent logins, offline fallback,
 * logout, profile and password calls, and push-token device registration. Login and
 * TryPermanentLogin try the server first and fall back to overridable offline checks only on
 * network errors. A successful online login builds CurrentUser from the login result, then
 * replaces it with the server's user detail. Device settings hold the persistent login id, user
 * name and push tokens, and later calls read them back. Methods that need a session first ask
 * LoginAssistant to check or refresh the login.
 */
using Skeleton.Mobile.Framework.Error;
using Skeleton.Mobile.Framework.Error.Log;
using Skeleton.Mobile.Framework.Data;
using Skeleton.Mobile.Framework.Data.Manager;
using Skeleton.Mobile.Framework.Data.Configuration;
using Skeleton.Mobile.Framework.Device;
using Skeleton.Mobile.Framework.Data.SF.Contracts.Models;
using Skeleton.Mobile.Framework.Data.SF.Contracts.WebRepositories;
using System;
using System.Net;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Skeleton.Mobile.Framework.Data.SF.Notification;

namespace Skeleton.Mobile.Framework.Data.SF.Managers
{
    using Device = Skeleton.Mobile.Framework.Device.Device;

    /// <summary>
    /// Outcome of an offline login check; NotImplemented is what the base offline methods return,
    /// so callers treat it like a plain failure.
    /// </summary>
    public enum OfflineLoginResult
    {
        NotImplemented,
        UserDoesNotExist,
        WrongIdPersistentLogin,
        WrongPassword,
        Success
    }

    #region UserManager

    /// <summary>
    /// Base for app-specific user managers; subclasses supply the web repository and configuration
    /// and may override the offline and storage hooks.
    /// </summary>
    public abstract class UserManager<TUser> : AbsManager where TUser : User
    {
        #region Keys

        /// <summary>
        /// Settings key for the persistent login id, stored as GUID text; it is written by
        /// SaveUserData and removed by ClearUserData.
        /// </summary>
        const string UserIdLoginPersistentKey = "SkeletonManagers.UserManager.UserIdLoginPersistent";
        const string UserNameKey = "SkeletonManagers.UserManager.Username";
        /// <summary>
        /// Current push token; SaveToken moves its previous value to OldTokenKey before overwriting
        /// it.
        /// </summary>
        const string TokenKey = "SkeletonManagers.UserManager.PushToken";
        const string OldTokenKey = "SkeletonManagers.UserManager.PushOldToken";

        #endregion

        #region Constructors

        protected UserManager()
            : base()
        {
            // Each new instance replaces the one LoginAssistant<TUser> uses, so the most recently
            // constructed manager for a TUser is the one whose login gets checked and refreshed.
            LoginAssistant<TUser>.UserManagerInstance = this;
        }

        #endregion
       
        #region Abstracts methods and properties

        protected abstract IUserWebRepository GetWebRepository();
        public abstract AbsConfigurationFactory ConfigurationFactory { get; }

        #endregion

        #region virtual methods

        /// <summary>
        /// Returns true on online success, or on offline Success after a network failure; every
        /// other path reports an error and returns false. Example: server unreachable, base
        /// OfflineLogin gives NotImplemented, so the network exception is reported.
        /// </summary>
        public virtual async Task<bool> Login(string username, string password, bool isPersistent, CancellationToken token)
        {
            bool result = false;
            Exception ex = await OnlineLogin(username, password, isPersistent, token);            

            if (ex != null)
            {
                // Only network failures, directly or one InnerException deep, reach the offline
                // check; a server that answers with no login gives a VerificationException, which
                // is reported at once.
                if (ex is WebException || (ex.InnerException is WebException))
                {
                    OfflineLoginResult offlineResult = await OfflineLogin(username, password);

                    switch (offlineResult)
                    {
                        case OfflineLoginResult.UserDoesNotExist:
                            await HandleException(ex);
                            break;

                        case OfflineLoginResult.WrongPassword:
                            // A wrong offline password is reported as a verification error rather
                            // than as the network error that led here.
                            await HandleException(new VerificationException());
                            break;
                        case OfflineLoginResult.Success:
                            result = true;
                            break;

                        case OfflineLoginResult.NotImplemented:
                            await HandleException(ex);
                            break;
                        default:
                            await HandleException(new ArgumentException($"Unknown result of OfflineLogin - {offlineResult}"));
                            break;
                    }
                }
                else
                {
                    await HandleException(ex);
                }
            }
            else
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Uses the persistent id saved by an earlier persistent login; with no stored id it
        /// returns false without calling the server or reporting anything.
        /// </summary>
        public virtual async Task<bool> TryPermanentLogin(CancellationToken token)
        {
            Guid? idLoginPersistent = LoadIdLoginPersistent();

            bool result = false;

            if (idLoginPersistent != null)
            {
                Exception ex = await PermanentOnlineLogin(idLoginPersistent.Value, token);
                if (ex != null)
                {
                    if (ex is WebException || (ex.InnerException is WebException))
                    {
                        // May be null when no user name was saved; the offline override must
                        // handle that.
                        string username = LoadUsername();
                        OfflineLoginResult offlineResult = await PermanentOfflineLogin(idLoginPersistent.Value, username);

                        switch (offlineResult)
                        {
                            case OfflineLoginResult.UserDoesNotExist:
                                await HandleException(ex);
                                break;
                            case OfflineLoginResult.WrongIdPersistentLogin:
                                await HandleException(new VerificationException());
                                break;
                            case OfflineLoginResult.Success:
                                result = true;
                                break;

                            case OfflineLoginResult.NotImplemented:
                                await HandleException(ex);
                                break;
                            default:
                                await HandleException(new ArgumentException(
                                    $"Unknown result of PermanentOfflineLogin - {offlineResult}"));
                                break;
                        }
                    }
                    else
                    {
                        await HandleException(ex);
                    }
                }
                else
                {
                    result = true;
                }
            }

            return result;
        }

        public virtual async Task<bool> Logout(CancellationToken token)
        {
            // Stored credentials are cleared before the server call, so even if the server logout
            // fails, a later TryPermanentLogin finds no persistent id.
            ClearUserData();

            // A DateLogout still in the future means the server session is still running, so the
            // server is told to end it. A past or null DateLogout, or no user, means it is already
            // over. A DateLogout in UTC is compared with the time in UTC.
            DateTime now = ConfigurationFactory.SFMConfiguration.DateLogoutInUTC ? DateTime.UtcNow : DateTime.Now;
            if (CurrentUser?.DateLogout > now)
            {
                IUserWebRepository repo = GetWebRepository();
                try
                {
                    await repo.Logout(CurrentUser.IdLogin, token);
                    CurrentUser = null;
                    return true;
                }
                catch(Exception ex)
                {
                    // On failure CurrentUser stays set, so IsUserLogin remains true.
                    await HandleException(ex);
                    return false;
                }
            }
            else
            {
                CurrentUser = null;
                await ErrorLog.Instance.AddRecord(ErrorTypes.Information, "User was logout automatically");
                return true;
            }
        }

        /// <summary>
        /// Runs only when LoginAssistant reports a valid or refreshed login; after the server
        /// accepts the change, the local CurrentUser gets the new display name, user name and
        /// email.
        /// </summary>
        public async Task<bool> EditUser(string displayName, string userName, string email, string phone, CancellationToken token)
        {
            Exception loginResult = await LoginAssistant<TUser>.CheckAndRefreshLogin(token);
            
            if(loginResult == null)
            {
                IUserWebRepository repo = GetWebRepository();
                try
                {
                    await repo.EditUser(displayName, userName, email, phone, CurrentUser.IdLogin, token);

                    CurrentUser.UserDisplayName = displayName;
                    CurrentUser.Username = userName;
                    CurrentUser.Email = email;
                    
                    return true;
                }
                catch (Exception ex)
                {
                    await HandleException(ex);
                    return false;
                }
            }
            else
            {
                await HandleException(loginResult);
                return false;
            }           
        }

        /// <summary>
        /// Needs a valid login like EditUser; the password pair goes to the server unchanged, and
        /// nothing local is updated.
        /// </summary>
        public async Task<bool> ChangePassword(string password, string passwordOld, CancellationToken token, bool isRecursive = false)
        {
            Exception loginResult = await LoginAssistant<TUser>.CheckAndRefreshLogin(token);
           
            if (loginResult == null)
            {
                IUserWebRepository repo = GetWebRepository();
                try
                {
                    await repo.ChangePassword(password, passwordOld, CurrentUser.IdLogin, token);

                    return true;
                }
                catch (Exception ex)
                {
                    await HandleException(ex);
                    return false;
                }
            }
            else
            {
                await HandleException(loginResult);
                return false;
            }           
        }

        public async Task<bool> ResetPassword(string email, string userName, CancellationToken token)
        {
            IUserWebRepository repo = GetWebRepository();

            try
            {
                // The request carries a key obtained from the device authentication for the label
                // and user name; no login is needed.
                await repo.ResetPassword(email, userName, Device.Instance.Authentication.GetKey("UserEditPasswordRequest",userName), token);

                return true;
            }
            catch (Exception ex)
            {
                await HandleException(ex);
                return false;
            }
        }

        public async Task<bool> NewRegistration(string displayName, string userName, string email, string password, string phone, CancellationToken token)
        {
            IUserWebRepository repo = GetWebRepository();

            try
            {
                int? result = await repo.NewRegistration(displayName, userName, email, password, phone, Device.Instance.Authentication.GetKey("UserNewRegistration"), token);
                // Only a positive returned value counts as success; null, 0 or -1 returns false
                // without reporting an error.
                return result != null && result > 0;
            }
            catch (Exception ex)
            {
                await HandleException(ex);
                return false;
            }

        }

        public async Task<bool> NewRegistration(string displayName, string userName, string idLoginExternalApplication, string externalId, string email, string phone, CancellationToken token)
        {
            IUserWebRepository repo = GetWebRepository();

            try
            {
                int? result = await repo.NewRegistration(displayName, userName, idLoginExternalApplication, externalId, email, phone, Device.Instance.Authentication.GetKey("UserNewRegistration"), token);
                return result != null && result > 0;
            }
            catch (Exception ex)
            {
                await HandleException(ex);
                return false;
            }

        }

        /// <summary>
        /// Unlike OnlineLogin, errors are reported here directly, and credentials are saved
        /// whenever the server returns a persistent id, whatever isPersistant was.
        /// </summary>
        public virtual async Task<bool> ExternalLogin(string externalId, string externalAppId, bool isPersistant, CancellationToken token)
        {
            try
            {
                LoginResult loginData = await GetWebRepository().LoginExternal(externalId, externalAppId, Device.Instance.CurrentAppManager.AppSignature, Device.Instance.Authentication.GetKey("LoginNewExternal",externalId), isPersistant, token);

                if (loginData != null)
                {
                    if (loginData.IdLogin != null)
                    {
                        await CreateCurrentUserFromLoginResult(loginData);
                        if (await LoadUserDetail(token))
                        {
                            if (loginData.IdLoginPersistent != null)
                            {
                                // Stores the display name under the user-name key, where
                                // OnlineLogin stores the typed user name.
                                SaveUserData(loginData.IdLoginPersistent.Value, CurrentUser.UserDisplayName);
                                await SaveUserToDb(CurrentUser, loginData.IdLoginPersistent.Value, externalId);

                            }

                            if (CurrentUser?.DateLogout != null)
                            {
                                StartLoginRefresh(CurrentUser.DateLogout.Value);
                            }

                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                await HandleException(ex);
                return false;
            }
        }

        public async Task UnregisterDevice(string appId, CancellationToken cancellationToken)
        {
            // Unsubscribes the current token, not the old one; CurrentUser must be set because its
            // Username is sent.
            string oldToken = Device.Instance.Settings.GetVariable(TokenKey, string.Empty);

            SkeletonDeviceTokenManager tokenManager = new SkeletonDeviceTokenManager(ConfigurationFactory);

            await tokenManager.UnsubscribeDevice(CurrentUser.Username, oldToken, appId, cancellationToken);
        }

        public async Task RegisterDevice(string appId, string token, CancellationToken cancellationToken)
        {
            // Saving first shifts any previous token into OldTokenKey, so the subscription can
            // send both.
            SaveToken(token);

            await RegisterDevice(appId, cancellationToken);
        }

        public async Task RegisterDevice(string appId, CancellationToken cancellationToken)
        {
            // Without a logged-in user nothing is subscribed, though the public overload has
            // already stored the token.
            if (IsUserLogin)
            {
                string oldToken = Device.Instance.Settings.GetVariable(OldTokenKey, string.Empty);

                // An empty stored value means no earlier token, and SubscribeDevice is given null
                // in that case.
                if (oldToken == string.Empty)
                    oldToken = null;

                string token = Device.Instance.Settings.GetVariable(TokenKey, string.Empty);

                await ErrorLog.Instance.AddRecord(ErrorTypes.Information,
                    "UserName - " + GetPushNotificationUserId() + "\r\nToken - " + token + "\r\nOld token - " + oldToken,
                    "Register push notifications via SkeletonDeviceTokenManager");

                SkeletonDeviceTokenManager tokenManager = new SkeletonDeviceTokenManager(ConfigurationFactory);

                await tokenManager.SubscribeDevice(appId, Device.Instance.CurrentDeviceManager.PushNotificationPlatformId, GetPushNotificationUserId(), token, cancellationToken, oldToken);
            }
        }

        /// <summary>
        /// Overridable id used for push subscription; the base version needs CurrentUser to be set.
        /// </summary>
        public virtual string GetPushNotificationUserId()
        {
             return CurrentUser.Username;
        }
        
        protected virtual async Task CreateCurrentUserFromLoginResult(LoginResult result)
        {
            // TUser needs a public parameterless constructor; callers make sure IdLogin has a
            // value before this runs.
            CurrentUser = Activator.CreateInstance<TUser>();

            CurrentUser.IdLogin = result.IdLogin.Value;
        }

        protected virtual async Task<bool> LoadUserDetail(CancellationToken token)
        {
            User updatedUser = await GetWebRepository().LoginDetail(CurrentUser, ConfigurationFactory.SFMConfiguration.DateLogoutInUTC, token);
            // CurrentUser is replaced by the server's user, so a null result leaves no user logged
            // in; a returned object that is not a TUser makes the cast throw.
            CurrentUser = (TUser)updatedUser;

            return CurrentUser != null;
        }

        protected virtual async Task<OfflineLoginResult> PermanentOfflineLogin(Guid idLoginPersistent, string username)
        {
            // Awaiting a completed task keeps the method async; override to check a local store
            // and return a specific result.
            await Task.FromResult(default(object));
            return OfflineLoginResult.NotImplemented;
        }

        protected virtual async Task<OfflineLoginResult> OfflineLogin(string username, string password)
        {
            await Task.FromResult(default(object));
            return OfflineLoginResult.NotImplemented;
        }

        protected virtual Task SaveUserToDb(TUser user, Guid idPersistentLogin, string password)
        {
            // Does nothing by default; an override can keep the user, persistent id and secret for
            // the offline login methods.
            return Task.FromResult(default(object));
        }

        #endregion

        #region Properties

        public TUser CurrentUser { get; protected set; }

        public bool IsUserLogin
        {
            get
            {
                // Login state is simply whether CurrentUser is set; LoadUserDetail and Logout can
                // both clear it.
                return CurrentUser != null;
            }
        }

        #endregion

        #region Protected methods

        protected string GetSecuredText(string input)
        {
            // Hashes input through the device authentication SHA256 for subclasses to use, for
            // example before storing secrets.
            return Device.Instance.Authentication.SHA256(input);
        }

        #endregion

        #region Login routines

        private void StartLoginRefresh(DateTime logoutDate)
        {
            DateTime refreshTime = logoutDate.AddMinutes(-1);
            TimeSpan timeLeftUntilRefresh = refreshTime - DateTime.Now;
        }

        /// <summary>
        /// Reports the error and also returns it, so the caller learns the outcome without a second
        /// report; null means success.
        /// </summary>
        internal async Task<Exception> RefreshIdLogin(CancellationToken token)
        {
            IUserWebRepository webRepository = GetWebRepository();
            try
            {
                await webRepository.RefreshLogin(CurrentUser.IdLogin, token);
                
                return null;
            }
            catch (Exception ex)
            {
                await HandleException(ex);
                return ex;
            }
        }

        internal async Task<Exception> GetNewIdLogin(CancellationToken token)
        {
            // A new session id can be obtained only from a stored persistent login; otherwise a
            // VerificationException is returned, not thrown.
            Guid? idLoginPersistent = LoadIdLoginPersistent();
            if (idLoginPersistent != null)
            {
                return await PermanentOnlineLogin(idLoginPersistent.Value, token);
            }
            else
            {
                return new VerificationException("User is not login permanently");

            }
        }

        internal async Task<Exception> ReloadUserDetail(CancellationToken token)
        {
            try
            {
                // Both a null user detail and an exception give a non-null result; the first is
                // not reported, the second is.
                return await LoadUserDetail(token) ? null : new VerificationException("The server returned no login");
            }
            catch (Exception ex)
            {
                await HandleException(ex);
                return ex;
            }
        }

        /// <summary>
        /// Returns null on success, and an error when the server gives no login data, no IdLogin or
        /// no user detail. Errors are returned, not reported, so Login can choose the offline path.
        /// </summary>
        private async Task<Exception> OnlineLogin(string username, string password, bool isPersistent, CancellationToken token)
        {
            IUserWebRepository repo = GetWebRepository();

            try
            {
                LoginResult loginData = await repo.Login(username, password, Device.Instance.CurrentAppManager.AppSignature, isPersistent, token);

                if (loginData != null)
                {
                    if (loginData.IdLogin != null)
                    {
                        await CreateCurrentUserFromLoginResult(loginData);
                        if (await LoadUserDetail(token))
                        {
                            // Credentials are stored only when persistence was both requested and
                            // granted with a persistent id.
                            if (isPersistent)
                            {
                                if (loginData.IdLoginPersistent != null)
                                {
                                    // The typed user name is stored, and TryPermanentLogin later
                                    // passes it to PermanentOfflineLogin.
                                    SaveUserData(loginData.IdLoginPersistent.Value, username);

                                    await SaveUserToDb(CurrentUser, loginData.IdLoginPersistent.Value, password);
                                }
                            }

                            if (CurrentUser?.DateLogout != null)
                            {
                                StartLoginRefresh(CurrentUser.DateLogout.Value);
                            }

                            return null;
                        }
                    }
                }

                return new VerificationException("The server returned no login");
            }
            catch (Exception ex)
            {
                // Returned without reporting so Login can decide between the offline path and an
                // error report.
                return ex;
            }


        }

        /// <summary>
        /// Errors are returned unreported, as in OnlineLogin; the login result is used without a
        /// null check, and anything that throws here comes back as the error.
        /// </summary>
        private async Task<Exception> PermanentOnlineLogin(Guid idLoginPersistent, CancellationToken token)
        {
            IUserWebRepository repo = GetWebRepository();

            try
            {
                LoginResult loginData = await repo.Login(idLoginPersistent, Device.Instance.CurrentAppManager.AppSignature, token);
                await CreateCurrentUserFromLoginResult(loginData);
                if (await LoadUserDetail(token))
                {
                    if (CurrentUser?.DateLogout != null)
                    {
                        StartLoginRefresh(CurrentUser.DateLogout.Value);
                    }
                    return null;
                }
                return new VerificationException("The server returned no login");
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        protected void SaveUserData(Guid idLoginPersistent, string username)
        {
            Device.Instance.Settings.SetVariable(idLoginPersistent.ToString(), UserIdLoginPersistentKey);
            Device.Instance.Settings.SetVariable(username, UserNameKey);
        }

        protected void SaveUserData(string s_idLoginPersistent, string username)
        {
           Guid idLogin;

           // Text that is not a GUID is ignored silently and nothing is saved.
           if(Guid.TryParse(s_idLoginPersistent, out idLogin))
           {
               SaveUserData(idLogin, username);
           }
        }

        private void ClearUserData()
        {
            // Only the persistent id and user name are removed; the push tokens stay stored.
            Device.Instance.Settings.ClearVariable(UserIdLoginPersistentKey);
            Device.Instance.Settings.ClearVariable(UserNameKey);
        }

        private Guid? LoadIdLoginPersistent()
        {
            string idLogin = Device.Instance.Settings.GetVariable(UserIdLoginPersistentKey, string.Empty);

            if (!string.IsNullOrEmpty(idLogin))
            {
                // Guid.Parse throws a FormatException if the stored text is not a valid GUID.
                return Guid.Parse(idLogin);
            }
            else
            {
                return null;
            }
        }

        private string LoadUsername()
        {
            string username = Device.Instance.Settings.GetVariable(UserNameKey, string.Empty);

            // Empty becomes null so callers see a single "no user name" value.
            if (!string.IsNullOrEmpty(username))
            {
                return username;
            }
            else
            {
                return null;
            }
        }

        private void SaveToken(string token)
        {
            string oldToken = Device.Instance.Settings.GetVariable(TokenKey, string.Empty);

            // An empty current token never overwrites OldTokenKey. Example: saving A, then B, then
            // C leaves Token C and Old B.
            if (!string.IsNullOrEmpty(oldToken))
            {
                Device.Instance.Settings.SetVariable(oldToken, OldTokenKey);
            }

            Device.Instance.Settings.SetVariable(token, TokenKey);
        }

        #endregion
    }

    #endregion
}
