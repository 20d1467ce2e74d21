namespace Skeleton.Mobile.Framework.Device
{
    public class AppManager
    {
        internal AppManager(string appSignature)
        {
            AppSignature = appSignature;
        }

        /// <summary>
        /// The app's signature, shared with the web service as the secret of its keys.
        /// </summary>
        public string AppSignature { get; }
    }
}
