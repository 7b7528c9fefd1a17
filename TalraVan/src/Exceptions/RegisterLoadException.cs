/*
 * Plain exception type, raised with or without a message text.
 */
using System;

namespace TalraVan.Exceptions
{
    public class RegisterLoadException : Exception
    {
        public RegisterLoadException() { }

        public RegisterLoadException(string message) : base(message) { }
    }
}
