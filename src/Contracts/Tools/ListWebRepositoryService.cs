/*
 * Wraps one IListWebRepository and turns its single list answer into four result shapes. Each
 * public method calls ListAll once, passing its arguments through unchanged. It then maps every
 * item to a new object that keeps DisplayName and either keeps the string ID or parses it with
 * ParseID. The class holds no state except the repository, so its calls may come in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Skeleton.Mobile.Framework.Data.Models;
using Skeleton.Mobile.Framework.Data.SF.Contracts.WebRepositories;

namespace Skeleton.Mobile.Framework.Data.SF.Contracts.Tools
{
    /// <summary>
    /// Gives the one ListAll answer of the repository in four shapes. An id that is not a number
    /// throws FormatException in the int shapes.
    /// </summary>
    public class ListWebRepositoryService
    {
        /// <summary>
        /// Supplied by the constructor and used by every call; it is never replaced afterwards.
        /// </summary>
        private readonly IListWebRepository listWebRepository;

        public ListWebRepositoryService(IListWebRepository listWebRepository)
        {
            this.listWebRepository = listWebRepository;
        }

        #region Methods

        public async Task<List<LocalizedIDItem<string>>> ListAll(string idTable, Guid idLogin, CancellationToken token, string hash, int limit, string displayName)
        {
            return await listWebRepository.ListAll(idTable, idLogin, token, hash, limit, displayName);
        }

        public async Task<List<LocalizedIDItem<int>>> ListAllWithIntID(string idTable, Guid idLogin, CancellationToken token, string hash, int limit, string displayName)
        {
            List<LocalizedIDItem<string>> items = await ListAll(idTable, idLogin, token, hash, limit, displayName);
            // ToList runs the mapping at once, so a bad id throws here, inside the awaited call,
            // and not later when the list is used. For example, "42" gives 42, while "red" throws
            // FormatException.
            return items.Select(item => new LocalizedIDItem<int> { ID = ParseID(item.ID), DisplayName = item.DisplayName }).ToList();
        }

        public async Task<List<IDItem<int>>> ListAllAsIDItemWithIntID(string idTable, Guid idLogin, CancellationToken token, string hash, int limit, string displayName)
        {
            List<LocalizedIDItem<string>> items = await ListAll(idTable, idLogin, token, hash, limit, displayName);
            // This is the same parsing as above, but each item comes out as a plain IDItem rather
            // than a LocalizedIDItem.
            return items.Select(item => new IDItem<int> { ID = ParseID(item.ID), DisplayName = item.DisplayName }).ToList();
        }

        public async Task<List<IDItem<string>>> ListAllAsIDItemWithStringID(string idTable, Guid idLogin, CancellationToken token, string hash, int limit, string displayName)
        {
            List<LocalizedIDItem<string>> items = await ListAll(idTable, idLogin, token, hash, limit, displayName);
            // The string id is copied as it is, so no parse can fail in this shape.
            return items.Select(item => new IDItem<string> { ID = item.ID, DisplayName = item.DisplayName }).ToList();
        }

        #endregion

        /// <summary>
        /// Parses with the invariant culture and the default integer style. Surrounding spaces and
        /// a leading sign are accepted, so " -3 " gives -3; a null id throws instead of parsing.
        /// </summary>
        private static int ParseID(string id)
        {
            return int.Parse(id, CultureInfo.InvariantCulture);
        }
    }
}
