/*
 * Attribute that carries an XML element name, read from enum members when writing elements.
 */
using System;

namespace ZenleMex.ImportExport.OOXML
{
    public class ElementAttribute : Attribute
    {
        public string Name { get; set; }

        public ElementAttribute(string name)
        {
            Name = name;
        }
    }
}
