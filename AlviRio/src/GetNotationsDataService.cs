/*
 * Answers a notation search. The constructor declares one input table of filters with two nested
 * result tables, notations and their links. For each input row, a SQL select is built from the
 * filters, date and link values are bound as positional parameters, and the joined result rows are
 * copied into those tables. The table layout set up in the constructor must match the column names
 * written in GetNotations, because rows are filled by name. Control enters through OnExecuteRow,
 * which calls GetNotations only for rows of the input table; the before and after hooks only pass
 * through to the base class.
 */
namespace AlviRio
{
  using System;
  using System.ComponentModel;
  using System.Collections;
  using AlviRio;
  using Bridevel.Data;
  using Bridevel.DataLogic;

  /// <summary>
  /// Data Service 'GET_NOTATIONS'
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public class GetNotationsDataService : DataService
  {
    # region Constructor
    
    /// <summary>
    /// Constructor for DataService of type 'GET_NOTATIONS'
    /// </summary>
    public GetNotationsDataService()
    {
      TableDefinition table;
      TableDefinition parentTable;
      // Declares the input table of the service, keyed by ENTRY_NO; every result row written later
      // carries the same ENTRY_NO so it can be matched back to the input row that produced it.
      table = base.DeclareService("BRIDEVEL", "GET_NOTATIONS", new string[] { "ENTRY_NO" });
      table.AddColumn("ENTRY_NO", typeof(int));
      table.AddColumn("MAX_ROWS", typeof(int));
      table.AddColumn("SEARCH_SPECIFICATION", typeof(string));
      table.AddColumn("DATE_SEARCH_SPEC", typeof(string));
      // Up to six date values can be passed; GetNotations binds only the non-null ones, in column
      // order, to placeholders expected in DATE_SEARCH_SPEC.
      table.AddColumn("DATE_PARAM_1", typeof(System.DateTime));
      table.AddColumn("DATE_PARAM_2", typeof(System.DateTime));
      table.AddColumn("DATE_PARAM_3", typeof(System.DateTime));
      table.AddColumn("DATE_PARAM_4", typeof(System.DateTime));
      table.AddColumn("DATE_PARAM_5", typeof(System.DateTime));
      table.AddColumn("DATE_PARAM_6", typeof(System.DateTime));
      table.AddColumn("SEARCH_USER_ID", typeof(string));
      table.AddColumn("COLLECTIONS_VISIBLE", typeof(bool));
      table.AddColumn("LINK_TYPE", typeof(string));
      table.AddColumn("LINK_INSTANCE_TYPE", typeof(string));
      // Each non-null link column given here becomes an equality filter on the link table with its
      // own positional parameter.
      table.AddColumn("LINK_COLUMN_1", typeof(string));
      table.AddColumn("LINK_COLUMN_2", typeof(string));
      table.AddColumn("LINK_COLUMN_3", typeof(string));
      table.AddColumn("LINK_COLUMN_4", typeof(string));
      table.AddColumn("LINK_COLUMN_5", typeof(string));
      table.AddColumn("LINK_COLUMN_6", typeof(string));
      table.AddColumn("LINK_COLUMN_7", typeof(string));
      table.AddColumn("LINK_COLUMN_8", typeof(string));
      table.AddColumn("LINK_COLUMN_9", typeof(string));
      table.AddColumn("LINK_COLUMN_10", typeof(string));
      table.AddColumn("LINK_COLUMN_11", typeof(string));
      table.AddColumn("LINK_COLUMN_12", typeof(string));
      table.AddColumn("LINK_COLUMN_13", typeof(string));
      table.AddColumn("LINK_COLUMN_14", typeof(string));
      table.AddColumn("LINK_COLUMN_15", typeof(string));
      table.AddColumn("LINK_COLUMN_16", typeof(string));
      parentTable = table;
      // NOTATIONS becomes a child of the input table, keyed by entry and notation id, so one input
      // row can own many notation rows.
      table = parentTable.AddChildTable("NOTATIONS", new string[] { "ENTRY_NO","NOTATION_ID" });
      table.AddColumn("ENTRY_NO", typeof(int));
      table.AddColumn("NOTATION_ID", typeof(string));
      table.AddColumn("SUBJECT", typeof(string));
      table.AddColumn("NOTE", typeof(string));
      table.AddColumn("KEYWORDS", typeof(string));
      table.AddColumn("STATUS", typeof(string));
      table.AddColumn("PRIORITY", typeof(int));
      table.AddColumn("PRIVATE", typeof(string));
      table.AddColumn("COLLECTIONS", typeof(string));
      table.AddColumn("OWNER_ONLY", typeof(string));
      table.AddColumn("LEDGER", typeof(string));
      table.AddColumn("ACTION_ID", typeof(string));
      table.AddColumn("CREATED_BY", typeof(string));
      table.AddColumn("ASSIGNED_TO", typeof(string));
      table.AddColumn("NOTATION_DATE", typeof(System.DateTime));
      table.AddColumn("FOLLOWUP_DATE", typeof(System.DateTime));
      table.AddColumn("COMPLETED_DATE", typeof(System.DateTime));
      // Not read from the database; GetNotations builds it from the link rows of the notation as
      // they are read.
      table.AddColumn("LINK_REFERENCE", typeof(string));
      parentTable = table;
      // NOTATIONS_LINK is nested under NOTATIONS rather than under the input table, which is why
      // its key repeats ENTRY_NO and NOTATION_ID before LINK_NO.
      table = parentTable.AddChildTable("NOTATIONS_LINK", new string[] { "ENTRY_NO","NOTATION_ID","LINK_NO" });
      table.AddColumn("ENTRY_NO", typeof(int));
      table.AddColumn("NOTATION_ID", typeof(string));
      table.AddColumn("LINK_NO", typeof(int));
      table.AddColumn("LINK_TYPE", typeof(string));
      table.AddColumn("LINK_INSTANCE_TYPE", typeof(string));
      table.AddColumn("LINK_COLUMN_1", typeof(string));
      table.AddColumn("LINK_COLUMN_2", typeof(string));
      table.AddColumn("LINK_COLUMN_3", typeof(string));
      table.AddColumn("LINK_COLUMN_4", typeof(string));
      table.AddColumn("LINK_COLUMN_5", typeof(string));
      table.AddColumn("LINK_COLUMN_6", typeof(string));
      table.AddColumn("LINK_COLUMN_7", typeof(string));
      table.AddColumn("LINK_COLUMN_8", typeof(string));
      table.AddColumn("LINK_COLUMN_9", typeof(string));
      table.AddColumn("LINK_COLUMN_10", typeof(string));
      table.AddColumn("LINK_COLUMN_11", typeof(string));
      table.AddColumn("LINK_COLUMN_12", typeof(string));
      table.AddColumn("LINK_COLUMN_13", typeof(string));
      table.AddColumn("LINK_COLUMN_14", typeof(string));
      table.AddColumn("LINK_COLUMN_15", typeof(string));
      table.AddColumn("LINK_COLUMN_16", typeof(string));
      table.AddColumn("LINK_COLUMN_DESC", typeof(string));
      
      this.InputLevelCount = 1;
    }
    #endregion
    #region Event Handlers

    /// <summary>
    /// OnBeforeExecute handler
    /// </summary>
    /// <param name="dataSet">DataSet being processed</param>
    protected override void OnBeforeExecute(DataSet dataSet)
    {
      base.OnBeforeExecute(dataSet);
    }

    /// <summary>
    /// OnExecuteRow Event handler
    /// </summary>
    /// <param name="tableName">Name of the Table being processed</param>
    /// <param name="dataRow">The row being processed</param>
    protected override void OnExecuteRow(string tableName, DataRow dataRow)
    {
      base.OnExecuteRow(tableName, dataRow);
      // Only rows of the input table trigger a search; rows of the child tables go to the base
      // handler alone.
      if (tableName == "GET_NOTATIONS")
        GetNotations(dataRow);
    }
    
    /// <summary>
    /// OnAfterExecute handler
    /// </summary>
    /// <param name="dataSet">DataSet being processed</param>
    protected override void OnAfterExecute(DataSet dataSet)
    {
      base.OnAfterExecute(dataSet);
    }
    #endregion
    
    #region Support Functions

    /// <summary>
    /// Runs one search for one input row and appends its results to the NOTATIONS and
    /// NOTATIONS_LINK tables of the same DataSet. It returns without querying when no filter at all
    /// was given.
    /// </summary>
    void GetNotations(DataRow inputRow)
    {
      // When COLLECTIONS_VISIBLE is false the query is limited to notations with COLLECTIONS = 0;
      // when true no collections filter is added.
      bool collectionsVisible = inputRow.ToBoolean("COLLECTIONS_VISIBLE");
      int entryNo = inputRow.ToInt32("ENTRY_NO");
      string searchSpecification = inputRow.ToString("SEARCH_SPECIFICATION");
      string dateSearchSpec = inputRow.ToString("DATE_SEARCH_SPEC");
      string linkSearchSpec = string.Empty;
      ArrayList linkParamList = new ArrayList();
      int maxRows = inputRow.ToInt32("MAX_ROWS");
      // Collects the notation-level filters, which are SQL fragments taken as given from the input
      // row and joined with and.
      string effectiveWhereClause = string.Empty;
      
      // if we have search criteria on the notation table, then use this "static" where clause
      if (searchSpecification.Length > 0)
      {
        if (effectiveWhereClause.Length > 0)
          effectiveWhereClause += " and ";
        effectiveWhereClause += searchSpecification;
      }
      
      // add any prepared date search filters, which may be based on user configuration. The individual dates, if used, are params.
      if (dateSearchSpec.Length > 0)
      {
        // The date filter is placed after SEARCH_SPECIFICATION and ahead of the link filter, so
        // any placeholders it holds come before the link placeholders, matching the binding order
        // used below.
        if (effectiveWhereClause.Length > 0)
          effectiveWhereClause += " and ";
        effectiveWhereClause += dateSearchSpec;
      }
      // Now handle the search parameters. We need an SQL fragment as well as the params.
      
      if (!inputRow.IsNull("LINK_TYPE"))
      {
        if (linkSearchSpec.Length > 0)
          linkSearchSpec += " and ";
        linkSearchSpec += "LINK_TYPE = ? ";
        linkParamList.Add(inputRow.ToString("LINK_TYPE"));
      }

      if (!inputRow.IsNull("LINK_INSTANCE_TYPE"))
      {
        if (linkSearchSpec.Length > 0)
          linkSearchSpec += " and ";
        linkSearchSpec += "LINK_INSTANCE_TYPE = ? ";
        linkParamList.Add(inputRow.ToString("LINK_INSTANCE_TYPE"));
      }
      
      if (!inputRow.IsNull("LINK_COLUMN_1"))
      {
        if (linkSearchSpec.Length > 0)
          linkSearchSpec += " and ";
        linkSearchSpec += "LINK_COLUMN_1 = ? ";
        linkParamList.Add(inputRow.ToString("LINK_COLUMN_1"));
      }

      if (!inputRow.IsNull("LINK_COLUMN_2"))
      {
        if (linkSearchSpec.Length > 0)
          linkSearchSpec += " and ";
        linkSearchSpec += "LINK_COLUMN_2 = ? ";
        linkParamList.Add(inputRow.ToString("LINK_COLUMN_2"));
      }
      
      if (!inputRow.IsNull("LINK_COLUMN_3"))
      {
        if (linkSearchSpec.Length > 0)
          linkSearchSpec += " and ";
        linkSearchSpec += "LINK_COLUMN_3 = ? ";
        linkParamList.Add(inputRow.ToString("LINK_COLUMN_3"));
      }
      
      if (!inputRow.IsNull("LINK_COLUMN_4"))
      {
        if (linkSearchSpec.Length > 0)
          linkSearchSpec += " and ";
        linkSearchSpec += "LINK_COLUMN_4 = ? ";
        linkParamList.Add(inputRow.ToString("LINK_COLUMN_4"));
      }
      
      if (!inputRow.IsNull("LINK_COLUMN_5"))
      {
        if (linkSearchSpec.Length > 0)
          linkSearchSpec += " and ";
        linkSearchSpec += "LINK_COLUMN_5 = ? ";
        linkParamList.Add(inputRow.ToString("LINK_COLUMN_5"));
      }
      
      if (!inputRow.IsNull("LINK_COLUMN_6"))
      {
        if (linkSearchSpec.Length > 0)
          linkSearchSpec += " and ";
        linkSearchSpec += "LINK_COLUMN_6 = ? ";
        linkParamList.Add(inputRow.ToString("LINK_COLUMN_6"));
      }
      
      if (!inputRow.IsNull("LINK_COLUMN_7"))
      {
        if (linkSearchSpec.Length > 0)
          linkSearchSpec += " and ";
        linkSearchSpec += "LINK_COLUMN_7 = ? ";
        linkParamList.Add(inputRow.ToString("LINK_COLUMN_7"));
      }
      
      if (!inputRow.IsNull("LINK_COLUMN_8"))
      {
        if (linkSearchSpec.Length > 0)
          linkSearchSpec += " and ";
        linkSearchSpec += "LINK_COLUMN_8 = ? ";
        linkParamList.Add(inputRow.ToString("LINK_COLUMN_8"));
      }
      
      if (!inputRow.IsNull("LINK_COLUMN_9"))
      {
        if (linkSearchSpec.Length > 0)
          linkSearchSpec += " and ";
        linkSearchSpec += "LINK_COLUMN_9 = ? ";
        linkParamList.Add(inputRow.ToString("LINK_COLUMN_9"));
      }
      
      if (!inputRow.IsNull("LINK_COLUMN_10"))
      {
        if (linkSearchSpec.Length > 0)
          linkSearchSpec += " and ";
        linkSearchSpec += "LINK_COLUMN_10 = ? ";
        linkParamList.Add(inputRow.ToString("LINK_COLUMN_10"));
      }
      
      if (!inputRow.IsNull("LINK_COLUMN_11"))
      {
        if (linkSearchSpec.Length > 0)
          linkSearchSpec += " and ";
        linkSearchSpec += "LINK_COLUMN_11 = ? ";
        linkParamList.Add(inputRow.ToString("LINK_COLUMN_11"));
      }
      
      if (!inputRow.IsNull("LINK_COLUMN_12"))
      {
        if (linkSearchSpec.Length > 0)
          linkSearchSpec += " and ";
        linkSearchSpec += "LINK_COLUMN_12 = ? ";
        linkParamList.Add(inputRow.ToString("LINK_COLUMN_12"));
      }
      
      if (!inputRow.IsNull("LINK_COLUMN_13"))
      {
        if (linkSearchSpec.Length > 0)
          linkSearchSpec += " and ";
        linkSearchSpec += "LINK_COLUMN_13 = ? ";
        linkParamList.Add(inputRow.ToString("LINK_COLUMN_13"));
      }
      
      if (!inputRow.IsNull("LINK_COLUMN_14"))
      {
        if (linkSearchSpec.Length > 0)
          linkSearchSpec += " and ";
        linkSearchSpec += "LINK_COLUMN_14 = ? ";
        linkParamList.Add(inputRow.ToString("LINK_COLUMN_14"));
      }
      
      if (!inputRow.IsNull("LINK_COLUMN_15"))
      {
        if (linkSearchSpec.Length > 0)
          linkSearchSpec += " and ";
        linkSearchSpec += "LINK_COLUMN_15 = ? ";
        linkParamList.Add(inputRow.ToString("LINK_COLUMN_15"));
      }
      
      if (!inputRow.IsNull("LINK_COLUMN_16"))
      {
        if (linkSearchSpec.Length > 0)
          linkSearchSpec += " and ";
        linkSearchSpec += "LINK_COLUMN_16 = ? ";
        linkParamList.Add(inputRow.ToString("LINK_COLUMN_16"));
      }

      // A MAX_ROWS of zero means no limit; 50 gives ' top 50', so the statement starts 'select top
      // 50 N.ID,...'.
      string maxRowsParam = (maxRows == 0) ? "" : " top " + maxRows.ToString();
      
      
      // Null date columns are skipped rather than bound, so the set values are packed to the left:
      // if only DATE_PARAM_2 and DATE_PARAM_4 are set, they take parameter positions 0 and 1.
      // DATE_SEARCH_SPEC must therefore hold as many placeholders as there are non-null dates.
      ArrayList dateParamList = new ArrayList();
      if (!inputRow.IsNull("DATE_PARAM_1"))
        dateParamList.Add(inputRow.ToDateTime("DATE_PARAM_1"));

      if (!inputRow.IsNull("DATE_PARAM_2"))
        dateParamList.Add(inputRow.ToDateTime("DATE_PARAM_2"));
      
      if (!inputRow.IsNull("DATE_PARAM_3"))
        dateParamList.Add(inputRow.ToDateTime("DATE_PARAM_3"));

      if (!inputRow.IsNull("DATE_PARAM_4"))
        dateParamList.Add(inputRow.ToDateTime("DATE_PARAM_4"));
      
      if (!inputRow.IsNull("DATE_PARAM_5"))
        dateParamList.Add(inputRow.ToDateTime("DATE_PARAM_5"));

      if (!inputRow.IsNull("DATE_PARAM_6"))
        dateParamList.Add(inputRow.ToDateTime("DATE_PARAM_6"));
      
      // compose final where clause.
      string whereClause = string.Empty;

      // With no notation filter and no link filter, no query runs and the result tables get no
      // rows for this entry.
      if (effectiveWhereClause.Length == 0 && linkSearchSpec.Length == 0)
        return; // not even a where spec

      // The link filter always follows the notation filters, which keeps the date placeholders
      // ahead of the link placeholders in the final text.
      if (effectiveWhereClause.Length > 0 && linkSearchSpec.Length > 0)
        whereClause = " where " + effectiveWhereClause + " and " + linkSearchSpec;
      else if (effectiveWhereClause.Length > 0)
        whereClause = " where " + effectiveWhereClause;
      else if (linkSearchSpec.Length > 0)
        whereClause = " where " + linkSearchSpec;
      
      
      // Appending with a leading and works because the early return above guarantees whereClause
      // already starts with where.
      if (!collectionsVisible) // is it in a collection?
        whereClause += " and COLLECTIONS = 0";
      
      // The result tables are looked up by name in the DataSet that holds the input row; the
      // constructor declared them as child tables of the service.
      DataTable notationTable = (DataTable) inputRow.Table.DataSet.Tables["NOTATIONS"];
      DataTable linkTable = (DataTable) inputRow.Table.DataSet.Tables["NOTATIONS_LINK"];
      
      
      string sqlSelectColumns = " N.ID,N.SUBJECT,N.NOTE,N.KEYWORDS,N.STATUS,N.PRIORITY,N.PRIVATE,N.COLLECTIONS,N.LEDGER, N.OWNER_ONLY, N.ACTION_ID,N.CREATED_BY,N.ASSIGNED_TO,N.NOTATION_DATE,N.FOLLOWUP_DATE,N.COMPLETED_DATE,L.LINK_NO, L.LINK_TYPE, L.LINK_INSTANCE_TYPE, L.LINK_COLUMN_1,L.LINK_COLUMN_2,L.LINK_COLUMN_3,L.LINK_COLUMN_4,L.LINK_COLUMN_5,L.LINK_COLUMN_6,L.LINK_COLUMN_7,L.LINK_COLUMN_8,L.LINK_COLUMN_9,L.LINK_COLUMN_10,L.LINK_COLUMN_11,L.LINK_COLUMN_12,L.LINK_COLUMN_13,L.LINK_COLUMN_14,L.LINK_COLUMN_15,L.LINK_COLUMN_16, L.LINK_COLUMN_DESC";

      // The join yields one row per notation and link pair, so a notation with three links arrives
      // as three rows; rows whose link columns are null are handled below by the LINK_NO check.
      // Results are ordered by NOTATION_DATE ascending.
      string sqlSelectStatement = "select" + maxRowsParam + sqlSelectColumns + " from NOTATIONS.NOTATION as N outer join NOTATIONS.NOTATION_LINK as L  on N.ID = L.NOTATION_ID " + whereClause + " order by N.NOTATION_DATE ASC";

      Query query = null;
      query = NewQuery();
      query.Prepare(sqlSelectStatement);
      // Parameters are bound by position: all non-null dates first, then the link values,
      // mirroring the order in which their placeholders appear in the statement.
      int paramIdx = 0;
      
      foreach (DateTime dateValue in dateParamList)
      {
        query.Parameters[paramIdx] = dateValue;
        paramIdx++;
      }
      
      foreach (string param in linkParamList)
      {
        query.Parameters[paramIdx] = param;
        paramIdx++;
      }

      query.Execute();

      DataRow notationRow = null;
      DataRow linkRow = null;
      
      // lastValue holds the ID of the notation row added most recently, so consecutive result rows
      // for the same notation add one NOTATIONS row but one link row each.
      string lastValue = string.Empty;
      string currentValue = string.Empty;
      
      while (query.Read())
      {
        currentValue = query.ToString("ID");
        
        // A new notation row is created only when the ID differs from the previously accepted one,
        // so rows are merged only when the same ID arrives consecutively.
        if (currentValue != lastValue)
        {
          
          string searchUserID = inputRow.ToString("SEARCH_USER_ID");
          // A private notation is skipped when no search user is given or the user is not its
          // creator. lastValue is not updated in that case, so the check repeats for each of its
          // rows, and the continue also bypasses the link handling for that row.
          string createdBy = query.ToString("CREATED_BY");
          
          // check private. If the notation is private then the user cannot retrieve it
          // unless the notation belongs to the user. 
          if (query.ToBoolean("PRIVATE") && (searchUserID.Length == 0 || searchUserID != createdBy))
            continue;
          
          // Copies the notation columns by name. ENTRY_NO comes from the input row and NOTATION_ID
          // from the ID column, while LINK_REFERENCE is left unset here and filled as links are
          // read.
          notationRow = (DataRow) notationTable.NewRow();
          notationRow["ENTRY_NO"] = entryNo;
          notationRow["NOTATION_ID"] = query["ID"];
          notationRow["SUBJECT"] =  query["SUBJECT"];
          notationRow["NOTE"] =  query["NOTE"];
          notationRow["KEYWORDS"] =  query["KEYWORDS"];
          notationRow["STATUS"] =  query["STATUS"];
          notationRow["PRIORITY"] =  query["PRIORITY"];
          notationRow["PRIVATE"] =  query["PRIVATE"];
          notationRow["COLLECTIONS"] =  query["COLLECTIONS"];
          notationRow["LEDGER"] =  query["LEDGER"];
          notationRow["OWNER_ONLY"] =  query["OWNER_ONLY"];
          notationRow["ACTION_ID"] =  query["ACTION_ID"];
          notationRow["CREATED_BY"] =  query["CREATED_BY"];
          notationRow["ASSIGNED_TO"] =  query["ASSIGNED_TO"];
          notationRow["NOTATION_DATE"] =  query["NOTATION_DATE"];
          notationRow["FOLLOWUP_DATE"] =  query["FOLLOWUP_DATE"];
          notationRow["COMPLETED_DATE"] =  query["COMPLETED_DATE"];

           notationTable.Rows.Add(notationRow);
          lastValue = currentValue;
        
        }
      
        
        // Rows without a LINK_NO carry no link, so only the notation part of such a row is kept.
        if (!query.IsNull("LINK_NO"))
        {
          linkRow = (DataRow) linkTable.NewRow();

          linkRow["ENTRY_NO"] = entryNo;
          linkRow["NOTATION_ID"] = query["ID"];
          linkRow["LINK_NO"] = query["LINK_NO"];
          linkRow["LINK_TYPE"] = query["LINK_TYPE"];
          linkRow["LINK_INSTANCE_TYPE"] = query["LINK_INSTANCE_TYPE"];
          linkRow["LINK_COLUMN_1"] = query["LINK_COLUMN_1"];
          linkRow["LINK_COLUMN_2"] = query["LINK_COLUMN_2"];
          linkRow["LINK_COLUMN_3"] =  query["LINK_COLUMN_3"];
          linkRow["LINK_COLUMN_4"] =  query["LINK_COLUMN_4"];
          linkRow["LINK_COLUMN_5"] =  query["LINK_COLUMN_5"];
          linkRow["LINK_COLUMN_6"] =  query["LINK_COLUMN_6"];
          linkRow["LINK_COLUMN_7"] =  query["LINK_COLUMN_7"];
          linkRow["LINK_COLUMN_8"] =  query["LINK_COLUMN_8"];
          linkRow["LINK_COLUMN_9"] =  query["LINK_COLUMN_9"];
          linkRow["LINK_COLUMN_10"] =  query["LINK_COLUMN_10"];
          linkRow["LINK_COLUMN_11"] =  query["LINK_COLUMN_11"];
          linkRow["LINK_COLUMN_12"] =  query["LINK_COLUMN_12"];
          linkRow["LINK_COLUMN_13"] =  query["LINK_COLUMN_13"];
          linkRow["LINK_COLUMN_14"] =  query["LINK_COLUMN_14"];
          linkRow["LINK_COLUMN_15"] =  query["LINK_COLUMN_15"];
          linkRow["LINK_COLUMN_16"] =  query["LINK_COLUMN_16"];
          linkRow["LINK_COLUMN_DESC"] =  query["LINK_COLUMN_DESC"];

          linkTable.Rows.Add(linkRow);
          
          
          // Looks up the notation row through the NOTATIONS_LINK relation and appends this link's
          // reference to its LINK_REFERENCE. Links are separated by ';' and the non-null columns
          // of one link by '/'. For example, a first link with columns 1 and 2 set to A and B
          // gives 'A/B', and a second link with only column 1 set to C extends it to 'A/B;C'.
          DataRow parentRow = (DataRow) linkRow.GetParentRow("NOTATIONS_LINK");
          string linkReference = parentRow.ToString("LINK_REFERENCE");
          if (linkReference.Length > 0)
            linkReference += ";";

          // Column 1 is written with no leading slash while the others get one, so a link whose
          // column 1 is null but whose column 2 is B contributes '/B'.
          if (!linkRow.IsNull("LINK_COLUMN_1"))
            linkReference += linkRow.ToString("LINK_COLUMN_1");

          if (!linkRow.IsNull("LINK_COLUMN_2"))
            linkReference += "/" + linkRow.ToString("LINK_COLUMN_2");

          if (!linkRow.IsNull("LINK_COLUMN_3"))
            linkReference += "/" + linkRow.ToString("LINK_COLUMN_3");

          if (!linkRow.IsNull("LINK_COLUMN_4"))
            linkReference += "/" + linkRow.ToString("LINK_COLUMN_4");

          if (!linkRow.IsNull("LINK_COLUMN_5"))
            linkReference += "/" + linkRow.ToString("LINK_COLUMN_5");

          if (!linkRow.IsNull("LINK_COLUMN_6"))
            linkReference += "/" + linkRow.ToString("LINK_COLUMN_6");

          if (!linkRow.IsNull("LINK_COLUMN_7"))
            linkReference += "/" + linkRow.ToString("LINK_COLUMN_7");

          if (!linkRow.IsNull("LINK_COLUMN_8"))
            linkReference += "/" + linkRow.ToString("LINK_COLUMN_8");

          if (!linkRow.IsNull("LINK_COLUMN_9"))
            linkReference += "/" + linkRow.ToString("LINK_COLUMN_9");

          if (!linkRow.IsNull("LINK_COLUMN_10"))
            linkReference += "/" + linkRow.ToString("LINK_COLUMN_10");

          if (!linkRow.IsNull("LINK_COLUMN_11"))
            linkReference += "/" + linkRow.ToString("LINK_COLUMN_11");

          if (!linkRow.IsNull("LINK_COLUMN_12"))
            linkReference += "/" + linkRow.ToString("LINK_COLUMN_12");

          if (!linkRow.IsNull("LINK_COLUMN_13"))
            linkReference += "/" + linkRow.ToString("LINK_COLUMN_13");

          if (!linkRow.IsNull("LINK_COLUMN_14"))
            linkReference += "/" + linkRow.ToString("LINK_COLUMN_14");

          if (!linkRow.IsNull("LINK_COLUMN_15"))
            linkReference += "/" + linkRow.ToString("LINK_COLUMN_15");

          if (!linkRow.IsNull("LINK_COLUMN_16"))
            linkReference += "/" + linkRow.ToString("LINK_COLUMN_16");

          // Written back after every link, so LINK_REFERENCE always reflects all links added so
          // far for that notation.
          parentRow["LINK_REFERENCE"] = linkReference;
        }


      }
      
      // Closes the query once every result row has been read and copied into the tables.
      query.Close();
      
      foreach (DataRow dataRow in notationTable.Rows)
      {
				foreach (DataRow childRow in dataRow.GetChildRows("NOTATIONS_LINK"))
				{
				}
      }
  }
    
    #endregion
  }
}
