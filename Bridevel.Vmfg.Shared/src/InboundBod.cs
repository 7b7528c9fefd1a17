using System;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// The InboundBod object manages inbound business documents in the COR_INBOX_ENTRY table.
    /// </summary>
    [Serializable]
    internal class InboundBod : BusinessDocument
    {
        /// <summary>
        /// Parameterless constructor for serialization and for the default database instance.
        /// </summary>
        public InboundBod() {}

        /// <summary>
        /// Binds the document to the named database instance used by every later call.
        /// </summary>
        public InboundBod(string databaseInstanceName) : base(databaseInstanceName) {}

        /// <summary>
        /// The data document also carries the COR_INBOX_HEADERS child table.
        /// </summary>
        public override Type DataObjectType         { get { return typeof(InboundBodDataDocument); } }
        /// <summary>
        /// Must point at a component reporting the same data document type.
        /// </summary>
        public override Type ServicedComponentType { get { return typeof(InboundBodServicedComponent); } }

        /// <summary>
        /// Load the DataStore from the database.
        /// </summary>
        public virtual void Load()
        {
            // Loads with no key values.
            InvokeLoad();
        }

        /// <summary>
        /// Find rows in the COR_INBOX_ENTRY table.
        /// </summary>
        public virtual void Find()
        {
            // Finds with no key values.
            InvokeFind();
        }

        /// <summary>
        /// Determine if a row in the table already exists.
        /// </summary>
        /// <param name="id">Tests the existance of the InboundBod row with this value.</param>
        public virtual bool Exists(string id)
        {
            // The single value is matched against C_ID, the key declared for COR_INBOX_ENTRY.
            return InvokeExists(id);
        }

        /// <summary>
        /// Save the contents of the DataStore to the database.
        /// </summary>
        public virtual void Save()
        {
            // Saving runs the data document hooks, which hold the headers back and insert them
            // after the entry row.
            InvokeSave();
        }
    }
}
