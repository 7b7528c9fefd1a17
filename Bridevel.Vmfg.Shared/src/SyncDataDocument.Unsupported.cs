/*
 * Fills in the remaining members of SyncDataDocument's data-document contract, so the partial
 * class is complete. Every member here throws NotImplementedException, leaving the other part of
 * the class to do all the work. A caller that reaches browsing, loading, finding, saving, workflow
 * or BOD members fails at run time, not at compile time.
 */
using System;
using System.IO;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// The IDataDocument members SyncDataDocument.cs leaves out. As in AlviRio's SyncDataDocument, sync
    /// records are only listed, added and deleted: the members below are not supported.
    /// </summary>
    internal partial class SyncDataDocument
    {
        public DataSet Browse(string databaseInstanceName, string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
        {
            throw new NotImplementedException();
        }

        public DataSet LoadByIdentity(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, string recordIdentity)
        {
            throw new NotImplementedException();
        }

        public DataSet Find(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Throws instead of returning false, so existence of a sync record cannot be probed
        /// through this member.
        /// </summary>
        public bool Exists(string databaseInstanceName, params object[] keyValues)
        {
            throw new NotImplementedException();
        }

        public DataSet Load(Stream stream, string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
        {
            throw new NotImplementedException();
        }

        public void Save(string databaseInstanceName, Stream stream, DataSet dataSet)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Both workflow members throw, so no workflow can be loaded for or saved against sync
        /// records.
        /// </summary>
        public string LoadWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity)
        {
            throw new NotImplementedException();
        }

        public void SaveWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity, string workflowData, bool active)
        {
            throw new NotImplementedException();
        }

        public void SaveBod(string databaseInstanceName, DataSet dataSet, SeldaDexAttribute[] bodAttributes)
        {
            throw new NotImplementedException();
        }
    }
}
