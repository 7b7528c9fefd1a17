/*
 * Holds the JSON settings for import steps, the schedule logic shared with export steps, and the
 * conversion of an import rule into a condition. `JsonImportSettings` and `JsonExportSettings`
 * both extend `JsonBaseSettings`, which keeps the schedule inputs (`ScheduledTime(s)`,
 * `ScheduledPeriod`, `ScheduledRealtime`) and the unserialised `NextRun`. A caller polls
 * `ShouldRun` with the current time. It computes `NextRun` on first use, checks whether the time
 * falls inside the run window, and moves `NextRun` forward through `GetNextRun`. The state lives
 * on the instance, so repeated polls must use the same object.
 */
using Newtonsoft.Json;
using System;

namespace TalraVan.Models.Import
{
    public class JsonImportSettings : JsonBaseSettings
    {
		/// <summary>
		/// These three flags all have Order 100, so `Order` alone does not fix their position
		/// relative to one another.
		/// </summary>
		[JsonProperty(Order = 100, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool UseSearchTask { get; set; }

        [JsonProperty(Order = 100, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool JustImport { get; set; }

        [JsonProperty(Order = 100, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool SyncExistingTasks { get; set; }

        [JsonProperty(Order = 101)]
        public string[] PkFields { get; set; }

        [JsonProperty(Order = 102)]
        public string[] TablePkFields { get; set; }

        [JsonProperty(Order = 104)]
        public string Description { get; set; }

        [JsonProperty(Order = 108)]
        public string FilesPath { get; set; }

        [JsonProperty(Order = 109)]
        public string MovePath { get; set; }

        [JsonProperty(Order = 125, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool MoveAttaches { get; set; }

        [JsonProperty(Order = 135)]
        public string ErrorPath { get; set; }

        [JsonProperty(Order = 111)]
        public int? CoordinatorId { get; set; }
        
        [JsonProperty(Order = 120, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? CreateNewTask { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? JustImportWithTables { get; set; }

        [JsonProperty(Order = 121, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? SkipDuplications { get; set; }

        [JsonProperty(Order = 124, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool UseTaskIdSearch { get; set; }

        [JsonProperty(Order = 128, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public JsonSAPSettings SAPSettings { get; set; }

        [JsonProperty(Order = 129, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public JsonSAPMapping[] SAPMapping { get; set; }

        [JsonProperty(Order = 130, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool ImportFolder { get; set; }

        [JsonProperty(Order = 131, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string FilesField { get; set; }

        [JsonProperty(Order = 132, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string TodayField { get; set; }

        [JsonProperty(Order = 133, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? SourceNumberFieldId { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? SourceNumberSource { get; set; }


        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool MatchSkipCheckReceiptOpenQuantity { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool NoCsvHeaders { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool WaitForDataToBeImported { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public JsonWaitForDataSettings WaitForDataSettings { get; set; }

        /// <summary>
        /// This property has no `JsonProperty` attribute, so unlike the flags around it no Ignore
        /// handling is set on it here.
        /// </summary>
        public bool CloseAfterImport { get; set; } = false;

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool ApproveAfterImport { get; set; } = false;

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool MatchLogicByInvoiceTotal { get; set; } = false;

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool MatchMultipleGRDocs { get; set; } = false;

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IncludePOItemHistoryData { get; set; } = false;

        [JsonProperty(Order = 1000)]
        public JsonImportRule[] ImportRules { get; set; }
    }

	/// <summary>
	/// Besides mapping and connection settings for the external systems, this class owns the
	/// schedule. `NextRun` is the only mutable runtime state, and it is set only by `ShouldRun`.
	/// </summary>
	public class JsonBaseSettings
    {
        [JsonProperty(Order = 103)]
        public int? StepNo { get; set; }

		[JsonProperty(Order = 301)]
		public string ScheduledTime { get; set; }
		
		[JsonProperty(Order = 303)]
		public string[] ScheduledTimes { get; set; }

        [JsonProperty(Order = 105)]
        public int? ResultUser { get; set; }

		[JsonProperty(Order = 300)]
		public int? ScheduledPeriod { get; set; }
		
		[JsonProperty(Order = 304)]
		public bool? ScheduledRealtime { get; set; }

		/// <summary>
		/// `JsonIgnore` keeps this out of saved JSON, so a freshly loaded settings object starts
		/// with null, and the first `ShouldRun` call fills it in.
		/// </summary>
		[JsonIgnore]
		public DateTime? NextRun { get; set; }

		[JsonProperty(Order = 330, DefaultValueHandling = DefaultValueHandling.Ignore)]
		public JsonGPSettings GPSettings { get; set; }

		[JsonProperty(Order = 331, DefaultValueHandling = DefaultValueHandling.Ignore)]
		public JsonGPMapping[] GPMapping { get; set; }

        [JsonProperty(Order = 332, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public JsonQBMapping[] QBMapping { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? ErrorApprovalPerson {get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? ReturnStepOnError { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool SkipOtherStepsRerequest { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string QBDataSourceId { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? QBDataSourceFieldId { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string OneSDataSourceId { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public JsonSAPB1Mapping[] SAPB1Mapping { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public JsonSAPB1Settings SAPB1Settings { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public JsonXMLMapping[] XMLMapping { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public JsonGOMapping[] GOMapping { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public JsonDorraRioSettings GOSettings { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public JsonOraDbSettings OraDbSettings { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public JsonMySQLDbSettings MySQLDbSettings { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public JsonPostgreSQLDbSettings PostgreSQLDbSettings { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public JsonFieldMapping[] FieldsMapping { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public JsonCustomFieldMapping[] CustomFieldsMapping { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public DataContract.DynSLConnectionSettings SLSettings { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string DataSourceId { get; set; }

        /// <summary>
        /// Lists `ScheduledTime` first, then every non-blank entry of `ScheduledTimes`; duplicates
        /// are kept, and blank entries are dropped.
        /// </summary>
        private System.Collections.Generic.List<string> GetTimeList()
        {
            System.Collections.Generic.List<string> times = new System.Collections.Generic.List<string>();

            if (!string.IsNullOrWhiteSpace(ScheduledTime)) times.Add(ScheduledTime);

            if (ScheduledTimes != null)
            {
                foreach (string time in ScheduledTimes)
                    if (!string.IsNullOrWhiteSpace(time)) times.Add(time);
            }

            return times;
        }

        /// <summary>
        /// Chooses one schedule source in fixed priority: fixed times, then `ScheduledPeriod`, then
        /// `ScheduledRealtime`. It returns null when none applies. `seconds` is the grace window,
        /// and `today` anchors the period grid.
        /// </summary>
        public DateTime? GetNextRun(DateTime now, int seconds = 60, DateTime? today = null)
        {
            var timesNear = Utils.Util.GetNearestTime(now, GetTimeList());

            if (timesNear != null)
            {
                // Puts the chosen hour and minute on `now`'s date. If that moment is in the future
                // or passed less than `seconds` ago it is returned; otherwise the same time
                // tomorrow is. For example, with a time of 10:00 and now = 10:00:30 the result is
                // today 10:00, while now = 10:02 gives tomorrow 10:00.
                DateTime nextTime = new DateTime(now.Year, now.Month, now.Day, timesNear.Value.Hour, timesNear.Value.Minute, 0);
                return (now - nextTime).TotalSeconds < seconds ? nextTime : nextTime.AddDays(1);
            }
            else if (ScheduledPeriod != null)
            {
                int period = ScheduledPeriod.Value;
                // The period is in minutes and is clamped to 1–1439, so the loop below always
                // advances and one step is shorter than a day.
                if (period <= 0) period = 1;
                if (period > 1439) period = 1439;

                // Starting from `today` (midnight of the current day if null), the loop steps by
                // `period` until it reaches the first slot at or after `now` (for positive
                // `seconds`). For example, with period 15 and now = 10:07 the result is 10:15. A
                // `today` later than `now` is returned unchanged.
                DateTime next = (today ?? DateTime.Today);

                while (next < now || (now - next).TotalSeconds >= seconds) next = next.AddMinutes(period);

                return next;
            }
            else if (ScheduledRealtime == true)
            {
                var exactNextSeconds = 5;
                // Fractional seconds since midnight are rounded to a whole number, and that number
                // is rounded up to the next multiple of 5. For example, 10:00:07 is 36007 s;
                // 36007/5 = 7201 with remainder 2, giving 7202×5 = 36010, which is 10:00:10. An
                // exact multiple stays as it is.
                int nowSeconds = Convert.ToInt32((now - now.Date).TotalSeconds);
                return now.Date.AddSeconds(((nowSeconds / exactNextSeconds) + (nowSeconds % exactNextSeconds > 0 ? 1 : 0)) * exactNextSeconds);
            }
            else
                return null;
        }

        /// <summary>
        /// Reports whether a run is due at `at`, and moves `NextRun` forward as a side effect. The
        /// run window is [`NextRun`, `NextRun` + `seconds`), or open-ended when `ScheduledRealtime`
        /// is set.
        /// </summary>
        public bool ShouldRun(DateTime at, int seconds = 60)
        {
            // With no schedule input at all, the step never runs. `ScheduledRealtime` = false
            // still passes this check, but it then relies on the other inputs to yield a time.
            if (ScheduledPeriod == null && ScheduledRealtime == null && string.IsNullOrEmpty(ScheduledTime) && ScheduledTimes == null) return false;

            // Seeding from `at` − `seconds` lets a slot that fell inside the last window still
            // count as due on the first poll.
            if (NextRun == null) NextRun = GetNextRun(at.AddSeconds(-seconds));

            if (NextRun == null) return false;

            var difference = at - NextRun.Value;
            // For a realtime schedule any non-negative lateness counts as due; for the other
            // sources the lateness must be less than `seconds`.
            bool result = difference.TotalSeconds >= 0 && (difference.TotalSeconds < seconds || ScheduledRealtime != null);

            // After a run, the next time is searched from `NextRun` + `seconds`, with the period
            // grid anchored at `at` rather than midnight. For example, with period 15, `NextRun`
            // 10:15, `at` 10:15:20 and 60 s, the search starts at 10:16:00 and the result is
            // 10:30:20.
            if (result) NextRun = GetNextRun(NextRun.Value.AddSeconds(seconds), seconds, at);
            else if (difference.TotalSeconds >= seconds) NextRun = GetNextRun(at, seconds, at);

            return result;
        }
    }

    public class JsonImportRule
    {
        [JsonProperty(Order = 9001)]
        public string CsvColumn { get; set; }
        [JsonProperty(Order = 9002)]
        public string[] Values { get; set; }

        [JsonProperty(Order = 9003)]
        public JsonColumnMap[] ColumnMap { get; set; }
        
        /// <summary>
        /// Builds a single condition on `CsvColumn`. Null or empty `Values` gives `Any` with a null
        /// value; otherwise the condition is `Equal` to `Values[0]`, and later entries are not read
        /// here.
        /// </summary>
        public ImportRuleCondition ConvertCondition()
        {
            return new ImportRuleCondition()
            {
                Field = CsvColumn,
                Relator = Values == null || Values.Length == 0 ? ImportRuleRelator.Any : ImportRuleRelator.Equal,
                Value = Values == null || Values.Length == 0 ? null : Values[0]
            };
        }
    }
}
