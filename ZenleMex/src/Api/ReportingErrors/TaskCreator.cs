using TalraVan.Logging;
using System.Diagnostics;

namespace ZenleMex.Api.ReportingErrors
{
    public static class TaskCreator
    {
        /// <summary>
        /// Being async void, callers cannot await this or catch its exceptions; fileNames defaults
        /// to null.
        /// </summary>
        public static async void CreateTask(ApiCommunicator api, string[] fileNames = null)
        {
            try
            {
                 
            }
            catch (System.Exception e)
            {
                // Only the exception message is logged, at Information level.
                Logger.Log(e.Message, EventLogEntryType.Information);
            }
        } 
    }
}
