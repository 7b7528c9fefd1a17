/*
 * Internal data holder with three string properties and one DateTime property, no logic.
 */
using System;

namespace OneSConnector
{
    class LegalAddressRow
    {
        public string Presentation { get; set; }

        public string Value { get; set; }

        public string FieldValues { get; set; }

        /// <summary>
        /// Holds DateTime.MinValue until assigned.
        /// </summary>
        public DateTime ValidFrom { get; set; }
    }
}
