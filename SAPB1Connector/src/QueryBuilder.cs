/*
 * Assembles one SELECT statement as text through chained calls, each of which returns the same
 * builder. Select and OrderByDesc append in call order, Top and From overwrite, and Where can be
 * set only once, through a QueryWhereBuilder that is handed this instance. ToString emits the
 * clauses in fixed SQL order whatever order the calls came in. PrepareFieldName, GetOperation and
 * EscapeSQL are virtual, so a subclass can override them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace SAPB1Connector
{
    public class QueryBuilder
    {
        /// <summary>
        /// Holds names already passed through PrepareFieldName; when the list is empty, ToString
        /// emits "*".
        /// </summary>
        protected readonly List<string> selectFields = new List<string>();
        /// <summary>
        /// Each entry already carries the " DESC" suffix.
        /// </summary>
        protected readonly List<string> orderBy = new List<string>();
        protected int? selectTopCount;
        protected string fromTable;
        /// <summary>
        /// Once set by Where, a non-null value blocks any further Where call.
        /// </summary>
        protected string whereCondition;

        public QueryBuilder()
        {

        }

        /// <summary>
        /// An empty string is rejected as well as null, and both throw ArgumentNullException.
        /// </summary>
        public QueryBuilder Select(string field)
        {
            if (string.IsNullOrEmpty(field))
            {
                throw new ArgumentNullException(nameof(field));
            }

            selectFields.Add(PrepareFieldName(field));
            return this;
        }

        /// <summary>
        /// No range check is made, so 0 or a negative count is written as given; a later call
        /// replaces an earlier one.
        /// </summary>
        public QueryBuilder Top(int count)
        {
            selectTopCount = count;
            return this;
        }

        /// <summary>
        /// The table name does not pass through PrepareFieldName, and null removes the from clause.
        /// </summary>
        public QueryBuilder From(string table)
        {
            fromTable = table;
            return this;
        }

        public QueryBuilder OrderByDesc(string field)
        {
            if (string.IsNullOrEmpty(field))
            {
                throw new ArgumentNullException(nameof(field));
            }

            orderBy.Add(PrepareFieldName(field) + " DESC");
            return this;
        }

        /// <summary>
        /// The condition is whatever the where builder's ToString returns after the action runs. If
        /// the action throws, whereCondition stays null and Where can be called again.
        /// </summary>
        public QueryBuilder Where(Action<QueryWhereBuilder> action)
        {
            if (whereCondition != null)
            {
                throw new Exception("where condition is already specified");
            }

            var whereBuilder = new QueryWhereBuilder(this);
            action(whereBuilder);
            whereCondition = whereBuilder.ToString();
            return this;
        }

        /// <summary>
        /// For example, Top(1).Select("A").From("T").OrderByDesc("A") gives "select top 1 A from T
        /// order by A DESC ", where every clause ends with a space. With no calls at all the output
        /// is "select * ".
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();

            builder.Append("select ");

            // select
            if (selectTopCount != null)
            {
                builder.Append($"top {selectTopCount.Value} ");
            }

            builder.Append(selectFields.Any() ? string.Join(", ", selectFields) : "*").Append(" ");

            // from
            if (fromTable != null)
            {
                builder.Append("from ").Append(fromTable).Append(" ");
            }

            // where
            if (whereCondition != null)
            {
                builder.Append("where ").Append(whereCondition).Append(" ");
            }

            // order by
            if (orderBy.Any())
            {
                builder.Append("order by ").Append(string.Join(", ", orderBy)).Append(" ");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns the name unchanged; it is applied to Select and OrderByDesc fields only.
        /// </summary>
        public virtual string PrepareFieldName(string field)
        {
            return field;
        }

        /// <summary>
        /// Maps each WhereOp to its SQL comparison operator; any other value throws
        /// NotSupportedException.
        /// </summary>
        public virtual string GetOperation(WhereOp op)
        {
            switch (op)
            {
                case WhereOp.EQ: return "=";
                case WhereOp.LT: return "<";
                case WhereOp.GT: return ">";
                case WhereOp.LE: return "<=";
                case WhereOp.GE: return ">=";
                case WhereOp.NE: return "<>";
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Doubles single quotes so the text can sit inside a quoted SQL literal, e.g. it's becomes
        /// it''s; null returns null.
        /// </summary>
        public virtual string EscapeSQL(string text)
        {
            return text?.Replace("'", "''");
        }
    }
}
