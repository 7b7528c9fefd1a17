/*
 * Creates the workbook part with an empty bookViews and sheets skeleton, registers it as the
 * package's main document, and keeps the part and its XML in static members shared by every
 * instance.
 */
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace ZenleMex.ImportExport.OOXML
{
    public class Workbook
    {
        /// <summary>
        /// Static, so each new Workbook replaces the part seen by all code that reads it.
        /// </summary>
        private static PackagePart _workbookPart;

        internal Workbook(Package package)
        {
            AddWorkbook(package);
        }

        public static XDocument WorkbookXml { get; private set; }

        private void AddWorkbook(Package package)
        {
            _workbookPart = package.CreatePart(Constants.WorkbookUri, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml");

            // When CreatePart returns null, no relationship is added and WorkbookXml keeps its
            // previous value.
            if (_workbookPart == null)
                return;

            package.CreateRelationship(Constants.WorkbookUri, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");

            using (var stream = _workbookPart.GetStream(FileMode.Create, FileAccess.Write))
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                var workBook = new XElement(Constants.MainXNamespace + "workbook",
                                 new XAttribute(XNamespace.Xmlns + "r", Constants.RelationshipXNamespace.NamespaceName),
                                 new XElement(Constants.MainXNamespace + "bookViews",
                                              new XElement(Constants.MainXNamespace + "workbookView")
                                 )
                                 , new XElement(Constants.MainXNamespace + "sheets")
                               );
                // The document is serialized once here; later edits to WorkbookXml reach the part
                // only if it is written again.
                WorkbookXml = new XDocument(workBook);
                WorkbookXml.WriteTo(writer);
            }
        }
    }
}
