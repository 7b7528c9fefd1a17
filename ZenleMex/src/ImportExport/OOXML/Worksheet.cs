/*
 * Holds one sheet's cells, columns, merged ranges, filter, page settings, hyperlinks and list
 * validations, and serializes them into its package part. Cells, MergedCells, Columns and
 * AutoFilter write their own XML, while SaveWriter streams the surrounding worksheet element with
 * an XmlWriter and calls them at fixed points in the element sequence. Only when hyperlinks were
 * appended does SaveWriter then write a separate relationships part holding their targets. The
 * Stylesheet and Strings are shared with the rest of the package and only held and exposed here.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ZenleMex.ImportExport.OOXML
{
    public class Worksheet
    {
        /// <summary>
        /// Static counter shared by all worksheets, so hyperlink Ids keep increasing across sheets
        /// instead of restarting at 1 for each sheet.
        /// </summary>
        private static int _hyperlinkId = 1;
        private readonly Stylesheet _styleSheet;

        private readonly PackagePart _worksheetPart;
        private readonly Strings _strings;
        /// <summary>
        /// Created on the first appended hyperlink; null means the sheet has none.
        /// </summary>
        private HashSet<Hyperlink> _hyperlinks;

        internal Worksheet(Stylesheet styleSheet, Strings strings, PackagePart worksheetPart)
        {
            _styleSheet = styleSheet;
            _worksheetPart = worksheetPart;
            _strings = strings;

            MergedCells = new MergedCells(this);
            Cells = new Cells(strings, this);
            AutoFilter = new AutoFilters();
            PageSetup = new PageSetup();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string RelationshipId { get; set; }
        public XDocument WorksheetXml { get; internal set; }
        public MergedCells MergedCells { get; set; }
        public PageSetup PageSetup { get; set; }
        public Cells Cells { get; internal set; }
        public Stylesheet Stylesheet => _styleSheet;
        public Strings Strings => _strings;
        public int FirstDataRow { get; set; }
        internal AutoFilters AutoFilter { get; set; }
        /// <summary>
        /// Not set by the constructor; null or an empty list means no extLst block is written.
        /// </summary>
        public List<DataValidation> DataValidations { get; set; }

        public void Save()
        {
            SaveWriter();
        }

        public void AutoFitColumns()
        {
            Cells.Columns.ColumnsList.ForEach(c =>
            {
            });
        }

        /// <summary>
        /// Updates the first column with this index, or appends a new one at the end of the list,
        /// so the list keeps insertion order rather than index order.
        /// </summary>
        public void SetColumnWidth(int index, double? width)
        {
            var column = Cells.Columns.ColumnsList.FirstOrDefault(c => c.Index == index);
            if (column == null)
            {
                column = new Column {Index = index, Width = width};
                Cells.Columns.ColumnsList.Add(column);
            }
            else
            {
                column.Width = width;
            }
        }

        public double GetColumnWidth(int index)
        {
            var column = Cells.Columns.ColumnsList.FirstOrDefault(c => c.Index == index);
            // A missing column and a column whose width is null both give 0.
            return column == null ? 0 : column.Width.GetValueOrDefault();
        }

        public void ImportDataTable(DataTable table, string startFromReference, bool includeColumnNames)
        {
            if (table == null)
                throw new ArgumentNullException(nameof(table));

            // The reference is checked before any existing content is cleared.
            Utilities.ValidateReference(startFromReference);

            // Old cells, merged ranges and the filter range are dropped so nothing from a previous
            // import remains beside the new table.
            Cells.ClearCells();
            MergedCells.Cells.Clear();
            AutoFilter.Reference = string.Empty;

            Cells.ImportDataTable(table, startFromReference, includeColumnNames);
        }

        internal void AppendHyperlink(Uri uri, string reference)
        {
            // Links are treated as external targets unless a mode is given.
            AppendHyperlink(uri, reference, TargetMode.External);
        }

        internal void AppendHyperlink(Uri uri, string reference, TargetMode targetMode)
        {
            if (_hyperlinks == null)
                _hyperlinks = new HashSet<Hyperlink>();

            // Each call adds a new entry with a fresh Id; the Uri is stored as OriginalString, so
            // a null uri throws here.
            _hyperlinks.Add(new Hyperlink
                            {
                                Id = _hyperlinkId++,
                                Reference = reference,
                                Uri = uri.OriginalString,
                                TargetMode = targetMode
                            });
        }

        /// <summary>
        /// Writes the worksheet part, then its hyperlink relationships. The SpreadsheetML schema
        /// fixes the order of the worksheet's children (sheetPr, dimension, sheetViews,
        /// sheetFormatPr, cols, cell data, autoFilter, mergeCells, hyperlinks, pageSetup,
        /// headerFooter, extLst), so new output has to be slotted into the matching place.
        /// </summary>
        private void SaveWriter()
        {
            // Computed once so the sheet body and the relationships part agree on whether
            // hyperlinks exist.
            var hyperlinkNeeded = _hyperlinks != null && _hyperlinks.Count > 0;
            using (var stream = _worksheetPart.GetStream(FileMode.Create, FileAccess.Write))
            {
                using (var writer = XmlWriter.Create(stream))
                {
                    writer.WriteStartElement("worksheet", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");

                    // Declares the r prefix on the root so later attributes such as the hyperlink
                    // r:id resolve to the relationships namespace.
                    writer.WriteAttributeString("xmlns", "r", null, "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
                    
                    writer.WriteStartElement("sheetPr", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
                    writer.WriteStartElement("pageSetUpPr");
                    // The boolean is written as 1 or 0.
                    writer.WriteAttributeString("fitToPage", (PageSetup.FitToPage ? 1 : 0).ToString(CultureInfo.InvariantCulture));
                    writer.WriteEndElement(); // pageSetUpPr
                    writer.WriteEndElement(); // sheetPr
                    
                    // The dimension is only written when both columns and rows exist.
                    if (Cells.Columns.ColumnsList.Count > 0 && Cells.Rows.Count > 0)
                    {
                        var lastColumn = Cells.Columns.ColumnsList[Cells.Columns.ColumnsList.Count - 1];
                        var lastRow = Cells.Rows[Cells.Rows.Count - 1];
                        // Spans from A1 to the reference built from the last row's Reference and
                        // the last entry of ColumnsList, which is the column added last rather
                        // than the one with the highest index.
                        var dimRef = string.Format("A1:{0}", Utilities.BuildReference(lastRow.Reference, lastColumn.Index));

                        writer.WriteStartElement("dimension");
                        writer.WriteAttributeString("ref", dimRef);
                        writer.WriteEndElement();
                    }

                    writer.WriteStartElement("sheetViews");
                    writer.WriteStartElement("sheetView");
                    writer.WriteAttributeString("workbookViewId", "0");

                    // Freezes the rows above the first data row. Example: FirstDataRow 3 gives
                    // ySplit 2 and topLeftCell A3, so rows 1 and 2 stay visible while scrolling; a
                    // value of 0 or less writes an unfrozen view.
                    if (FirstDataRow > 0)
                    {
                    writer.WriteStartElement("pane");
                    writer.WriteAttributeString("ySplit", (FirstDataRow - 1).ToString(CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("topLeftCell", string.Format("A{0}", FirstDataRow));
                    writer.WriteAttributeString("state", "frozen");
                    writer.WriteAttributeString("activePane", "bottomLeft");
                    writer.WriteEndElement();

                    writer.WriteStartElement("selection");
                    writer.WriteAttributeString("pane", "bottomLeft");
                    writer.WriteAttributeString("activeCell", "A1");
                    writer.WriteAttributeString("sqref", "A1");
                    writer.WriteEndElement();
                    }

                    // Closes sheetView and sheetViews.
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteStartElement("sheetFormatPr");
                    writer.WriteAttributeString("defaultRowHeight", "15");
                    writer.WriteEndElement();
                    
                    // The cols element is omitted when no column has been configured.
                    if (Cells.Columns.ColumnsList.Count > 0)
                    {
                        Cells.Columns.Write(writer);
                    }

                    Cells.Write(writer);
                    // Cells and AutoFilter are always asked to write, whatever they hold.
                    AutoFilter.Write(writer);

                    if (MergedCells.Cells.Count > 0)
                    {
                        MergedCells.Write(writer);
                    }

                    if (hyperlinkNeeded)
                    {
                        writer.WriteStartElement("hyperlinks");
                        foreach (var hyperlink in _hyperlinks)
                        {
                            writer.WriteStartElement("hyperlink");
                            writer.WriteAttributeString("ref", hyperlink.Reference);
                            // The r:id comes from Sid, and the rels part written below is built
                            // from the same hyperlink objects.
                            writer.WriteAttributeString("r", "id", null, hyperlink.Sid);
                            writer.WriteEndElement();
                        }

                        writer.WriteEndElement();
                    }

                    writer.WriteStartElement("pageSetup", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
                    // Orientation text comes from the ElementAttribute on the enum value; paper
                    // size is the enum's integer value.
                    writer.WriteAttributeString("orientation", PageSetup.Orientation.GetAttribute<ElementAttribute>().Name);
                    writer.WriteAttributeString("paperSize", ((int)PageSetup.PaperSize).ToString(CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                    writer.WriteStartElement("headerFooter", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
                    writer.WriteEndElement();

                    if (DataValidations?.Count > 0)
                        WriteValidations(writer);

                    writer.WriteEndElement();
                }
            }

            if (!hyperlinkNeeded)
                return;

            // By the package naming convention this rels part belongs to
            // /xl/worksheets/sheet{Id}.xml, so Id must match the number in this sheet's part name
            // or the links are not tied to it.
            var path = string.Format("/xl/worksheets/_rels/sheet{0}.xml.rels", Id);
            var pp = _worksheetPart.Package.CreatePart(path, "application/vnd.openxmlformats-package.relationships+xml");
            using (var relsStream = pp.GetStream(FileMode.Create, FileAccess.Write))
            {
                using (var relsWriter = XmlWriter.Create(relsStream))
                {
                    relsWriter.WriteStartElement("Relationships", "http://schemas.openxmlformats.org/package/2006/relationships");

                    foreach (var hyperlink in _hyperlinks)
                    {
                        hyperlink.Write(relsWriter);
                    }

                    relsWriter.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Validations go inside the x14 extension list rather than the base dataValidations
        /// element; count is the number of entries in DataValidations.
        /// </summary>
        private void WriteValidations(XmlWriter writer)
        {
            writer.WriteStartElement("extLst");
            writer.WriteStartElement("ext");
            writer.WriteAttributeString("xmlns", "x14", null, @"http://schemas.microsoft.com/office/spreadsheetml/2009/9/main");
            writer.WriteAttributeString("uri", @"{CCE6A557-97BC-4b89-ADB6-D9C93CAAB3DF}");
            writer.WriteStartElement("x14", "dataValidations", @"http://schemas.microsoft.com/office/spreadsheetml/2009/9/main");
            writer.WriteAttributeString("xmlns", "xm", null, @"http://schemas.microsoft.com/office/excel/2006/main");
            writer.WriteAttributeString("count", DataValidations.Count.ToString());
            foreach (var dataValidation in DataValidations)
                WriteValidation(writer, dataValidation);

            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        
        /// <summary>
        /// Writes one list validation: formula1 points at a source range on the named sheet using
        /// absolute references, and sqref gives the cells the list applies to.
        /// </summary>
        private void WriteValidation(XmlWriter writer, DataValidation dataValidation)
        {
            writer.WriteStartElement("x14", "dataValidation", @"http://schemas.microsoft.com/office/spreadsheetml/2009/9/main");
            writer.WriteAttributeString("type", "list");
            writer.WriteAttributeString("allowBlank", 1.ToString());
            writer.WriteAttributeString("showInputMessage", 1.ToString());
            writer.WriteAttributeString("showErrorMessage", 1.ToString());
            writer.WriteStartElement("x14", "formula1", @"http://schemas.microsoft.com/office/spreadsheetml/2009/9/main");
            
            writer.WriteStartElement("xm", "f", @"http://schemas.microsoft.com/office/excel/2006/main");
            // Example: RangeSheetName Lists, RangeColumn B and indexes 2 and 10 give
            // Lists!$B$2:$B$10.
            var rangeFormula = $"{dataValidation.RangeSheetName}!${dataValidation.RangeColumn}${dataValidation.RangeStartIndex}" +
                $":${dataValidation.RangeColumn}${dataValidation.RangeEndIndex}";
            writer.WriteString(rangeFormula);
            writer.WriteEndElement();
            
            writer.WriteEndElement();
            writer.WriteStartElement("xm", "sqref", @"http://schemas.microsoft.com/office/excel/2006/main");

            var singleCellRangeFormula = $"{dataValidation.DataColumn}{dataValidation.DataStartIndex}";
            var multiCellRangeFormula = $"{dataValidation.DataColumn}{dataValidation.DataStartIndex}" +
                $":{dataValidation.DataColumn}{dataValidation.DataEndIndex}";
            // Example: DataColumn C from 5 to 5 gives C5; from 5 to 20 it gives C5:C20.
            var finalFormula = (dataValidation.DataStartIndex == dataValidation.DataEndIndex) ? singleCellRangeFormula : multiCellRangeFormula;
            writer.WriteString(finalFormula);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
    }
}
