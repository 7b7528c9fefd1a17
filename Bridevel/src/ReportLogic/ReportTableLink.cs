using System;
using System.ComponentModel;
using System.Text;

using Bridevel.Data;
using Bridevel.Math;

namespace Bridevel.ReportLogic
{
    /// <summary>
    /// Contains information about the relationship between tables when running an application report that is defined in XML.
    /// A report table link is used to perform master-detail reporting and also to limit the data loaded from a data source.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class ReportTableLink
    {
        private string parentTableName;
        private string childTableName;
        private string expression;
        private string sort;
        private bool outerJoin;

        /// <summary>
        /// Every property starts as null or false until the report definition sets it.
        /// </summary>
        public ReportTableLink()
        {
        }
        /// <summary>
        /// The name of the table that contains or owns the child table.
        /// </summary>
        public string ParentTableName
        {
            get
            {
                return this.parentTableName;
            }
            set
            {
                this.parentTableName = value;
            }
        }
        /// <summary>
        /// The name of the table that belongs to the parent table.
        /// </summary>
        public string ChildTableName
        {
            get
            {
                return this.childTableName;
            }
            set
            {
                this.childTableName = value;
            }
        }
        /// <summary>
        /// The filter expression to use for joining the child table to the parent table.
        /// </summary>
        public string Expression
        {
            get
            {
                return this.expression;
            }
            set
            {
                this.expression = value;
            }
        }
        /// <summary>
        /// The sort order for the table.
        /// </summary>
        public string Sort
        {
            get
            {
                return this.sort;
            }
            set
            {
                this.sort = value;
            }
        }
        /// <summary>
        /// Whether an outer JOIN will be used when running the data filter.
        /// </summary>
        public bool OuterJoin
        {
            get
            {
                return this.outerJoin;
            }
            set
            {
                this.outerJoin = value;
            }
        }

        /// <summary>
        /// Resolves tokens in a filter expression to create a data filter expression on the fly.
        /// </summary>
        /// <param name="parentRow">The row that will be used to resolve the parent tokens.</param>
        /// <param name="expression">The expression with tokens to resolve.</param>
        /// <returns>The resolved filter expression.</returns>
        public static string GetResolvedExpression(DataRow parentRow, string expression)
        {
            // A missing parent row or an empty expression yields null rather than an empty string,
            // so callers can tell that no filter applies.
            if (parentRow==null || expression==null || expression.Length==0)
            {
                return null;
            }

            StringBuilder tempExpression = new StringBuilder();

            Bridevel.Data.Lex lex = new Bridevel.Data.Lex(expression);
            string token = lex.Next();

            // Lex returns an empty string once the input is used up, which ends the loop.
            while (token.Length>0)
            {
                // Tokens are rejoined with single spaces, but no space is added before a comma, so
                // "a , b" comes back as "a, b".
                if (tempExpression.Length>0 && token != ",")
                {
                    tempExpression.Append(" ");
                }

                // Only tokens qualified with the parent row's own table name are replaced by
                // values. For a parent table "ORDERS", the token "ORDERS.ID" becomes that row's ID
                // value.
                string tableName = parentRow.Table.TableName;
                string[] items = token.Split('.');
                if (items.Length==2)
                {
                    if (items[0] == tableName)
                    {
                        object item = parentRow[items[1]];
                        // A null parent value has no sensible comparison, so the whole filter is
                        // replaced by an expression that is always false and the child gets no
                        // rows.
                        if (item==System.DBNull.Value)  // Force the expression to break such that no rows are found...
                            return "0 = 1";
                        // Strings are wrapped in single quotes and dates in # marks so the filter
                        // syntax reads them as literals; all other values use their ToString text.
                        if (item is string)
                            tempExpression.Append(DataTable.FormatExpression("'{0}'", new object[]{item}));
                        else if (item is DateTime)
                            tempExpression.Append(DataTable.FormatExpression("#{0}#", new object[]{item}));
                        else
                            tempExpression.Append(item.ToString());
                    }
                    else
                        tempExpression.Append(items[1]);
                }
                else
                    tempExpression.Append(token);
                token = lex.Next();
            }
            return tempExpression.ToString();
        }
    }
}
