/*
 * One setting: a text Value stored under a string Id.
 */
namespace Skeleton.Mobile.Framework.Data.SF.Contracts.Models
{
    public class Settings
    {
        public string Id { get; set; }

        public string Value { get; set; }
    }
}
