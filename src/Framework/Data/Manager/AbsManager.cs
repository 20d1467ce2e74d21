using System;
using System.Threading.Tasks;
using Skeleton.Mobile.Framework.Error.Log;

namespace Skeleton.Mobile.Framework.Data.Manager
{
    /// <summary>
    /// Base of every manager: errors are recorded in the ErrorLog and never rethrown, so the
    /// managers then return false or null.
    /// </summary>
    public abstract class AbsManager
    {
        #region Methods

        protected async Task HandleException(Exception exception, bool withStackTrace = false)
        {
            await ErrorLog.Instance.AddRecord(ErrorTypes.ERROR,
                exception.GetType().FullName + ": " + exception.Message,
                withStackTrace ? exception.StackTrace : string.Empty,
                GetType().Name);
        }

        #endregion
    }
}
