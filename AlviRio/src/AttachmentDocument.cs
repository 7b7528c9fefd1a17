/*
 * Keeps file attachments for an owner record, keyed by owner entity site ID, owner ID and
 * attachment number. Attachment is the client-side document. It forwards load, find, exists and
 * save calls to the base class, creates new rows, and derives the file name, extension, date and
 * URL whenever ATTACHMENT_PATH changes. AttachmentDataDocument declares the ATTACHMENT table.
 * After a load it hides private rows created by other users, fills in the creator's user name and
 * derives the same file fields. Before a row is saved it requires a path and fills in a missing
 * attached date.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;
using Bridevel;

namespace AlviRio
{
  [Serializable, EditorBrowsable(EditorBrowsableState.Never)]
  public class Attachment : BusinessDocument
  {
    public Attachment() {
    }

    public Attachment(string databaseInstanceName) : base(databaseInstanceName) {
    }

    /// <summary>
    /// Names AttachmentDataDocument as the data type. That class's constructor declares the
    /// ATTACHMENT table, and its load and save hooks apply the row rules.
    /// </summary>
    public override Type DataObjectType {
      get { return typeof(AttachmentDataDocument); }
    }

    public override Type ServicedComponentType {
      get { return typeof(AttachmentServicedComponent); }
    }

    // *** Retrieval methods ***

    public virtual void Load(string ownerEntitySiteID, string ownerID) {
      InvokeLoad(ownerEntitySiteID, ownerID);
    }

    public virtual void Load(string ownerID) {
      // The site-less overloads pass the literal "ALL" in place of the owner entity site ID.
      InvokeLoad("ALL", ownerID);
    }

    /// <summary>
    /// The stream overloads pass the stream ahead of the key values, in the same way as the plain
    /// overloads.
    /// </summary>
    public virtual void Load(Stream stream, string ownerEntitySiteID, string ownerID) {
      InvokeLoad(stream, ownerEntitySiteID, ownerID);
    }

    public virtual void Load(Stream stream, string ownerID) {
      InvokeLoad(stream, "ALL", ownerID);
    }

    public virtual void Find(string ownerEntitySiteID, string ownerID, int lineNo) {
      InvokeFind(ownerEntitySiteID, ownerID, lineNo);
    }

    public virtual void Find(string ownerID, int lineNo) {
      InvokeFind("ALL", ownerID, lineNo);
    }

    /// <summary>
    /// The line number is taken as a string here, while Find takes an int. The result of
    /// InvokeExists is cast to bool, so anything other than a boxed bool makes this cast throw.
    /// </summary>
    public virtual bool Exists(string ownerEntitySiteID, string ownerID, string lineNo) {
      return (bool)InvokeExists(ownerEntitySiteID, ownerID, lineNo);
    }

    public virtual void Save() {
      InvokeSave();
    }

    public virtual void Save(Stream stream) {
      InvokeSave(stream);
    }

    /// <summary>
    /// Sets the three key columns, then stamps the row with today's date (time part zero) and the
    /// login user's ID and name. The row is added to the ATTACHMENT table before it is returned, so
    /// the caller only needs to fill in the path and other fields.
    /// </summary>
    public virtual DataRow NewAttachmentRow(string ownerEntitySiteID, string ownerID, int lineNo) {
      DataRow dataRow = (DataRow)Tables["ATTACHMENT"].NewRow();
      dataRow["OWNER_ENTITY_SITE_ID"] = ownerEntitySiteID;
      dataRow["OWNER_ID"] = ownerID;
      dataRow["ATTACHMENT_NO"] = lineNo;
      dataRow["ATTACHED_DATE"] = DateTime.Today;
      dataRow["CREATED_BY"] = BusinessObject.LoginUserID;
      dataRow["CREATED_BY_USER_NAME"] = BusinessObject.LoginUserName;
      Tables["ATTACHMENT"].Rows.Add(dataRow);
      return dataRow;
    }

    /// <summary>
    /// Numbers the new row one above the highest number loaded, skipping numbers already stored,
    /// e.g. existing 1, 2 and 5 give 6; an empty table gives 1.
    /// </summary>
    public virtual DataRow NewAttachmentRow(string ownerEntitySiteID, string ownerID) {

      int lineNo = 0;
      // Takes the maximum ATTACHMENT_NO over every loaded row, without filtering by owner.
      foreach(DataRow r in Tables[0].Rows) {
        lineNo = Math.Max(lineNo, r.ToInt32("ATTACHMENT_NO"));
      }
      // Each candidate number costs one Exists call. For example, a loaded maximum of 3 with 4 and
      // 5 already stored checks 4, 5 and 6, and returns a row numbered 6.
      while (Exists(ownerEntitySiteID, ownerID, (lineNo + 1).ToString()))
        lineNo++;
      return NewAttachmentRow(ownerEntitySiteID, ownerID, lineNo + 1);
    }

    protected override void OnDataColumnChanging(DataRow dataRow, string tableName, string columnName, object proposedValue) {
      base.OnDataColumnChanging(dataRow, tableName, columnName, proposedValue);
      if (tableName == "ATTACHMENT" && columnName == "ATTACHMENT_PATH") {
        int attachmentContentSize = proposedValue.ToString().Length;
      }
    }

    protected override void OnDataRowDeleting(DataRow dataRow, string tableName) {
      base.OnDataRowDeleting(dataRow, tableName);
    }

    /// <summary>
    /// Runs after a column has changed. A change to ATTACHMENT_PATH refills the derived columns,
    /// and an empty path leaves them as they were. Any exception in this block is discarded, so a
    /// failing file call keeps whatever fields were already written.
    /// </summary>
    protected override void OnDataColumnChanged(DataRow dataRow, string tableName, string columnName) {
      base.OnDataColumnChanged(dataRow, tableName, columnName);
      if (tableName == "ATTACHMENT" && columnName == "ATTACHMENT_PATH") {
        try {
          string attPath = dataRow.ToString("ATTACHMENT_PATH");
          if (attPath.Length > 0) {
            string fileName = Path.GetFileName(attPath);
            string fileType = Path.GetExtension(attPath);
            // Name and extension are written first, then cleared again below if no file exists at
            // that path.
            dataRow["ATTACHMENT_FILE_NAME"] = fileName;
            dataRow["ATTACHMENT_FILE_EXT"] = fileType;
            // A path that is not an existing file, such as a web address, ends up only in URL,
            // with no name, extension or date.
            if (!File.Exists(attPath)) {
              dataRow["ATTACHMENT_FILE_NAME"] = DBNull.Value;
              dataRow["ATTACHMENT_FILE_EXT"] = DBNull.Value;
              dataRow["ATTACHMENT_FILE_DATE"] = DBNull.Value;
              dataRow["URL"] = attPath;
            }
            else {
              dataRow["ATTACHMENT_FILE_DATE"] = File.GetLastWriteTime(attPath);
              if (attPath.ToUpper().StartsWith("FILE:"))
                dataRow["URL"] = attPath;
              else
                dataRow["URL"] = "FILE://" + attPath;
            }
          }
        }
        catch (Exception) { }
      }
    }
  }

  /// <summary>
  /// Only reports AttachmentDataDocument as its data type.
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public class AttachmentServicedComponent : ServicedDocument
  {
    public override Type DataObjectType {
      get { return typeof(AttachmentDataDocument); }
    }

    public AttachmentServicedComponent() {
    }

  }

  [EditorBrowsable(EditorBrowsableState.Never)]
  public class AttachmentDataDocument : DataDocument
  {
    public AttachmentDataDocument() {
      // The three trailing names are the key columns, in the order that Find and Exists take them.
      // The added columns are those that the load and path-change code fill in.
      TableDefinition t = DeclareTable("ATTACHMENTS", "ATTACHMENT", "OWNER_ENTITY_SITE_ID", "OWNER_ID", "ATTACHMENT_NO");
      t.AddColumn("ATTACHMENT_FILE_NAME", typeof(string));
      t.AddColumn("ATTACHMENT_FILE_EXT", typeof(string));
      t.AddColumn("ATTACHMENT_FILE_DATE", typeof(DateTime));
      t.AddColumn("CREATED_BY_USER_NAME", typeof(string));
      t.AddColumn("URL", typeof(string));
    }

    protected override void OnBeforeSave(DataSet dataSet) {
      base.OnBeforeSave(dataSet);
    }

    /// <summary>
    /// The base handling runs first. FinalizeAttachment can then throw a UserException for this
    /// row.
    /// </summary>
    protected override void OnSaveRow(string tableName, DataRow dataRow) {

      base.OnSaveRow(tableName, dataRow);
      FinalizeAttachment(dataRow);
    }

    protected override void OnAfterSave(DataSet dataSet) {
      base.OnAfterSave(dataSet);
    }

    /// <summary>
    /// After the base load, each ATTACHMENT row is either marked for removal or enriched. Marked
    /// rows are removed, and AcceptChanges is called on the whole set, so the derived values sit in
    /// the set as loaded data.
    /// </summary>
    protected override void OnAfterLoad(DataSet dataSet, object[] keyValues) {
      base.OnAfterLoad(dataSet, keyValues);

      List<DataRow> deleteRows = new List<DataRow>();
      string attPath = "";
      string attFile = "";
      string fileType = "";

      // One prepared query is reused for every row, with only its parameter changed. The finally
      // block disposes it even if a row throws.
      Query query = NewQuery();
      query.Prepare("select USER_NAME from BRIDEVEL.USER as USERS where USER_ID = ?");
      try {
        // Read attachments 
        foreach (DataRow aRow in ((DataTable)dataSet.Tables["ATTACHMENT"]).Select()) {
          bool bridevelPrivate = aRow.ToBoolean("PRIVATE");
          string createdBy = aRow.ToString("CREATED_BY");
          // A row marked PRIVATE is kept only for the user who created it.
          if (bridevelPrivate && createdBy != BusinessObject.LoginUserID)
            deleteRows.Add(aRow);
          else {
            query.Parameters[0] = aRow["CREATED_BY"];
            query.Execute();
            // If no user matches, CREATED_BY_USER_NAME keeps its loaded value.
            if (query.Read())
              aRow["CREATED_BY_USER_NAME"] = query["USER_NAME"];
            try {
              // Check if documents exist in the Client
              attPath = aRow.ToString("ATTACHMENT_PATH");
              // Same derivation as OnDataColumnChanged. The local path variables are reassigned
              // for each row before use.
              if (attPath.Length > 0) {
                attFile = Path.GetFileName(attPath);
                fileType = Path.GetExtension(attPath);
                aRow["ATTACHMENT_FILE_NAME"] = attFile;
                aRow["ATTACHMENT_FILE_EXT"] = fileType;
                if (!File.Exists(attPath)) {
                  aRow["ATTACHMENT_FILE_NAME"] = DBNull.Value;
                  aRow["ATTACHMENT_FILE_EXT"] = DBNull.Value;
                  aRow["ATTACHMENT_FILE_DATE"] = DBNull.Value;
                  aRow["URL"] = attPath;
                }
                else {
                  aRow["ATTACHMENT_FILE_DATE"] = File.GetLastWriteTime(attPath);
                  if (attPath.ToUpper().StartsWith("FILE:"))
                    aRow["URL"] = attPath;
                  else
                    aRow["URL"] = "FILE://" + attPath;
                }
              }
            }
            catch {                     // for Server-side Service
            }
          }
        }

        // delete rows not permitted for viewing / deleting
        foreach (DataRow dRow in deleteRows)
          dataSet.Tables["ATTACHMENT"].Rows.Remove(dRow);
      }
      finally {
        query.Dispose();
      }
      // Called after the removals, so they do not remain as pending deletions.
      dataSet.AcceptChanges();
    }


    /// <summary>
    /// Deleted rows are skipped. A null ATTACHMENT_PATH throws UserException with the key
    /// "Attachment_FilePathRequired", while an empty string passes the check. A null ATTACHED_DATE
    /// is filled with today's date.
    /// </summary>
    private void FinalizeAttachment(DataRow dataRow) {

      if (!dataRow.IsDeleted) {
        if (dataRow.IsNull("ATTACHMENT_PATH"))
          throw new UserException(this, "Attachment_FilePathRequired");
        if (dataRow.IsNull("ATTACHED_DATE"))
          dataRow["ATTACHED_DATE"] = DateTime.Today;
      }
    }

  }
}
