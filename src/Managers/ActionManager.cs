using Skeleton.Mobile.Framework.Data.Manager;
using Skeleton.Mobile.Framework.Data.Models;
using Skeleton.Mobile.Framework.Data.SF.Contracts.Models;
using Skeleton.Mobile.Framework.Data.SF.Contracts.WebRepositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Skeleton.Mobile.Framework.Data.SF.Managers
{
    /// <summary>
    /// BLL Service für die Arbeit mit den Aktionen (Order, SparePart, Offer)
    /// Verwaltet die Aktionen im Cache und Lädt notfalls neue Aktionen vom Server
    /// </summary>
    public abstract class ActionManager<TUser> : AbsManager where TUser : User
    {
        #region Fields

        /// <summary>
        /// Cache with one entry per (ItemId, TableId) pair. A null ItemId is a valid key, and null
        /// only matches null.
        /// </summary>
        private List<ActionList> actions;

        #endregion

        #region Properties

        /// <summary>
        /// Guid für das Login
        /// </summary>
        protected abstract Guid IdLogin { get; }

        protected abstract IActionWebRepository GetWebRepository();

        #endregion

        #region Constructors

        public ActionManager()
        {
            this.actions = new List<ActionList>();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Actions werden geladen.
        /// </summary>
        /// <param name="id">Diese ActionId wird in der Actionlist gesucht.</param>
        /// <param name="idTable">Aktionsliste, in der gesucht wird</param>
        /// <returns>true: Load durchgelaufen; false: Fehler oder ungültiger Login</returns>
        public async Task<bool> LoadActions(int? id, string idTable, CancellationToken token)
        {
            // The login is checked and renewed before every server call. If that fails, the error
            // is reported and false is returned without touching the cache.
            Exception loginException = await LoginAssistant<TUser>.CheckAndRefreshLogin(token);
            if (loginException == null)
            {
                IActionWebRepository actionWebRepository = GetWebRepository();
                try
                {
                    List<IDItem<string>> result = await actionWebRepository.DownloadActions(id, null, idTable, IdLogin, token);
                    // Removing before adding keeps at most one entry per pair, so a reload
                    // replaces the old list instead of duplicating it. This line is only reached
                    // after the download succeeded, so a failed reload leaves the previous entry
                    // in place.
                    this.actions.RemoveAll(item => (item.ItemId == id) && (item.TableId == idTable));
                    this.actions.Add(new ActionList { ItemId = id, TableId = idTable, Actions = result });
                    return true;
                }
                catch (Exception exception)
                {
                    await HandleException(exception, true);
                    return false;
                }
            }
            else await HandleException(loginException, true);
            return false;
        }

        /// <summary>
        /// Teste, ob eine Aktion für einen Artikel (Order, SparePart, Offer) vorliegt.
        /// Fehlt die Aktion in der Liste der Aktionen (Cachte), wird geprüft, ob ein neuer
        /// Load zum Server notwendig ist.
        /// </summary>
        /// <param name="id">Id, für die der Load gemacht wird</param>
        public async Task<bool> CheckAndLoad(int? id, string idTable, CancellationToken token, string idAction)
        {
            // A cached entry is trusted as is; it is never refreshed here, even if the server's
            // actions have changed since.
            var actionList = this.actions.FirstOrDefault(item => ((item.ItemId == id) && (item.TableId == idTable)));
            if (actionList == null)
            {
                if (!await LoadActions(id, idTable, token))
                {
                    //Login oder Load fehlgeschlagen
                    return false;
                }
            }

            // This second lookup finds the entry that LoadActions just added after a successful
            // load.
            return this.actions.FirstOrDefault(item => ((item.ItemId == id) && (item.TableId == idTable)))
                .Actions.FirstOrDefault(item => (item.ID == idAction)) != null;
        }


        /// <summary>
        /// Teste, ob eine Aktion vorliegt.
        /// Die Aktionen müssen vorher über LoadAktions geladen werden, sonst wird ein LogError Event erzeugt.
        /// </summary>
        /// <param name="id">Id, für die der Load gemacht wird</param>
        public bool CheckOnly(int? id, string idTable, string idAction)
        {
            // Never contacts the server, so a missing entry is answered with false rather than
            // loaded.
            var actionList = this.actions.FirstOrDefault(item =>
                (item.ItemId == id)
                && (item.TableId == idTable)
            );

            if (actionList == null)
            {
                // The error is logged without being awaited, and the call still returns false.
                Error.Log.ErrorLog.Instance.StartAddRecord(
                    Error.Log.ErrorTypes.ERROR,
                    $"id={id}, idTable={idTable}, idAction={idAction}", string.Empty,
                    "ActionManager.CheckOnly called without LoadActions");
                return false;
            }

            return actionList.Actions.FirstOrDefault(item => (item.ID == idAction)) != null;
        }
        #endregion

        #region Helping classes

        /// <summary>
        /// One cached action list per item and table.
        /// </summary>
        private class ActionList
        {
            public int? ItemId { get; set; }
            public string TableId { get; set; }
            public List<IDItem<string>> Actions { get; set; }
        }
        #endregion
    }
}
