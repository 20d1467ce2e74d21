namespace Skeleton.Mobile.Framework.Device
{
    /// <summary>
    /// The device layer: on a phone it wraps the platform, here it does the same work on plain
    /// .NET. The app sets Instance at start.
    /// </summary>
    public class Device
    {
        #region Constructors

        public Device(string appSignature, int pushNotificationPlatformId, string settingsFile)
        {
            CurrentAppManager = new AppManager(appSignature);
            CurrentDeviceManager = new DeviceManager(pushNotificationPlatformId);
            Settings = new DeviceSettings(settingsFile);
            Authentication = new Authentication(CurrentAppManager);
        }

        #endregion

        #region Properties

        public static Device Instance { get; set; }

        public Authentication Authentication { get; }

        public AppManager CurrentAppManager { get; }

        public DeviceSettings Settings { get; }

        public DeviceManager CurrentDeviceManager { get; }

        #endregion
    }
}
