/*
 * A JobAbortException with no inner exception that also keeps the list of error strings passed to
 * it.
 */
using System.Collections.Generic;

namespace TalraVan.Exceptions
{
    public class JobAbortDetailedException : JobAbortException
    {
        private readonly List<string> _errors;

        public JobAbortDetailedException(string message, List<string> errors) : base(message, (System.Exception)null) { _errors = errors; }
    }
}
