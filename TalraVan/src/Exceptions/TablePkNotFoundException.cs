/*
 * Exception type carrying no message or data of its own.
 */
using System;

namespace TalraVan.Exceptions
{
    public class TablePkNotFoundException : Exception
    {
        public TablePkNotFoundException() { }
    }
}
