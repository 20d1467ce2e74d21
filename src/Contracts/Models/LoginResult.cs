using System;

namespace Skeleton.Mobile.Framework.Data.SF.Contracts.Models
{
    public class LoginResult
    {
        public Guid? IdLogin { get; set; }

        /// <summary>
        /// Given only for a persistent login; it signs in again later without the password.
        /// </summary>
        public Guid? IdLoginPersistent { get; set; }
    }
}
