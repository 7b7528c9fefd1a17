/*
 * Collects the fonts, fills, borders, alignments, number formats and styles a workbook uses and
 * turns them into the SpreadsheetML styles part. The Add overloads deduplicate components into
 * hash sets, so equal objects share one stored instance, while named styles and cell styles are
 * kept in dictionaries keyed by name. Nothing is written to XML until FormatCells runs.
 * FormatCells appends each collection to the in-memory style document in a fixed order and gives
 * every written counted element a zero-based Index taken from its parent's running count
 * attribute. Save calls FormatCells, then creates the styles part, links it from the workbook part
 * and serializes the document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ZenleMex.ImportExport.OOXML
{
    public class Stylesheet
    {
        private readonly Package _package;
        /// <summary>
        /// Every style passed to AddStyle or created as a named style, in insertion order;
        /// FormatCells writes only those that reference at least one component.
        /// </summary>
        private readonly List<Style> _styles;
        private readonly Dictionary<string, NamedStyle> _namedStyles;
        /// <summary>
        /// Cell styles by key; AddCellStyle keeps the first style registered under a key and
        /// ignores later ones for that key.
        /// </summary>
        private readonly Dictionary<string, CellStyle> _cellStyles = new Dictionary<string, CellStyle>();
        private readonly HashSet<Alignment> _alignments;
        private readonly HashSet<Fill> _fills;
        private readonly HashSet<Font> _fonts;
        private readonly HashSet<NumberFormat> _numberFormats;
        private readonly HashSet<Borders> _borders;
        /// <summary>
        /// Styles already written by FormatCells, used to give equal styles the same Index.
        /// </summary>
        private readonly HashSet<Style> _uniqueStyles = new HashSet<Style>();
        /// <summary>
        /// In-memory styleSheet document built by CreateStylesheet and filled by FormatCells; Save
        /// serializes it.
        /// </summary>
        private XDocument _styleXml;

        internal Stylesheet(Package package)
        {
            // Save links the styles part from the workbook part, so the workbook part must already
            // exist in the package before this object is built.
            if (package == null || !package.PartExists(Constants.WorkbookUri))
                throw new Exception("Please add a workbook before instantiating Stylesheet");

            _package = package;
            _styles = new List<Style>();
            _namedStyles = new Dictionary<string, NamedStyle>();
            _fills = new HashSet<Fill>();
            _fonts = new HashSet<Font>();
            _borders = new HashSet<Borders>();
            _alignments = new HashSet<Alignment>();
            _numberFormats = new HashSet<NumberFormat>();

            // The skeleton must exist before anything is written to it; the default font, border
            // and Normal named style are then registered so they are present in every stylesheet
            // this produces.
            CreateStylesheet();
            Add(new Font());
            Add(new Borders());
            var normalStyle = CreateNamedStyle("Normal");
            // AddElement returns the stored instance when an equal Font is already in the set, so
            // the Normal style can end up pointing at the font added two lines earlier rather than
            // at this new object.
            normalStyle.Font = Add(new Font());
            AddCellStyle("Normal", normalStyle);
        }

        /// <summary>
        /// Each Add overload returns the instance callers should keep: null for null input, the
        /// stored equal object for a duplicate, otherwise the argument itself.
        /// </summary>
        public Alignment Add(Alignment alignment)
        {
            return AddElement(alignment, _alignments);
        }

        public Font Add(Font font)
        {
            return AddElement(font, _fonts);
        }

        public Fill Add(Fill fill)
        {
            return AddElement(fill, _fills);
        }

        public Borders Add(Borders borders)
        {
            return AddElement(borders, _borders);
        }

        public NumberFormat Add(NumberFormat numFmt)
        {
            return AddElement(numFmt, _numberFormats);
        }

        /// <summary>
        /// Null is ignored; duplicates are kept in the list and only collapsed at save time by
        /// AddUniqueStyle.
        /// </summary>
        public void AddStyle(Style style)
        {
            if (style == null)
                return;

            _styles.Add(style);
        }

        public CellStyle AddCellStyle(string key, Style style)
        {
            if (style == null)
                return null;

            CellStyle cellstyle;
            // An existing key wins: the stored CellStyle is returned even if it wraps a different
            // style than the one passed in.
            if (_cellStyles.TryGetValue(key, out cellstyle))
                return cellstyle;

            cellstyle = new CellStyle {Style = style};
            _cellStyles.Add(key, cellstyle);
            return cellstyle;
        }

        public Style CreateNamedStyle(string name)
        {
            return CreateStyle(name, new Style());
        }

        public Style CreateNamedStyle(string name, Style style)
        {
            // A null template throws from the Clone call before any name check runs.
            return CreateStyle(name, style.Clone());
        }

        public void Save()
        {
            // Indexes and XML elements are only produced here, so styles or components added after
            // Save are not in the part it writes.
            FormatCells();

            var stylePart = _package.CreatePart(Constants.StylesUri, "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml");
            var workbookPart = _package.GetPart(Constants.WorkbookUri);
            // The relationship type is the relationship namespace followed by /styles, which is
            // how the workbook part points at its styles part.
            workbookPart.CreateRelationship(Constants.StylesUri, Constants.RelationshipXNamespace.NamespaceName + "/styles");

            using (var stream = stylePart.GetStream(FileMode.Create, FileAccess.Write))
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { OmitXmlDeclaration = true }))
                _styleXml.WriteTo(writer);
        }

        /// <summary>
        /// Returns null for an unknown name; a null name makes the dictionary lookup throw
        /// ArgumentNullException.
        /// </summary>
        public Style GetStyleByName(string name)
        {
            NamedStyle namedStyle;
            return _namedStyles.TryGetValue(name, out namedStyle) ? namedStyle.Style : null;
        }

        /// <summary>
        /// Appends one component's element under its parent collection node and, for counted
        /// collections, bumps the count attribute and stores the element's position as its Index.
        /// Example: the fills node starts at count 2 for the two built-in fills, so the first added
        /// Fill gets Index 2 and the count becomes 3.
        /// </summary>
        private void AddStyle<T>(T styleElement) where T : XElementWriter
        {
            var styleNode = _styleXml.Descendants(Constants.MainXNamespace + styleElement.ParentNode).FirstOrDefault()
                            ?? new XElement(Constants.MainXNamespace + styleElement.ParentNode);

            var element = styleElement.Element;
            styleNode.Add(element);

            if (styleElement.HasCount)
            {
                // A missing count attribute is treated as zero before incrementing.
                if (styleNode.Attribute("count") == null)
                    styleNode.Add(new XAttribute("count", "0"));

                var count = int.Parse(styleNode.Attribute("count").Value);
                count++;
                styleNode.Attribute("count").SetValue(count);

                styleElement.Index = count - 1;
                styleElement.PostProcess(element);
            }
        }

        /// <summary>
        /// Writes only the first of a set of equal styles; a later equal style is not written again
        /// but takes over the stored style's Index, so both refer to the same written element.
        /// </summary>
        private void AddUniqueStyle(Style style)
        {
            if (_uniqueStyles.Add(style))
            {
                AddStyle(style);
            }
            else
            {
                var st = _uniqueStyles.FirstOrDefault(s => s.Equals(style));
                if (st != null)
                    style.Index = st.Index;
            }
        }

        /// <summary>
        /// HashSet.Contains relies on the element's Equals and GetHashCode, and FirstOrDefault then
        /// fetches the instance already stored, so equal components collapse to one object and
        /// later share one Index.
        /// </summary>
        private T AddElement<T>(T element, HashSet<T> hashSet) where T : XElementWriter
        {
            if (element == null)
                return null;

            if (hashSet.Contains(element))
                return hashSet.FirstOrDefault(o => o.Equals(element));

            hashSet.Add(element);

            return element;
        }

        /// <summary>
        /// Every component collection is written, and so given its Index, before any style, cell
        /// style or named style is written.
        /// </summary>
        internal void FormatCells()
        {
            if (_numberFormats.Count > 0)
            {
                // Number formats that report IsGeneralFormat stay in the set but are not written.
                foreach (var format in _numberFormats.Where(format => !format.IsGeneralFormat()))
                    AddStyle(format);
            }

            if (_fonts.Count > 0)
            {
                foreach (var font in _fonts)
                    AddStyle(font);
            }

            if (_borders.Count > 0)
            {
                foreach (var borders in _borders)
                    AddStyle(borders);
            }

            if (_alignments.Count > 0)
            {
                foreach (var alignment in _alignments)
                    AddStyle(alignment);
            }

            if (_fills.Count > 0)
            {
                foreach (var fill in _fills)
                    AddStyle(fill);
            }

            if (_styles.Count > 0)
            {
                foreach (var style in _styles)
                {
                    // A style with no component is not written at all and keeps whatever Index it
                    // already had.
                    if (style.Borders != null || style.Fill != null || style.Font != null || style.NumberFormat != null || style.Alignment != null)
                    {
                        AddUniqueStyle(style);
                    }
                }
            }

            if (_cellStyles.Count > 0)
            {
                foreach (var cellStyle in _cellStyles)
                    AddStyle(cellStyle.Value);
            }

            if (_namedStyles.Count > 0)
            {
                foreach (var namedStyle in _namedStyles)
                    AddStyle(namedStyle.Value);
            }
        }

        /// <summary>
        /// Seeds every collection node with a zero count, except fills, which starts with the two
        /// built-in pattern fills (none and gray125) and a count of 2.
        /// </summary>
        private void CreateStylesheet()
        {
            _styleXml = new XDocument(
                            new XElement(Constants.MainXNamespace + "styleSheet",
                                    new XElement(Constants.MainXNamespace + "numFmts", new XAttribute("count", "0")),
                                    new XElement(Constants.MainXNamespace + "fonts", new XAttribute("count", "0")),
                                    new XElement(Constants.MainXNamespace + "fills",
                                                new XAttribute("count", "2"),
                                                new XElement(Constants.MainXNamespace + "fill",
                                                            new XElement(Constants.MainXNamespace + "patternFill",
                                                                        new XAttribute("patternType", "none"))
                                                ),
                                                new XElement(Constants.MainXNamespace + "fill",
                                                            new XElement(Constants.MainXNamespace + "patternFill",
                                                                        new XAttribute("patternType", "gray125"))
                                                )
                                    ),
                                    new XElement(Constants.MainXNamespace + "borders",
                                                 new XAttribute("count", "0")),
                                    new XElement(Constants.MainXNamespace + "cellStyleXfs",
                                                 new XAttribute("count", "0")),
                                    new XElement(Constants.MainXNamespace + "cellXfs",
                                                 new XAttribute("count", "0")),
                                    new XElement(Constants.MainXNamespace + "cellStyles",
                                                 new XAttribute("count", "0"))
                            )
                        );
        }

        /// <summary>
        /// The style joins _styles through the public AddStyle(Style) overload, which C# prefers
        /// over the generic one, so FormatCells later writes it with the other styles;
        /// Dictionary.Add then throws ArgumentException if the name is already taken.
        /// </summary>
        private Style CreateStyle(string name, Style style)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Name cannot be empty or null");

            AddStyle(style);

            _namedStyles.Add(name, new NamedStyle { Name = name, Style = style });
            return style;
        }
    }
}
