/*
 * Top-level JSON object of the local state file, where Alerts stays null when absent.
 */
namespace ZenleMex.Storage.LocalState.Json
{
    internal class Root
    {
        public Alerts Alerts { get; set; }
    }
}
