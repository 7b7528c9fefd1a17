/*
 * Unit checks on client view models and helpers, each built directly with no service running. They
 * cover converting run schedules between stored 24-hour hours and the 12-hour form, filtering
 * fields in the field selector, and restoring a SAP field mapping. They also cover login and
 * connection-test behaviour, and check that each type offered by the add dialog points at an image
 * embedded in the client assembly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using TalroRio.ViewModel.Forms;
using TalroRio.ViewModel.Primitives.ConnectionTesting;
using TalraVan.Models;
using Xunit;

namespace Tests
{
    public class ClientTests
    {
        [Fact]
        public void Schedule_Continuous_StoresNoTimes()
        {
            var vm = new RunScheduleViewModel();
            vm.SetScheduledTimes(null);
            // A null list of times selects continuous mode, and reading the times back gives an
            // empty list.
            Assert.True(vm.IsCheckContinuously);
            Assert.Empty(vm.GetScheduledTimes());
            Assert.Equal("continuously", vm.BuildSyncScheduleText());
        }

        [Fact]
        public void Schedule_DailyTwice_RoundTripsAsTwentyFourHours()
        {
            var vm = new RunScheduleViewModel();
            vm.SetScheduledTimes(new[] { "16:00", "8:00" });
            Assert.True(vm.IsCheckDaily);
            Assert.True(vm.IsCheckDailyAgain);
            // Hours come back in stored order, 16 then 8, not sorted. The text shows them as
            // 12-hour times in that same order.
            Assert.Equal(new[] { 16, 8 }, vm.GetScheduledTimes());
            Assert.Equal("daily at 4:00 PM and 8:00 AM", vm.BuildSyncScheduleText());
        }

        [Fact]
        public void Schedule_SameSecondHour_IsStoredOnce()
        {
            // Both daily slots get hour 0 with the same value 1, and the result holds a single 12.
            // The same hour chosen twice is stored once.
            var hours = new Time12Item { Hour = 0 };
            Assert.Equal(new[] { 12 }, RunScheduleViewModel.GetScheduledTimes(false, hours, 1, true, new Time12Item { Hour = 0 }, 1));
            // A zero TimeSpan shows as 12:00 AM, and a null second time leaves the text with a
            // single time.
            Assert.Equal("daily at 12:00 AM", RunScheduleViewModel.BuildSyncScheduleText(false, TimeSpan.FromHours(0), null));
        }

        [Fact]
        public void FieldMapping_OnlyFilteredFieldsCanBeMapped()
        {
            var fields = new List<FieldMetaData>
            {
                new FieldMetaData { LocalId = 1, Name = "Total", FieldType = FieldTypeId.Money },
                new FieldMetaData { LocalId = 2, Name = "Number", FieldType = FieldTypeId.String },
            };
            // The predicate limits which fields may be mapped. The string is the error reported
            // while no allowed field is mapped.
            var vm = new FieldSelectorViewModel(fields, m => m.FieldType == FieldTypeId.String, "Number field is not selected");
            // Field 1 is Money, which the predicate refuses, so nothing is mapped and the error
            // stays set.
            vm.SetFieldMapping(1);
            Assert.Null(vm.GetMappedField());
            Assert.Equal("Number field is not selected", vm.GetError());
            vm.SetFieldMapping(2);
            Assert.Equal(2, vm.GetMappedField());
            Assert.Null(vm.GetError());
        }

        [Fact]
        public void SAPMapping_StoredMappingOnFirstFieldIsKept()
        {
            var fields = new[] { new Connector.Interfaces.SAPField("EKKO", "EBELN"), new Connector.Interfaces.SAPField("EKPO", "NETPR") };
            // The stored mapping points at the first listed field, EKKO.EBELN. The asserts expect
            // index 0 to be selected and the mapping to carry the field id 5 passed first.
            var vm = new SAPFieldMapViewModel(5, "PO number", false, fields, new TalraVan.DataContract.ExternalSourceMapping { Table = "EKKO", TableField = "EBELN" });
            Assert.Equal(0, vm.SelectedIndex);
            Assert.Equal("EBELN", vm.CurrentMapping?.TableField);
            Assert.Equal(5, vm.CurrentMapping.FieldId);
        }

        [Fact]
        public void Login_ServiceUnreachable_AnswersNotConnected()
        {
            // The test host has no service endpoints, so connecting fails.
            Assert.False(TalroRio.Models.AsyncServiceClient.ChangeCredentialsAsync("user@example.com", "secret").Result.Connected);
        }

        [Fact]
        public void ConnectionTest_SecondRunAfterTimedOutRunCanBeCancelled()
        {
            var firstHandler = new TaskCompletionSource<string>();
            var calls = 0;
            // The first call returns a task the test completes by hand. Later calls wait until
            // their token is cancelled, and the OnlyOnRanToCompletion continuation is then
            // cancelled too, so the second run can end only through cancellation.
            var tester = new ConnectionTester<string>(ct => Interlocked.Increment(ref calls) == 1
                ? firstHandler.Task
                : Task.Delay(Timeout.Infinite, ct).ContinueWith(t => (string)null, TaskContinuationOptions.OnlyOnRanToCompletion), TimeSpan.FromMilliseconds(500));
            var first = tester.TestConnectionAsync();
            // The timeout is 500 ms, so sleeping 700 ms lets the first run pass it before the
            // second starts.
            Thread.Sleep(700);
            var second = tester.TestConnectionAsync();
            // The first handler finishes after its timeout, yet the first run is still expected to
            // report "ok".
            firstHandler.SetResult("ok");
            Assert.Equal("ok", first.Result.Result);
            // Cancel has to reach the second run, not just the first, so the second task ends
            // within the wait and carries a cancellation reason.
            tester.Cancel();
            Assert.True(second.Wait(5000));
            Assert.NotNull(second.Result.CancellationReason);
        }

        [Fact]
        public void AddDialog_EveryTypeIsListedWithAnImageTheClientHolds()
        {
            var images = new HashSet<string>();
            // Collects the keys of the WPF resources embedded in the client assembly. WPF stores
            // these keys in lowercase, hence the ToLowerInvariant below.
            using (var reader = new ResourceReader(typeof(ImportViewModelFactory).Assembly.GetManifestResourceStream("TalroRio.g.resources")))
                foreach (DictionaryEntry entry in reader) images.Add((string)entry.Key);
            var user = new UserInfo { CanConfigureIntegrations = true };
            // Both factory variants are checked (the flag true and false), for a user with
            // CanConfigureIntegrations set.
            foreach (var import in new[] { true, false })
                foreach (var description in new ImportViewModelFactory(null, import, user).GetAvailableTypes())
                    Assert.Contains(description.Image.Replace("pack://application:,,,/", "").ToLowerInvariant(), images);
        }
    }
}
