/*
 * Client-facing business service. DataObjectType and ServicedComponentType name the data-service
 * and serviced-component types that the base BusinessService works with. Prepare and Execute pass
 * straight to the base InvokePrepare and InvokeExecute. NewInputRow adds input rows to the
 * GET_SECURITY_ROLE_DETAIL table.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;
using AlviRio;

namespace AlviRio
{
    [Serializable]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class GetSecurityRoleDetail : BusinessService
    {
        public GetSecurityRoleDetail() : base()
        {
        }

        public GetSecurityRoleDetail(string databaseInstanceName) : base(databaseInstanceName)
        {
        }

        public override System.Type DataObjectType
        {
            get { return typeof(AlviRio.GetSecurityRoleDetailDataService); }
        }

        public override System.Type ServicedComponentType
        {
            get { return typeof(AlviRio.GetSecurityRoleDetailServicedComponent); }
        }

        public virtual void Prepare()
        {
            InvokePrepare();            
        }

        public virtual void Execute()
        {
            InvokeExecute();
        }

        public virtual DataRow NewInputRow(int entryNo)
        {
            DataRow dataRow;
            // The row is added to the table before it is returned, so any columns the caller sets
            // afterwards go on a row already in the input table; ENTRY_NO is the only column
            // filled here.
            dataRow = (DataRow)Tables["GET_SECURITY_ROLE_DETAIL"].NewRow();
            dataRow["ENTRY_NO"] = entryNo;
            Tables["GET_SECURITY_ROLE_DETAIL"].Rows.Add(dataRow);
            return dataRow;
        }

    }
}
