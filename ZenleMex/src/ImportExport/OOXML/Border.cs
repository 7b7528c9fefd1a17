/*
 * Describes one side of a cell border and writes it as a style-sheet XML element named by the
 * side's ElementAttribute. Value equality over side, style and color lets identical borders
 * compare equal and hash alike.
 */
using System.Xml;

namespace ZenleMex.ImportExport.OOXML
{
    public class Border : XElementWriter
    {
        public Border()
        {
            // Black is also the colour that Element leaves out, so a default border writes no
            // color child.
            Color = System.Drawing.Color.Black;
        }

        public BorderType BorderType { get; set; }

        public BorderStyles BorderStyle { get; set; }

        public System.Drawing.Color Color { get; set; }

        public Border Clone()
        {
            return new Border
            {
                BorderType = this.BorderType,
                BorderStyle = this.BorderStyle,
                Color = this.Color
            };
        }

        public override bool Equals(object obj)
        {
            Border b = obj as Border;
            if (b == null) return false;
            // System.Drawing.Color equality also compares whether a color is named, so Color.Black
            // does not equal Color.FromArgb(255, 0, 0, 0).
            return b.BorderType == BorderType && b.BorderStyle == BorderStyle && Color == b.Color;
        }

        public override int GetHashCode()
        {
            unchecked // Overflow is fine, just wrap
            {
                // Hashes the same three properties that Equals compares, so equal borders always
                // hash equal.
                int hash = 14;
                hash = hash * 7 + BorderType.GetHashCode();
                hash = hash * 7 + BorderStyle.GetHashCode();
                hash = hash * 7 + Color.GetHashCode();
                return hash;
            }
        }

        internal override string ParentNode { get { return "borders"; } }

        internal override System.Xml.Linq.XElement Element
        {
            get 
            { 
                var border = new System.Xml.Linq.XElement(Constants.MainXNamespace + BorderType.GetAttribute<ElementAttribute>().Name);
                // With style None the side is written as an empty element without a style
                // attribute.
                if (BorderStyle != BorderStyles.None)
                    border.Add(new System.Xml.Linq.XAttribute("style", BorderStyle.GetAttribute<ElementAttribute>().Name));

                // Only Color.Black is skipped; an unnamed ARGB black still writes an rgb color
                // child.
                if (Color != System.Drawing.Color.Black)
                    border.Add(new System.Xml.Linq.XElement(Constants.MainXNamespace + "color", new System.Xml.Linq.XAttribute("rgb", Utilities.GetColorInHex(Color))));
                return border;
            }
        }
    }
}
