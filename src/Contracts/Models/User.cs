using System;

namespace Skeleton.Mobile.Framework.Data.SF.Contracts.Models
{
    /// <summary>
    /// The signed-in user. Apps may derive it; the managers need a public parameterless
    /// constructor.
    /// </summary>
    public class User
    {
        public Guid IdLogin { get; set; }

        public DateTime? DateLogout { get; set; }

        public string Username { get; set; }

        public string UserDisplayName { get; set; }

        public string Email { get; set; }
    }
}
