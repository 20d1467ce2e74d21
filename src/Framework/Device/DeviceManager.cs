namespace Skeleton.Mobile.Framework.Device
{
    public class DeviceManager
    {
        internal DeviceManager(int pushNotificationPlatformId)
        {
            PushNotificationPlatformId = pushNotificationPlatformId;
        }

        /// <summary>
        /// The push platform this device registers with.
        /// </summary>
        public int PushNotificationPlatformId { get; }
    }
}
