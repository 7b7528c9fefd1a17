/*
 * Holds string constants for database table names, column names, one child relation name and
 * message names, so code can refer to them by symbol instead of by literal. Each constant's value
 * is spelled exactly like its own identifier. Because they are const, their values are compiled
 * into every assembly that uses them. A changed value therefore reaches the other Vmfg assemblies
 * only after those assemblies are rebuilt.
 */
namespace Bridevel.Vmfg.Shared
{
    /// <summary>Table names used by the Shared business objects.</summary>
    public static class TableNames
    {
        public const string BRIDEVEL_SYNC = "BRIDEVEL_SYNC";
        public const string TERMS = "TERMS";
        public const string TERMS_INST = "TERMS_INST";
        public const string TERRITORY = "TERRITORY";
        public const string UDF_LAYOUT = "UDF_LAYOUT";
        public const string UNITS = "UNITS";
    }

    /// <summary>Column names used by the Shared business objects.</summary>
    public static class ColumnNames
    {
        public const string ACTIVE_FLAG = "ACTIVE_FLAG";
        public const string CODE = "CODE";
        public const string CODE_DESC = "CODE_DESC";
        public const string CODE_NAME = "CODE_NAME";
        public const string DESCRIPTION = "DESCRIPTION";
        public const string DISC_DAYS = "DISC_DAYS";
        public const string DISC_PERCENT = "DISC_PERCENT";
        public const string DISC_TYPE = "DISC_TYPE";
        public const string END_OF_MONTH = "END_OF_MONTH";
        public const string FREIGHT_TERMS = "FREIGHT_TERMS";
        public const string ID = "ID";
        public const string INST_PERCENT = "INST_PERCENT";
        public const string NET_TYPE = "NET_TYPE";
        public const string PERIOD = "PERIOD";
        public const string PERIOD_TYPE = "PERIOD_TYPE";
        public const string READ_ONLY = "READ_ONLY";
        public const string SOA_REQD = "SOA_REQD";
        public const string STATUS = "STATUS";
        public const string UNIT_OF_MEASURE = "UNIT_OF_MEASURE";
        public const string VAT_ON_FIRST_INST = "VAT_ON_FIRST_INST";
    }

    /// <summary>Child relation names; AddChildTable names each relation after its child table.</summary>
    public static class ChildRelationNames
    {
        /// <summary>
        /// Defined through the table constant rather than as a literal, so the relation name can
        /// never drift from the child table's name if that constant changes.
        /// </summary>
        public const string TERMS_INST = TableNames.TERMS_INST;
    }

    /// <summary>Message names passed to UserException by the Shared business objects.</summary>
    public static class Errors
    {
        /// <summary>
        /// Each value is a message name passed along when an error is raised. Renaming one changes
        /// which message is looked up, not just a label in code.
        /// </summary>
        public const string GlobalFinInstalledSaveNotAllowed = "GlobalFinInstalledSaveNotAllowed";
        public const string Sync_CannotDeleteEvents = "Sync_CannotDeleteEvents";
        public const string TermsInstallmentPctMustBe100 = "TermsInstallmentPctMustBe100";
        public const string TermsNotFound = "TermsNotFound";
        public const string TermsNotInstallment = "TermsNotInstallment";
    }
}
