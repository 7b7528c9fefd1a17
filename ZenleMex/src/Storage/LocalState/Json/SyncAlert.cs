/*
 * One stored pairing of a sync id string with its alert task id.
 */
namespace ZenleMex.Storage.LocalState.Json
{
    internal class SyncAlert
    {
        public string SyncId { get; set; }
        public int AlertTaskId { get; set; }
    }
}
