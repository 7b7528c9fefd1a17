/*
 * Helpers for building SQL filter text: one doubles single quotes and turns null into an empty
 * string, the other joins conditions with AND.
 */
using System.Text;

namespace InfVx86Connector
{
    public static class Extensions
    {
        public static string ToSqlParam(this string param)
        {
            return param?.Replace("'", "''") ?? "";
        }

        public static StringBuilder AppendAndIfRequired(this StringBuilder query)
        {
            if (query.Length > 0)
            {
                query.Append(" AND ");
            }
            return query;
        }
    }
}
