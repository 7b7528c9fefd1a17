/*
 * Declares the SHIFT data document: SHIFT rows keyed by ID and checked against INDIRECT through
 * INDIRECT_ID, with SHIFT_DAY child rows keyed by SHIFT_ID and SHIFT_CODE. The constructor fixes
 * the tables, keys and related-table link. OnAfterLoad then runs the base load and sets defaults
 * and allowed values on the SHIFT_DAY columns of the loaded data set.
 */
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
   //
   // DataDocument: SHIFT
   //
   public class ShiftsDataDocument : DataDocument
   {
      public ShiftsDataDocument()
      {
         // ID is the single key column, which matches the one-element key arrays that Shift's
         // Load, Find and Exists pass in.
         TableDefinition tableDefinition = DeclareTable ("VMFG", "SHIFT", new string[] {"ID"});

	      // Links SHIFT.INDIRECT_ID to INDIRECT.ID; an unknown ID reports IndirectIDNotFound.
	      RelatedTableDefinition IndirectId = tableDefinition.AddRelatedTable(null, "VMFG", "INDIRECT");
         IndirectId.NotFoundErrorMessageName = "IndirectIDNotFound";
	      IndirectId.ParentColumnNames = CreateStringArray("INDIRECT_ID");
	      IndirectId.KeyColumnNames = CreateStringArray("ID");
         // No SHIFT_DAY columns are declared here, yet OnAfterLoad reads MEAL_TYPE, the BREAK
         // flags and PERIODS_PER_HOUR by name, so those columns must be present in the loaded
         // SHIFT_DAY table.
         TableDefinition _SHIFT_DAY = tableDefinition.AddChildTable("SHIFT_DAY", new string[] {
                                       "SHIFT_ID", "SHIFT_CODE"} );
      }

      /// <summary>
      /// Defaults and ranges are set after each load, so they apply to SHIFT_DAY rows added after
      /// loading. Every flag defaults to N and accepts only Y or N.
      /// </summary>
      protected override void OnAfterLoad(Bridevel.Data.DataSet dataSet, object[] keyValues)
      {
         // The base load runs first so that the SHIFT_DAY table and its columns are present in
         // dataSet before they are configured.
         base.OnAfterLoad (dataSet, keyValues);

         // Each flag gets the same default and range, so a new flag needs the same three lines
         // with its own column name.
         DataColumn MEAL_TYPE = (DataColumn) dataSet.Tables["SHIFT_DAY"].Columns["MEAL_TYPE"];
         MEAL_TYPE.DefaultValue = "N";
         MEAL_TYPE.RangeList = "Y,N";
         DataColumn MEAL_MANUAL = (DataColumn) dataSet.Tables["SHIFT_DAY"].Columns["MEAL_MANUAL"];
         MEAL_MANUAL.DefaultValue = "N";
         MEAL_MANUAL.RangeList = "Y,N";
         DataColumn BREAK1_TYPE = (DataColumn) dataSet.Tables["SHIFT_DAY"].Columns["BREAK1_TYPE"];
         BREAK1_TYPE.DefaultValue = "N";
         BREAK1_TYPE.RangeList = "Y,N";
         DataColumn BREAK1_MANUAL = (DataColumn) dataSet.Tables["SHIFT_DAY"].Columns["BREAK1_MANUAL"];
         BREAK1_MANUAL.DefaultValue = "N";
         BREAK1_MANUAL.RangeList = "Y,N";
         DataColumn BREAK2_TYPE = (DataColumn) dataSet.Tables["SHIFT_DAY"].Columns["BREAK2_TYPE"];
         BREAK2_TYPE.DefaultValue = "N";
         BREAK2_TYPE.RangeList = "Y,N";
         DataColumn BREAK2_MANUAL = (DataColumn) dataSet.Tables["SHIFT_DAY"].Columns["BREAK2_MANUAL"];
         BREAK2_MANUAL.DefaultValue = "N";
         BREAK2_MANUAL.RangeList = "Y,N";
         DataColumn BREAK3_TYPE = (DataColumn) dataSet.Tables["SHIFT_DAY"].Columns["BREAK3_TYPE"];
         BREAK3_TYPE.DefaultValue = "N";
         BREAK3_TYPE.RangeList = "Y,N";
         DataColumn BREAK3_MANUAL = (DataColumn) dataSet.Tables["SHIFT_DAY"].Columns["BREAK3_MANUAL"];
         BREAK3_MANUAL.DefaultValue = "N";
         BREAK3_MANUAL.RangeList = "Y,N";
         DataColumn PAID_BREAKS = (DataColumn) dataSet.Tables["SHIFT_DAY"].Columns["PAID_BREAKS"];
         PAID_BREAKS.DefaultValue = "N";
         PAID_BREAKS.RangeList = "Y,N";
         DataColumn PERIODS_PER_HOUR = (DataColumn) dataSet.Tables["SHIFT_DAY"].Columns["PERIODS_PER_HOUR"];
         // Periods per hour are limited to 1 through 60.
         PERIODS_PER_HOUR.RangeHigh = "60";
         PERIODS_PER_HOUR.RangeLow = "1";
      }
   }
}
