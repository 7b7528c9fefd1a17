using System;
using System.Linq;
using System.Threading.Tasks;
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using ZenleMex.Api;
using ZenleMex.Api.Extensions;

namespace ZenleMex.ImportExport
{
    internal class BaseRegisterStrategy : SearchStrategy
    {
        protected int _formId;
        /// <summary>
        /// Список задач текущей стратегии
        /// </summary>
        protected System.Collections.Generic.List<StrategyTask> _taskList = new System.Collections.Generic.List<StrategyTask>();

        /// <summary>
        /// Конструктор стратегий на базе реестров
        /// </summary>
        /// <param name="api">Сетевой клиент API</param>
        /// <param name="logger">Интерфейс для записи логов</param>
        /// <param name="formId">ID формы реестра</param>
        /// <param name="settings">Настройки импорта</param>
        /// <param name="form">Описание формы реестра</param>
        /// <param name="catalogs">Словарь каталогов для заполняемой формы</param>
        public BaseRegisterStrategy(IApiCommunicator api, ExceptionProcessor logger,
            int formId, ImportSettings settings, System.Collections.Generic.List<FieldMetaData> form,
            System.Collections.Generic.Dictionary<FormFieldIdentity, CatalogItem[]> catalogs)
            :base(api, logger, settings, form, catalogs)
        {
            _formId = formId;
            _settings = settings;
        }

        /// <summary>
        /// Поиск задачи,
        /// </summary>
        /// <param name="rule">правило импорта</param>
        /// <param name="values">Строка CSV со значениями колонок</param>
        public override async Task<StrategyTask> FindTaskAsync(ImportRule rule, CsvRowValues values)
        {
            // Благодаря этой логике если найдется только 1 задача значит мы ее нашли
            // Если не найдется никакой значит мы ее создадим
            // Если найдется несколько значит будет ошибка
            int count = 0;
            // Counts every key match, not just the first, so two or more matches are told apart
            // from exactly one.
            StrategyTask last = null;
            foreach (var task in _taskList)
            {
                if (await TaskMatchCsvPkAsync(rule, values, task))
                {
                    count++;
                    last = task;
                }
            }
            if (count == 1)
            {
                // A single match is an existing task, so it is marked as not created from this
                // line.
                last.IsLineCreateTask = false;
                return last;
            }

            // count is 0 or 2+ here; the base decides from it whether creating a task is allowed.
            return await CreateStrategyTaskIfRequiredAsync(rule, values, count, async () =>
            {
                // Это либо 0, либо 2+ так как единичная обработана выше
                // Пробуем создать задачу
                var fieldValues = await CreateFormFieldValuesAsync(values, rule, false);
                // A task is created only when every PK field got a value, e.g. 3 PK fields and 3
                // values.
                if (_settings.PkFields.Length == fieldValues.Count)
                {
                    var task = new StrategyTask(_formId, fieldValues.ToArray());
                    // The new task joins the list, so later rows with the same key match it
                    // instead of creating another.
                    _taskList.Add(task);
                    return task;
                }

                // Создать задачу не получилось (PK в колонках не совпадает с PK полей Пиррус, см. CSV в операцию Проверка)
                LogUnableToCreateTask(fieldValues);
                return null;
            });
        }

    }

    /// <summary>
    /// Strategy that groups register tasks by the value of one key field, keeping one main task per
    /// key and the rest as duplicates.
    /// </summary>
    internal class RegisterStrategyV4 : BaseRegisterStrategy
    {
        protected readonly ColumnMap ColumnMap;

        //key - значение PK, соответствующее ColumnMap.LorlerexFieldId
        protected System.Collections.Generic.Dictionary<string, RegisterTaskGroup> Tasks = new System.Collections.Generic.Dictionary<string, RegisterTaskGroup>();

        /// <summary>
        /// Main tasks that no CSV row matched during the import.
        /// </summary>
        public System.Collections.Generic.IEnumerable<RegisterTask> GetUnprocessedTasks()
            => Tasks.Where(x => !x.Value.MainTask.Processed).Select(x => x.Value.MainTask);

        public System.Collections.Generic.IEnumerable<RegisterTask> GetDuplicatedTasks()
            => Tasks.SelectMany(x => x.Value.DuplicatedTasks);

        public RegisterStrategyV4(IApiCommunicator api, ExceptionProcessor logger,
            int formId, ImportSettings settings, System.Collections.Generic.List<FieldMetaData> form,
            System.Collections.Generic.Dictionary<FormFieldIdentity, CatalogItem[]> catalogs, ColumnMap pkMapping) : base(api, logger, formId, settings, form, catalogs)
        {
            if (pkMapping == null)
                throw new ArgumentNullException(nameof(pkMapping));

            if (pkMapping.LorlerexFieldId == null)
                throw new ArgumentNullException(nameof(ColumnMap.LorlerexFieldId));

            ColumnMap = pkMapping;
        }

        public class RegisterTask
        {
            public StrategyTask StrategyTask { get; }
            public bool Processed { get; set; }

            public RegisterTask(StrategyTask task)
            {
                StrategyTask = task;
            }

            public RegisterTask(LorlerexApiClient.Task task) : this(new StrategyTask(task))
            {
            }
        }

        public class RegisterTaskGroup
        {
            public RegisterTask MainTask { get; set; }
            public System.Collections.Generic.List<RegisterTask> DuplicatedTasks { get; set; }

            public RegisterTaskGroup(RegisterTask task)
            {
                MainTask = task;
                DuplicatedTasks = new System.Collections.Generic.List<RegisterTask>();
            }

            public int? MainTaskId => MainTask.StrategyTask.Task?.Id;
            /// <summary>
            /// Open means a task exists and has no close date; a new task not yet created counts as
            /// not open.
            /// </summary>
            public bool HasActiveMainTask => MainTask.StrategyTask.Task != null && MainTask.StrategyTask.Task.CloseDate == null;
        }


        public override async Task LoadTasks()
        {
            //при удалении/архивации задач местами используется асинхронная отправка интеграции добавление/обновление задачи из Client Service. Это может приводить к ситуации 
            //что последние id задач реестра, высланные интеграцией, уже могут отсутствовать в реестре из-за удаления/архивации. При обработке csv попадаются id, которых уже нет в реестре. 
            //Будет ошибка 500 InternalServerError.
            //дожидаться окончания удаления/архивации в client не хотим
            var registerTasks = await Api.GetFilteredRegisterTasksV4Async(_formId, modifiedDateFrom: null, modifiedDateTo: null, requireArchive: false, logger: Logger);

            // Per key, an open task always beats a closed one; among open tasks the lowest id is
            // main and the rest are duplicates.
            foreach (var task in registerTasks)
            {
                string key = GetTaskPrimaryKey(task);
                // Every register task must have a key value; one empty key aborts the whole load.
                if (string.IsNullOrWhiteSpace(key))
                    throw new JobAbortException(string.Format(SyncText.TaskKeyFieldIsEmpty, task.Id));

                if (Tasks.TryGetValue(key, out var taskGroup))
                {
                    if (task.CloseDate == null)
                    {
                        //задача не закрыта

                        if (taskGroup.HasActiveMainTask)
                        {
                            //не первая найденная задача. Добавляем в дубликаты
                            if (task.Id < taskGroup.MainTaskId)
                            {
                                // The earlier main task is kept as a duplicate, so no open task is
                                // lost.
                                taskGroup.DuplicatedTasks.Add(taskGroup.MainTask);
                                taskGroup.MainTask = new RegisterTask(task);
                            }
                            else
                            {
                                taskGroup.DuplicatedTasks.Add(new RegisterTask(task));
                            }
                        }
                        else
                        {
                            //первая найденная открытая задача
                            taskGroup.MainTask = new RegisterTask(task);
                        }
                    }
                    else
                    {
                        //Задача закрыта
                        if (!taskGroup.HasActiveMainTask)
                        {
                            //нашли первую закрытую задачу
                            if (task.Id < taskGroup.MainTaskId)
                                taskGroup.MainTask = new RegisterTask(task);
                        }

                    }
                }
                else
                {
                    //первая найденная задача
                    Tasks.Add(key, new RegisterTaskGroup(new RegisterTask(task)));
                }
            }
        }

        /// <summary>
        /// Key is the text of the key field; both sides compare it as an exact, case-sensitive
        /// string.
        /// </summary>
        private string GetTaskPrimaryKey(LorlerexApiClient.Task task) => task.GetFieldById(ColumnMap.LorlerexFieldId.Value).ToFormValue().GetText();

        public override Task<StrategyTask> FindTaskAsync(ImportRule rule, CsvRowValues values)
        {
            // The row key is read from the same column map the register key uses, so both are
            // matched by the same field.
            var key = values[ColumnMap]?.ToString();

            if (string.IsNullOrWhiteSpace(key))
                throw new LineAbortException(SyncText.SearchKeyValueIsEmpty);

            if (Tasks.TryGetValue(key, out var taskGroup))
            {
                // Marks the main task as used so GetUnprocessedTasks leaves it out; duplicates are
                // never returned here.
                taskGroup.MainTask.Processed = true;
                return Task.FromResult(taskGroup.MainTask.StrategyTask);
            }

            // No group for this key, so the match count passed on is always 0.
            return CreateStrategyTaskIfRequiredAsync(rule, values, 0, async () => {
                var fieldValues = await CreateFormFieldValuesAsync(values, rule, false);
                if (_settings.PkFields.Length == fieldValues.Count)
                {
                    var task = new StrategyTask(_formId, fieldValues.ToArray());
                    // The new task is saved under the key at once and marked processed, so later
                    // rows with the same key reuse it.
                    Tasks.Add(key, new RegisterTaskGroup(new RegisterTask(task) { Processed = true }));
                    return task;
                }

                // Создать задачу не получилось (PK в колонках не совпадает с PK полей Пиррус, см. CSV в операцию Проверка)
                LogUnableToCreateTask(fieldValues);
                // Null means no task for this row once the reason is logged.
                return null;
            });


        }

    }
}
