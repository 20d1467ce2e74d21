namespace Skeleton.Mobile.Framework.Error.Log
{
    /// <summary>
    /// Kinds of ErrorLog records. INFO and Information are both in use.
    /// </summary>
    public enum ErrorTypes
    {
        ERROR,
        INFO,
        Information
    }
}
