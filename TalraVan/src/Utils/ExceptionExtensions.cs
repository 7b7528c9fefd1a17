/*
 * Turns exceptions into readable text. An AggregateException is reduced to its first inner
 * exception, or to its inner messages joined by "; ". Any other exception gives its own message
 * followed by each nested InnerException message on a separate line.
 */
using System;
using System.Linq;

namespace TalraVan.Utils
{
	public static class ExceptionExtensions
	{
		public static Exception UnwrapIfAggregate(this Exception exception)
		{
			if (exception == null)
				throw new ArgumentNullException(nameof(exception));

			return exception is AggregateException ? exception.InnerException : exception;
		}

		public static string GetFullMessage(this Exception exception)
		{
			if (exception == null)
				throw new ArgumentNullException(nameof(exception));

			if (exception is AggregateException aex)
				return string.Join("; ", aex.InnerExceptions.Select(e => e.Message));

			return BuildMessageWithInnerException(exception);
		}

		private static string BuildMessageWithInnerException(Exception exception)
		{
			return exception.InnerException != null
				? $"{exception.Message}\r\n{BuildMessageWithInnerException(exception.InnerException)}"
				: exception.Message;
		}
	}
}
