/*
 * Reads personnel data from 1C HRM and sends it to the cloud. Each configured data source is read
 * through a fresh connector proxy. Its persons are turned into one request by BuildRequest and
 * sent with UpdateHRMPersonsAsync. Sources are handled one after another, and a failure in one is
 * logged without stopping the rest. The vacation-days switch goes both to the connector and into
 * the request. The employee-card switch decides whether a field mapping is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Connector.Client;
using Connector.Interfaces;
using Serilog.Context;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Models.Settings;
using ZenleMex.Api;
using ZenleMex.Api.Requests;

namespace ZenleMex.Sync
{
    /// <summary>
    /// Once an hour, while 1C HRM vacation days or employee cards sync is switched on, reads the
    /// persons of every 1C HRM data source and sends them to members/hrm-update.
    /// </summary>
    internal class OneSHRMSynchronizationManager : TimeManager
    {
        private const int SyncInterval = 60 * 60 * 1000;

        private readonly ApiCommunicator _api;
        private readonly SyncItemsContainerV2 _container;

        public OneSHRMSynchronizationManager(ApiCommunicator api, SyncItemsContainerV2 container)
            : base(SyncInterval)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _container = container ?? throw new ArgumentNullException(nameof(container));
        }

        protected override async Task<int?> DoWorkAsync()
        {
            // A missing data-source list is treated as empty.
            var dataSources = _container.OneSHRMDataSources?.GetDataSources() ?? new List<OneSDataSource>();
            // Nothing is done without a logged-in user, with both switches off, or with no data
            // sources.
            if (_container.User == null || !(_container.OneSHRMSyncEnabled || _container.OneSHRMEmployeeCardSyncEnabled) || !dataSources.Any())
                return null;

            // Every log entry of this pass carries the same correlation property.
            using (LogContext.PushProperty("CorrelationId", "_1C_HRM"))
            {
                foreach (var dataSource in dataSources)
                {
                    try
                    {
                        PersonsInformationResult persons;
                        // The proxy is disposed as soon as the persons have been read, before
                        // anything is sent to the API.
                        using (var proxy = ConnectorFactory.CreateProxy<IOneSHRMProviderAsync>(OneSHelper.GetOneSPlatform()))
                            persons = await proxy.Connector.GetPersonsInformationAsync(dataSource.CreateOneSDataFile(), _container.OneSHRMSyncEnabled);
                        // When the connector reports an error, nothing is sent for that source.
                        if (persons.Error != OneSError.Success)
                        {
                            Logger.Error($"1C HRM '{dataSource.Name}': {persons.Error}, {persons.ErrorMessage}");
                            continue;
                        }

                        // The card mapping is passed only when card sync is on; with null,
                        // BuildRequest sets SyncEmployeeCard to false.
                        var response = await _api.UpdateHRMPersonsAsync(BuildRequest(persons, _container.OneSHRMSyncEnabled,
                            _container.OneSHRMEmployeeCardSyncEnabled ? _container.OneSHRMDataSources.EmployeeCardMapping : null));
                        // The counts use null-conditional access, so a null response logs them as
                        // empty.
                        Logger.Info($"1C HRM '{dataSource.Name}': sent {persons.Persons?.Length ?? 0} persons, updated {response?.PersonCount}, skipped {response?.SkipCount}, errors {response?.ErrorCount}, employee cards {response?.EmployeeCardsCount}.");
                    }
                    catch (Exception e)
                    {
                        // Exceptions from the connector or the API are caught per source, so the
                        // remaining sources still run.
                        Logger.Error(e, $"1C HRM '{dataSource.Name}' synchronization error.");
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Persons without a personnel number are left out; employee cards are sent only with a
        /// mapping that names a form.
        /// </summary>
        internal static HRMPersonsUpdate BuildRequest(PersonsInformationResult result, bool syncVacationDays, OneSHRMEmployeeCardMapping cardMapping)
        {
            // A card mapping without a FormId is dropped, which turns employee-card sync off for
            // the request even when the switch is on.
            var mapping = cardMapping?.FormId != null ? BuildMapping(cardMapping) : null;
            // Each person gets the result's single Date. The birthday keeps only day and month,
            // and the document number is series and number joined and trimmed, so an empty series
            // with number 123 gives "123".
            return new HRMPersonsUpdate
            {
                Persons = (result.Persons ?? Array.Empty<PersonInformation>())
                    .Where(p => !string.IsNullOrWhiteSpace(p.Code))
                    .Select(p => new HRMPersonInfo
                    {
                        PersonnelNumber = p.Code,
                        NationalId = p.NationalId,
                        Name = p.Name,
                        FirstName = p.FirstName,
                        LastName = p.LastName,
                        MiddleName = p.MiddleName,
                        Date = result.Date,
                        DaysCount = p.DaysCount,
                        Birthday = p.Birthday.HasValue ? new BirthDateInfo { Day = p.Birthday.Value.Day, Month = p.Birthday.Value.Month } : null,
                        ContractTitle = p.Position,
                        Department = p.Department,
                        ContractTitleWithDepartment = p.PositionFullName,
                        RegistrationAddress = p.RegistrationAddress,
                        IdDocNumber = p.PersonDocument == null ? null : $"{p.PersonDocument.Series} {p.PersonDocument.Number}".Trim(),
                        IdDocIssueDate = p.PersonDocument?.IssueDate,
                        IdDocAuthority = p.PersonDocument?.IssueAuthority,
                        IdDocAuthorityCode = p.PersonDocument?.IssueAuthorityCode,
                        WorkCalendarName = p.WorkCalendarName,
                    }).ToArray(),
                SyncVacationDays = syncVacationDays,
                SyncEmployeeCard = mapping != null,
                EmployeeCardMapping = mapping,
            };
        }

        private static EmployeeCardMappingInfo BuildMapping(OneSHRMEmployeeCardMapping cardMapping)
        {
            // This takes the first entry with this table-field name and a non-zero field id; with
            // entries LastName→0 and LastName→42 it returns 42, and with no match it returns null.
            int? Field(string name) => cardMapping.Mapping?.FirstOrDefault(m => m.TableField == name && m.FieldId != 0)?.FieldId;
            // FormId.Value depends on BuildRequest calling this only when FormId has a value. The
            // national id takes the "SNILS" entry and the address takes "RegAddress".
            return new EmployeeCardMappingInfo
            {
                FormId = cardMapping.FormId.Value,
                LastNameFieldId = Field("LastName"),
                FirstNameFieldId = Field("FirstName"),
                MiddleNameFieldId = Field("MiddleName"),
                NationalIdFieldId = Field("SNILS"),
                JobTitleFieldId = Field("JobTitle"),
                DepartmentFieldId = Field("Department"),
                JobTitleWithDepartmentFieldId = Field("JobTitleWithDepartment"),
                RegistrationAddressFieldId = Field("RegAddress"),
                IdDocNumberFieldId = Field("IdDocNumber"),
                IdDocIssueDateFieldId = Field("IdDocIssueDate"),
                IdDocAuthorityFieldId = Field("IdDocAuthority"),
                IdDocAuthorityCodeFieldId = Field("IdDocAuthorityCode"),
            };
        }
    }
}
