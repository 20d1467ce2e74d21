// Stand-in for the framework's web service, which cannot be had here. It keeps accounts,
// sessions and data in memory and does their work for real; the managers reach it through the
// web repository interfaces, as they reach the real service.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Skeleton.Mobile.Framework.Data.Models;
using Skeleton.Mobile.Framework.Data.SF.Contracts.Models;
using Skeleton.Mobile.Framework.Data.SF.Contracts.WebRepositories;
using Skeleton.Mobile.Framework.Data.SF.Models;
using SkiaSharp;

namespace Skeleton.Mobile.Framework.Stubs
{
    public class SFServer : IUserWebRepository, IListWebRepository, IActionWebRepository, IDocumentWebRepository, ISettingsWebRepository, IDeviceTokenWebRepository
    {
        #region Stored data

        private class Account
        {
            public string DisplayName, UserName, Email, Phone, Password, ExternalApplication, ExternalId;
        }

        private class Session
        {
            public Account Account;
            public DateTime DateLogoutUtc;
        }

        private readonly string appSignature;
        private readonly List<Account> accounts = new List<Account>();
        private readonly Dictionary<Guid, Session> sessions = new Dictionary<Guid, Session>();
        private readonly Dictionary<Guid, Account> persistentLogins = new Dictionary<Guid, Account>();
        private readonly List<(string IdTable, LocalizedIDItem<string> Item)> listItems = new List<(string, LocalizedIDItem<string>)>();
        private readonly List<(string IdTable, int? ItemId, IDItem<string> Action)> actions = new List<(string, int?, IDItem<string>)>();
        private readonly Dictionary<int, Document> documents = new Dictionary<int, Document>();
        private readonly List<Settings> settings = new List<Settings>();

        #endregion

        /// <summary>
        /// The app signature is the shared secret of the request keys.
        /// </summary>
        public SFServer(string appSignature)
        {
            this.appSignature = appSignature;
        }

        #region Set and read by the example and the tests

        public TimeSpan SessionLength { get; set; } = TimeSpan.FromMinutes(20);

        /// <summary>
        /// While false, every call throws WebException, as an unreachable server does.
        /// </summary>
        public bool IsReachable { get; set; } = true;

        /// <summary>
        /// User names of the password reset requests.
        /// </summary>
        public List<string> PasswordResetRequests { get; } = new List<string>();

        public List<(string AppId, string UserId, int PlatformId, string Token)> Subscriptions { get; } = new List<(string, string, int, string)>();

        public void AddListItem(string idTable, string id, string displayName)
        {
            listItems.Add((idTable, new LocalizedIDItem<string> { ID = id, DisplayName = displayName }));
        }

        public void AddAction(string idTable, int? itemId, string idAction)
        {
            actions.Add((idTable, itemId, new IDItem<string> { ID = idAction, DisplayName = idAction }));
        }

        public void AddDocument(int id, string name, byte[] content)
        {
            documents[id] = new Document { Name = name, Content = content };
        }

        public void AddSetting(string id, string value)
        {
            settings.Add(new Settings { Id = id, Value = value });
        }

        #endregion

        #region Accounts and sessions

        public Task<int?> NewRegistration(string displayName, string userName, string email, string password, string phone, string key, CancellationToken token)
        {
            return Answer(() => Register(new Account { DisplayName = displayName, UserName = userName, Email = email, Password = password, Phone = phone }, key), token);
        }

        public Task<int?> NewRegistration(string displayName, string userName, string idLoginExternalApplication, string externalId, string email, string phone, string key, CancellationToken token)
        {
            return Answer(() => Register(new Account { DisplayName = displayName, UserName = userName, Email = email, Phone = phone, ExternalApplication = idLoginExternalApplication, ExternalId = externalId }, key), token);
        }

        public Task<LoginResult> Login(string username, string password, string appSignature, bool isPersistent, CancellationToken token)
        {
            return Answer(() =>
            {
                CheckSignature(appSignature);
                Account account = accounts.FirstOrDefault(a => a.UserName == username && a.Password != null && a.Password == password)
                    ?? throw new UnauthorizedAccessException("Wrong user name or password");
                return StartSession(account, isPersistent);
            }, token);
        }

        public Task<LoginResult> Login(Guid idLoginPersistent, string appSignature, CancellationToken token)
        {
            return Answer(() =>
            {
                CheckSignature(appSignature);
                if (!persistentLogins.TryGetValue(idLoginPersistent, out Account account))
                {
                    throw new UnauthorizedAccessException("Unknown persistent login");
                }
                LoginResult result = StartSession(account, false);
                result.IdLoginPersistent = idLoginPersistent;
                return result;
            }, token);
        }

        public Task<LoginResult> LoginExternal(string externalId, string externalAppId, string appSignature, string key, bool isPersistent, CancellationToken token)
        {
            return Answer(() =>
            {
                CheckKey(key, "LoginNewExternal", externalId);
                Account account = accounts.FirstOrDefault(a => a.ExternalId != null && a.ExternalId == externalId && a.ExternalApplication == externalAppId)
                    ?? throw new UnauthorizedAccessException("No account is linked to this outside account");
                return StartSession(account, isPersistent);
            }, token);
        }

        public Task<User> LoginDetail(User user, bool dateLogoutInUTC, CancellationToken token)
        {
            return Answer(() =>
            {
                Session session = GetSession(user.IdLogin);
                user.Username = session.Account.UserName;
                user.UserDisplayName = session.Account.DisplayName;
                user.Email = session.Account.Email;
                user.DateLogout = dateLogoutInUTC ? session.DateLogoutUtc : session.DateLogoutUtc.ToLocalTime();
                return user;
            }, token);
        }

        public Task RefreshLogin(Guid idLogin, CancellationToken token)
        {
            return Answer(() => GetSession(idLogin).DateLogoutUtc = DateTime.UtcNow + SessionLength, token);
        }

        public Task Logout(Guid idLogin, CancellationToken token)
        {
            return Answer(() =>
            {
                GetSession(idLogin);
                return sessions.Remove(idLogin);
            }, token);
        }

        public Task EditUser(string displayName, string userName, string email, string phone, Guid idLogin, CancellationToken token)
        {
            return Answer(() =>
            {
                Account account = GetSession(idLogin).Account;
                account.DisplayName = displayName;
                account.UserName = userName;
                account.Email = email;
                account.Phone = phone;
                return account;
            }, token);
        }

        public Task ChangePassword(string password, string passwordOld, Guid idLogin, CancellationToken token)
        {
            return Answer(() =>
            {
                Account account = GetSession(idLogin).Account;
                if (account.Password != passwordOld)
                {
                    throw new UnauthorizedAccessException("Wrong old password");
                }
                return account.Password = password;
            }, token);
        }

        public Task ResetPassword(string email, string userName, string key, CancellationToken token)
        {
            return Answer(() =>
            {
                CheckKey(key, "UserEditPasswordRequest", userName);
                if (!accounts.Any(a => a.UserName == userName && a.Email == email))
                {
                    throw new UnauthorizedAccessException("The name and e-mail belong to no one account");
                }
                PasswordResetRequests.Add(userName);
                return userName;
            }, token);
        }

        #endregion

        #region Lists, actions, documents, settings

        public Task<List<LocalizedIDItem<string>>> ListAll(string idTable, Guid idLogin, CancellationToken token, string hash, int limit, string displayName)
        {
            return Answer(() =>
            {
                GetSession(idLogin);
                IEnumerable<LocalizedIDItem<string>> items = listItems
                    .Where(entry => entry.IdTable == idTable && (displayName == null || entry.Item.DisplayName.Contains(displayName, StringComparison.OrdinalIgnoreCase)))
                    .Select(entry => entry.Item);
                return (limit > 0 ? items.Take(limit) : items).ToList();
            }, token);
        }

        public Task<List<IDItem<string>>> DownloadActions(int? id, string hash, string idTable, Guid idLogin, CancellationToken token)
        {
            return Answer(() =>
            {
                GetSession(idLogin);
                return actions.Where(entry => entry.IdTable == idTable && entry.ItemId == id).Select(entry => entry.Action).ToList();
            }, token);
        }

        public Task<Document> GetDocument(int documentId, int? width, int? height, string effect, Guid idLogin, CancellationToken token)
        {
            return Answer(() =>
            {
                GetSession(idLogin);
                return Render(documentId, width, height, effect);
            }, token);
        }

        public Task<Document> GetDocument(int documentId, int? width, int? height, string effect, CancellationToken token)
        {
            return Answer(() => Render(documentId, width, height, effect), token);
        }

        public Task<List<Settings>> GetSettings(Guid idLogin, CancellationToken token, string id = null)
        {
            return Answer(() =>
            {
                GetSession(idLogin);
                return settings.Where(setting => id == null || setting.Id == id).ToList();
            }, token);
        }

        #endregion

        #region Push

        /// <summary>
        /// One subscription per (app id, user id); the entry of a given oldToken is replaced.
        /// </summary>
        public Task SubscribeDevice(string appId, int platformId, string userId, string token, string oldToken, CancellationToken cancellationToken)
        {
            return Answer(() =>
            {
                Subscriptions.RemoveAll(s => (s.AppId == appId && s.UserId == userId) || (oldToken != null && s.Token == oldToken));
                Subscriptions.Add((appId, userId, platformId, token));
                return Subscriptions.Count;
            }, cancellationToken);
        }

        public Task UnsubscribeDevice(string userId, string token, string appId, CancellationToken cancellationToken)
        {
            return Answer(() => Subscriptions.RemoveAll(s => s.Token == token), cancellationToken);
        }

        #endregion

        #region Private

        private Task<T> Answer<T>(Func<T> work, CancellationToken token)
        {
            return Task.Run(() =>
            {
                if (!IsReachable)
                {
                    throw new WebException("The web service cannot be reached");
                }
                return work();
            }, token);
        }

        private int? Register(Account account, string key)
        {
            CheckKey(key, "UserNewRegistration", string.Empty);
            if (accounts.Any(a => a.UserName == account.UserName))
            {
                throw new UnauthorizedAccessException("The user name is taken");
            }
            accounts.Add(account);
            return accounts.Count;
        }

        private LoginResult StartSession(Account account, bool isPersistent)
        {
            LoginResult result = new LoginResult { IdLogin = Guid.NewGuid() };
            sessions[result.IdLogin.Value] = new Session { Account = account, DateLogoutUtc = DateTime.UtcNow + SessionLength };
            if (isPersistent)
            {
                result.IdLoginPersistent = Guid.NewGuid();
                persistentLogins[result.IdLoginPersistent.Value] = account;
            }
            return result;
        }

        private Session GetSession(Guid idLogin)
        {
            if (!sessions.TryGetValue(idLogin, out Session session) || session.DateLogoutUtc < DateTime.UtcNow)
            {
                throw new UnauthorizedAccessException("The login is not valid");
            }
            return session;
        }

        private void CheckSignature(string signature)
        {
            if (signature != appSignature)
            {
                throw new UnauthorizedAccessException("Unknown app signature");
            }
        }

        private void CheckKey(string key, string name, string value)
        {
            string expected = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", appSignature, name, value))));
            if (key != expected)
            {
                throw new UnauthorizedAccessException("Wrong key for " + name);
            }
        }

        /// <summary>
        /// No size and no effect give the stored bytes; otherwise a PNG, resized (a missing side
        /// keeps the aspect ratio) or cropped around the centre (a missing side is kept whole).
        /// </summary>
        private Document Render(int documentId, int? width, int? height, string effect)
        {
            if (!documents.TryGetValue(documentId, out Document document))
            {
                throw new KeyNotFoundException("Unknown document " + documentId);
            }
            if (width == null && height == null && effect == null)
            {
                return document;
            }

            bool crop = effect == nameof(ImageDocumentEffects.Crop);
            if (!crop && effect != null && effect != nameof(ImageDocumentEffects.Resize))
            {
                throw new ArgumentException("Unknown effect " + effect);
            }

            using SKBitmap source = SKBitmap.Decode(document.Content) ?? throw new ArgumentException("Document " + documentId + " is no image");
            int w = width ?? (height == null || crop ? source.Width : source.Width * height.Value / source.Height);
            int h = height ?? (width == null || crop ? source.Height : source.Height * width.Value / source.Width);

            using SKBitmap result = crop ? new SKBitmap() : source.Resize(new SKImageInfo(w, h), SKSamplingOptions.Default);
            if (crop)
            {
                source.ExtractSubset(result, SKRectI.Create((source.Width - w) / 2, (source.Height - h) / 2, w, h));
            }
            return new Document { Name = document.Name, Content = result.Encode(SKEncodedImageFormat.Png, 100).ToArray() };
        }

        #endregion
    }
}
