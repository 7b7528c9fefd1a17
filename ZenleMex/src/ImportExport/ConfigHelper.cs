namespace ZenleMex.ImportExport
{
    internal static class ConfigHelper
    {
        /// <summary>
        /// Table name of the header (main template) mappings: they carry an empty Table, items carry "Item".
        /// </summary>
        public const string MainTemplateTitle = "";
    }
}
