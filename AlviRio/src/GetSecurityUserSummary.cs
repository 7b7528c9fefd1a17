/*
 * Client-side service that pairs GetSecurityUserSummaryDataService with
 * GetSecurityUserSummaryServicedComponent. Prepare and Execute forward to the base class.
 * NewInputRow adds an input row to the GET_SECURITY_USER_SUMMARY table and sets only ENTRY_NO,
 * leaving USER_ID and USER_EXPR for the caller to fill before Execute.
 */
namespace AlviRio
{
    using Bridevel.BusinessLogic;
    using Bridevel.Data;
    using System;
    using System.ComponentModel;

    [Serializable, EditorBrowsable(EditorBrowsableState.Never)]
    public class GetSecurityUserSummary : BusinessService
    {
        public GetSecurityUserSummary()
        {
        }

        public GetSecurityUserSummary(string databaseInstanceName) : base(databaseInstanceName)
        {
        }

        public override System.Type DataObjectType
        {
            get
            {
                return typeof(GetSecurityUserSummaryDataService);
            }
        }

        public override System.Type ServicedComponentType
        {
            get
            {
                return typeof(GetSecurityUserSummaryServicedComponent);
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

        /// <summary>
        /// entryNo is the input key copied into every result row; each input row needs its own
        /// value, because the data service matches results back by ENTRY_NO.
        /// </summary>
        public virtual DataRow NewInputRow(int entryNo)
        {
            DataRow row = (DataRow) base.Tables["GET_SECURITY_USER_SUMMARY"].NewRow();
            row["ENTRY_NO"] = entryNo;
            base.Tables["GET_SECURITY_USER_SUMMARY"].Rows.Add(row);
            return row;
        }
    }
}
