/*
 * Business document for the VQ inbound entry. It names VQInboundBodDataDocument as its data object
 * and VQInboundBodServicedComponent as its serviced component. Its Load, Find, Exists and Save
 * calls go straight to the matching inherited Invoke methods.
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
    internal class VQInboundBod : BusinessDocument
    {
        public VQInboundBod() { }
        public VQInboundBod(string databaseInstanceName) : base(databaseInstanceName) { }

        public override Type DataObjectType { get { return typeof(VQInboundBodDataDocument); } }
        public override Type ServicedComponentType { get { return typeof(VQInboundBodServicedComponent); } }

        public virtual void Load() { InvokeLoad(); }
        public virtual void Find() { InvokeFind(); }
        public virtual bool Exists(string id) { return InvokeExists(id); }
        public virtual void Save() { InvokeSave(); }
    }
}
