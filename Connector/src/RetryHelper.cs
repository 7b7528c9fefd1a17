using System;
using System.Threading;

namespace Connector
{
	public static class RetryHelper
	{
		const int DefaultAttempts = 3;

		static readonly TimeSpan DefaultDelay = TimeSpan.FromMilliseconds(200);

		/// <summary>
		/// Runs the action up to 3 times; the last failure is rethrown as it is, so callers can
		/// catch the original exception type.
		/// </summary>
		public static void DoWithRetry(Action action)
		{
			if (action is null)
				throw new ArgumentNullException(nameof(action));

			for (var attempt = 1; ; attempt++)
			{
				try
				{
					action();
					return;
				}
				catch when (attempt < DefaultAttempts)
				{
					Thread.Sleep(DefaultDelay);
				}
			}
		}
	}
}
