using System;
using Bridevel.Data;

namespace Bridevel.Vmfg.Purchasing
{

  /// <summary>
  /// Provides services that create, retrieve, or save PurchaseOrder business document 
  /// instances.
  /// </summary>
  [Serializable]
  public class PurchaseOrder : Bridevel.BusinessLogic.BusinessDocument
  {
    #region Constructors

    /// <summary>
    /// Initializes a new instance of the class.
    /// </summary>
    public PurchaseOrder()
    {
    }

    /// <summary>
    /// Initializes a new instance of the class with a specific database instance.
    /// </summary>
    /// <param name="databaseInstanceName">Name of the database instance.</param>
    public PurchaseOrder( string databaseInstanceName ) : base ( databaseInstanceName )
    {
    }

    #endregion

    #region Document implementation

    /// <summary>
    /// Returns the data object type.
    /// </summary>
    /// <value>Data object type.</value>
    public override System.Type DataObjectType
    {
      get
      {
        // This must match the data document type in PurchaseOrderServicedComponent, so both sides
        // exchange the same data transfer object.
        return typeof( PurchaseOrderDataDocument );
      }
    }

    /// <summary>
    /// Returns the serviced component type.
    /// </summary>
    /// <value>Serviced component type.</value>
    public override System.Type ServicedComponentType
    {
      get
      {
        return typeof( PurchaseOrderServicedComponent );
      }
    }

    /// <summary>
    /// Browses the data for all purchase orders.
    /// </summary>
    /// <param name="columnNames">Comma-delimited column names to be included. Defaults to all columns.</param>
    /// <param name="searchCondition">Search condition. Defaults to null.</param>
    /// <param name="sortColumns">Comma-delimited column names to sort the search result. Defaults to null.</param>
    /// <returns>The data set that is returned by this service.</returns>
    /// <example>For example:
    /// <code>
    /// DataSet dataSet = businessDocumentInstance.Browse( 
    ///   "ID, ENTRY_DATE, SHIP_CODE, PAYMENT_TYPE", // return only order ID and three other columns
    ///   "SHIP_CODE = 'JOE'", // Return orders for JOE only
    ///   "ENTRY_DATE DESC"  // Show the most recent orders first
    ///   );
    /// </code>
    /// </example>
    public virtual DataSet Browse( string columnNames, string searchCondition, string sortColumns )
    {
      // Zero for both startRecord and maxRecords is what this overload passes when no paging is
      // requested.
      return InvokeBrowse( columnNames, searchCondition, sortColumns, 0, 0 );
    }

    /// <summary>
    /// Browses the data for all purchase orders.
    /// </summary>
    /// <param name="columnNames">Comma-delimited column names to be included. Defaults to all columns.</param>
    /// <param name="searchCondition">Search condition. Defaults to null.</param>
    /// <param name="sortColumns">Comma-delimited column names to sort the search result. Defaults to null.</param>
    /// <param name="startRecord">The index of the first record to get, or "-1" to get the number of records in the database.</param>
    /// <param name="maxRecords">The maximum number of records to return in the data set.</param>
    /// <returns>The data set that is returned by this service.</returns>
    /// <example>For example:
    /// <code>
    /// DataSet dataSet = businessDocumentInstance.Browse( 
    ///   "ID, ENTRY_DATE, SHIP_CODE, PAYMENT_TYPE", // return only order ID and three other columns
    ///   "SHIP_CODE = 'JOE'", // Return orders for JOE only
    ///   "ENTRY_DATE DESC",  // Show the most recent orders first
    ///   0, // Return the first record
    ///   100 // Return 100 records
    ///   );
    /// </code>
    /// </example>
    public virtual DataSet Browse( string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords )
    {
      // A startRecord of -1 asks for the record count instead of rows.
      return InvokeBrowse( columnNames, searchCondition, sortColumns, startRecord, maxRecords );
    }

    /// <summary>
    /// Loads the data for an existing purchase order.
    /// </summary>
    /// <param name="orderID">Purchase order ID.</param>
    /// <example>For example:
    /// <code>
    /// businessDocumentInstance.Load( "000123" );
    /// </code>
    /// </example>
    public virtual void Load(
      string orderID
      )
    {
      // Loading, finding, checking and saving all go through the base Invoke methods, which use
      // the serviced component type below.
      InvokeLoad(
        orderID
        );
    }

    /// <summary>
    /// Loads the data for an existing purchase order.
    /// </summary>
    /// <param name="orderID">Purchase order ID.</param>
    /// <param name="stream">A serialized version of this document.</param>
    /// <example>For example:
    /// <code>
    /// businessDocumentInstance.Load( Request.InputStream, "ORDER0001" );
    /// </code>
    /// </example>
    public virtual void Load(
      System.IO.Stream stream,
      string orderID
      )
    {
      InvokeLoad(
        stream,
        orderID
        );
    }

    /// <summary>
    /// Finds an existing purchase order.
    /// </summary>
    /// <param name="orderID">Purchase order ID.</param>
    /// <example>For example:
    /// <code>
    /// businessDocumentInstance.Find( "ORDER0001" );
    /// </code>
    /// </example>
    public virtual void Find(
      string orderID
      )
    {
      InvokeFind(
        orderID
        );
    }

    /// <summary>
    /// Checks if an existing purchase order exist.
    /// </summary>
    /// <param name="orderID">Purchase order ID.</param>
    /// <returns>True if the specified purchase order exists, false otherwise.</returns> 
    /// <example>For example:
    /// <code>
    /// bool theOrderExists = businessDocumentInstance.Exists( "ORDER0001" );
    /// </code>
    /// </example>
    public virtual bool Exists(
      string orderID
      )
    {
      return InvokeExists(
        orderID
        );
    }

    /// <summary>
    /// Saves any changes that were made to the purchase order data.
    /// </summary>
    /// <example>For example:
    /// <code>
    /// businessDocumentInstance.Save();
    /// </code>
    /// </example>
    public virtual void Save()
    {
      InvokeSave();
    }

    /// <summary>
    /// Saves any changes that were made to the purchase order data.
    /// </summary>
    /// <param name="stream">The contents of this instance.</param>
    /// <example>For example:
    /// <code>
    /// // NOTE: This example is for C#.
    /// System.IO.Stream stream = new System.IO.MemoryStream();
    /// businessDocumentInstance.Save( stream );
    /// stream.Position = 0;
    /// // Do something with the stream...
    /// </code>
    /// </example>
    public virtual void Save(
      System.IO.Stream stream
      )
    {
      InvokeSave( stream );
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Creates a new row in PURCHASE_ORDER.
    /// </summary>
    /// <param name="orderID">Order ID.</param>
    /// <returns>A new data row.</returns>
    /// <example>For example:
    /// <code>
    /// DataRow dataRow = businessDocumentInstance.NewOrderRow( "ORDER0001" );
    /// </code>
    /// </example>
    public virtual DataRow NewOrderRow(
      string orderID
      )
    {
      // The row must be added to Rows before it is returned. A row made by NewRow belongs to no
      // collection and would not be saved.
      DataRow dataRow = (DataRow)Tables[ "PURCHASE_ORDER" ].NewRow();
      dataRow[ "ID" ] = orderID;
      Tables[ "PURCHASE_ORDER" ].Rows.Add( dataRow ); /* Required to add the row to the Table */
      return dataRow;
    }

    /// <summary>
    /// Creates a new row in PURC_ORDER_LINE.
    /// </summary>
    /// <param name="orderID">Purchase order ID.</param>
    /// <param name="lineNo">The specified line number.</param>
    /// <returns>A new data row.</returns>
    /// <example>For example:
    /// <code>
    /// DataRow dataRow = businessDocumentInstance.NewOrderLineRow(
    ///   "ORDER0001",
    ///   1
    ///   );
    /// </code>
    /// </example>
    public virtual DataRow NewOrderLineRow(
      string orderID,
      long lineNo
      )
    {
      // The caller supplies the line number here and nothing checks it against existing rows. A
      // repeated number is left to the table's own constraints, if it has any.
      DataRow dataRow = (DataRow)Tables[ "PURC_ORDER_LINE" ].NewRow();
      dataRow[ "PURC_ORDER_ID" ] = orderID;
      dataRow[ "LINE_NO" ] = lineNo;
      Tables[ "PURC_ORDER_LINE" ].Rows.Add( dataRow ); /* Required to add the row to the Table */
      return dataRow;
    }

    /// <summary>
    /// Creates a new row in PURC_ORDER_LINE.
    /// </summary>
    /// <param name="orderID">Purchase order ID.</param>
    /// <returns>A new data row.</returns>
    /// <example>For example:
    /// <code>
    /// DataRow dataRow = businessDocumentInstance.NewOrderLineRow( "ORDER0001" );
    /// </code>
    /// </example>
    public virtual DataRow NewOrderLineRow(
      string orderID
      )
    {
      // The header check runs before any numbering, so no line row is added to an order whose
      // PURCHASE_ORDER table is empty. The check looks only at the row count and does not match
      // orderID against the header's ID.
      int lineNo = 1;
      // If there are no records in PURCHASE_ORDER...
      if ( Tables[ "PURCHASE_ORDER" ].Rows.Count == 0 )
      {
        // ...indicate that the header record must be created first:
        throw new Bridevel.DataLogic.UserException(
          this,
          "ParentRecordNotFound",
          new object[] { orderID }
          );
      }

      // Sort the child records by line number in descending order:
      System.Data.DataRow[] dataRows = Tables[ "PURC_ORDER_LINE" ].Select( "", "LINE_NO DESC" );
      // Start at the first record which contains the highest line number:
      for ( int index = 0; index < dataRows.Length; index++ )
      {
        // Add 1 to the highest line number:
        lineNo = (int)((DataRow)dataRows[ index ]).ToInt32( "LINE_NO" ) + 1;
        break;
      }
      // Instantiate a new row:
      DataRow dataRow = (DataRow)Tables[ "PURC_ORDER_LINE" ].NewRow();
      dataRow[ "PURC_ORDER_ID" ] = orderID;
      dataRow[ "LINE_NO" ] = lineNo;
      Tables[ "PURC_ORDER_LINE" ].Rows.Add( dataRow ); /* Required to add the row to the Table */
      return dataRow;
    }

    /// <summary>
    /// Creates a new row in PURC_ORDER_BINARY.
    /// </summary>
    /// <param name="orderID">Order ID.</param>
    /// <param name="binaryType">Binary type.</param>
    /// <returns>A new data row.</returns>
    /// <example>For example:
    /// <code>
    /// DataRow dataRow = businessDocumentInstance.NewPurcOrderBinaryRow(
    ///   "ORDER0001",
    ///   "TYPE0001"
    ///  );
    /// </code>
    /// </example>
    public virtual DataRow NewPurcOrderBinaryRow(
      string orderID,
      string binaryType
      )
    {
      DataRow dataRow = (DataRow)Tables[ "PURC_ORDER_BINARY" ].NewRow();
      dataRow[ "PURC_ORDER_ID" ] = orderID;
      dataRow[ "TYPE" ] = binaryType;
      Tables[ "PURC_ORDER_BINARY" ].Rows.Add( dataRow ); /* Required to add the row to the Table */
      return dataRow;
    }

    /// <summary>
    /// Creates a new row in PURC_LINE_BINARY.
    /// </summary>
    /// <param name="orderID">Order ID.</param>
    /// <param name="purcOrderLineNo">Line number.</param>
    /// <param name="binaryType">Binary type.</param>
    /// <returns>A new data row.</returns>
    /// <example>For example:
    /// <code>
    /// DataRow dataRow = businessDocumentInstance.NewPurcLineBinaryRow(
    ///   "ORDER0001",
    ///   1,
    ///   "TYPE0001"
    ///   );
    /// </code>
    /// </example>
    public virtual DataRow NewPurcLineBinaryRow(
      string orderID,
      int purcOrderLineNo,
      string binaryType
      )
    {
      DataRow dataRow = (DataRow)Tables[ "PURC_LINE_BINARY" ].NewRow();
      dataRow[ "PURC_ORDER_ID" ] = orderID;
      dataRow[ "PURC_ORDER_LINE_NO" ] = purcOrderLineNo;
      dataRow[ "TYPE" ] = binaryType;
      Tables[ "PURC_LINE_BINARY" ].Rows.Add( dataRow ); /* Required to add the row to the Table */
      return dataRow;
    }

    /// <summary>
    /// Creates a new row in PURC_LINE_DEL.
    /// </summary>
    /// <param name="orderID">Purchase order ID.</param>
    /// <param name="orderLineNo">Order line number.</param>
    /// <param name="lineNo">The specified line number.</param>
    /// <returns>A new data row.</returns>
    public virtual DataRow NewOrderLineDelSchedRow(
      string orderID, long orderLineNo, long lineNo
      )
    {
      // The caller gives both the order line and the schedule number, and nothing checks that the
      // order line exists.
      DataRow dataRow = (DataRow)Tables[ "PURC_LINE_DEL" ].NewRow();
      dataRow[ "PURC_ORDER_ID" ] = orderID;
      dataRow[ "PURC_ORDER_LINE_NO" ] = orderLineNo;
      dataRow[ "DEL_SCHED_LINE_NO" ] = lineNo;
      Tables[ "PURC_LINE_DEL" ].Rows.Add( dataRow ); /* Required to add the row to the Table */
      return dataRow;
    }

    /// <summary>
    /// Creates a new row in PURC_LINE_DEL.
    /// </summary>
    /// <param name="orderID">Purchase order ID.</param>
    /// <param name="orderLineNo">Order line number.</param>
    /// <returns>A new data row.</returns>
    public virtual DataRow NewOrderLineDelSchedRow(
      string orderID, long orderLineNo
      )
    {
      // The first schedule row in the document gets 1. The header must exist first, for the same
      // reason as for order lines.
      int lineNo = 1;
      // If there are no records in PURCHASE_ORDER...
      if ( Tables[ "PURCHASE_ORDER" ].Rows.Count == 0 )
      {
        // ...indicate that the header record must be created first:
        throw new Bridevel.DataLogic.UserException(
          this,
          "ParentRecordNotFound",
          new object[] { orderID }
          );
      }

      // Sort the child records by line number in descending order:
      System.Data.DataRow[] dataRows = Tables[ "PURC_LINE_DEL" ].Select( "", "DEL_SCHED_LINE_NO DESC" );
      // Start at the first record which contains the highest line number:
      for ( int index = 0; index < dataRows.Length; index++ )
      {
        // Add 1 to the highest line number:
        lineNo = (int)((DataRow)dataRows[ index ]).ToInt32( "DEL_SCHED_LINE_NO" ) + 1;
        break;
      }
      // Instantiate a new row:
      DataRow dataRow = (DataRow)Tables[ "PURC_LINE_DEL" ].NewRow();
      dataRow[ "PURC_ORDER_ID" ] = orderID;
      dataRow[ "PURC_ORDER_LINE_NO" ] = orderLineNo;
      dataRow[ "DEL_SCHED_LINE_NO" ] = lineNo;
      Tables[ "PURC_LINE_DEL" ].Rows.Add( dataRow ); /* Required to add the row to the Table */
      return dataRow;
    }

    #endregion

    #region Data modification written by the developer

    /// <summary>
    /// Called after the value of any data column is about to be modified.
    /// </summary>
    /// <param name="dataRow">The data row assigned to the event being processed.</param>
    /// <param name="tableName">The name of the data table assigned to the event.</param>
    /// <param name="columnName">The name of the data column assigned to the event.</param>
    /// <param name="proposedValue">The proposed value that will be assigned to the column.</param>
    /// <example>This example shows how to prevent a column value for being changed.</example>
    protected override void OnDataColumnChanging( DataRow dataRow, string tableName, string columnName, object proposedValue )
    {
      // The base handler runs first, so its checks apply before the protected-total check below.
      base.OnDataColumnChanging( dataRow, tableName, columnName, proposedValue );
      // An empty string means the column is not protected. Any other value is the name passed to
      // the ColumnProtected message.
      string columnList = "";

      // The same column name is protected only in the tables listed. TOTAL_AMT_ORDERED is blocked
      // in all three tables, while TOTAL_RECEIVED_QTY is blocked only on PURC_ORDER_LINE.
      switch ( tableName )
      {
        case "PURC_ORDER_LINE" :
          switch ( columnName )
          {
            case "TOTAL_ACT_FREIGHT" :
              columnList = columnName;
              break;
            case "TOTAL_RECEIVED_QTY" :
              columnList = columnName;
              break;
            case "TOTAL_USR_RECD_QTY" :
              columnList = columnName;
              break;
            case "TOTAL_AMT_RECVD" :
              columnList = columnName;
              break;
            case "TOTAL_AMT_ORDERED" :
              columnList = columnName;
              break;
          }
          break;
        case "PURCHASE_ORDER" :
          switch ( columnName )
          {
            case "TOTAL_AMT_ORDERED" :
              columnList = columnName;
              break;
            case "TOTAL_AMT_RECVD" :
              columnList = columnName;
              break;
          }
          break;
        case "PURC_LINE_DEL" :
          switch ( columnName )
          {
            case "TOTAL_AMT_ORDERED" :
              columnList = columnName;
              break;
            case "TOTAL_AMT_RECVD" :
              columnList = columnName;
              break;
          }
          break;
      }

      // The exception is raised from the changing event, so the proposed value is never stored and
      // the row keeps its old total. Every change to these columns through the row is refused,
      // including a change that sets the value it already holds.
      if ( columnList.Length > 0 )
      {
        // On error, stops processing and provides a message that indicates
        // which columns are protected:
        throw new Bridevel.DataLogic.UserException(
          this,
          "ColumnProtected",
          new object[] { columnList }
        );
      }
    }

    /// <summary>
    /// Called after any data column value is modified.
    /// </summary>
    /// <param name="dataRow">The data row assigned to the event being processed.</param>
    /// <param name="tableName">The name of the data table assigned to the event.</param>
    /// <remarks>Occurs after new rows are created and initial default values are assigned.</remarks>
    protected override void OnDataRowChanged( DataRow dataRow, string tableName )
    {
      // Vendor defaults are applied after the row change completes, which includes new rows once
      // their initial defaults are set.
      base.OnDataRowChanged( dataRow, tableName );

      switch( tableName )
      {
        case "PURCHASE_ORDER":
          // The vendor defaults run only while VENDOR_ID is changing. Edits to any other header
          // column leave the copied contact and terms alone.
          if ( IsChanging( "VENDOR_ID" ) )
          {
            // Set the vendor default values on the purchase order:
            SetVendorDefaults( dataRow );
          }
          break;
      }
    }

    /// <summary>
    /// Called after the value of any data column has been modified.
    /// </summary>
    /// <param name="dataRow">The data row assigned to the event being processed.</param>
    /// <param name="tableName">The name of the data table assigned to the event.</param>
    /// <param name="columnName">The name of the data column assigned to the event.</param>
    protected override void OnDataColumnChanged( DataRow dataRow, string tableName, string columnName )
    {
      base.OnDataColumnChanged( dataRow, tableName, columnName );
    }

    //--START CUSTOM CODING--

    /// <summary>
    /// Set the default values on the purchase order header
    /// using the values from the currently selected vendor.
    /// </summary>
    /// <param name="dataRow">The PURCHASE_ORDER row.</param>
    private void SetVendorDefaults( DataRow dataRow )
    {
      // This is read once, before any column is written, so every copy below uses the same
      // decision. When the vendor has changed, each listed field is overwritten with the vendor's
      // value. Otherwise a field is filled only when it is null, so values the user entered are
      // kept.
      bool vendorIsChanging = dataRow.IsChangedValue( "VENDOR_ID" );

      if ( dataRow.IsNull( "CONTACT_HONORIFIC" ) || vendorIsChanging )
      {
        // The VMFG:VENDOR: columns are read from the same row, so the vendor's values must already
        // be on the row when this handler runs.
        dataRow[ "CONTACT_HONORIFIC" ] = dataRow[ "VMFG:VENDOR:CONTACT_HONORIFIC" ];
      }

      if ( dataRow.IsNull( "CONTACT_FIRST_NAME" ) || vendorIsChanging )
      {
        dataRow[ "CONTACT_FIRST_NAME" ] = dataRow[ "VMFG:VENDOR:CONTACT_FIRST_NAME" ];
      }

      if ( dataRow.IsNull( "CONTACT_INITIAL" ) || vendorIsChanging )
      {
        dataRow[ "CONTACT_INITIAL" ] = dataRow[ "VMFG:VENDOR:CONTACT_INITIAL" ];
      }

      if ( dataRow.IsNull( "CONTACT_LAST_NAME" ) || vendorIsChanging )
      {
        dataRow[ "CONTACT_LAST_NAME" ] = dataRow[ "VMFG:VENDOR:CONTACT_LAST_NAME" ];
      }

      if ( dataRow.IsNull( "CONTACT_SALUTATION" ) || vendorIsChanging )
      {
        dataRow[ "CONTACT_SALUTATION" ] = dataRow[ "VMFG:VENDOR:CONTACT_SALUTATION" ];
      }

      if ( dataRow.IsNull( "CONTACT_PHONE" ) || vendorIsChanging )
      {
        dataRow[ "CONTACT_PHONE" ] = dataRow[ "VMFG:VENDOR:CONTACT_PHONE" ];
      }

      if ( dataRow.IsNull( "CONTACT_FAX" ) || vendorIsChanging )
      {
        dataRow[ "CONTACT_FAX" ] = dataRow[ "VMFG:VENDOR:CONTACT_FAX" ];
      }

      if ( dataRow.IsNull( "CONTACT_MOBILE" ) || vendorIsChanging )
      {
        dataRow[ "CONTACT_MOBILE" ] = dataRow[ "VMFG:VENDOR:CONTACT_MOBILE" ];
      }

      if ( dataRow.IsNull( "CONTACT_EMAIL" ) || vendorIsChanging )
      {
        dataRow[ "CONTACT_EMAIL" ] = dataRow[ "VMFG:VENDOR:CONTACT_EMAIL" ];
      }

      if ( dataRow.IsNull( "CONTACT_POSITION" ) || vendorIsChanging )
      {
        dataRow[ "CONTACT_POSITION" ] = dataRow[ "VMFG:VENDOR:CONTACT_POSITION" ];
      }

      if ( dataRow.IsNull( "FREE_ON_BOARD" ) || vendorIsChanging )
      {
        dataRow[ "FREE_ON_BOARD" ] = dataRow[ "VMFG:VENDOR:FREE_ON_BOARD" ];
      }

      if ( dataRow.IsNull( "SHIP_VIA" ) || vendorIsChanging )
      {
        dataRow[ "SHIP_VIA" ] = dataRow[ "VMFG:VENDOR:SHIP_VIA" ];
      }

      if ( dataRow.IsNull( "BUYER" ) || vendorIsChanging )
      {
        dataRow[ "BUYER" ] = dataRow[ "VMFG:VENDOR:BUYER" ];
      }

      // Currency and payment terms follow the same rule as the contact fields. A new vendor
      // replaces them even if they were edited by hand.
      if ( dataRow.IsNull( "CURRENCY_ID" ) || vendorIsChanging )
      {
        dataRow[ "CURRENCY_ID" ] = dataRow[ "VMFG:VENDOR:CURRENCY_ID" ];
      }

      if ( dataRow.IsNull( "TERMS_NET_TYPE" ) || vendorIsChanging )
      {
        dataRow[ "TERMS_NET_TYPE" ] = dataRow[ "VMFG:VENDOR:TERMS_NET_TYPE" ];
      }

      if ( dataRow.IsNull( "TERMS_NET_DAYS" ) || vendorIsChanging )
      {
        dataRow[ "TERMS_NET_DAYS" ] = dataRow[ "VMFG:VENDOR:TERMS_NET_DAYS" ];
      }

      if ( dataRow.IsNull( "TERMS_NET_DATE" ) || vendorIsChanging )
      {
        dataRow[ "TERMS_NET_DATE" ] = dataRow[ "VMFG:VENDOR:TERMS_NET_DATE" ];
      }

      if ( dataRow.IsNull( "TERMS_DISC_TYPE" ) || vendorIsChanging )
      {
        dataRow[ "TERMS_DISC_TYPE" ] = dataRow[ "VMFG:VENDOR:TERMS_DISC_TYPE" ];
      }

      if ( dataRow.IsNull( "TERMS_DISC_DAYS" ) || vendorIsChanging )
      {
        dataRow[ "TERMS_DISC_DAYS" ] = dataRow[ "VMFG:VENDOR:TERMS_DISC_DAYS" ];
      }

      if ( dataRow.IsNull( "TERMS_DISC_DATE" ) || vendorIsChanging )
      {
        dataRow[ "TERMS_DISC_DATE" ] = dataRow[ "VMFG:VENDOR:TERMS_DISC_DATE" ];
      }

      if ( dataRow.IsNull( "TERMS_DISC_PERCENT" ) || vendorIsChanging )
      {
        dataRow[ "TERMS_DISC_PERCENT" ] = dataRow[ "VMFG:VENDOR:TERMS_DISC_PERCENT" ];
      }

      if ( dataRow.IsNull( "TERMS_DESCRIPTION" ) || vendorIsChanging )
      {
        dataRow[ "TERMS_DESCRIPTION" ] = dataRow[ "VMFG:VENDOR:TERMS_DESCRIPTION" ];
      }

      // These repeat the CONTACT_MOBILE and CONTACT_EMAIL copies made earlier. By this point those
      // fields already hold the vendor's values, or were non-null and kept, so nothing changes.
      if ( dataRow.IsNull( "CONTACT_MOBILE" ) || vendorIsChanging )
      {
        dataRow[ "CONTACT_MOBILE" ] = dataRow[ "VMFG:VENDOR:CONTACT_MOBILE" ];
      }

      if ( dataRow.IsNull( "CONTACT_EMAIL" ) || vendorIsChanging )
      {
        dataRow[ "CONTACT_EMAIL" ] = dataRow[ "VMFG:VENDOR:CONTACT_EMAIL" ];
      }
    }
    //--END CUSTOM CODING--

    #endregion
  }

	/// <summary>
	/// Application services component for the PurchaseOrder class.
	/// </summary>
  public class PurchaseOrderServicedComponent : Bridevel.DataLogic.ServicedDocument
	{
    /// <summary>
    /// Gets the type of data transfer object associated with application services component.
    /// </summary>
    /// <value>The data transfer object associated with the application services component.</value>
    public override System.Type DataObjectType
    {
      // This must stay the same type as PurchaseOrder.DataObjectType, or the data passed between
      // the two classes would not match.
      get { return typeof( PurchaseOrderDataDocument ); }
    }
	}
}
