/*
 * Fetches settings from a web repository after the shared login check, optionally filtered by a
 * string id. A failed login or a thrown exception is reported through HandleException and yields
 * null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Skeleton.Mobile.Framework.Data.Manager;
using Skeleton.Mobile.Framework.Data.SF.Contracts.Models;
using Skeleton.Mobile.Framework.Data.SF.Contracts.WebRepositories;

namespace Skeleton.Mobile.Framework.Data.SF.Managers
{
    /// <summary>
    ///     BLL Service for working with the Settings class
    /// </summary>
    public abstract class SettingsManager<TUser> : AbsManager where TUser : User
    {
        #region Properties

        /// <summary>
        /// Supplies the repository; it is called once per GetSettings call, after a successful
        /// login check.
        /// </summary>
        protected abstract ISettingsWebRepository GetSettingsWebRepository();

        #endregion

        #region Methods

        /// <summary>
        ///     Gets a list of settings (filtered by id (string name) if supplied)
        /// </summary>
        public virtual async Task<List<Settings>> GetSettings(Guid idLogin, CancellationToken token, string id = null)
        {
            // The idLogin sent below comes from the caller, not from a property, and this check
            // does not replace it.
            Exception loginException = await LoginAssistant<TUser>.CheckAndRefreshLogin(token);
            if (loginException == null)
            {
                ISettingsWebRepository settingsWebRepository = GetSettingsWebRepository();

                try
                {
                    // id goes to the repository unchanged, and null is passed when it is omitted.
                    return await settingsWebRepository.GetSettings(idLogin, token, id);
                }
                catch (Exception exception)
                {
                    await HandleException(exception, true);
                    return null;
                }
            }
            else await HandleException(loginException, true);
            return null;
        }

        #endregion
    }
}
