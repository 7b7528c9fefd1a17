/*
 * Lists a table's column definitions from the Dbms catalog. A caller adds input rows naming a
 * dataspace and a table with NewInputRow, then calls Prepare and Execute. CatalogColumnDataService
 * declares a three-level tree: input rows, one CATALOG_ENTRY row per column, and
 * CATALOG_ENTRY_ENUM rows for enumerated columns. OnExecuteRow fills the two child tables for each
 * input row, and fails when the dataspace or table cannot be found.
 */
using System;
using System.ComponentModel;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;
using Bridevel;

namespace AlviRio
{
  [Serializable, EditorBrowsable(EditorBrowsableState.Never)]
  public class CatalogColumn : BusinessService, ICatalogColumn
  {
    public CatalogColumn() {
    }

    public CatalogColumn(string databaseInstanceName) : base(databaseInstanceName) {
    }

    public override Type DataObjectType {
      get { return typeof(CatalogColumnDataService); }
    }

    public override Type ServicedComponentType {
      get { return typeof(CatalogColumnServicedComponent); }
    }

    // *** Execution methods ***

    public virtual void Prepare() {
      InvokePrepare();
    }

    public virtual void Execute() {
      InvokeExecute();
    }

    // *** Factory methods ***

    public virtual DataRow NewInputRow(string dataspaceName, string tableName) {
      DataRow dataRow = (DataRow)Tables["CATALOG_COLUMNS"].NewRow();
      dataRow["DATASPACE_NAME"] = dataspaceName;
      dataRow["TABLE_NAME"] = tableName;
      Tables["CATALOG_COLUMNS"].Rows.Add(dataRow);
      return dataRow;
    }

  }

  [EditorBrowsable(EditorBrowsableState.Never)]
  public class CatalogColumnServicedComponent : ServicedService
  {
    public override Type DataObjectType {
      get { return typeof(CatalogColumnDataService); }
    }

    public CatalogColumnServicedComponent() {
    }

  }

  [EditorBrowsable(EditorBrowsableState.Never)]
  public class CatalogColumnDataService : DataService
  {
    public CatalogColumnDataService() {

      // The input table is keyed by dataspace and table name, and each child table adds one more
      // key column below it.
      TableDefinition t = DeclareService("BRIDEVEL", "CATALOG_COLUMNS", "DATASPACE_NAME", "TABLE_NAME");
      t.AddColumn("DATASPACE_NAME", typeof(string));
      t.AddColumn("TABLE_NAME", typeof(string));

      TableDefinition CAT_ENTRY = t.AddChildTable("CATALOG_ENTRY", "DATASPACE_NAME", "TABLE_NAME", "COLUMN_NAME");
      CAT_ENTRY.AddColumn("DATASPACE_NAME", typeof(string));
      CAT_ENTRY.AddColumn("TABLE_NAME", typeof(string));
      CAT_ENTRY.AddColumn("COLUMN_NAME", typeof(string));
      CAT_ENTRY.AddColumn("COLUMN_NO", typeof(int));
      CAT_ENTRY.AddColumn("PRIMARY_KEY", typeof(int));
      CAT_ENTRY.AddColumn("DOMAIN_NAME", typeof(string));
      CAT_ENTRY.AddColumn("ENUM_NAME", typeof(string));
      CAT_ENTRY.AddColumn("DATA_TYPE", typeof(int));
      CAT_ENTRY.AddColumn("MAX_LENGTH", typeof(int));
      CAT_ENTRY.AddColumn("NUMERIC_PREC", typeof(int));
      CAT_ENTRY.AddColumn("NUMERIC_SCALE", typeof(int));
      CAT_ENTRY.AddColumn("RANGE_LOW", typeof(string));
      CAT_ENTRY.AddColumn("RANGE_HIGH", typeof(string));
      CAT_ENTRY.AddColumn("DEFAULT_VALUE", typeof(string));
      CAT_ENTRY.AddColumn("RANGE_LIST", typeof(string));
      CAT_ENTRY.AddColumn("NOT_NULL", typeof(int));
      CAT_ENTRY.AddColumn("DOCUMENTATION", typeof(string));

      // Enumeration rows add SYMBOL to the column key, so each symbol appears once per column.
      TableDefinition CAT_ENUM = CAT_ENTRY.AddChildTable("CATALOG_ENTRY_ENUM", "DATASPACE_NAME", "TABLE_NAME", "COLUMN_NAME", "SYMBOL");
      CAT_ENUM.AddColumn("DATASPACE_NAME", typeof(string));
      CAT_ENUM.AddColumn("TABLE_NAME", typeof(string));
      CAT_ENUM.AddColumn("COLUMN_NAME", typeof(string));
      CAT_ENUM.AddColumn("SYMBOL", typeof(string));
      CAT_ENUM.AddColumn("USER_VALUE", typeof(string));

      InputLevelCount = 1;
    }

    protected override void OnExecuteRow(string tableName, DataRow dataRow) {

      // Rows of the child tables pass straight to the base handling.
      if (tableName == "CATALOG_COLUMNS") {

        string dataspaceName = dataRow.ToString("DATASPACE_NAME");
        string table = dataRow.ToString("TABLE_NAME");
        DataTable dataTable = (DataTable)dataRow.Table.DataSet.Tables["CATALOG_ENTRY"];
        DataTable enumTable = (DataTable)dataRow.Table.DataSet.Tables["CATALOG_ENTRY_ENUM"];
        Bridevel.Data.Dataspace ds = null;
        // The BRIDEVEL dataspace is looked up under its own name; any other dataspace is looked up
        // under the current database instance.
        if (dataspaceName == "BRIDEVEL")
          ds = Dbms.Dataspaces("BRIDEVEL")[dataspaceName];
        else
          ds = Dbms.Dataspaces(DatabaseInstanceName)[dataspaceName];
        // A missing dataspace or table throws a plain Exception whose message names it.
        if (ds == null)
          throw new Exception("Dataspace " + dataspaceName + " not found");
        Table tbl = ds.Tables[table];
        if (tbl == null)
          throw new Exception("Table " + table + " not found");

        // One entry row is added per catalog column, in the order of the table's Columns
        // collection, copying each attribute as it is.
        foreach (Bridevel.Data.Column column in tbl.Columns) {
          DataRow entryRow = (DataRow)dataTable.NewRow();
          entryRow["DATASPACE_NAME"] = dataspaceName;
          entryRow["TABLE_NAME"] = table;
          entryRow["COLUMN_NAME"] = column.Name;
          entryRow["COLUMN_NO"] = column.ColumnNo;
          entryRow["PRIMARY_KEY"] = column.PrimaryKey;
          entryRow["DATA_TYPE"] = column.DataType;
          entryRow["DEFAULT_VALUE"] = column.DefaultValue;
          entryRow["DOMAIN_NAME"] = column.DomainName;
          entryRow["ENUM_NAME"] = column.EnumName;
          entryRow["MAX_LENGTH"] = column.MaxLength;
          entryRow["NUMERIC_PREC"] = column.NumericPrecision;
          entryRow["NUMERIC_SCALE"] = column.NumericScale;
          entryRow["RANGE_LOW"] = column.RangeLow;
          entryRow["RANGE_HIGH"] = column.RangeHigh;
          entryRow["RANGE_LIST"] = column.RangeList;
          entryRow["NOT_NULL"] = column.NotNull;
          entryRow["DOCUMENTATION"] = column.Documentation;
          dataTable.Rows.Add(entryRow);
          // For a column with a non-empty EnumName, this copies every enumeration of the current
          // database instance whose DomainName equals the column's DomainName. It compares domain
          // names, not enum names, and uses the current instance even for the BRIDEVEL dataspace.
          if (column.EnumName != "") {
            foreach (Enumeration e in Dbms.Enumerations(DatabaseInstanceName)) {
              if (e.DomainName == column.DomainName) {
                DataRow enumRow = (DataRow)enumTable.NewRow();
                enumRow["DATASPACE_NAME"] = dataspaceName;
                enumRow["TABLE_NAME"] = table;
                enumRow["COLUMN_NAME"] = column.Name;
                enumRow["USER_VALUE"] = e.UserValue;
                enumRow["SYMBOL"] = e.SymbolicName;
                enumTable.Rows.Add(enumRow);
              }
            }
          }
        }
      }

      // The base handling runs after the child rows have been generated.
      base.OnExecuteRow(tableName, dataRow);
    }

  }
}
