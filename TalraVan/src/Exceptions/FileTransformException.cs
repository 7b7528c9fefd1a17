/*
 * Exception whose Reason repeats its message; the params overload runs string.Format on the
 * pattern and arguments twice, once for the base message and once for Reason.
 */
using System;

namespace TalraVan.Exceptions
{
    public class FileTransformException : Exception
    {
        public string Reason { get; private set; }
        public FileTransformException(string reason) : base(reason)
        {
            Reason = reason;
        }

        public FileTransformException(string format, params object[] obj) :
            base(string.Format(format, obj))
        {
            Reason = string.Format(format, obj);
        }
    }
}
