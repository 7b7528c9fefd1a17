/*
 * Extends the framework table so each row it creates is this library's DataRow, and its Select
 * methods return arrays typed for that class. Select copies the base results into a typed array,
 * and SelectRow returns the first match or null. The overloads taking parameters first pass the
 * filter through FormatExpression, which escapes string arguments and formats with the invariant
 * culture.
 */
using System;
using System.Data;
using System.Globalization;
using Bridevel.BusinessLogic;
namespace Bridevel.Data
{
[Serializable()]
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
public class DataTable : System.Data.DataTable
{
    public DataTable() : base()
    {
    }
    
    public DataTable(string tableName) : base(tableName)
    {
    }
    
    protected DataTable(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
    }
    
    /// <summary>
    /// When disposing, each column is disposed before the table itself.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            foreach (DataColumn dc in this.Columns)
            {
                dc.Dispose();
            }
        }
        base.Dispose(disposing);
    }
    
    protected override System.Data.DataRow NewRowFromBuilder(DataRowBuilder builder)
    {
        // Every row this table creates is a Bridevel.Data.DataRow, which is what makes the array
        // casts in the Select methods valid.
        return new DataRow(builder);
    }

	public new DataRow[] Select()
	{
		System.Data.DataRow[] rows = base.Select();
		// The base array is typed System.Data.DataRow[], so a direct cast would throw; copying
		// into a new DataRow[] casts each element instead.
		System.Array casted = Array.CreateInstance(typeof(DataRow), rows.Length);
		rows.CopyTo(casted, 0);
		return (DataRow[])casted;
	}
    public new DataRow[] Select(string filterExpression)
    {
        System.Data.DataRow[] rows = base.Select(filterExpression);
        System.Array casted = Array.CreateInstance(typeof(DataRow), rows.Length);
        rows.CopyTo(casted, 0);
		return (DataRow[])casted;
    }
    
    public new DataRow[] Select(string filterExpression, string sort)
    {
        System.Data.DataRow[] rows = base.Select(filterExpression, sort);
        System.Array casted = Array.CreateInstance(typeof(DataRow), rows.Length);
        rows.CopyTo(casted, 0);
        return (DataRow[])casted;
    }
    
    /// <summary>
    /// Has no new modifier, so a call with just two strings binds to the two-string overload above
    /// and is not formatted.
    /// </summary>
    public DataRow[] Select(string filterExpression, string sort, params object[] parameters)
    {
        System.Data.DataRow[] rows = base.Select(FormatExpression(filterExpression, parameters), sort);
        System.Array casted = Array.CreateInstance(typeof(DataRow), rows.Length);
        rows.CopyTo(casted, 0);
		return (DataRow[])casted;
    }
    
    public new DataRow[] Select(string filterExpression, string sort, System.Data.DataViewRowState recordStates)
    {
        System.Data.DataRow[] rows = base.Select(filterExpression, sort, recordStates);
        System.Array casted = Array.CreateInstance(typeof(DataRow), rows.Length);
        rows.CopyTo(casted, 0);
		return (DataRow[])casted;
    }

	/// <summary>
	/// Returns the first match or null; when a sort is given, the first row is taken after sorting.
	/// </summary>
	public DataRow SelectRow(string filterExpression)
	{
        System.Data.DataRow[] rows = base.Select(filterExpression);
        if ( rows.Length == 0 )
        {
            return null;
        }
        else
        {
            return (DataRow)rows[0];
        }
	}
    
    public DataRow SelectRow(string filterExpression, string sort)
    {
        System.Data.DataRow[] rows = base.Select(filterExpression, sort);
        if ( rows.Length == 0 )
        {
            return null;
        }
        else
        {
            return (DataRow)rows[0];
        }
    }
    
    public DataRow SelectRow(string filterExpression, string sort, params object[] parameters)
    {
        System.Data.DataRow[] rows = base.Select(FormatExpression(filterExpression, parameters), sort);
        if ( rows.Length == 0 )
        {
            return null;
        }
        else
        {
            return (DataRow)rows[0];
        }
    }
    
    public DataRow SelectRow(string filterExpression, string sort, System.Data.DataViewRowState recordStates)
    {
        System.Data.DataRow[] rows = base.Select(filterExpression, sort, recordStates);
        if ( rows.Length == 0 )
        {
            return null;
        }
        else
        {
            return (DataRow)rows[0];
        }
    }
    
    /// <summary>
    /// Single quotes in string arguments are doubled so they stay inside a quoted literal: ("Name =
    /// '{0}'", "a'b") gives Name = 'a''b'. Other values use the invariant culture, so 1.5 stays 1.5
    /// where a comma culture would give 1,5. Literal braces in the filter must be doubled, as in
    /// string.Format, and a null parameters array throws.
    /// </summary>
    public static string FormatExpression(string filterExpression, params object[] parameters)
    {
        if ( filterExpression == null )
		{
            return null;
		}

        object[] quotedParameters = new object[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            if (parameters[i] is string)
            {
                quotedParameters[i] = ((string)parameters[i]).Replace("'", "''");
            }
            else
            {
                quotedParameters[i] = parameters[i];
            }
        }
        return string.Format(CultureInfo.InvariantCulture, filterExpression, quotedParameters);
    }
}
}
