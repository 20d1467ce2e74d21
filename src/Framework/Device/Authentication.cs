using System.Linq;
using System.Text;

namespace Skeleton.Mobile.Framework.Device
{
    public class Authentication
    {
        private readonly AppManager appManager;

        internal Authentication(AppManager appManager)
        {
            this.appManager = appManager;
        }

        /// <summary>
        /// Lower-case hex of the SHA-256 of the UTF-8 text.
        /// </summary>
        public string SHA256(string input)
        {
            using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// The key of a request: SHA256 of app signature, name and value joined by '|'. The web
        /// service checks it with the same rule.
        /// </summary>
        public string GetKey(string name, string value = "")
        {
            return SHA256(string.Join("|", appManager.AppSignature, name, value));
        }
    }
}
