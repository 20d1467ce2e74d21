using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Skeleton.Mobile.Framework.Error.Log
{
    /// <summary>
    /// Writes log records through System.Diagnostics.Trace; the app chooses the listener.
    /// </summary>
    public class ErrorLog
    {
        #region Properties

        public static ErrorLog Instance { get; } = new ErrorLog();

        #endregion

        #region Methods

        /// <summary>
        /// Writes one line with the time, the type and each text that is not empty.
        /// </summary>
        public Task AddRecord(ErrorTypes type, string data, string details = "", string title = "")
        {
            string[] texts = { title, data, details };
            string line = string.Join(" | ", new[] { DateTime.Now.ToString("o"), type.ToString() }
                .Concat(texts.Where(text => !string.IsNullOrEmpty(text))));
            Trace.WriteLine(line);
            return Task.FromResult(default(object));
        }

        /// <summary>
        /// Starts AddRecord without waiting for it.
        /// </summary>
        public void StartAddRecord(ErrorTypes type, string data, string details, string title)
        {
            _ = AddRecord(type, data, details, title);
        }

        public void StartAddRecord(ErrorTypes type, string data, bool withStackTrace)
        {
            StartAddRecord(type, data, withStackTrace ? Environment.StackTrace : string.Empty, string.Empty);
        }

        #endregion
    }
}
