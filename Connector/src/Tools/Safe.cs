using System;

namespace Connector.Tools
{
	public static class Safe
	{
		/// <summary>
		/// runs the action and ignores any exception it throws
		/// </summary>
		public static void Execute(Action action)
		{
			try
			{
				action?.Invoke();
			}
			catch
			{
			}
		}
	}
}
