/*
 * Unit tests call the managers' rule methods directly, without a running service. ImportConfig
 * builds the JSON that SyncItemsContainerV2.AddOrUpdate takes. The scheduler test passes a
 * container and a time slot to QueueDueJobs, and the import test builds ImportExportInfo jobs for
 * NextJob. The HRM and catalog key tests check mapping and string helpers that need no other
 * state.
 */
using System;
using System.Linq;
using Connector.Interfaces;
using Newtonsoft.Json;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;
using Xunit;
using ZenleMex.ImportExport;
using ZenleMex.Sync;

namespace Tests
{
    /// <summary>
    /// Rules of the service's managers (ZenleMex): what the scheduler queues, which job the import
    /// manager runs next, what the 1C HRM sync sends, how QuickBooks catalog keys are split.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Serializes a JsonSettings with the given id and scheduled period; the name is "import "
        /// followed by the id.
        /// </summary>
        private static string ImportConfig(string id, int period) => JsonConvert.SerializeObject(new JsonSettings
        {
            Id = id,
            Name = "import " + id,
            ImportSettings = new JsonImportSettings { ScheduledPeriod = period },
        });

        [Fact]
        public void Scheduler_queues_a_due_import_once_per_slot_and_skips_switched_off_syncs()
        {
            var container = new SyncItemsContainerV2();
            container.AddOrUpdate(10, ImportConfig("on", 5));
            container.AddOrUpdate(11, ImportConfig("off", 5));
            // Only the "on" config is marked as a running form sync, so form 11 has a config but
            // counts as switched off and must not be queued.
            container.AddRunningFormSync(new SyncId("on"));
            // The constructor argument is null, so QueueDueJobs must work without it.
            var scheduler = new ImportScheduler(null);
            // A fixed 10:00 today makes the slot and the offsets below predictable.
            var slot = DateTime.Today.AddHours(10);

            // The return value is the number of jobs queued: one, for form 10 only.
            Assert.Equal(1, scheduler.QueueDueJobs(container, slot));
            var job = container.ImportExportInfo.ImportJobs.Single();
            Assert.Equal(10, job.FormId);
            Assert.True(job.IsScheduled);
            // A scheduled job takes its retry budget from ImportScheduler.ScheduledJobRetryCount.
            Assert.Equal(ImportScheduler.ScheduledJobRetryCount, job.RetryCount);

            // Even with the first job done, the same slot a few seconds later is not queued
            // again; the next slot (5 minutes on) is.
            job.FinishWithComplete();
            Assert.Equal(0, scheduler.QueueDueJobs(container, slot.AddSeconds(10)));
            Assert.Equal(1, scheduler.QueueDueJobs(container, slot.AddMinutes(5)));
        }

        [Fact]
        public void Import_manager_runs_new_jobs_first_then_due_retries_until_retries_run_out()
        {
            var info = new ImportExportInfo();
            // This job has one retry left and a NextRetryTime a minute in the past, so it is due;
            // it is added before the fresh job, so insertion order alone would pick it first.
            var retrying = new ImportJob { FormId = 1, RetryCount = 1, NextRetryTime = DateTime.UtcNow.AddMinutes(-1) };
            var fresh = new ImportJob { FormId = 2 };
            info.AddImportJob(retrying);
            info.AddImportJob(fresh);

            // The fresh job is returned even though it was added second, because new jobs come
            // before due retries.
            Assert.Same(fresh, ImportDataManager.NextJob(info, DateTime.UtcNow));
            // Finishing the fresh job takes it out of the candidates, so the next call turns to
            // the retry.
            fresh.FinishWithComplete();

            Assert.Same(retrying, ImportDataManager.NextJob(info, DateTime.UtcNow));
            // Picking a retry spends one of them: RetryCount goes from 1 to 0 inside NextJob.
            Assert.Equal(0, retrying.RetryCount);

            // A retry that is not yet due is not picked.
            var later = new ImportExportInfo();
            // This job has two retries left but is due in 10 minutes; with no other job, NextJob
            // returns null rather than running it early.
            later.AddImportJob(new ImportJob { FormId = 3, RetryCount = 2, NextRetryTime = DateTime.UtcNow.AddMinutes(10) });
            Assert.Null(ImportDataManager.NextJob(later, DateTime.UtcNow));
        }

        [Fact]
        public void HRM_request_leaves_out_persons_without_number_and_maps_employee_cards_only_with_a_form()
        {
            // The second person's code is only a space, which counts as having no number, so that
            // person is left out of the request.
            var result = new PersonsInformationResult
            {
                Date = new DateTime(2024, 3, 1),
                Persons = new[]
                {
                    new PersonInformation { Code = "0001", LastName = "Ivanov", DaysCount = 14, Birthday = new DateTime(1990, 7, 9),
                        PersonDocument = new PersonDocument { Series = "4510", Number = "123456" } },
                    new PersonInformation { Code = " ", LastName = "NoNumber" },
                }
            };
            // The mapping names form 77 and maps field 5 to LastName; the request turns that into
            // LastNameFieldId 5 and leaves the other name fields null.
            var mapping = new OneSHRMEmployeeCardMapping
            {
                FormId = 77,
                Mapping = new[] { new ExternalSourceMapping { FieldId = 5, Table = "", TableField = "LastName" } }
            };

            // Passing true asks for employee card sync, but the request only keeps the flag on
            // when the mapping names a form.
            var request = OneSHRMSynchronizationManager.BuildRequest(result, true, mapping);
            var person = Assert.Single(request.Persons);
            Assert.Equal("0001", person.PersonnelNumber);
            Assert.Equal(14, person.DaysCount);
            Assert.Equal(9, person.Birthday.Day);
            // The document number is the series and the number joined by one space.
            Assert.Equal("4510 123456", person.IdDocNumber);
            Assert.True(request.SyncEmployeeCard);
            Assert.Equal(77, request.EmployeeCardMapping.FormId);
            Assert.Equal(5, request.EmployeeCardMapping.LastNameFieldId);
            Assert.Null(request.EmployeeCardMapping.FirstNameFieldId);

            // An empty mapping names no form, so card sync is off and EmployeeCardMapping is null
            // even though true is passed.
            var noCards = OneSHRMSynchronizationManager.BuildRequest(result, true, new OneSHRMEmployeeCardMapping());
            Assert.False(noCards.SyncEmployeeCard);
            Assert.Null(noCards.EmployeeCardMapping);
        }

        [Fact]
        public void QuickBooks_catalog_keys_carry_the_company_after_the_last_at_sign()
        {
            // The key gets '@' plus the company name in upper case with spaces and punctuation
            // removed: "My Company, Inc." becomes MYCOMPANYINC.
            var key = QBCatalogKey.BuildForCompany("80000001-1234", "My Company, Inc.");
            Assert.Equal("80000001-1234@MYCOMPANYINC", key);
            Assert.Equal("80000001-1234", QBCatalogKey.StripCompanySuffix(key));
            // Stripping cuts only at the last '@', so a key that contains '@' itself keeps it.
            Assert.Equal("a@b", QBCatalogKey.StripCompanySuffix("a@b@COMPANY"));
            // A key with no '@' comes back unchanged, and building with a null company adds no
            // suffix.
            Assert.Equal("plain", QBCatalogKey.StripCompanySuffix("plain"));
            Assert.Equal("plain", QBCatalogKey.BuildForCompany("plain", null));
        }
    }
}
