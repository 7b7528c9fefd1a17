using System;
using System.EnterpriseServices;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;



namespace Bridevel.Vmfg.Shared
{
/// <summary>
/// <p>Contains the implementation of the QuotePartUnitPrice business service.</p>
/// </summary>
[Serializable]
public class QuotePartUnitPrice : BusinessService
{


    /// <summary>
    /// Initializes a new instance of the QuotePartUnitPrice service.
    /// </summary>
    public QuotePartUnitPrice()
    {
    }



    /// <summary>
    /// Initializes a new instance of the QuotePartUnitPrice service for the specified database instance.
    /// </summary>
    /// <param name="databaseInstanceName">The name of the database instance.</param>
    public QuotePartUnitPrice(string databaseInstanceName)
         : base(databaseInstanceName)
    {
    }



    /// <summary>
    /// Gets the type of the service's data object.
    /// </summary>
    public override Type DataObjectType
    {
        get { return typeof(QuotePartUnitPriceDataService); }
    }



    /// <summary>
    /// Gets the type of the service's serviced component.
    /// </summary>
    public override Type ServicedComponentType
    {
        get { return typeof(QuotePartUnitPriceServicedComponent); }
    }



    /// <summary>
    /// Validates the consistency of the input data and then executes the service.
    /// </summary>
    public virtual void Prepare()
    {
        base.InvokePrepare();
    }



    /// <summary>
    /// Executes the service provided that the input data is consistent.
    /// </summary>
    public virtual void Execute()
    {
        base.InvokeExecute();
    }



    /// <summary>
    /// Defines a new input table row and appends this row to the table.
    /// </summary>
    /// <param name="entryNo">The value to store in the ENTRY_NO column.</param>
    /// <returns>A new data row.</returns>
    public virtual DataRow NewInputRow(int entryNo)
    {
        // Each input row is keyed by ENTRY_NO, and the same value is copied to its result row so
        // the two can be matched up.
        DataRow dataRow = (DataRow)this.Tables["QT_PART_UNIT_PRICE"].NewRow();
        dataRow["ENTRY_NO"] = entryNo;
        this.Tables["QT_PART_UNIT_PRICE"].Rows.Add((System.Data.DataRow)dataRow);
        return (dataRow);
    }


}


/// <summary>
/// <p>Contains the declaration of the QuotePartUnitPrice ServicedComponent class.</p>
/// </summary>
public class QuotePartUnitPriceServicedComponent : ServicedService
{


    /// <summary>
    /// Gets the type of data object to be instantiated by the serviced component.
    /// </summary>
    public override Type DataObjectType
    {
        get { return typeof(QuotePartUnitPriceDataService); }
    }


}


/// <summary>
/// <p>Contains the declaration of the QuotePartUnitPrice DataService class.</p>
/// </summary>
public class QuotePartUnitPriceDataService : DataService
{



    /// <summary>
    /// Declares table data for the QuotePartUnitPrice data service.
    /// </summary>
    public QuotePartUnitPriceDataService()
    {

        // Declare the input table
        TableDefinition inputTable = DeclareService("SHARED", "QT_PART_UNIT_PRICE", "ENTRY_NO");
        // ENTRY_NO is the input key, and with PART_ID and SITE_ID it also keys the result child
        // table.
        inputTable.AddColumn("ENTRY_NO", typeof(int));
        inputTable.AddColumn("CUSTOMER_ID", typeof(string));
        inputTable.AddColumn("PART_ID", typeof(string));
        inputTable.AddColumn("SITE_ID", typeof(string));
        inputTable.AddColumn("SELLING_UM", typeof(string));
        inputTable.AddColumn("DISCOUNT_CODE", typeof(string));
        inputTable.AddColumn("QTY", typeof(decimal));

        // Declare the output table
        TableDefinition outputTable = inputTable.AddChildTable("QT_PART_UNIT_PRICE_RESULT", "ENTRY_NO", "PART_ID", "SITE_ID");
        outputTable.AddColumn("ENTRY_NO", typeof(int));
        outputTable.AddColumn("PART_ID", typeof(string));
        outputTable.AddColumn("SITE_ID", typeof(string));
        outputTable.AddColumn("UNIT_PRICE", typeof(decimal));
        outputTable.AddColumn("QTY", typeof(decimal));

    }//END SUB New



    /// <summary>
    /// Performs the data service's processing when the execute is about to begin.
    /// Override this method if you need to perform any training or setup before
    /// the execute is performed.
    /// </summary>
    /// <param name="dataSet">Input/output data</param>
    protected override void OnBeforeExecute(DataSet dataSet)
    {
        base.OnBeforeExecute(dataSet);
    }



    /// <summary>
    /// Performs the data service's processing for the given input data table row.
    /// The output must be appended to the output tables.
    /// </summary>
    /// <param name="tableName">The table name of the input data</param>
    /// <param name="dataRow">A single input data row</param>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    protected override void OnExecuteRow(string tableName,DataRow dataRow)
    {
        base.OnExecuteRow(tableName, dataRow);

        if (tableName == "QT_PART_UNIT_PRICE")
        {
            // Only rows from the input table are priced; rows from any other table are passed to
            // the base class alone.
            QuotePartUnitPrice(dataRow);
        }

    }//END SUB OnExecuteRow



    /// <summary>
    /// Performs the data service's processing after the execute has completed but output has been appended.
    /// Override this method if you need to perform any commit work or clean up.
    /// </summary>
    /// <param name="dataSet">Input/output data</param>
    protected override void OnAfterExecute(DataSet dataSet)
    {
        base.OnAfterExecute(dataSet);
    }



    /// <summary>
    /// Finds the unit price for the elements supplied.
    /// Handles regular and discount pricing.
    /// </summary>
    /// <param name="dataRow">The input row to find the price for</param>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    private void QuotePartUnitPrice(DataRow dataRow)
    {
        // One query object is reused for each lookup below, and every fill lands in the same qds
        // under its own table name.
        Query query = NewQuery();
        DataSet qds = new DataSet();
        int entryNo = dataRow.ToInt32("ENTRY_NO");
        string partID = dataRow.ToString("PART_ID");
        string siteID = dataRow.ToString("SITE_ID");
        string customerID = dataRow.ToString("CUSTOMER_ID");
        string discountCode = dataRow.ToString("DISCOUNT_CODE");
        string partUM = dataRow.ToString("SELLING_UM");
        string stockUM = "";
        decimal inputQty = dataRow.ToDecimal("QTY");
        decimal returnQty = inputQty;

        // A zero or negative quantity returns before any query and writes no result row, so that
        // entry has no output at all.
        if (inputQty <= 0)
        {
            return;
        }

        decimal unitPrice = 0.0M;
        decimal defaultUnitPrice = 0.0M;
        bool priceFound = false;
        string sqlCommand;
        DataTable outputTable = (DataTable)dataRow.Table.DataSet.Tables["QT_PART_UNIT_PRICE_RESULT"];

        // Get the STOCK_UM from the primary part table
        sqlCommand = "select STOCK_UM from VMFG.PART where ID = ? ";
        query.Prepare(sqlCommand);
        query.Parameters[0] = partID;
        // A missing part is an error, not a zero price.
        if (query.FillDataSet(qds, "PART") <= 0)
        {
            throw new UserException(this, "PartNotFound", new Object[] { partID });
        }

        // Get the DEFAULT_UNIT_PRICE from the part site table
        sqlCommand = "select UNIT_PRICE from VMFG.PART_SITE where PART_ID = ? and SITE_ID = ?";
        query.Prepare(sqlCommand);
        query.Parameters[0] = partID;
        query.Parameters[1] = siteID;
        // A part with no row for this site is an error as well; the message names the part and
        // site together as part/site.
        if (query.FillDataSet(qds, "PART_SITE") <= 0)
        {
            throw new UserException(this, "PartNotFound", new Object[] { (partID + "/" + siteID) });
        }

        if (qds.Tables["PART"].Rows.Count != 0 && qds.Tables["PART_SITE"].Rows.Count != 0)
        {
            stockUM = ((DataRow)qds.Tables["PART"].Rows[0]).ToString("STOCK_UM");
            defaultUnitPrice = ((DataRow)qds.Tables["PART_SITE"].Rows[0]).ToDecimal("UNIT_PRICE");
        }

        // When no selling unit is given the stock unit is used, so no conversion happens and the
        // customer and discount lookups use the stock unit.
        if (partUM.Length == 0)
        {
            partUM = stockUM;
        }

        // If partun is different than stockum, perform a conversion
        if (partUM != stockUM)
        {
            UnitofMeasureConversion uu = new UnitofMeasureConversion(this.DatabaseInstanceName);
            uu.Prepare();
            DataRow inputRow = uu.NewInputRow(1);
            inputRow["PART_ID"] = partID;
            inputRow["FROM_UM"] = partUM;
            inputRow["TO_UM"] = stockUM;
            inputRow["FROM_QTY"] = inputQty;
            uu.Execute();
            // Only the site price is scaled by the conversion; returnQty is not used after this,
            // and the breaks below compare against the unconverted inputQty.
            returnQty = ((DataRow)((DataTable)uu.Tables["CONVERT_UM_RESULT"]).Rows[0]).ToDecimal("TO_QTY");
            // The site price is scaled by the ratio of converted to original quantity. Example: 10
            // of the selling unit converting to 120 stock units turns a site price of 2.00 into
            // 2.00 × 12 = 24.00. inputQty is above zero here, so the division is defined.
            defaultUnitPrice = defaultUnitPrice * (returnQty / inputQty);
        }


        // Check if there is a customer pricing for this part, um, qty and customer.
        DataRow qqdr;

        // Customer prices are tried only when a customer is given; otherwise the discount or site
        // price is used.
        if (customerID.Length > 0)
        {
            sqlCommand = @"select QTY_BREAK_1, UNIT_PRICE_1,
					QTY_BREAK_2, UNIT_PRICE_2,QTY_BREAK_3,  UNIT_PRICE_3,
					QTY_BREAK_4, UNIT_PRICE_4,QTY_BREAK_5,UNIT_PRICE_5,
					QTY_BREAK_6, UNIT_PRICE_6,QTY_BREAK_7, UNIT_PRICE_7,
					QTY_BREAK_8,  UNIT_PRICE_8,QTY_BREAK_9, UNIT_PRICE_9,
					QTY_BREAK_10, UNIT_PRICE_10,DEFAULT_UNIT_PRICE,SELLING_UM 
					from VMFG.CUSTOMER_PRICE 
					where CUSTOMER_ID = ? and PART_ID = ? and SELLING_UM = ?";

            query.Prepare(sqlCommand);

            query.Parameters[0] = customerID;
            query.Parameters[1] = partID;
            query.Parameters[2] = partUM;

            // Only the first matching row is used, and its DEFAULT_UNIT_PRICE and SELLING_UM
            // columns are never read.
            query.FillDataSet(qds, "CUSTOMER_PRICE");
       
            // Select the price from the CUSTOMER_ID/qty break 
            if (qds.Tables["CUSTOMER_PRICE"].Rows.Count != 0)
            {
                qqdr = (DataRow)qds.Tables["CUSTOMER_PRICE"].Rows[0];

                // Loop from 10 down to 0 breaks to find correct pricing
                while (!priceFound)
                {
                    // Breaks are tested from 10 down to 1, and the first one at or below the
                    // quantity wins. Example: with break 5 at 100 and break 6 at 250, a quantity
                    // of 120 takes UNIT_PRICE_5. This gives the right price only if the breaks
                    // rise with their number.
                    if (qqdr.ToDecimal("QTY_BREAK_10") <= inputQty)
                    {
                        unitPrice = qqdr.ToDecimal("UNIT_PRICE_10");
                        priceFound = true;
                        break;
                    }
                    else if (qqdr.ToDecimal("QTY_BREAK_9") <= inputQty)
                    {
                        unitPrice = qqdr.ToDecimal("UNIT_PRICE_9");
                        priceFound = true;
                        break;
                    }
                    else if (qqdr.ToDecimal("QTY_BREAK_8") <= inputQty)
                    {
                        unitPrice = qqdr.ToDecimal("UNIT_PRICE_8");
                        priceFound = true;
                        break;
                    }
                    else if (qqdr.ToDecimal("QTY_BREAK_7") <= inputQty)
                    {
                        unitPrice = qqdr.ToDecimal("UNIT_PRICE_7");
                        priceFound = true;
                        break;
                    }
                    else if (qqdr.ToDecimal("QTY_BREAK_6") <= inputQty)
                    {
                        unitPrice = qqdr.ToDecimal("UNIT_PRICE_6");
                        priceFound = true;
                        break;
                    }
                    else if (qqdr.ToDecimal("QTY_BREAK_5") <= inputQty)
                    {
                        unitPrice = qqdr.ToDecimal("UNIT_PRICE_5");
                        priceFound = true;
                        break;
                    }
                    else if (qqdr.ToDecimal("QTY_BREAK_4") <= inputQty)
                    {
                        unitPrice = qqdr.ToDecimal("UNIT_PRICE_4");
                        priceFound = true;
                        break;
                    }
                    else if (qqdr.ToDecimal("QTY_BREAK_3") <= inputQty)
                    {
                        unitPrice = qqdr.ToDecimal("UNIT_PRICE_3");
                        priceFound = true;
                        break;
                    }
                    else if (qqdr.ToDecimal("QTY_BREAK_2") <= inputQty)
                    {
                        unitPrice = qqdr.ToDecimal("UNIT_PRICE_2");
                        priceFound = true;
                        break;
                    }
                    else if (qqdr.ToDecimal("QTY_BREAK_1") <= inputQty)
                    {
                        unitPrice = qqdr.ToDecimal("UNIT_PRICE_1");
                        priceFound = true;
                        break;
                    }

                    // priceFound is false at this point so processing falls
                    // through to check discount pricing below
                    break;
                }
            }
        }


        // If customer pricing is not found or if there is not a customer id 
        // use discount pricing if the discount_code is not blank.
        if (!priceFound && discountCode.Length > 0)
        {
            // Unlike the customer lookup, discount prices also match on the site.
            sqlCommand = @"select QTY_BREAK_1, UNIT_PRICE_1,
					QTY_BREAK_2, UNIT_PRICE_2,QTY_BREAK_3,UNIT_PRICE_3,
					QTY_BREAK_4,UNIT_PRICE_4,QTY_BREAK_5, UNIT_PRICE_5,
					QTY_BREAK_6,UNIT_PRICE_6,QTY_BREAK_7,UNIT_PRICE_7,
					QTY_BREAK_8, UNIT_PRICE_8,QTY_BREAK_9,UNIT_PRICE_9,
					QTY_BREAK_10,UNIT_PRICE_10,DEFAULT_UNIT_PRICE,SELLING_UM 
					from VMFG.DISCOUNT_PRICE where DISCOUNT_CODE = ? and
					PART_ID = ? and SELLING_UM = ? and SITE_ID = ?";

            query.Prepare(sqlCommand);
            query.Parameters[0] = discountCode;
            query.Parameters[1] = partID;
            query.Parameters[2] = partUM;
            query.Parameters[3] = siteID;
            query.FillDataSet(qds, "DISCOUNT_PRICE");

            // Select the price from the DISCOUNT_CODE/part combination
            // using the qty break 
            if (qds.Tables["DISCOUNT_PRICE"].Rows.Count != 0)
            {
                qqdr = (DataRow)qds.Tables["DISCOUNT_PRICE"].Rows[0];
                while (!priceFound)
                {
                    if (qqdr.ToDecimal("QTY_BREAK_10") <= inputQty)
                    {
                        unitPrice = qqdr.ToDecimal("UNIT_PRICE_10");
                        priceFound = true;
                        break;
                    }
                    else if (qqdr.ToDecimal("QTY_BREAK_9") <= inputQty)
                    {
                        unitPrice = qqdr.ToDecimal("UNIT_PRICE_9");
                        priceFound = true;
                        break;
                    }
                    else if (qqdr.ToDecimal("QTY_BREAK_8") <= inputQty)
                    {
                        unitPrice = qqdr.ToDecimal("UNIT_PRICE_8");
                        priceFound = true;
                        break;
                    }
                    else if (qqdr.ToDecimal("QTY_BREAK_7") <= inputQty)
                    {
                        unitPrice = qqdr.ToDecimal("UNIT_PRICE_7");
                        priceFound = true;
                        break;
                    }
                    else if (qqdr.ToDecimal("QTY_BREAK_6") <= inputQty)
                    {
                        unitPrice = qqdr.ToDecimal("UNIT_PRICE_6");
                        priceFound = true;
                        break;
                    }
                    else if (qqdr.ToDecimal("QTY_BREAK_5") <= inputQty)
                    {
                        unitPrice = qqdr.ToDecimal("UNIT_PRICE_5");
                        priceFound = true;
                        break;
                    }
                    else if (qqdr.ToDecimal("QTY_BREAK_4") <= inputQty)
                    {
                        unitPrice = qqdr.ToDecimal("UNIT_PRICE_4");
                        priceFound = true;
                        break;
                    }
                    else if (qqdr.ToDecimal("QTY_BREAK_3") <= inputQty)
                    {
                        unitPrice = qqdr.ToDecimal("UNIT_PRICE_3");
                        priceFound = true;
                        break;
                    }
                    else if (qqdr.ToDecimal("QTY_BREAK_2") <= inputQty)
                    {
                        unitPrice = qqdr.ToDecimal("UNIT_PRICE_2");
                        priceFound = true;
                        break;
                    }
                    else if (qqdr.ToDecimal("QTY_BREAK_1") <= inputQty)
                    {
                        unitPrice = qqdr.ToDecimal("UNIT_PRICE_1");
                        priceFound = true;
                        break;
                    }

                    // No quantity break applies
                    break;
                }//select from discount_price
            }
        }


        // Final backup, we were unable to find any price in quantity break or 
        // discount custom prices then use the price define at the site level
        if (!priceFound)
        {
            // The site price, possibly scaled by the unit conversion above, is the fallback; it is
            // 0 only if the site row holds that.
            unitPrice = defaultUnitPrice;
        }

        DataRow dr;

        dr = (DataRow)outputTable.NewRow();
        dr["ENTRY_NO"] = entryNo;
        dr["PART_ID"] = partID;
        dr["SITE_ID"] = siteID;
        // The row is added before the price and quantity are set, so those two columns are written
        // on a row already in the table.
        outputTable.Rows.Add(dr);

        dr["UNIT_PRICE"] = unitPrice;
        // The quantity returned is the quantity requested, not the converted one.
        dr["QTY"] = inputQty;
        return;

    }//END SUB QuotePartUnitPrice


}
}
