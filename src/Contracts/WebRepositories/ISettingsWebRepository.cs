/*
 * Reads the settings of a login as Settings items. The optional id defaults to null when it is
 * left out.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Skeleton.Mobile.Framework.Data.SF.Contracts.Models;

namespace Skeleton.Mobile.Framework.Data.SF.Contracts.WebRepositories
{
    public interface ISettingsWebRepository
    {
        Task<List<Settings>> GetSettings(Guid idLogin, CancellationToken token, string id = null);
    }
}
