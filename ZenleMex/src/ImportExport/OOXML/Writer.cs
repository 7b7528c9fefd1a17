/*
 * Base types for OOXML part writers. Each writer has an Index and a count flag, and element
 * writers add a parent node name, an XElement and overridable write hooks.
 */
using System;

using System.Xml;
using System.Xml.Linq;
using TalraVan.Utils;

namespace ZenleMex.ImportExport.OOXML
{   
    public abstract class Writer
    {
        public virtual int Index { get; set; }

        internal virtual bool HasCount => true;
    }

    public abstract class XElementWriter : Writer
    {
        protected XElementWriter()
        {
            // Index starts at -1 through the virtual setter, so an overriding setter runs before
            // the derived constructor.
            Index = -1;
        }

        internal abstract string ParentNode { get; }
        internal abstract XElement Element { get; }

        internal virtual bool Write(XmlWriter writer)
        {
            return false;
        }

        internal virtual void PostWrite(XmlWriter writer)
        {
        }

        internal virtual void PostProcess(XElement element)
        {
        }
    }
}
