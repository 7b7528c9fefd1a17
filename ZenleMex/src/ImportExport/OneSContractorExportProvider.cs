/*
 * Creates a contractor record in an external accounting data source from the values of an exported
 * task, and writes the returned contractor code back into the task. ExportTaskAsync loads the data
 * source and maps the form values into CreateContractorParams through BuildContractor and its two
 * label-to-enum helpers. It then calls CreateContractor through a connector proxy and marks the
 * data source online or offline from the outcome. The returned code is kept in an instance field,
 * so ProcessTaskAfterSuccessExportAsync can only write it back after ExportTaskAsync has succeeded
 * on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Connector;
using Connector.Client;
using Connector.Interfaces;
using Newtonsoft.Json;
using TalraVan;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Models.Settings;
using TalraVan.Resources;
using ZenleMex.Api;
using ZenleMex.Sync;

namespace ZenleMex.ImportExport
{
    public class OneSContractorExportProvider : ExportProvider
    {
        /// <summary>
        /// Reloaded at the start of each export; the catch block and the status updates read its Id
        /// and ConnectionOnline flag.
        /// </summary>
        private OneSDataSource _dataSource;

        private readonly SyncItemsContainerManager _containerManager;

        /// <summary>
        /// Null when the form has no field with code "Contractor 1C ID", in which case no value is
        /// written back after export.
        /// </summary>
        private int? _contractorNumberFormFieldId;

        /// <summary>
        /// Set only when CreateContractor reports success; nothing in this class clears it.
        /// </summary>
        private string _contractorNumber;

        public OneSContractorExportProvider(int formId, IReadOnlyCollection<FieldMetaData> form, ExportSettings settings, ApiCommunicator api,
            SyncItemsContainerManager containerManager, IWorkerLogger logger, bool isRealTime)
            : base(formId, form, settings, api, containerManager, logger, isRealTime)
        {
            _containerManager = containerManager;
            // Approval after export is switched on exactly when a step field value is configured,
            // overriding whatever ApproveAfterExport value the settings arrived with.
            Settings.ApproveAfterExport = Settings.StepFieldValue.HasValue;
        }

        protected override async Task<bool> ExportTaskAsync(TaskWithNotes task)
        {
            _dataSource = await OneSHelper.GetDataSourceWithCheckAsync(_containerManager, Settings);

            var parentDic = FormHelper.GetTableDic(Form);
            var formValues = FormHelper.GetFormValueCodes(parentDic, Form, task);
            // Resolved on each export, so a form without this code leaves the id null and
            // BuildContractorNumberChanges returns null.
            _contractorNumberFormFieldId = Form.FirstOrDefault(m => m.Code == "Contractor 1C ID")?.LocalId;
            var newContractor = BuildContractor(formValues);

            try
            {
                using (var proxy =
                    ConnectorFactory.CreateProxy<IOneSProviderAsync>(OneSHelper.GetOneSPlatform()))
                {
                    var dataFile = _dataSource.CreateOneSDataFile();
                    var createContractorResult = proxy.Connector.CreateContractor(dataFile, newContractor);

                    if (createContractorResult.Error == OneSError.Success)
                    {
                        _contractorNumber = createContractorResult.ContractorCode;
                        // Without a returned code, SuccessExportMessage is left as it was.
                        if (!string.IsNullOrEmpty(_contractorNumber))
                            SuccessExportMessage = string.Format(
                                SyncText.OneSContractorExportSuccess, _contractorNumber);

                        // Status is written only when the stored flag disagrees with the outcome:
                        // online after success, offline after an error result or a connector
                        // exception.
                        if (!_dataSource.ConnectionOnline)
                            await OneSHelper.UpdateDataSourceStatusAsync(_containerManager, _dataSource.Id, true);
                    }
                    else
                    {
                        if (_dataSource.ConnectionOnline)
                            await OneSHelper.UpdateDataSourceStatusAsync(_containerManager, _dataSource.Id, false);
                        // This plain Exception is not a ConnectorException, so the catch below
                        // does not wrap it, and the error text built from the result reaches the
                        // caller.
                        throw new Exception(OneSHelper.BuildOneSExportErrorMessage(createContractorResult));
                    }
                }
            }
            catch (ConnectorException ex)
            {
                if (_dataSource.ConnectionOnline)
                    await OneSHelper.UpdateDataSourceStatusAsync(_containerManager, _dataSource.Id, false);
                // Transport failures are reported with a fixed resource message, keeping the
                // connector exception as the inner exception.
                throw new Exception(SyncText.OneSContractorExportError, ex);
            }

            return true;
        }

        protected override Task<bool> ProcessTaskAfterSuccessExportAsync(int taskId)
        {
            var changes = new List<FormFieldValue>();
            // A null from the builder (no target field) becomes an empty array, and an empty
            // change list is passed on as null rather than as an empty array.
            changes.AddRange(BuildContractorNumberChanges(_contractorNumber) ?? new FormFieldValue[0]);
            var newValues = changes.Where(m => m != null).ToArray();
            return ProcessTaskAfterSuccessExportAsync(taskId, Settings.CloseAfterExport,
                Settings.ApproveAfterExport, SuccessExportMessage, newValues.Any() ? newValues : null);
        }

        protected override Task<bool> ProcessTaskAfterFailureExportAsync(TaskWithNotes task, string message, int? rejectOnStep = null)
        {
            // Forwards the task id, the message and the reject step, passing null as the third
            // argument.
            return ProcessTaskAfterFailureExportAsync(task.Id, message, null, rejectOnStep);
        }


        private FormFieldValue[] BuildContractorNumberChanges(string documentNumber)
        {
            // Yields a one-element array that writes the code into the resolved field, with a null
            // code written as an empty string.
            return _contractorNumberFormFieldId.HasValue
                ? new[]
                {
                    new FormFieldValue
                    {
                        FieldId = _contractorNumberFormFieldId.Value,
                        Text = documentNumber ?? string.Empty,
                    },
                }
                : null;
        }

        private CreateContractorParams BuildContractor(Dictionary<string, FormValue> values)
        {
            var contractor = new CreateContractorParams();

            // Contractor type and government type come from text labels mapped by the two helpers
            // below; the other properties are copied as strings.
            contractor.ContractorType = BuildContractorType(values.StringFormValueByCode("Contractor Type"));
            contractor.FullName = values.StringFormValueByCode("Contractor Type");
            contractor.Name = values.StringFormValueByCode("Name");
            contractor.FullName = values.StringFormValueByCode("Full Name");
            // The parent group name is a fixed constant, not taken from the form.
            contractor.ParentContractorName = "Покупатели";
            contractor.INN = values.StringFormValueByCode("INN");
            contractor.KPP = values.StringFormValueByCode("KPP");
            contractor.GovernmentType = BuildGovernmentType(values.StringFormValueByCode("Government Type"));
            contractor.GovernmentCode = values.StringFormValueByCode("Government Code");

            return contractor;
        }

        private GovernmentType BuildGovernmentType(string name)
        {
            // Labels are compared case-insensitively with the invariant culture; null, empty or
            // any unlisted label gives Unknown, while for example "прочий" gives Other.
            if (string.IsNullOrEmpty(name)) return GovernmentType.Unknown;

            if (string.Equals(name, "Налоговый орган", StringComparison.InvariantCultureIgnoreCase))
                return GovernmentType.TaxAuthority;
            if (string.Equals(name, "Орган ФСС", StringComparison.InvariantCultureIgnoreCase))
                return GovernmentType.SocialSecurity;
            if (string.Equals(name, "Орган ПФР", StringComparison.InvariantCultureIgnoreCase))
                return GovernmentType.PensionFund;
            if (string.Equals(name, "Прочий", StringComparison.InvariantCultureIgnoreCase))
                return GovernmentType.Other;
            return GovernmentType.Unknown;
        }

        private ContractorType BuildContractorType(string name)
        {
            // Uses the same matching as BuildGovernmentType: five labels map to their enum values,
            // and null, empty or unmatched input yields ContractorType.Unknown.
            if (string.IsNullOrEmpty(name)) return ContractorType.Unknown;

            if (string.Equals(name, "Юридическое лицо", StringComparison.InvariantCultureIgnoreCase))
                return ContractorType.Organization;
            if (string.Equals(name, "Физическое лицо", StringComparison.InvariantCultureIgnoreCase))
                return ContractorType.PhysicalPerson;
            if (string.Equals(name, "Индивидуальный предприниматель", StringComparison.InvariantCultureIgnoreCase))
                return ContractorType.IndividualEntrepreneur;
            if (string.Equals(name, "Государственный орган", StringComparison.InvariantCultureIgnoreCase))
                return ContractorType.Government;
            if (string.Equals(name, "Обособленное подразделение", StringComparison.InvariantCultureIgnoreCase))
                return ContractorType.OutletDivision;

            return ContractorType.Unknown;
        }
    }
}
