/*
 * Fetches documents, optionally resized or with an effect, through a web repository supplied by
 * the derived class. Every public method ends in one of the two string-effect GetImageDocument
 * overloads, which differ only in whether an idLogin is passed to the repository. No login check
 * runs here. Any exception from the repository is passed to HandleException and turned into a null
 * result.
 */
using Skeleton.Mobile.Framework.Data.Manager;
using Skeleton.Mobile.Framework.Data.SF.Contracts.Models;
using Skeleton.Mobile.Framework.Data.SF.Contracts.WebRepositories;
using Skeleton.Mobile.Framework.Data.SF.Managers;
using Skeleton.Mobile.Framework.Data.SF.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Skeleton.Mobile.Framework.Data.SF.Managers
{
    public abstract class DocumentManager : AbsManager
    {
        #region Properties

        protected abstract IDocumentWebRepository GetWebRepository();

        #endregion
        #region  Methods

        /// <summary>
        /// Document holen
        /// </summary>
        public virtual async Task<Document> GetDocument(int documentId, Guid idLogin, CancellationToken token)
        {
            // Null width, height and effect ask the repository for the document as stored, through
            // the overload that carries idLogin.
            return await GetImageDocument(documentId, null, null, null, idLogin, token);
        }


        /// <summary>
        /// Document mit Größe und Effect holen
        /// </summary>
        public virtual async Task<Document> GetImageDocument(int documentId, int? width, int? height, string effect, Guid idLogin, CancellationToken token)
        {
            IDocumentWebRepository documentWebRepository = GetWebRepository();
            try
            {
                // Any exception, including cancellation through token, is reported via
                // HandleException and becomes null, so callers must test the result for null.
                return await documentWebRepository.GetDocument(documentId, width, height, effect, idLogin, token);
            }
            catch (Exception e)
            {
                await HandleException(e, true);
                return null;
            }
        }

        /// <summary>
        /// Document mit Größe und Effect holen
        /// </summary>
        public virtual async Task<Document> GetImageDocument(int documentId, int? width, int? height, string effect, CancellationToken token)
        {
            IDocumentWebRepository documentWebRepository = GetWebRepository();
            try
            {
                // Works the same as the idLogin overload, except that the repository call gets no
                // login id.
                return await documentWebRepository.GetDocument(documentId, width, height, effect, token);
            }
            catch (Exception e)
            {
                await HandleException(e, true);
                return null;
            }
        }

        /// <summary>
        /// Document mit Größe und Effect holen
        /// </summary>
        public virtual async Task<Document> GetImageDocument(int documentId, int? width, int? height, ImageDocumentEffects effect, Guid idLogin, CancellationToken token)
        {
            // The enum is sent as its member name via ToString, so renaming a member changes the
            // string the repository receives.
            return await GetImageDocument(documentId, width, height, effect.ToString(), idLogin, token);
        }
        #endregion
    }
}
