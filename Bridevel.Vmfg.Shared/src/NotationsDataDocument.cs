/*
 * Manages notes in the NOTATION table, whose rows are keyed by TYPE, OWNER_ID and CREATE_DATE and
 * carry an added VarChar NOTATION column for editable text. After a load, the TYPE column is
 * limited to a fixed range list. When a new or modified row is saved, FinalizeNotations restamps
 * CREATE_DATE and appends a signature line with the current instance's user ID, storing the result
 * as bytes in NOTE.
 */
using System;
using System.Text;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Data document for the NOTATION table.
    /// </summary>
    public class NotationsDataDocument : DataDocument
    {
        /// <summary>
        /// Supplies the string-to-byte conversion used to fill NOTE.
        /// </summary>
        private Utility utility = new Utility();

        /// <summary>
        /// Declare the data document as part of the configuration and construction process.
        /// </summary>
        public NotationsDataDocument()
        {
            DeclareTable("VMFG", "NOTATION", "TYPE", "OWNER_ID", "CREATE_DATE").
                AddColumn("NOTATION", DataType.VarChar);
        }

        protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
        {
            base.OnAfterLoad (dataSet, keyValues);
            ((DataColumn) dataSet.Tables["NOTATION"].Columns["TYPE"]).RangeList = "CO,C,CC,V,PO,VQ,Q,P,E,PL,RC,RI,IC,PV,PI,RR,E,N,DN,D,RM,SD,IB,MC,UC";
        }

        protected override void OnBeforeSave(DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);
        }

        protected override void OnSaveRow(string tableName, DataRow dataRow)
        {
            base.OnSaveRow(tableName, dataRow);
            // Unchanged rows are skipped, so their NOTE is not signed again.
            if (dataRow.IsNewOrModified == false) return;
            FinalizeNotations(dataRow);
        }

        protected override void OnAfterSave(DataSet dataSet)
        {
            base.OnAfterSave(dataSet);
        }

        private void FinalizeNotations(DataRow dataRow)
        {
            dataRow["CREATE_DATE"] = DateTime.Now;
            // Text in NOTATION takes priority: it is signed in place and encoded into NOTE,
            // replacing any earlier NOTE bytes.
            if (dataRow.ToString("NOTATION").Length > 0) {
                AddUserIDToNote(dataRow);
                byte[] bytes = this.utility.ConvertStringToUnicodeByteArray(dataRow.ToString("NOTATION"));
                dataRow["NOTE"] = bytes;
            } else {
                // Without NOTATION text, an existing byte-array NOTE is decoded with
                // Encoding.Unicode, signed and re-encoded, so each save of a modified row appends
                // another signature.
                if (dataRow.IsNotNull("NOTE") && dataRow["NOTE"].GetType().Name.Equals("Byte[]"))  
                {
                    string noteString = System.Text.Encoding.Unicode.GetString((byte[]) dataRow.ToObject("NOTE"));
                    string newNote = AddUserIDToNote(noteString);
                    byte[] byteNewNote = this.utility.ConvertStringToUnicodeByteArray(newNote);
                    dataRow["NOTE"] = byteNewNote;
                }
            }
            
        }
        
        /// <summary>
        /// Example: NOTATION "Ship Friday" with user ID ABC becomes "Ship Friday\r\n--ABC\r\n",
        /// written back to NOTATION.
        /// </summary>
        private void AddUserIDToNote(DataRow dataRow) {
            Instance instance = Dbms.GetInstanceInfo(databaseInstanceName);
            StringBuilder note = new StringBuilder();
            note.Append(dataRow.ToString("NOTATION"));
            char cr = (char)13;
            char lf = (char)10;
            note.Append(cr);
            note.Append(lf);
            note.Append("--");
            note.Append(instance.UserID);
            note.Append(cr);
            note.Append(lf);
            dataRow["NOTATION"] = note.ToString();
        }
        
        /// <summary>
        /// Builds the same signature as the row overload but returns the signed string instead of
        /// writing it to a column.
        /// </summary>
        private string AddUserIDToNote(string note) {
            Instance instance = Dbms.GetInstanceInfo(databaseInstanceName);
            StringBuilder noteBuilder = new StringBuilder();
            noteBuilder.Append(note);
            char cr = (char)13;
            char lf = (char)10;
            noteBuilder.Append(cr);
            noteBuilder.Append(lf);
            noteBuilder.Append("--");
            noteBuilder.Append(instance.UserID);
            noteBuilder.Append(cr);
            noteBuilder.Append(lf);
            return noteBuilder.ToString();
        }
    }
}
