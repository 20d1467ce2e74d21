/*
 * Fetches a document by id with an optional width, height and effect name. One overload has no
 * idLogin and so runs without a session.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Skeleton.Mobile.Framework.Data.SF.Contracts.Models;

namespace Skeleton.Mobile.Framework.Data.SF.Contracts.WebRepositories
{
    public interface IDocumentWebRepository
    {
        Task<Document> GetDocument(int documentId, int? width, int? height, string effect, Guid idLogin, CancellationToken token);

        Task<Document> GetDocument(int documentId, int? width, int? height, string effect, CancellationToken token);
    }
}
