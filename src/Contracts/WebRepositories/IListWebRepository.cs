/*
 * Contract for reading the items of a named list table for a login; hash, limit and displayName
 * are passed through.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Skeleton.Mobile.Framework.Data.Models;

namespace Skeleton.Mobile.Framework.Data.SF.Contracts.WebRepositories
{
    public interface IListWebRepository
    {
        Task<List<LocalizedIDItem<string>>> ListAll(string idTable, Guid idLogin, CancellationToken token, string hash, int limit, string displayName);
    }
}
