/*
 * Builds the fixture and the concrete managers that the tests run against. For each test,
 * ManagerTests builds a fresh Device over a temporary settings file, plus a configuration factory
 * and a user manager, and all of them share one SFServer; Dispose deletes the file. The other
 * managers come from the framework's abstract ones and override only how they get their web
 * repository. The list and action managers also read the login id live from the user manager.
 * NoUserDetailRepository wraps the server in a proxy that empties one call. Tests do not run in
 * parallel because every test replaces the static Device.Instance.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Skeleton.Mobile.Framework.Data.Configuration;
using Skeleton.Mobile.Framework.Data.SF.Contracts.Models;
using Skeleton.Mobile.Framework.Data.SF.Contracts.WebRepositories;
using Skeleton.Mobile.Framework.Data.SF.Managers;
using Skeleton.Mobile.Framework.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Skeleton.Mobile.Framework.Tests
{
    using Device = Skeleton.Mobile.Framework.Device.Device;

    /// <summary>
    /// What an app does at start: a Device with its settings file and the managers derived around
    /// the web service. xunit makes a new instance for every test.
    /// </summary>
    public abstract class ManagerTests : IDisposable
    {
        protected const string AppSignature = "test-app-signature";
        /// <summary>
        /// GetTempFileName creates an empty file on disk; Dispose deletes it after the test.
        /// </summary>
        protected readonly string SettingsFile = Path.GetTempFileName();
        protected readonly CancellationToken Token = CancellationToken.None;
        /// <summary>
        /// The same server backs every repository, so data seeded in a test is visible to all
        /// managers.
        /// </summary>
        protected readonly SFServer Server = new SFServer(AppSignature);
        protected readonly TestConfigurationFactory Factory;
        protected TestUserManager Users;

        protected ManagerTests()
        {
            // The 3 given here appears later as a field of the server's push subscription in the
            // RegisterDevice test.
            Device.Instance = new Device(AppSignature, 3, SettingsFile);
            Factory = new TestConfigurationFactory(Server);
            Users = new TestUserManager(Server, Factory);
        }

        public void Dispose()
        {
            File.Delete(SettingsFile);
        }

        protected async Task SignIn(bool isPersistent = false)
        {
            // Registering a taken username returns false, so SignIn fails its assertion if a test
            // calls it twice.
            Assert.True(await Users.NewRegistration("Ann Example", "ann", "ann@example.org", "secret", "+100", Token));
            Assert.True(await Users.Login("ann", "secret", isPersistent, Token));
        }
    }

    public class TestConfigurationFactory(SFServer server) : AbsConfigurationFactory
    {
        /// <summary>
        /// Built once per factory, so a test that changes DateLogoutInUTC on Factory changes the
        /// same object the user manager gets through ConfigurationFactory.
        /// </summary>
        public override SFMConfiguration SFMConfiguration { get; } = new SFMConfiguration();

        public override IDeviceTokenWebRepository GetDeviceTokenWebRepository() => server;
    }

    public class TestUserManager(SFServer server, AbsConfigurationFactory factory) : UserManager<User>
    {
        /// <summary>
        /// The answer of the app's offline login; null leaves it to the base class.
        /// </summary>
        public OfflineLoginResult? OfflineAnswer { get; set; }

        /// <summary>
        /// The web service the manager talks to: the server, unless a test hands in another.
        /// </summary>
        public IUserWebRepository WebRepository { get; set; } = server;

        public override AbsConfigurationFactory ConfigurationFactory => factory;

        protected override IUserWebRepository GetWebRepository() => WebRepository;

        protected override Task<OfflineLoginResult> OfflineLogin(string username, string password)
        {
            // A null OfflineAnswer defers to the base class; otherwise the fixed answer is wrapped
            // in a completed task.
            return OfflineAnswer == null ? base.OfflineLogin(username, password) : Task.FromResult(OfflineAnswer.Value);
        }
    }

    /// <summary>
    /// The server, except that LoginDetail answers with no user, as a web service may.
    /// </summary>
    public class NoUserDetailRepository : DispatchProxy
    {
        private SFServer server;

        public static IUserWebRepository Around(SFServer server)
        {
            // Create makes a generated type that implements IUserWebRepository and derives from
            // this class, so the result is cast through object to set its server field.
            IUserWebRepository repository = Create<IUserWebRepository, NoUserDetailRepository>();
            ((NoUserDetailRepository)(object)repository).server = server;
            return repository;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            // Every call except LoginDetail is forwarded by reflection to the server with its own
            // arguments. LoginDetail gets a completed task that holds a null user.
            return method.Name == nameof(IUserWebRepository.LoginDetail) ? Task.FromResult<User>(null) : method.Invoke(server, args);
        }
    }

    public class TestListManager(SFServer server, UserManager<User> users) : ListManager<User>
    {
        /// <summary>
        /// Read from CurrentUser on each access, so these managers follow whichever login is
        /// current.
        /// </summary>
        protected override Guid IdLogin => users.CurrentUser.IdLogin;

        protected override IListWebRepository GetWebRepository() => server;
    }

    public class TestActionManager(SFServer server, UserManager<User> users) : ActionManager<User>
    {
        protected override Guid IdLogin => users.CurrentUser.IdLogin;

        protected override IActionWebRepository GetWebRepository() => server;
    }

    /// <summary>
    /// The document and settings managers take no user manager; the tests hand them the IdLogin
    /// instead.
    /// </summary>
    public class TestDocumentManager(SFServer server) : DocumentManager
    {
        protected override IDocumentWebRepository GetWebRepository() => server;
    }

    public class TestSettingsManager(SFServer server) : SettingsManager<User>
    {
        protected override ISettingsWebRepository GetSettingsWebRepository() => server;
    }
}
