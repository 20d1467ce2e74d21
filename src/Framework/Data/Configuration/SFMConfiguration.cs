namespace Skeleton.Mobile.Framework.Data.Configuration
{
    public class SFMConfiguration
    {
        /// <summary>
        /// The web service gives User.DateLogout in UTC rather than in local time.
        /// </summary>
        public bool DateLogoutInUTC { get; set; }
    }
}
