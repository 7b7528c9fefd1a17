/*
 * Exports a task to 1C as a sale-of-services act through a connector proxy and records the outcome
 * on the task. ExportTaskAsync loads the data source and builds the request in
 * CreateSaleOfServices from the configured field mappings. It sends the request, and on failure it
 * either writes a warning comment and waits or throws. On success it stores the act number, builds
 * the success message and attaches any returned EDO XML and UPD PDF.
 * ProcessTaskAfterSuccessExportAsync then reads what that call left behind, so the two must run in
 * that order for the same task. Retry limits come from the task's own comments written by the
 * current user.
 */
using Connector;
using Connector.Client;
using Connector.Interfaces;
using TalraVan.DataContract;
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using TalraVan.Utils;
using ZenleMex.Api;
using ZenleMex.Sync;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalraVan.Models.Settings;

namespace ZenleMex.ImportExport
{
    /// <summary>
    /// Per-task state lives in instance fields (_dataSource, _exportDocumentNumber) and in the base
    /// class's success collections, so one export must finish its after-success step before the
    /// next export overwrites them.
    /// </summary>
    public class OneSSaleOfServiceExportProvider : ExportProvider
    {
        /// <summary>
        /// Reloaded at the start of every ExportTaskAsync; its ConnectionOnline flag decides
        /// whether the status update calls below are needed.
        /// </summary>
        private OneSDataSource _dataSource;
        /// <summary>
        /// Kept for data source lookups and online/offline status updates, which take the manager
        /// explicitly.
        /// </summary>
        private readonly SyncItemsContainerManager ContainerManager;

        /// <summary>
        /// A failing task may collect at most this many retry-warning comments before the failure
        /// becomes an export error.
        /// </summary>
        private const int MaxWarningsCount = 5;
        /// <summary>
        /// Minimum gap between two warnings; a retry attempted sooner returns early without
        /// commenting.
        /// </summary>
        private readonly TimeSpan WarningRetryPeriod = TimeSpan.FromMinutes(5);
        /// <summary>
        /// If a task has more comments than this, GetLastWarningStatistics leaves the count at
        /// Int32.MaxValue, so no retry is allowed.
        /// </summary>
        private const int MaxCommentsToAllowRetry = 100;

        /// <summary>
        /// Act number from the last successful export, read later by
        /// ProcessTaskAfterSuccessExportAsync to fill the result field.
        /// </summary>
        private string _exportDocumentNumber = null;

        public OneSSaleOfServiceExportProvider(
            int formId,
            IReadOnlyCollection<FieldMetaData> form,
            ExportSettings settings,
            ApiCommunicator api,
            SyncItemsContainerManager containerManager,
            IWorkerLogger logger,
            bool isRealTime)
            : base(formId, form, settings, api, containerManager, logger, isRealTime)
        {
            // The base constructor also receives the manager; this field is the copy this class
            // uses.
            ContainerManager = containerManager;

            // флаг Settings.ApproveAfterExport предназначен для обработки задач через шаги бизнес-процесса
            this.Settings.ApproveAfterExport = Settings.StepFieldValue.HasValue;
        }

        /// <summary>
        /// True only in FormField mode; then the uploaded files go into a form field instead of the
        /// success comment.
        /// </summary>
        private bool ShouldExportToFormField()
        {
            return Settings.OneSXMLDocumentSettings?.ExportType == OneSXMLDocumentMode.FormField;
        }

        /// <summary>
        /// Creates the act in 1C. A failure that 1C allows to retry leaves the task pending with a
        /// warning comment, at most MaxWarningsCount times and once per WarningRetryPeriod, before
        /// it becomes an export error.
        /// </summary>
        protected override async Task<bool> ExportTaskAsync(TaskWithNotes task)
        {
            // Reset here so a failed export never leaves the previous task's act number behind for
            // the after-success step.
            _dataSource = await OneSHelper.GetDataSourceWithCheckAsync(ContainerManager, Settings);
            _exportDocumentNumber = null;

            var sale = CreateSaleOfServices(Form, task, FormHelper.GetTableDic(Form), Settings.FieldsMapping ?? Array.Empty<ExternalSourceMapping>());
            // The EDO document is requested only with an export mode and, when an "enabled" field
            // is configured, only if that field is checked on the task.
            var xmlSettings = Settings.OneSXMLDocumentSettings;
            // Example: with ExportType not None and EnabledFormFieldId = 12, the task's field 12
            // must convert to true. An unchecked or absent field gives false, and with no enabled
            // field configured the export mode alone decides.
            var enabledFieldId = xmlSettings?.EnabledFormFieldId;
            var xmlEnabled = xmlSettings != null && xmlSettings.ExportType != OneSXMLDocumentMode.None
                && (!enabledFieldId.HasValue || FormHelper.ConvertToBoolean(task.Form?.FirstOrDefault(f => f.Field?.Id == enabledFieldId)?.GetObject()) == true);
            // The same flag requests both the XML document and the UPD PDF, so they are always
            // asked for together.
            sale.DownloadXML = xmlEnabled;
            sale.DownloadUpdPdf = xmlEnabled;

            CreateSaleOfServicesResult result;
            try
            {
                // The proxy is disposed right after the single call through the using block.
                using (var proxy = ConnectorFactory.CreateProxy<IOneSProviderAsync>(OneSHelper.GetOneSPlatform()))
                    result = await proxy.Connector.CreateSaleOfServicesAsync(_dataSource.CreateOneSDataFile(), sale);
            }
            catch (ConnectorException ex)
            {
                // A connector failure marks the data source offline, but only if it is currently
                // marked online, so repeated failures do not repeat the update.
                if (_dataSource.ConnectionOnline)
                    await OneSHelper.UpdateDataSourceStatusAsync(ContainerManager, _dataSource.Id, false);
                await Logger.LogErrorAsync($"1C CreateSaleOfServices exception:\r\nConnectorException: {ex.Code}, {ex.ExceptionDetails}\r\n{ex}");
                // The user-facing text is wrapped around the connector exception, and the details
                // go only to the log.
                throw new Exception(SyncText.OneSSaleOfServiceExportError, ex);
            }

            // 1C answered but reported an error; the source is marked offline the same way as for
            // a connector failure.
            if (result.Error != OneSError.Success)
            {
                if (_dataSource.ConnectionOnline)
                    await OneSHelper.UpdateDataSourceStatusAsync(ContainerManager, _dataSource.Id, false);
                var errorMessage = OneSHelper.BuildOneSExportErrorMessage(result);
                // The whole request is serialized into the log so the data that 1C rejected can be
                // checked.
                await Logger.LogErrorAsync($"1C CreateSaleOfServices error: {result.Error}, {result.ErrorMessage}\r\n{Newtonsoft.Json.JsonConvert.SerializeObject(sale)}");
                // A retry is considered only when 1C did not set DoNotRetry and the current user
                // has not already approved the task.
                if (!result.DoNotRetry && !CheckApprovedBefore(task))
                {
                    // Example: if the last two comments are this user's warnings written three
                    // minutes ago, the call returns false with no new comment. After five minutes
                    // it writes a third warning.
                    GetLastWarningStatistics(task, out var warningsCount, out var lastWarningTime);
                    if (lastWarningTime.HasValue && DateTime.Now - lastWarningTime.Value < WarningRetryPeriod)
                        return false;
                    // TryToWaitAsync writes a warning and returns true while fewer than
                    // MaxWarningsCount warnings exist; once the limit is reached it returns false
                    // and the error is thrown.
                    if (await TryToWaitAsync(task.Id, warningsCount, errorMessage))
                        return false;
                }
                // Reached when retry is not allowed or the warning limit is used up, which turns
                // the failure into an export error.
                throw new Exception(errorMessage);
            }

            // A success after an offline mark restores the online status.
            if (!_dataSource.ConnectionOnline)
                await OneSHelper.UpdateDataSourceStatusAsync(ContainerManager, _dataSource.Id, true);
            _exportDocumentNumber = result.ActCode;
            // Both branches name the act code; ActAlreadyExists selects the text that says the act
            // was created earlier.
            AppendToSuccessMessage(result.ActAlreadyExists
                ? string.Format(SyncText.OneSSaleOfServiceAlreadyExported, result.ActCode)
                : string.Format(SyncText.OneSSaleOfServiceExportSuccess, result.ActCode));
            // The EDO result is processed only if it was requested and returned; the target field
            // id is passed only in FormField mode, otherwise null sends the files to the comment.
            if (xmlEnabled && result.XMLDocument != null)
                await ProcessXmlDocumentResultAsync(result.XMLDocument, result.ActCode, ShouldExportToFormField() ? xmlSettings.FormFieldId : null, task);
            return true;
        }

        /// <summary>
        /// Never fails the export. Every problem after the act is created is turned into a line of
        /// the success message, and any exception inside the try is caught and reported the same
        /// way.
        /// </summary>
        private async Task ProcessXmlDocumentResultAsync(SaleOfServicesXMLDocument xmlDocument, string actNumber, int? fileFormField, TaskWithNotes task)
        {
            // Thrown before the try, so this one case does propagate; the caller checks for null
            // first.
            if (xmlDocument == null)
                throw new ArgumentNullException(nameof(xmlDocument));

            try
            {
                // Номер документа подставляется прямо в имя файла
                var trimmedActNumber = !String.IsNullOrWhiteSpace(actNumber) ? actNumber.Trim() : null;
                // Example: act " 00012 " is trimmed to "00012" and gives "ЭДО-00012.xml" and
                // "УПД-00012.pdf"; a blank or null act number falls back to fixed names.
                var xmlAttachmentFileName = trimmedActNumber != null ? $"ЭДО-{trimmedActNumber}.xml" : "ЭДО документ.xml";
                var pdfAttachmentFileName = trimmedActNumber != null ? $"УПД-{trimmedActNumber}.pdf" : "УПД.pdf";

                // сначала ошибка выгрузки, затем ошибка печатной формы УПД
                if (!String.IsNullOrEmpty(xmlDocument.Error))
                {
                    // A generation error skips both uploads. The trailing period is trimmed
                    // because the text adds its own sentence after the error.
                    AppendToSuccessMessage($"Произошла ошибка при формировании XML документа ЭДО: {xmlDocument.Error.Trim().TrimEnd('.')}. Задача не отклонена: номер акта присваивает 1С, и повторная выгрузка создала бы второй акт. Исправьте причину в 1С и сформируйте документ ЭДО там.");
                }
                else
                {
                    // Each entry pairs the file name with the uploaded attachment id; a failed
                    // upload is left out but has already added its own message.
                    var uploadedFiles = new List<Tuple<string, string>>();

                    if (!String.IsNullOrEmpty(xmlDocument.DataAsXml))
                    {
                        var uploadedXml = await TryUploadAttachmentAsync(xmlAttachmentFileName, xmlDocument.DataAsXml);
                        if (uploadedXml != null)
                            uploadedFiles.Add(uploadedXml);
                    }

                    if (!String.IsNullOrEmpty(xmlDocument.DataAsPdf))
                    {
                        var uploadedPdf = await TryUploadAttachmentAsync(pdfAttachmentFileName, xmlDocument.DataAsPdf);
                        if (uploadedPdf != null)
                            uploadedFiles.Add(uploadedPdf);
                    }

                    // Nothing is written when no upload succeeded, so an existing field value is
                    // not replaced by an empty list.
                    if (uploadedFiles.Any())
                    {
                        if (fileFormField.HasValue)
                        {
                            // The form-field change is applied later by
                            // ProcessTaskAfterSuccessExportAsync together with the act number
                            // change.
                            SuccessExportFormChanges.Add(BuildFileFormFieldChange(uploadedFiles, fileFormField.Value, task.Form));
                        }
                        else
                        {
                            // Only attachment ids are passed for the comment; the names are used
                            // only to match existing files in FormField mode.
                            SuccessExportCommentAttachments.AddRange(uploadedFiles.Select(f => f.Item2));
                        }
                    }
                }

                // Checked even after a generation error, so the message may list both problems.
                if (!String.IsNullOrEmpty(xmlDocument.PdfError))
                    AppendToSuccessMessage($"Произошла ошибка при формировании печатной формы УПД: {xmlDocument.PdfError}");

                if (!String.IsNullOrEmpty(xmlDocument.UpdWarning))
                    AppendToSuccessMessage($"УПД: {xmlDocument.UpdWarning}");
            }
            catch (Exception e)
            {
                AppendToSuccessMessage($"Произошла ошибка при обработке XML документа ЭДО: {e.Message}");
            }
        }

        /// <summary>
        /// Returns the file name and attachment id, or null. A null id or any exception adds a line
        /// to the success message instead of stopping the other upload.
        /// </summary>
        private async Task<Tuple<string, string>> TryUploadAttachmentAsync(string fileName, string base64Data)
        {
            try
            {
                var attachmentId = await ApiHelpers.UploadFileFromBase64StringAsync(Api, fileName, base64Data);
                if (attachmentId != null)
                    return Tuple.Create(fileName, attachmentId);

                AppendToSuccessMessage($"Не удалось загрузить вложение '{fileName}'.");
            }
            catch (Exception e)
            {
                AppendToSuccessMessage($"Не удалось загрузить вложение '{fileName}': {e.Message}");
            }

            return null;
        }

        private void AppendToSuccessMessage(string text)
        {
            // Adds a blank-line separator only when text already exists. Example: "" then "A"
            // gives "A"; adding "B" gives "A", an empty line, then "B".
            SuccessExportMessage = SuccessExportMessage + (String.IsNullOrEmpty(SuccessExportMessage) ? "" : "\r\n\r\n");
            SuccessExportMessage += text;
        }

        /// <summary>
        /// Runs after a successful ExportTaskAsync and applies everything it gathered: file field
        /// changes, the act number field, the message and comment attachments.
        /// </summary>
        protected override Task<bool> ProcessTaskAfterSuccessExportAsync(int taskId)
        {
            var formChanges = new List<FormFieldValue>();
            formChanges.AddRange(SuccessExportFormChanges);
            // BuildDocumentNumberChanges returns null when no result field is configured, so an
            // empty array takes its place.
            formChanges.AddRange(BuildDocumentNumberChanges(_exportDocumentNumber) ?? Array.Empty<FormFieldValue>());

            var applyableFormChanges = formChanges.Where(m => m != null).ToArray();
            // Empty collections are passed as null rather than as empty arrays.
            var commentAttachments = SuccessExportCommentAttachments.Any() ? SuccessExportCommentAttachments.ToArray() : null;

            return ProcessTaskAfterSuccessExportAsync(taskId, Settings.CloseAfterExport, Settings.ApproveAfterExport,
                SuccessExportMessage, applyableFormChanges.Any() ? applyableFormChanges : null, false, commentAttachments);
        }

        /// <summary>
        /// Writes the act number into ResultTxnIDFieldId when that field is configured; a null
        /// number is written as an empty string.
        /// </summary>
        private FormFieldValue[] BuildDocumentNumberChanges(string documentNumber)
        {
            if (!Settings.ResultTxnIDFieldId.HasValue)
                return null;

            return new[] { new FormFieldValue { FieldId = Settings.ResultTxnIDFieldId.Value, Text = documentNumber ?? String.Empty } };
        }

        /// <summary>
        /// Rejections carry only the message and the optional reject step, with no form changes or
        /// attachments.
        /// </summary>
        protected override Task<bool> ProcessTaskAfterFailureExportAsync(TaskWithNotes task, string message, int? rejectOnStep = null)
        {
            return ProcessTaskAfterFailureExportAsync(task.Id, message, (FormFieldValue[])null, rejectOnStep, (string[])null);
        }

        /// <summary>
        /// Only the uploaded files are listed. When the field already holds a file with the same
        /// name, that file's ExistingId, or its Id if ExistingId is null, is sent with the new
        /// Guid; otherwise ExistingId is null.
        /// </summary>
        private FormFieldValue BuildFileFormFieldChange(IReadOnlyCollection<Tuple<string, string>> files, int fieldId, FormValue[] formFields)
        {
            var fieldFiles = formFields?.FirstOrDefault(f => f.Field?.Id == fieldId)?.Files;

            return new FormFieldValue
            {
                FieldId = fieldId,
                Files = files.Select(file => new FileFormField
                {
                    Guid = file.Item2,
                    ExistingId = fieldFiles?.FirstOrDefault(f => f.Name == file.Item1) is Attachment alreadyAttached
                        ? (alreadyAttached.ExistingId ?? alreadyAttached.Id)
                        : (int?)null
                }).ToArray()
            };
        }

        /// <summary>
        /// Counts the warnings written by this user at the end of the comment list, newest first,
        /// and returns the newest one's time. The defaults (Int32.MaxValue, null) remain when the
        /// task has no comments or too many, and both cases block a retry.
        /// </summary>
        private void GetLastWarningStatistics(TaskWithNotes task, out int warningsCount, out DateTime? lastWarningTime)
        {
            warningsCount = Int32.MaxValue;
            lastWarningTime = null;
            var userId = Container.User.Id;

            // new task, notes = null
            if (task.Notes?.Length > 0)
            {
                if (task.Notes.Length > MaxCommentsToAllowRetry)
                    return; // do not retry

                warningsCount = 0;
                // Assumes Notes is ordered oldest first, so the reversed walk starts at the latest
                // comment.
                foreach (var note in Enumerable.Reverse(task.Notes))
                {
                    // Any comment by another user ends the run, so only consecutive trailing
                    // warnings count.
                    if (note.Author?.Id != userId) // skip comments without warning - created by other users
                        return; // stop checking

                    // Warnings are recognized by the prefix that
                    // WriteWarningWithContinueProcessingAsync writes; changing either side breaks
                    // the count.
                    if (note.Text?.StartsWith(SyncText.OneSSaleOfServiceContinueRetryMessage) != true)
                        return; // stop checking

                    // Example: comments [other user, warning, warning] give a count of 2, with
                    // lastWarningTime taken from the latest comment.
                    warningsCount++;

                    if (lastWarningTime == null)
                        lastWarningTime = note.CreateDate;
                }
            }
        }

        /// <summary>
        /// True if any comment by the current user records an Approved choice; ExportTaskAsync then
        /// skips retrying.
        /// </summary>
        private bool CheckApprovedBefore(TaskWithNotes task)
        {
            var userId = Container.User.Id;

            return task.Notes?.Any(m => m.Author?.Id == userId && m.ApprovalChoice == ApprovalChoice.Approved) == true;
        }

        private async Task WriteWarningWithContinueProcessingAsync(int taskId, string errorText)
        {
            // The retry prefix comes first so GetLastWarningStatistics can find this comment again
            // with StartsWith.
            var message = SyncText.OneSSaleOfServiceContinueRetryMessage + "\r\n" + errorText;

            try
            {
                await ApiHelpers.CommentTaskAsync(Api, taskId, message);
            }
            catch (Exception e) when (e is JobRetryException || e is OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
            }
        }

        private async Task<bool> TryToWaitAsync(int taskId, int warningsCount, string errorMessage)
        {
            // Example: with 4 earlier warnings the fifth is written and true is returned; with 5
            // it returns false.
            if (warningsCount >= MaxWarningsCount)
                return false;

            await WriteWarningWithContinueProcessingAsync(taskId, errorMessage);
            return true;
        }

        /// <summary>
        /// One timestamp is used for every constant template so that all fields of one document
        /// see the same time.
        /// </summary>
        private CreateSaleOfServicesParams CreateSaleOfServices(IReadOnlyCollection<FieldMetaData> form, TaskWithNotes task, Dictionary<int, FieldMetaData> parentDic, ExternalSourceMapping[] mapping)
        {
            // Shared by every template call below, including the calls for each table row.
            var now = DateTime.Now;
            // Values of fields outside tables, used for the header and for the single item when no
            // mapped table exists.
            var parent = FormHelper.GetFormValues(parentDic, task);

            var result = new CreateSaleOfServicesParams();

            // Mappings with an empty Table fill the header. A mapped field wins; FieldId 0 with a
            // constant uses the template. A mapping that matches neither, such as a field with no
            // value, is skipped.
            foreach (var map in mapping.Where(m => m.Table == ""))
            {
                var pf = form.FirstOrDefault(f => f.LocalId == map.FieldId);

                if (pf != null && parent.ContainsKey(map.FieldId))
                {
                    FillSaleOfServicesField(result, map.TableField, parent[map.FieldId]);
                }
                else if (map.FieldId == 0 && map.ConstantValue != null)
                {
                    var value = TokenStringBuilder.BuildStringForTemplate(map.ConstantValue, task, now, null);
                    FillSaleOfServicesField(result, map.TableField, new FormValue { Field = new FormField { Type = FormFieldType.Text }, Text = value });
                }
            }

            // Collects the LocalId that parentDic gives for each item mapping's field; mappings
            // whose field is not in parentDic, or has no entry, are dropped.
            var mapItemTable = mapping.Where(m => m.Table == "Item").Select(m => parentDic.ContainsKey(m.FieldId) ? parentDic[m.FieldId]?.LocalId : null).Where(m => m != null).ToHashSet();

            if (mapItemTable.Any())
            {
                // Only table fields named by an item mapping produce rows; each row becomes one
                // item.
                var tables = form.Where(f => f.IsTable && mapItemTable.Contains(f.LocalId));

                foreach (var table in tables)
                {
                    var tval = task.Form.FirstOrDefault(f => f.Field?.Id == table.LocalId);

                    if (tval?.Rows != null)
                    {
                        foreach (var row in tval.Rows)
                        {
                            var itemResult = new CreateSaleOfServicesItemParams();
                            // Values of this row only, looked up by table and row id.
                            var child = FormHelper.GetFormValues(parentDic, task, table.LocalId, row.Id);

                            foreach (var map in mapping.Where(m => m.Table == "Item"))
                            {
                                var cf = form.FirstOrDefault(f => f.LocalId == map.FieldId);

                                if (cf != null && child.ContainsKey(map.FieldId))
                                {
                                    FillSaleOfServicesItemField(itemResult, map.TableField, child[map.FieldId]);
                                }
                                else if (map.FieldId == 0 && map.ConstantValue != null)
                                {
                                    // Row templates receive the row id, unlike the header and
                                    // single-item templates, which pass null.
                                    var value = TokenStringBuilder.BuildStringForTemplate(map.ConstantValue, task, now, row.Id);
                                    FillSaleOfServicesItemField(itemResult, map.TableField, new FormValue { Field = new FormField { Type = FormFieldType.Text }, Text = value });
                                }
                            }

                            // Rows with nothing filled are not sent as items.
                            if (!itemResult.IsEmpty())
                                result.Items.Add(itemResult);
                        }
                    }
                }
            }
            else
            {
                // No item field sits in a table, so one item is built from the top-level values,
                // and it is skipped if it stays empty.
                var itemResult = new CreateSaleOfServicesItemParams();

                foreach (var map in mapping.Where(m => m.Table == "Item"))
                {
                    var cf = form.FirstOrDefault(f => f.LocalId == map.FieldId);

                    if (cf != null && parent.ContainsKey(map.FieldId))
                    {
                        FillSaleOfServicesItemField(itemResult, map.TableField, parent[map.FieldId]);
                    }
                    else if (map.FieldId == 0 && map.ConstantValue != null)
                    {
                        var value = TokenStringBuilder.BuildStringForTemplate(map.ConstantValue, task, now, null);
                        FillSaleOfServicesItemField(itemResult, map.TableField, new FormValue { Field = new FormField { Type = FormFieldType.Text }, Text = value });
                    }
                }

                if (!itemResult.IsEmpty())
                    result.Items.Add(itemResult);
            }

            return result;
        }

        /// <summary>
        /// Sets the header property whose name equals the mapping's TableField; unknown names and
        /// null values are ignored. The string keys must match the configured names exactly.
        /// </summary>
        private void FillSaleOfServicesField(CreateSaleOfServicesParams saleOfServices, string name, FormValue value)
        {
            if (value == null)
                return;

            switch (name)
            {
                case nameof(saleOfServices.ContractorINN):
                    saleOfServices.ContractorINN = value.GetText();
                    break;
                case nameof(saleOfServices.Contractor):
                    saleOfServices.Contractor = value.GetText();
                    break;
                case nameof(saleOfServices.PostingDate):
                    saleOfServices.PostingDate = FormHelper.ConvertToDate(value.GetObject());
                    break;
                case nameof(saleOfServices.ContractorAccount):
                    saleOfServices.ContractorAccount = value.GetText();
                    break;
                case nameof(saleOfServices.ExpenseAccount):
                    saleOfServices.ExpenseAccount = value.GetText();
                    break;
                case nameof(saleOfServices.CurrencyCode):
                    var currencyCode = value.GetText();
                    saleOfServices.CurrencyCode = currencyCode;
                    // A non-blank currency also creates the default agreement and copies the code
                    // into it; a blank one leaves the agreement untouched.
                    if (!String.IsNullOrWhiteSpace(currencyCode))
                        EnsureDefaultAgreement(saleOfServices).CurrencyCode = value.GetText();
                    break;
                case nameof(saleOfServices.NDSIncluded):
                    // Unlike IsFL and NeedCreateOrUpdateContactor below, a failed conversion keeps
                    // null here instead of false.
                    saleOfServices.NDSIncluded = FormHelper.ConvertToBoolean(value.GetObject());
                    break;
                case nameof(saleOfServices.InvoiceNo):
                    saleOfServices.InvoiceNo = value.GetText();
                    break;
                case nameof(saleOfServices.OrganizationID):
                    saleOfServices.OrganizationID = value.GetText();
                    break;
                // Agreement keys use a dotted prefix and create DefaultAgreement on first use.
                case "DefAgreement.Number":
                    EnsureDefaultAgreement(saleOfServices).DefNumber = value.GetText();
                    break;
                case "DefAgreement.Comment":
                    EnsureDefaultAgreement(saleOfServices).DefComment = value.GetText();
                    break;
                case "DefAgreement.Date":
                    EnsureDefaultAgreement(saleOfServices).DefDate = FormHelper.ConvertToDate(value.GetObject());
                    break;
                case "DefAgreement.DocType":
                    EnsureDefaultAgreement(saleOfServices).DefDocType = value.GetText();
                    break;
                case "DefAgreement.DocFillType":
                    EnsureDefaultAgreement(saleOfServices).DocFillType = value.GetText();
                    break;
                case "DefAgreement.ContrSex":
                    EnsureDefaultAgreement(saleOfServices).DefContrSex = value.GetText();
                    break;
                case "DefAgreement.ContrFullName":
                    EnsureDefaultAgreement(saleOfServices).DefContrFullName = value.GetText();
                    break;
                case "DefAgreement.ContrPosition":
                    EnsureDefaultAgreement(saleOfServices).DefContrPosition = value.GetText();
                    break;
                case "DefAgreement.ContrDocument":
                    EnsureDefaultAgreement(saleOfServices).DefContrDocument = value.GetText();
                    break;
                case "DefAgreement.OrgFullName":
                    EnsureDefaultAgreement(saleOfServices).DefOrgFullName = value.GetText();
                    break;
                case "DefAgreement.OrgPostion":
                    EnsureDefaultAgreement(saleOfServices).DefOrgPostion = value.GetText();
                    break;
                case "DefAgreement.OrgDocument":
                    EnsureDefaultAgreement(saleOfServices).DefOrgDocument = value.GetText();
                    break;
                case nameof(saleOfServices.ContractorName):
                    saleOfServices.ContractorName = value.GetText();
                    break;
                case nameof(saleOfServices.ContractorKPP):
                    saleOfServices.ContractorKPP = value.GetText();
                    break;
                case nameof(saleOfServices.ContractorOGRN):
                    saleOfServices.ContractorOGRN = value.GetText();
                    break;
                case nameof(saleOfServices.ContractorFullName):
                    saleOfServices.ContractorFullName = value.GetText();
                    break;
                case nameof(saleOfServices.ContractorAccountNo):
                    saleOfServices.ContractorAccountNo = value.GetText();
                    break;
                case nameof(saleOfServices.ContractorBankBIK):
                    saleOfServices.ContractorBankBIK = value.GetText();
                    break;
                case nameof(saleOfServices.ContractorAddress):
                    saleOfServices.ContractorAddress = value.GetText();
                    break;
                case nameof(saleOfServices.ContractorGroup):
                    saleOfServices.ContractorGroup = value.GetText();
                    break;
                case nameof(saleOfServices.IsFL):
                    // A value that does not convert to a boolean becomes false.
                    saleOfServices.IsFL = FormHelper.ConvertToBoolean(value.GetObject()) ?? false;
                    break;
                case nameof(saleOfServices.AgreementPrefix):
                    saleOfServices.AgreementPrefix = value.GetText();
                    break;
                case nameof(saleOfServices.NeedCreateOrUpdateContactor):
                    saleOfServices.NeedCreateOrUpdateContactor = FormHelper.ConvertToBoolean(value.GetObject()) ?? false;
                    break;
            }
        }

        /// <summary>
        /// Creates DefaultAgreement on demand, so it stays null unless an agreement key or a
        /// non-blank currency was mapped.
        /// </summary>
        private CreateSaleOfServicesAgreementParams EnsureDefaultAgreement(CreateSaleOfServicesParams saleOfServices)
        {
            if (saleOfServices.DefaultAgreement == null)
                saleOfServices.DefaultAgreement = new CreateSaleOfServicesAgreementParams();

            return saleOfServices.DefaultAgreement;
        }

        /// <summary>
        /// Sets the item property named by the mapping's TableField; null values and unknown names
        /// are ignored.
        /// </summary>
        private void FillSaleOfServicesItemField(CreateSaleOfServicesItemParams saleOfServicesItem, string name, FormValue value)
        {
            if (value == null)
                return;

            switch (name)
            {
                case nameof(saleOfServicesItem.NomenclatureCode):
                    saleOfServicesItem.NomenclatureCode = value.GetText();
                    break;
                case nameof(saleOfServicesItem.NomenclatureName):
                    saleOfServicesItem.NomenclatureName = value.GetText();
                    break;
                case nameof(saleOfServicesItem.NomenclatureGroup):
                    saleOfServicesItem.NomenclatureGroup = value.GetText();
                    break;
                case nameof(saleOfServicesItem.Description):
                    saleOfServicesItem.Description = value.GetText();
                    break;
                case nameof(saleOfServicesItem.Quantity):
                    // Numeric fields go through FormHelper.GetDecimal.
                    saleOfServicesItem.Quantity = FormHelper.GetDecimal(value);
                    break;
                case nameof(saleOfServicesItem.Price):
                    saleOfServicesItem.Price = FormHelper.GetDecimal(value);
                    break;
                case nameof(saleOfServicesItem.Total):
                    saleOfServicesItem.Total = FormHelper.GetDecimal(value);
                    break;
                case nameof(saleOfServicesItem.NDSRate):
                    // The rate text is converted through OneSHelper.BuildOneSTaxCode before it is
                    // stored.
                    saleOfServicesItem.NDSRate = OneSHelper.BuildOneSTaxCode(value.GetText());
                    break;
                case nameof(saleOfServicesItem.NDSTotal):
                    saleOfServicesItem.NDSTotal = FormHelper.GetDecimal(value);
                    break;
                case nameof(saleOfServicesItem.IncomeAccount):
                    saleOfServicesItem.IncomeAccount = value.GetText();
                    break;
                case nameof(saleOfServicesItem.ExpenseAccount):
                    saleOfServicesItem.ExpenseAccount = value.GetText();
                    break;
                case nameof(saleOfServicesItem.NDSAccount):
                    saleOfServicesItem.NDSAccount = value.GetText();
                    break;
            }
        }
    }
}
