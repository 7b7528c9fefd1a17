/*
 * Exception whose Message is exactly the error text given to the constructor, in place of the base
 * message.
 */
using System;

namespace TalraVan.Models.Import
{
    public class InvalidConfigException : Exception
    {
        private readonly string _error;

        public InvalidConfigException(string error) => _error = error;

        public override string Message
        {
            get
            {
                return _error;
            }
        }
    }
}
