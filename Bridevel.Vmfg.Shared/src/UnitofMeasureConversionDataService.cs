/*
 * Declares the CONVERT_UM input table and its CONVERT_UM_RESULT child, then turns each input row
 * into one result row during execution. For each row it reads the target unit's SCALE and searches
 * up to four places for a factor. It then applies the factor, rounds according to ROUND_TYPE and
 * appends ENTRY_NO, PART_ID, TO_UM, TO_QTY and FACTOR to the result table. Every lookup uses a
 * fresh NewQuery that is closed in a finally block.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
  public class UnitofMeasureConversionDataService : DataService
  {
    /// <summary>
    /// Used only to bracket each conversion between StartTimer and EndTimer.
    /// </summary>
    private Utility utility = new Utility();
    public UnitofMeasureConversionDataService()
    {
      // Declare the data service.
      TableDefinition main = DeclareService("SHARED", "CONVERT_UM", new string[] { "ENTRY_NO" });
      main.AddColumn("ENTRY_NO", typeof(Int32));
      main.AddColumn("PART_ID", typeof(string));
      main.AddColumn("FROM_QTY", typeof(decimal));
      main.AddColumn("FROM_UM", typeof(string));
      main.AddColumn("TO_UM", typeof(string));
      main.AddColumn("ROUND_TYPE", typeof(string));
      // Declare the child table to contain the output entry.
      TableDefinition child = main.AddChildTable("CONVERT_UM_RESULT", new string[] { "ENTRY_NO", "PART_ID", "TO_UM" });
      // The result key is built from values copied straight from the input row, so each converted
      // input row adds one result row.
      child.AddColumn("ENTRY_NO", typeof(Int32));
      child.AddColumn("TO_UM", typeof(string));
      child.AddColumn("TO_QTY", typeof(decimal));
      child.AddColumn("PART_ID", typeof(string));
      child.AddColumn("FACTOR", typeof(decimal));
    }
    protected override void OnBeforeExecute(Bridevel.Data.DataSet dataSet)
    {
      base.OnBeforeExecute(dataSet);
    }
    protected override void OnExecuteRow(string tableName, DataRow dataRow)
    {
      base.OnExecuteRow(tableName, dataRow);
      // Only CONVERT_UM rows are converted; rows of any other table, including CONVERT_UM_RESULT,
      // get only the base handling.
      switch (tableName)
      {
        case "CONVERT_UM":
          UnitofMeasureConversion(dataRow);
          break;
      }
    }
    protected override void OnAfterExecute(Bridevel.Data.DataSet dataSet)
    {
      base.OnAfterExecute(dataSet);
    }
    private void UnitofMeasureConversion(Bridevel.Data.DataRow dataRow)
    {
      utility.StartTimer();
      decimal toQtyRounded = 0;
      // toQtyCount holds the target unit's SCALE, the number of decimals kept.
      // conversionFactorIsFlipped records that the factor came from a reverse-direction entry and
      // must be divided by.
      int toQtyCount = 0;
      decimal conversionFactor = 0;
      decimal toQty = 0;
      bool useConversionFactor = true;
      bool conversionFound = false;
      bool conversionFactorIsFlipped = false;
      int entryNo = ((DataRow)dataRow).ToInt32("ENTRY_NO");
      decimal fromQty = ((DataRow)dataRow).ToDecimal("FROM_QTY");
      string partId = ((DataRow)dataRow).ToString("PART_ID");
      string fromUm = ((DataRow)dataRow).ToString("FROM_UM");
      string toUm = ((DataRow)dataRow).ToString("TO_UM");
      // Starting from fromQty means the quantity passes through unchanged whenever no factor is
      // applied.
      toQtyRounded = fromQty;
      // Equal units or an empty PART_ID skip every lookup, so the factor is 1 and TO_QTY equals
      // FROM_QTY in both cases.
      if (fromUm.Equals(toUm))
        useConversionFactor = false;
      if (partId.Length == 0)
        useConversionFactor = false;
      // The result table is taken from the input row's own DataSet, so results land beside their
      // inputs.
      Bridevel.Data.DataTable UoMConverted = (Bridevel.Data.DataTable)((DataRow)dataRow).Table.DataSet.Tables["CONVERT_UM_RESULT"];
      if (!useConversionFactor)
        conversionFactor = 1;
      else
      {
        // Get the scale.
        Query query = NewQuery();
        // The target unit must exist in VMFG.UNITS before any factor is searched; a missing unit
        // raises UnitOfMeasureNotFound.
        try
        {
          @query.Prepare(
            "select UNIT_OF_MEASURE, SCALE " +
            " from VMFG.UNITS where UNIT_OF_MEASURE = ? ");
          @query.Parameters[0] = toUm;
          @query.Execute();
          if (!@query.Read())
            throw new Bridevel.DataLogic.UserException(this, "UnitOfMeasureNotFound", toUm);
          toQtyCount = @query.ToInt32("SCALE");
        }
        finally { @query.Close(); }
        // Get conversion factor for the part and um combination.
        query = NewQuery();
        // Lookups run in a fixed order and stop at the first hit: part FROM_UM to TO_UM, then part
        // TO_UM to FROM_UM, then general FROM_UM to TO_UM, then general TO_UM to FROM_UM. A
        // part-specific entry therefore wins over a general one in either direction.
        try
        {
          @query.Prepare(
            "select CONVERSION_FACTOR from VMFG.PART_UNITS_CONV " +
            "where PART_ID = ? and FROM_UM = ? and TO_UM = ?");
          @query.Parameters[0] = partId;
          @query.Parameters[1] = fromUm;
          @query.Parameters[2] = toUm;
          @query.Execute();
          if (@query.Read())
          {
            conversionFactor = @query.ToDecimal("CONVERSION_FACTOR");
            conversionFound = true;
            conversionFactorIsFlipped = false;
          }
        }
        finally { @query.Close(); }
        if (!conversionFound)
        {
          // Check if the inverse conversion is defined for the part
          query = NewQuery();
          try
          {
            @query.Prepare(
              "select CONVERSION_FACTOR from VMFG.PART_UNITS_CONV " +
              "where PART_ID = ? and FROM_UM = ? and TO_UM = ?");
            @query.Parameters[0] = partId;
            // The units are swapped here, so a row stored in the opposite direction is used by
            // dividing instead of multiplying.
            @query.Parameters[1] = toUm;
            @query.Parameters[2] = fromUm;
            @query.Execute();
            if (@query.Read())
            {
              conversionFactor = @query.ToDecimal("CONVERSION_FACTOR");
              conversionFound = true;
              conversionFactorIsFlipped = true;
            }
          }
          finally { @query.Close(); }
          if (!conversionFound)
          {
            // Get conversion factor for the unit of measure.
            query = NewQuery();
            try
            {
              @query.Prepare(
                "select CONVERSION_FACTOR from VMFG.UNITS_CONVERSION " +
                "where  FROM_UM = ? and TO_UM = ?");
              @query.Parameters[0] = fromUm;
              @query.Parameters[1] = toUm;
              @query.Execute();
              if (@query.Read())
              {
                conversionFactor = @query.ToDecimal("CONVERSION_FACTOR");
                conversionFound = true;
                conversionFactorIsFlipped = false;
              }
            }
            finally { @query.Close(); }
            if (!conversionFound)
            {
              // Check if the inverse conversion is defined for the unit
              // of measure.
              query = NewQuery();
              try
              {
                @query.Prepare(
                  "select CONVERSION_FACTOR from VMFG.UNITS_CONVERSION " +
                  "where  FROM_UM = ? and TO_UM = ?");
                @query.Parameters[0] = toUm;
                @query.Parameters[1] = fromUm;
                @query.Execute();
                if (@query.Read())
                {
                  conversionFactor = @query.ToDecimal("CONVERSION_FACTOR");
                  conversionFound = true;
                  conversionFactorIsFlipped = true;
                }
              }
              finally { @query.Close(); }
            }
          }
        }
      }
      // If no conversion factor was found and an attempt was made to convert
      // to a new unit of measure, then throw an exception.
      if (!conversionFound && useConversionFactor)
        throw new Bridevel.DataLogic.UserException(this, "UMConversionFailed");
      // If the conversion factor is zero, then we cannot perform the conversion.
      if (conversionFactor == 0)
        throw new Bridevel.DataLogic.UserException(this, "UMConversionFailed");
      // Perform the conversion.
      if (useConversionFactor)
      {
        // Example: a part row from BOX to EA with factor 12, converting 30 EA to BOX, gives 30 /
        // 12 = 2.5. FACTOR is reported as 1 / 12, so it reads in the from-unit to to-unit
        // direction. The earlier zero check keeps both divisions from seeing a zero factor.
        if (conversionFactorIsFlipped)
        {
          toQty = (decimal)(fromQty / conversionFactor);
          conversionFactor = 1 / conversionFactor;
        }
        else
          toQty = (decimal)(fromQty * conversionFactor);
        // Round the result according to the rounding setting.
        if (dataRow.ToString("ROUND_TYPE") == "NONE")
          toQtyRounded = toQty;
        else
        {
          // Round the toQty to the number of decimals specified in the scale setting of
          // the target unit of measure.
          double roundingFactor = 1;
          // roundingFactor ends as 10 raised to the SCALE; a scale of 0 leaves it at 1, so the
          // result rounds to whole units.
          for (int index = 0; index < toQtyCount; index++)
            roundingFactor *= 10;
          // Scaling and truncating leaves exact values alone; the fraction test below decides the
          // rounding. Example with scale 2: 1.234 becomes 1.23 under REGULAR and
          // 1.24 under ROUND_UP.
          toQtyRounded = toQty;
          toQtyRounded *= (decimal)roundingFactor;
          // Comparing the truncated value to the scaled value shows whether any digits lie beyond
          // the scale.
          decimal integralToQtyRounded = Decimal.Truncate(toQtyRounded);
          // TRUNC keeps the truncated value. ROUND_UP adds one for any leftover fraction, while
          // REGULAR and any other ROUND_TYPE add one only when the fraction is at least .5.
          // Example with scale 2: 1.235 scales to 123.5, truncates to 123, then becomes 124 under
          // REGULAR, giving 1.24.
          if (dataRow.ToString("ROUND_TYPE") != "TRUNC" && integralToQtyRounded != toQtyRounded)
          {
            if (dataRow.ToString("ROUND_TYPE") == "ROUND_UP" || (toQtyRounded - integralToQtyRounded >= (decimal).5))
              integralToQtyRounded++;
          }
          // Dividing by the same factor puts the decimal point back, as in 124 / 100 = 1.24.
          toQtyRounded = (integralToQtyRounded / (decimal)roundingFactor);
        }
      }
      // Populate the output row.
      DataRow outputRow = (DataRow)UoMConverted.NewRow();
      // When no factor was used, TO_QTY is FROM_QTY without rounding and FACTOR is 1.
      outputRow["ENTRY_NO"] = entryNo;
      outputRow["PART_ID"] = partId;
      outputRow["TO_UM"] = toUm;
      outputRow["TO_QTY"] = toQtyRounded;
      outputRow["FACTOR"] = conversionFactor;
      UoMConverted.Rows.Add(outputRow);
      // This line is reached only when no exception was thrown above.
      utility.EndTimer("UnitOfMeasureConversion");
    }
  }
}
