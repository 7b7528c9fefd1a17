/*
 * Builds the text of an SQL WHERE clause by appending conditions to one StringBuilder; the owning
 * QueryBuilder supplies field quoting, operator text and string escaping. The And and AndNotNull
 * variants add "and " only when text is already present, so a chain can start with any of them.
 * For example, And("A", EQ, "x").And("B", GT, 5) gives the field-A condition, then "and", then the
 * field-B condition, with a trailing space after each. HANADBQueryBuilder differs from the SQL
 * variant only in wrapping field names in double quotes.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace SAPB1Connector
{
    public class QueryWhereBuilder
    {
        /// <summary>
        /// Provides field preparation, operator text and escaping, so the SQL and HANA builders
        /// yield different clause text.
        /// </summary>
        private readonly QueryBuilder builder;
        private readonly StringBuilder result;

        public QueryWhereBuilder(QueryBuilder builder)
        {
            this.builder = builder;
            this.result = new StringBuilder();
        }

        public QueryWhereBuilder Where(string field, WhereOp op, string value)
        {
            // String values go through EscapeSQL and are enclosed in single quotes; numeric
            // overloads append the value bare.
            result.Append(builder.PrepareFieldName(field) + " " + builder.GetOperation(op) + " '" + builder.EscapeSQL(value) + "' ");
            return this;
        }

        public QueryWhereBuilder Where(string field, WhereOp op, int value)
        {
            result.Append(builder.PrepareFieldName(field) + " " + builder.GetOperation(op) + " " + value+" ");
            return this;
        }

        public QueryWhereBuilder Where(string field, WhereOp op, decimal value)
        {
            // Invariant formatting keeps '.' as the decimal separator, so 1234.5 is written as
            // 1234.5 and never as 1234,5 under a culture such as de-DE.
            result.Append(builder.PrepareFieldName(field) + " " + builder.GetOperation(op) + " " + value.ToString(NumberFormatInfo.InvariantInfo) + " ");
            return this;
        }

        public QueryWhereBuilder And(string field, WhereOp op, string value)
        {
            // On an empty builder no "and" is written, so the first And in a chain acts like
            // Where.
            if (result.Length > 0)
                result.Append("and ");
            return Where(field, op, value);
        }

        public QueryWhereBuilder And(string field, WhereOp op, int value)
        {
            if (result.Length > 0)
                result.Append("and ");
            return Where(field, op, value);
        }

        public QueryWhereBuilder And(string field, WhereOp op, decimal value)
        {
            if (result.Length > 0)
                result.Append("and ");
            return Where(field, op, value);
        }

        public QueryWhereBuilder NotNull(string field)
        {
            // There is a trailing space here, as in Where. A condition chained after NotNull
            // therefore stays separate from "null".
            result.Append(builder.PrepareFieldName(field) + " is not null ");
            return this;
        }

        public QueryWhereBuilder AndNotNull(string field)
        {
             if (result.Length > 0)
                result.Append("and ");
            return NotNull(field);
        }

        public override string ToString()
        {
            // Returns the accumulated text as is, including the trailing space, or an empty string
            // when no condition was added.
            return result.ToString();
        }
    }

    public class SQLDBQueryBuilder : QueryBuilder { }

    public class HANADBQueryBuilder : QueryBuilder
    {
        public override string PrepareFieldName(string field)
        {
            // Wraps the name in double quotes, so DocNum becomes "DocNum"; the name itself is not
            // altered.
            return "\"" + field + "\"";
        }
    }
}
