/*
 * The session calls are keyed by IdLogin, the Guid taken from a LoginResult: LoginDetail (through
 * user.IdLogin), RefreshLogin, Logout, EditUser and ChangePassword. A persistent id from an
 * earlier LoginResult can open a new session through the Guid overload of Login, without the
 * password. Registration, external login and password reset take a key argument instead of a
 * session. Both NewRegistration overloads return a nullable int.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Skeleton.Mobile.Framework.Data.SF.Contracts.Models;

namespace Skeleton.Mobile.Framework.Data.SF.Contracts.WebRepositories
{
    /// <summary>
    /// Accounts and sessions of the web service.
    /// </summary>
    public interface IUserWebRepository
    {
        Task<LoginResult> Login(string username, string password, string appSignature, bool isPersistent, CancellationToken token);

        Task<LoginResult> Login(Guid idLoginPersistent, string appSignature, CancellationToken token);

        Task<LoginResult> LoginExternal(string externalId, string externalAppId, string appSignature, string key, bool isPersistent, CancellationToken token);

        /// <summary>
        /// Fills and returns the user object it is given.
        /// </summary>
        Task<User> LoginDetail(User user, bool dateLogoutInUTC, CancellationToken token);

        Task RefreshLogin(Guid idLogin, CancellationToken token);

        Task Logout(Guid idLogin, CancellationToken token);

        Task EditUser(string displayName, string userName, string email, string phone, Guid idLogin, CancellationToken token);

        /// <summary>
        /// The new password comes first and the old one second.
        /// </summary>
        Task ChangePassword(string password, string passwordOld, Guid idLogin, CancellationToken token);

        Task ResetPassword(string email, string userName, string key, CancellationToken token);

        Task<int?> NewRegistration(string displayName, string userName, string email, string password, string phone, string key, CancellationToken token);

        /// <summary>
        /// This overload links the account to an outside application and id, and it takes no
        /// password.
        /// </summary>
        Task<int?> NewRegistration(string displayName, string userName, string idLoginExternalApplication, string externalId, string email, string phone, string key, CancellationToken token);
    }
}
