/*
 * Contract for downloading the actions allowed on an item of a table for one login, as string-id
 * items.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Skeleton.Mobile.Framework.Data.Models;

namespace Skeleton.Mobile.Framework.Data.SF.Contracts.WebRepositories
{
    public interface IActionWebRepository
    {
        Task<List<IDItem<string>>> DownloadActions(int? id, string hash, string idTable, Guid idLogin, CancellationToken token);
    }
}
