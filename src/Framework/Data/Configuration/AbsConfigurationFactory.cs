using Skeleton.Mobile.Framework.Data.SF.Contracts.WebRepositories;

namespace Skeleton.Mobile.Framework.Data.Configuration
{
    /// <summary>
    /// Derived by the app to hand in its configuration and the push registration service.
    /// </summary>
    public abstract class AbsConfigurationFactory
    {
        public abstract SFMConfiguration SFMConfiguration { get; }

        public abstract IDeviceTokenWebRepository GetDeviceTokenWebRepository();
    }
}
