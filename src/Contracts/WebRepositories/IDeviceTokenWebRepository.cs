/*
 * Contract of push registration. Note that the argument order differs: Subscribe takes appId
 * first, while Unsubscribe takes userId first and appId third.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Skeleton.Mobile.Framework.Data.SF.Contracts.WebRepositories
{
    /// <summary>
    /// The push registration service.
    /// </summary>
    public interface IDeviceTokenWebRepository
    {
        Task SubscribeDevice(string appId, int platformId, string userId, string token, string oldToken, CancellationToken cancellationToken);

        Task UnsubscribeDevice(string userId, string token, string appId, CancellationToken cancellationToken);
    }
}
