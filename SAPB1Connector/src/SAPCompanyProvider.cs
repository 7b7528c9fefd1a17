/*
 * Holds the SAP Company object that one Process call uses and chooses the WHERE-builder variant
 * for the database type. SqlType defaults to 0, so the SQL builder is used unless it is set to
 * HANA.
 */
using System;

namespace SAPB1Connector
{
    public class SAPCompanyProvider
    {
        public SAPbobsCOM.Company Company { get; }

        public SAPSqlType SqlType { get; set; }


        public SAPCompanyProvider(SAPbobsCOM.Company company)
        {
            // A null company is rejected at construction, so Company is never null afterwards.
            Company = company ?? throw new ArgumentNullException(nameof(company));
        }

        public QueryBuilder CreateQueryBuilder()
        {
            if (SqlType == SAPSqlType.HANA)
            {
                return new HANADBQueryBuilder();
            }
            else
            {
                return new SQLDBQueryBuilder();
            }
        }
    }

    public enum SAPSqlType
    {
        SQL = 0,
        HANA = 1,
        /// <summary>
        /// Sql and Hana are aliases with the same values as SQL and HANA, so they select the same
        /// builder in CreateQueryBuilder.
        /// </summary>
        Sql = SQL,
        Hana = HANA,
    }

    /// <summary>
    /// Converted to operator text by QueryBuilder.GetOperation when QueryWhereBuilder writes a
    /// condition.
    /// </summary>
    public enum WhereOp
    {
        EQ = 0,
        LT = 1,
        GT = 2,
        LE = 3,
        GE = 4,
        NE = 5,
    }
}
