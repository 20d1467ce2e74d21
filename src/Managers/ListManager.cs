/*
 * Loads lookup lists, identified by a table id, from a web service in four shapes: localized or
 * plain items, keyed by string or by int. Each typed getter first runs the shared login check. It
 * then wraps the derived class's repository in a fresh ListWebRepositoryService and calls the
 * matching list method with IdLogin. A failed login or any thrown exception is reported through
 * HandleException and yields null, not an empty list. The obsolete methods forward to the typed
 * getters with CancellationToken.None.
 */
using Skeleton.Mobile.Framework.Data.Manager;
using Skeleton.Mobile.Framework.Data.Models;
using Skeleton.Mobile.Framework.Data.SF.Contracts.Models;
using Skeleton.Mobile.Framework.Data.SF.Contracts.Tools;
using Skeleton.Mobile.Framework.Data.SF.Contracts.WebRepositories;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Skeleton.Mobile.Framework.Data.SF.Managers
{
    public abstract class ListManager<TUser> : AbsManager where TUser : User
    {
        #region Properties

        /// <summary>
        /// Login id sent with each list request; it is read only after CheckAndRefreshLogin has
        /// returned.
        /// </summary>
        protected abstract Guid IdLogin { get; }

        /// <summary>
        /// Called once per list request, through GetListWebRepositoryService.
        /// </summary>
        protected abstract IListWebRepository GetWebRepository();

        #endregion

        #region Methods

        /// <summary>
        ///     Loads the all list from the webrepository webservice (using the listwebrepositoryservice)
        /// </summary>
        public virtual async Task<List<LocalizedIDItem<string>>> GetLocalizedListWithStringId(string idTable, CancellationToken token, string hash = null, int limit = 0,
            string displayName = null)
        {
            // Runs under LoginAssistant's static semaphore, so this await may wait behind a login
            // check that another manager started. LoginAssistant<TUser>.UserManagerInstance must
            // be set before this runs.
            Exception loginException = await LoginAssistant<TUser>.CheckAndRefreshLogin(token);
            if (loginException == null)
            {
                // A new wrapper is built for every call, so nothing is cached between requests.
                ListWebRepositoryService listWebRepositoryService = GetListWebRepositoryService();

                try
                {
                    // hash, limit and displayName pass through unchanged, and the defaults null
                    // and 0 are sent as they are.
                    return await listWebRepositoryService.ListAll(idTable, IdLogin, token, hash, limit, displayName);
                }
                catch (Exception exception)
                {
                    // Exceptions from the service, including cancellation, are reported and mapped
                    // to null.
                    await HandleException(exception, true);
                    return null;
                }
            }
            else await HandleException(loginException, true);
            // Reached only when the login check returned an exception, which has already been
            // reported above.
            return null;
        }

        /// <summary>
        ///     Loads the all list from the webrepository webservice (using the listwebrepositoryservice)
        /// </summary>
        public virtual async Task<List<LocalizedIDItem<int>>> GetLocalizedListWithIntId(string idTable, CancellationToken token, string hash = null, int limit = 0,
            string displayName = null)
        {
            // Same login-then-load sequence as GetLocalizedListWithStringId, differing only in the
            // service method and the int key type.
            Exception loginException = await LoginAssistant<TUser>.CheckAndRefreshLogin(token);
            if (loginException == null)
            {
                ListWebRepositoryService listWebRepositoryService = GetListWebRepositoryService();

                try
                {
                    // ListAllWithIntID yields localized items keyed by int.
                    return await listWebRepositoryService.ListAllWithIntID(idTable, IdLogin, token, hash, limit, displayName);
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

        /// <summary>
        ///     Loads the all list from the webrepository webservice (using the listwebrepositoryservice)
        /// </summary>
        public virtual async Task<List<IDItem<int>>> GetListWithIntId(string idTable, CancellationToken token, string hash = null, int limit = 0,
            string displayName = null)
        {
            // Same sequence, but it returns plain IDItem<int> items without localization.
            Exception loginException = await LoginAssistant<TUser>.CheckAndRefreshLogin(token);
            if (loginException == null)
            {
                ListWebRepositoryService listWebRepositoryService = GetListWebRepositoryService();

                try
                {
                    return await listWebRepositoryService.ListAllAsIDItemWithIntID(idTable, IdLogin, token, hash, limit, displayName);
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

        /// <summary>
        ///     Loads the all list from the webrepository webservice (using the listwebrepositoryservice)
        /// </summary>
        public virtual async Task<List<IDItem<string>>> GetListWithStringId(string idTable, CancellationToken token, string hash = null, int limit = 0,
            string displayName = null)
        {
            // Same sequence again, for plain IDItem<string> items.
            Exception loginException = await LoginAssistant<TUser>.CheckAndRefreshLogin(token);
            if (loginException == null)
            {
                ListWebRepositoryService listWebRepositoryService = GetListWebRepositoryService();
                try
                {
                    return await listWebRepositoryService.ListAllAsIDItemWithStringID(idTable, IdLogin, token, hash, limit, displayName);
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

        /// <summary>
        ///     Loads the all list from the webrepository webservice (using the listwebrepositoryservice)
        /// </summary>
        [Obsolete("GetAllList is deprecated, please use GetLocalizedListWithStringId instead.")]
        public virtual async Task<List<LocalizedIDItem<string>>> GetAllList(string idTable, string hash = null, int limit = 0, string displayName = null)
        {
            // Because the token is CancellationToken.None, neither the login check nor the
            // download can be cancelled from these obsolete entry points.
            return await GetLocalizedListWithStringId(idTable, CancellationToken.None, hash, limit, displayName);
        }


        /// <summary>
        ///     Loads the all list from the webrepository webservice (using the listwebrepositoryservice)
        /// </summary>
        [Obsolete("GetAllListWithIntID is deprecated, please use GetLocalizedListWithIntId instead.")]
        public virtual async Task<List<LocalizedIDItem<int>>> GetAllListWithIntID(string idTable, string hash = null, int limit = 0, string displayName = null)
        {
            // Forwards to GetLocalizedListWithIntId with the same arguments and no cancellation.
            return await GetLocalizedListWithIntId(idTable, CancellationToken.None, hash, limit, displayName);
        }


        /// <summary>
        ///     Loads the all list from the webrepository webservice (using the listwebrepositoryservice)
        /// </summary>
        [Obsolete("GetAllListAsIDItemWithIntID is deprecated, please use GetListWithIntId instead.")]
        public virtual async Task<List<IDItem<int>>> GetAllListAsIDItemWithIntID(string idTable, string hash = null, int limit = 0, string displayName = null)
        {
            // Forwards to GetListWithIntId, and a null result from a login or load failure passes
            // straight back.
            return await GetListWithIntId(idTable, CancellationToken.None, hash, limit, displayName);
        }

        #endregion

        #region Private

        /// <summary>
        ///     Creates the ListWebRepositoryService object
        /// </summary>
        private ListWebRepositoryService GetListWebRepositoryService()
        {
            // Each call asks the derived class for a repository through GetWebRepository and wraps
            // it.
            return new ListWebRepositoryService(GetWebRepository());
        }

        #endregion
    }
}
