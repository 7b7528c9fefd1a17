/*
 * Business document that offers only load, a two-argument load and save, with its work done by
 * VmfgSyncBodDataDocument. The two-argument overload passes startRecord and maxRecords on as load
 * arguments, and VmfgSyncBodDataDocument.Load reads the first one as a mode switch.
 */
using System;
using Bridevel.Data;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Represents a business document class.
    /// </summary>
    [Serializable]
    internal class VmfgSyncBod : BusinessDocument
    {
        public VmfgSyncBod() { }
        public VmfgSyncBod(string databaseInstanceName) : base(databaseInstanceName) { }

        public override Type DataObjectType { get { return typeof(VmfgSyncBodDataDocument); } }
        public override Type ServicedComponentType { get { return typeof(VmfgSyncBodServicedComponent); } }

        public virtual void Load() { InvokeLoad(); }
        public virtual void Load(int startRecord, int maxRecords) { InvokeLoad(startRecord, maxRecords); }
        public virtual void Save() { InvokeSave(); }
    }
}
