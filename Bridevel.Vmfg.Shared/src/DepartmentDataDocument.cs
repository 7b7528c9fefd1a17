/*
 * Describes VMFG DEPARTMENT records keyed by ID and keeps a matching entry in the SOA code list in
 * step with them. OnBeforeAll loads ApplGlobal into a field and adds the SOA_REQD flag column when
 * the dataspace version compares at or above 6.5.4. The same version check gates both save hooks.
 * Before saving, a deleted department loses its code entry and a modified one gets SOA_REQD set.
 * After saving, each surviving flagged department gets its code entry created or its description
 * refreshed.
 */
using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    public class DepartmentDataDocument : Bridevel.DataLogic.DataDocument 
    {
        /// <summary>
        /// Assigned only in OnBeforeAll and read by both save hooks. OnBeforeAll must therefore
        /// have run before any save, or these hooks dereference a null field.
        /// </summary>
        private ApplGlobal applGlobal;

        public DepartmentDataDocument()
            : base()
        {
        }

       /// <summary>
        /// Defines all members of the table list
        /// </summary>
        protected override void OnBeforeAll()
        {
            base.OnBeforeAll();

            // Load applglobal table
            applGlobal = new ApplGlobal(this.DatabaseInstanceName);
            this.disposables.Add(applGlobal);
            applGlobal.Load();

            TableDefinition tableDef = this.DeclareTable("VMFG", "DEPARTMENT", new string[] { "ID" });

            // The column is declared only past this version check, and the save hooks repeat the
            // same check, so SOA_REQD is touched only when it was declared.
            if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
            {
                tableDef.AddColumn("SOA_REQD", DataType.Flag);
            }
        }

        protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
        {
            base.OnAfterLoad(dataSet, keyValues);

            // The cast assumes the table column is a Bridevel.Data.DataColumn, which carries
            // DefaultValue and RangeList.
            Bridevel.Data.DataColumn dataColumn = (Bridevel.Data.DataColumn)dataSet.Tables["DEPARTMENT"].Columns["DEFAULT_DEPARTMENT"];
            // Reapplied after every load because the settings go onto the column of the loaded
            // data set rather than onto the table declaration.
            dataColumn.DefaultValue = "N";
            dataColumn.RangeList = "Y,N";
        }

        protected override void OnBeforeSave(DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);

            if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
            {
                foreach (DataRow row in dataSet.Tables["DEPARTMENT"].Rows)
                {
                    if (row.IsDeleted)
                    {
                        // Remove corresponding code record.
                        Bridevel.Vmfg.Shared.SoaCodeList soaCodeList = new SoaCodeList(this.DatabaseInstanceName);
                        // The ID comes from the row's original values because the row is marked
                        // deleted. The code list is saved even when no entry was found and nothing
                        // was deleted.
                        soaCodeList.Load("Departments", "Dorveren", row.ToOrigString("ID"));
                        if (soaCodeList.Rows.Count > 0)
                        {
                            soaCodeList.Row.Delete();
                        }
                        soaCodeList.Save();
                    }
                    else if (Helpers.DocumentIsModifed(row))
                    {
                        // Set SOA Required to true if the row is modified
                        row["SOA_REQD"] = true;
                    }
                }
            }
        }

        protected override void OnAfterSave(DataSet dataSet)
        {
            base.OnAfterSave(dataSet);
            if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
            {
                foreach (DataRow row in dataSet.Tables["DEPARTMENT"].Rows)
                {
                    // Deleted rows are skipped because OnBeforeSave already removed their code
                    // entry. Example: a modified department ASSY described as Assembly had
                    // SOA_REQD set before the save, so its code list is loaded here. With no
                    // entry, a new one gets CODE_NAME ASSY, CODE_DESC Assembly, STATUS OPEN and
                    // READ_ONLY Y; otherwise only CODE_DESC is rewritten.
                    if (!row.IsDeleted && row.ToBoolean("SOA_REQD"))
                    {
                        Bridevel.Vmfg.Shared.SoaCodeList soaCodeList = new SoaCodeList(this.DatabaseInstanceName);
                        soaCodeList.Load("Departments", "Dorveren", row.ToString("ID"));

                        if (soaCodeList.Rows.Count == 0)
                        {
                            Bridevel.Data.DataRow codeRow;
                            codeRow = soaCodeList.NewSoaCodeListRow("Departments", "Dorveren", row.ToString("ID"));
                            codeRow["CODE_NAME"] = row.ToString("ID");
                            codeRow["CODE_DESC"] = row.ToString("DESCRIPTION");
                            codeRow["STATUS"] = "OPEN";
                            codeRow["READ_ONLY"] = "Y";
                        }
                        else
                        {
                            soaCodeList.Row["CODE_DESC"] = row.ToString("DESCRIPTION");
                        }

                        soaCodeList.Save();
                    }
                }
            }
        }
    }
}
