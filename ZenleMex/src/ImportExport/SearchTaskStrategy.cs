/*
 * Finds the task for each CSV row through the server's task search. The row's PK cell values
 * become the query, each hit is fetched in full and kept only if its form values match the PK
 * columns, and exactly one match is returned. The last query and its outcome are cached, so
 * consecutive rows with the same key skip the server. A task created for a key is cached as that
 * key's single match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using ZenleMex.Api;
using ZenleMex.Api.Exceptions;
using ZenleMex.Api.Requests;

namespace ZenleMex.ImportExport
{
    internal class SearchTaskStrategy : SearchStrategy
    {
        private readonly IApiCommunicator _api;
        private readonly int _formId;
        /// <summary>
        /// Cache of the previous query text, its last matching task and its match count; only the
        /// most recent query is remembered.
        /// </summary>
        private string _lastSearch;
        private StrategyTask _lastResult;
        private int _lastCount;

        public SearchTaskStrategy(
            IApiCommunicator api,
            ExceptionProcessor logger,
            int formId,
            ImportSettings settings,
            List<FieldMetaData> form,
            Dictionary<FormFieldIdentity, CatalogItem[]> catalogs) : base(api, logger, settings, form, catalogs)
        {
            _api = api;
            _formId = formId;
            _settings = settings;
        }

        public override async Task<StrategyTask> FindTaskAsync(ImportRule rule, CsvRowValues values)
        {
            int count = 0;
            StrategyTask result = null;

            string[] pk = _settings.PkFields;
            // PK cell values are joined with spaces; for example PK columns Name and City holding
            // Ann and Oslo give "Ann Oslo". Null PkFields gives an empty query.
            string searchText = string.Join(" ", pk?.Select(x => (object)values.GetFirstByCsvName(x, rule)) ?? Array.Empty<object>());

            if (_lastSearch == searchText)
            {
                result = _lastResult;
                count = _lastCount;
            }
            else
            {
                SearchTaskResponse searchResponse = null;
                try
                {
                    // Cancellation and token errors propagate; any other error leaves the response
                    // null.
                    searchResponse = await _api.SearchTaskAsync(_formId, searchText);
                }
                catch (Exception ex) when (ex is OperationCanceledException
                                           || ex is TokenRequiredException)
                {
                    throw;
                }
                catch (Exception) { }
                // Any other failure of the search call is treated as a server error the job can retry.
                if (searchResponse == null)
                    throw new TalraVan.Exceptions.JobRetryException(TalraVan.Resources.SyncText.ImportUnknownServerError);

                if (searchResponse.TaskList?.Tasks != null)
                    foreach (var taskbase in searchResponse.TaskList.Tasks)
                    {
                        GetTaskResponse taskResponse = null;
                        try
                        {
                            // A failed fetch other than a retry, cancellation or token error
                            // leaves the response null, and the match check below then rejects
                            // that hit.
                            taskResponse = await _api.GetTaskOrThrowAsync(taskbase.Id);
                        }
                        catch (Exception ex) when (ex is TalraVan.Exceptions.JobRetryException
                                                   || ex is OperationCanceledException
                                                   || ex is TokenRequiredException)
                        {
                            throw;
                        }
                        catch (Exception) { }

                        // Search hits are only candidates, so the PK columns are compared field by
                        // field. With several matches, the last one is kept as the result.
                        if (TaskFieldsMatchCsvPk(rule, values, taskResponse?.TaskWithNotes))
                        {
                            count++;
                            result = new StrategyTask(taskResponse.TaskWithNotes);
                        }
                    }

                // The cache is written before the creation step, so a task created below can
                // overwrite the cached result for this query.
                _lastSearch = searchText;
                _lastResult = result;
                _lastCount = count;
            }

            if (count == 1)
                return result;

            return await CreateStrategyTaskIfRequiredAsync(rule, values, count, async () =>
            {
                var valueList = await CreateFormFieldValuesAsync(values, rule, false);
                // A task is created only when every PK column map resolved to a form field, so the
                // new task carries the full key.
                if (rule.GetMapsByCsvNames(_settings.PkFields).Count() == valueList.Count)
                {
                    TaskWithNotes task = null;
                    try
                    {
                        task = (await Api.CreateFormTaskAsync(_formId, valueList.ToArray()))?.TaskWithNotes;
                    }
                    catch (Exception ex) when (ex is OperationCanceledException
                                               || ex is TokenRequiredException)
                    {
                        throw;
                    }
                    catch (Exception) { }
                    // Creation errors other than cancellation or token errors leave task null,
                    // which falls through to the logged failure.
                    if (task != null)
                    {
                        // The new task is cached as the query's single match, so the next row with
                        // the same key returns it instead of creating another task. Only the
                        // returned copy carries the newly-created flag.
                        _lastResult = new StrategyTask(task);
                        _lastCount = 1;
                        return new StrategyTask(task, true);
                    }
                }

                LogUnableToCreateTask(valueList);

                return null;
            });
        }
    }
}
