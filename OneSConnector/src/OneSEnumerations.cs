/*
 * Turns a name into an enumeration value by reading the metadata list reached through
 * ПустаяСсылка, then passing the matching position to the enumeration's own Получить.
 * FindEnumerationByName uses Найти and falls back to the empty reference when nothing matches.
 * GetEnumerationByNameOrSynonym scans every entry by Имя or Синоним and throws when none match.
 */
using System;

namespace OneSConnector
{
    internal static class OneSEnumerations
    {
        public static dynamic FindEnumerationByName(dynamic enumeration, string name)
        {
            dynamic enumerations = enumeration.ПустаяСсылка().Метаданные().ЗначенияПеречисления;
            try
            {
                dynamic found = enumerations.Найти(name);
                // A null result from Найти gives ПустаяСсылка instead of an error.
                if (found == null)
                    return enumeration.ПустаяСсылка();

                try
                {
                    // The metadata index is reused on the enumeration, so both must share the same
                    // order.
                    dynamic index = enumerations.Индекс(found);
                    try
                    {
                        return enumeration.Получить(index);
                    }
                    finally
                    {
                        index = null;
                    }
                }
                finally
                {
                    found = null;
                }
            }
            finally
            {
                // Each finally clears its local, even when a call throws.
                enumerations = null;
            }
        }

        public static dynamic GetEnumerationByNameOrSynonym(dynamic enumeration, string name)
        {
            // Null, empty or whitespace names return ПустаяСсылка before any metadata is read.
            if (string.IsNullOrWhiteSpace(name))
                return enumeration.ПустаяСсылка();

            dynamic enumerations = enumeration.ПустаяСсылка().Метаданные().ЗначенияПеречисления;
            dynamic count = enumerations.Количество();

            for (int i = 0; i < count; i++)
            {
                dynamic value = enumerations.Получить(i);

                // Ordinal ignore-case, so "active" matches "ACTIVE"; the lowest index wins.
                if (string.Equals(value.Имя, name, StringComparison.OrdinalIgnoreCase) || string.Equals(value.Синоним, name, StringComparison.OrdinalIgnoreCase))
                    return enumeration.Получить(i);
            }

            throw new Exception("Не найдено значение '" + name + "'.");
        }
    }
}
