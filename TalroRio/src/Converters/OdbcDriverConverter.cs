/*
 * Converts OdbcDriver values to their description text for display, and maps a description back to
 * the enum member. Input that is not an OdbcDriver converts to an empty string.
 */
using System;
using System.Data.Odbc;
using System.Windows.Data;
using TalraVan.Odbc;
using TalraVan.Utils;

namespace TalroRio.Converters
{
    internal class OdbcDriverConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            if (!(value is OdbcDriver))
                return "";
            return ((OdbcDriver)value).GetDescription();
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            var identificator = value.ToString();
            // Returns the first member whose description matches exactly; no match throws, and a
            // null value throws at ToString.
            foreach (OdbcDriver item in Enum.GetValues(typeof(OdbcDriver)))
            {
                if (item.GetDescription() == identificator)
                    return item;
            }
            throw new Exception("invalid OdbcDriver value");
        }
    }
}
