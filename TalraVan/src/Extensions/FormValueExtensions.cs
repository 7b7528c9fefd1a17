/*
 * Gives bounds-checked access to a FormValue's CatalogItemValues array. Each method throws
 * ArgumentNullException for a null value and relies on ContainsCatalogValuesIndex for the range
 * check.
 */
using TalraVan.Models.LorlerexApi;
using System;

namespace TalraVan.Extensions
{
    public static class FormValueExtensions
    {
        public static bool HasCatalogValues(this FormValue value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            return value.ContainsCatalogValuesIndex(0);
        }

        public static bool ContainsCatalogValuesIndex(this FormValue value, int index)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            // A null array makes the lifted comparison false; with three values, index 2 passes
            // while index 3 or -1 fails.
            return index >= 0 && value.CatalogItemValues?.Length > index;
        }
        
        public static string TryGetCatalogValue(this FormValue value, int index)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            // A null result may also be a stored null element, so it does not prove the index is
            // out of range.
            return value.ContainsCatalogValuesIndex(index) ? value.CatalogItemValues[index] : null;
        }
        
        public static string GetCatalogColumnValue(this FormValue value, int index)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (!value.ContainsCatalogValuesIndex(index))
            {
                throw new Exception($"Failed to get column with index {index} from catalog " +
                                    $"with {value.CatalogItemValues?.Length ?? 0} columns.");
            }
            return value.CatalogItemValues[index];
        }
    }
}
