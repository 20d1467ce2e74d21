namespace Skeleton.Mobile.Framework.Data.Models
{
    /// <summary>
    /// An item whose display name the web service gives in the user's language.
    /// </summary>
    public class LocalizedIDItem<T> : IDItem<T>
    {
    }
}
