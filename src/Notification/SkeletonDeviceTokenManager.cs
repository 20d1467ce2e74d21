/*
 * Passes subscribe and unsubscribe calls to the repository returned by
 * GetDeviceTokenWebRepository. It asks the factory again on each call instead of holding the
 * repository. Nothing here catches exceptions, so any failure from the repository reaches the
 * caller.
 */
using System.Threading;
using System.Threading.Tasks;
using Skeleton.Mobile.Framework.Data.Configuration;

namespace Skeleton.Mobile.Framework.Data.SF.Notification
{
    /// <summary>
    /// Registers the device for push notifications through the factory's
    /// IDeviceTokenWebRepository.
    /// </summary>
    public class SkeletonDeviceTokenManager
    {
        private readonly AbsConfigurationFactory configurationFactory;

        public SkeletonDeviceTokenManager(AbsConfigurationFactory configurationFactory)
        {
            this.configurationFactory = configurationFactory;
        }

        #region Methods

        /// <summary>
        /// A given oldToken is replaced by token.
        /// </summary>
        public async Task SubscribeDevice(string appId, int platformId, string userId, string token, CancellationToken cancellationToken, string oldToken = null)
        {
            // Here oldToken is optional and comes last, but in the repository call it goes before
            // the cancellation token.
            await configurationFactory.GetDeviceTokenWebRepository().SubscribeDevice(appId, platformId, userId, token, oldToken, cancellationToken);
        }

        public async Task UnsubscribeDevice(string userId, string token, string appId, CancellationToken cancellationToken)
        {
            // The arguments pass through in the same order the repository declares them.
            await configurationFactory.GetDeviceTokenWebRepository().UnsubscribeDevice(userId, token, appId, cancellationToken);
        }

        #endregion
    }
}
