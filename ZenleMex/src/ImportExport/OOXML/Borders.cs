/*
 * Groups the five sides of a cell border and writes them as one border element of the style sheet.
 * The constructors give every side the same style in black. Clone makes a deep copy so edits to
 * the copy leave the source unchanged. Element writes the sides in a fixed order and skips any
 * side set to null.
 */
namespace ZenleMex.ImportExport.OOXML
{
    public class Borders : XElementWriter
    {
        /// <summary>
        /// Style None makes every side write an empty element, giving a border with no visible
        /// lines.
        /// </summary>
        public Borders()
            : this(BorderStyles.None)
        {}

        public Borders(BorderStyles border)
        {
            Top = new Border { BorderType = BorderType.Top, BorderStyle = border, Color = System.Drawing.Color.Black };
            Bottom = new Border { BorderType = BorderType.Bottom, BorderStyle = border, Color = System.Drawing.Color.Black };
            Right = new Border { BorderType = BorderType.Right, BorderStyle = border, Color = System.Drawing.Color.Black };
            Left = new Border { BorderType = BorderType.Left, BorderStyle = border, Color = System.Drawing.Color.Black };
            Diagonal = new Border { BorderType = BorderType.Diagonal, BorderStyle = border, Color = System.Drawing.Color.Black };
        }

        public Border Top { get; set; }

        public Border Right { get; set; }

        public Border Bottom { get; set; }

        public Border Left { get; set; }

        public Border Diagonal { get; set; }

        public Borders Clone()
        {
            // The parameterless constructor first builds five default sides, and the clones then
            // replace them. A side set to null makes Clone throw NullReferenceException.
            return new Borders
            {
                Top = this.Top.Clone(),
                Right = this.Right.Clone(),
                Bottom = this.Bottom.Clone(),
                Left = this.Left.Clone(),
                Diagonal = this.Diagonal.Clone()
            };
        }

        internal override string ParentNode { get { return "borders"; } }

        internal override System.Xml.Linq.XElement Element
        {
            get 
            {
                var borders = new System.Xml.Linq.XElement(Constants.MainXNamespace + "border");
                // Left, right, top, bottom, diagonal follows the SpreadsheetML border element
                // sequence; a different order can make the file invalid.
                AddBorder(borders, Left);
                AddBorder(borders, Right);
                AddBorder(borders, Top);
                AddBorder(borders, Bottom);
                AddBorder(borders, Diagonal);
                return borders;
            }
        }

        private void AddBorder(System.Xml.Linq.XElement borders, Border side)
        {
            // Null sides are left out instead of writing an empty element.
            if (side != null)
            {
                borders.Add(side.Element);
            }
        }
    }
}
