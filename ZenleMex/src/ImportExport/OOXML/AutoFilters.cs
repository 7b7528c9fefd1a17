/*
 * Produces a worksheet autoFilter element whose ref attribute is Reference, or null when Reference
 * is blank.
 */
using System.Xml.Linq;

namespace ZenleMex.ImportExport.OOXML
{
    internal class AutoFilters : XElementWriter
    {
        public string Reference { get; set; }

        internal override string ParentNode { get { return "worksheet"; } }

        internal override XElement Element
        {
            get
            {
                return !string.IsNullOrWhiteSpace(Reference) ? new XElement(Constants.MainXNamespace + "autoFilter", new XAttribute("ref", Reference)) : null;
            }
        }
    }
}
