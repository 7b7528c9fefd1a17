/*
 * Defines a business document over the single table HARMONIZED_TARIFF, keyed by HTS_CODE.
 * HarmonizedTariff forwards Browse, Load, Find, Exists and Save to inherited Invoke methods, each
 * keyed by the one code value. HarmonizedTariff and HarmonizedTariffServicedComponent both name
 * HarmonizedTariffDataDocument as their data object type. That data document declares the table
 * and, after each load, gives DUTY_PERCENT a default of 0.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared 
{
    [Serializable]
    public class HarmonizedTariff : BusinessDocument 
    {

        public HarmonizedTariff() : base() {}

        public HarmonizedTariff(string databaseInstanceName) : base(databaseInstanceName) {}

        public override Type DataObjectType
        {
            get { return typeof(HarmonizedTariffDataDocument); }
        }

        public override Type ServicedComponentType
        {
            get { return typeof(HarmonizedTariffServicedComponent); }
        }
        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
        {
            // Passing 0 for startRecord and maxRecords is all that separates this overload from
            // the five-argument one.
            return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
        }
        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
        {
            return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
        }
        public virtual void Load()
        {
            this.InvokeLoad();
        }
        public virtual void Load(string code)
        {
            this.InvokeLoad(code);
        }
        public virtual void Load(System.IO.Stream stream, string code)
        {
            this.InvokeLoad(stream, code);
        }
        public virtual void LoadByIdentity(string recordIdentity)
        {
            this.InvokeLoadByIdentity(recordIdentity);
        }
        public virtual void Find(string code)
        {
            this.InvokeFind(code);
        }
        public virtual bool Exists(string code)
        {
            return this.InvokeExists(code);
        }
        public virtual void Save()
        {
            this.InvokeSave();
        }
        public DataRow NewHarmonizedTariffRow(string harmonizedTariffID)
        {
            // The harmonizedTariffID argument is written to HTS_CODE, the table's key column. The
            // row is added before it is returned, so the caller fills the rest in place.
            DataRow aRow = (DataRow) this.Tables["HARMONIZED_TARIFF"].NewRow();
            aRow["HTS_CODE"] = harmonizedTariffID;
            this.Tables["HARMONIZED_TARIFF"].Rows.Add(aRow);
            return aRow;
        }
    }
    public class HarmonizedTariffServicedComponent : ServicedDocument
    {
        public override Type DataObjectType
        {
            get { return typeof(HarmonizedTariffDataDocument); }
        }
    }
    public class HarmonizedTariffDataDocument : DataDocument 
    {
        public HarmonizedTariffDataDocument() : base()
        {
            TableDefinition aTable = this.DeclareTable("VMFG", "HARMONIZED_TARIFF", "HTS_CODE");
        }
        override protected void OnAfterLoad(DataSet dataSet, object[] keyValues)
        {
            // The base load runs first so that the dataset's HARMONIZED_TARIFF table and its
            // columns exist before the DUTY_PERCENT default is set. Rows created afterwards, for
            // example by NewHarmonizedTariffRow, get that default of 0 unless the caller sets a
            // duty.
            base.OnAfterLoad(dataSet, keyValues);
            (dataSet.Tables["HARMONIZED_TARIFF"].Columns["DUTY_PERCENT"]).DefaultValue = 0;
        }
    }
}
