/*
 * Declares the delegate signatures used for events around requests, logging, errors, form and
 * catalog sync, settings, connection choice, auto-sync and updates.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Models.LorlerexApi;
using TalraVan.Utils;
using ZenleMex.Api.Exceptions;
using ZenleMex.Api.Requests;
using ZenleMex.Api.Requests.GetTask;
using Task = System.Threading.Tasks.Task;

namespace ZenleMex.Api
{
    /// <summary>
    /// Task is aliased to the threading type because ZenleMex.Api.Requests.GetTask, also imported,
    /// defines its own Task class.
    /// </summary>
    public delegate void OnRequestStart();
    public delegate void OnRequestEnd();

    /// <summary>
    /// Error, info and API-error handlers share one shape: sender, event data and the LogSender.
    /// </summary>
    public delegate void OnError(object sender, MessageEventArgs args, LogSender logSender);
    public delegate void OnInfo(object sender, MessageEventArgs args, LogSender logSender);
    public delegate void OnApiError(object sender, ApiErrorEventArgs args, LogSender logSender);


    /// <summary>
    /// Form-sync notifications pass either an id with a message or the whole Form.
    /// </summary>
    public delegate void OnFormSynced(int id, string message);
    public delegate void OnFormSyncRemoved(Form data);
    /// <summary>
    /// Catalog removal passes only the id, while a new catalog passes the Catalog object.
    /// </summary>
    public delegate void OnCatalogRemoved(int id);
    public delegate void OnNewForm(Form data);
    public delegate void OnNewCatalog(Catalog catalog);

    public delegate void OnNewSettings();
    public delegate void OnLog(LogEventArgs args);

    public delegate void OnConnectionSelected();

    public delegate void OnAutoSync();

    public delegate void OnNoUpdate(bool force);
    public delegate void OnUpdate(string version);

    public delegate void OnInstallUpdate();

    public delegate void OnConfirmAutoSync();
}
