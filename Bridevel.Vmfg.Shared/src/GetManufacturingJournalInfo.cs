/*
 * Provides a serializable business service over the GET_MFG_JOURNAL_INFO table, which callers fill
 * with input rows keyed by batch ID through NewInputRow. Prepare and Execute only forward to the
 * base class's InvokePrepare and InvokeExecute.
 */
using System;

namespace Bridevel.Vmfg.Shared
{
    [Serializable()]
    public class GetManufacturingJournalInfo : Bridevel.BusinessLogic.BusinessService
    {
        public GetManufacturingJournalInfo() : base()
        {
        }

        public GetManufacturingJournalInfo(string databaseInstanceName) : base(databaseInstanceName)
        {
        }

        public override Type DataObjectType
        {
            get { return typeof(Bridevel.Vmfg.Shared.GetManufacturingJournalInfoDataService); }
        }

        /// <summary>
        /// Links this service to the wrapper class in the generated file, whose own DataObjectType
        /// matches the one above.
        /// </summary>
        public override Type ServicedComponentType
        {
            get
            {
                return typeof(Bridevel.Vmfg.Shared.GetManufacturingJournalInfoServicedComponent);
            }
        }

        public virtual void Prepare()
        {
            base.InvokePrepare();
        }

        public virtual void Execute()
        {
            base.InvokeExecute();
        }

        public virtual Bridevel.Data.DataRow NewInputRow(string batchID)
        {
            // BATCH_ID is set before the row joins the table, and the returned row lets callers
            // set further columns.
            Bridevel.Data.DataRow row = (Bridevel.Data.DataRow)Tables["GET_MFG_JOURNAL_INFO"].NewRow();
            row["BATCH_ID"] = batchID;
            Tables["GET_MFG_JOURNAL_INFO"].Rows.Add(row);


            return row;
        }
    }
}
