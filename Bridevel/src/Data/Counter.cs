/*
 * Returns the seconds elapsed since the previous call, using one shared static tick count.
 */
namespace Bridevel.Data
{
  [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
  public class Counter
  {
		static int elapsedTime;

		static Counter()
		{
			// Primes the stored tick, so the first call measures from type initialization.
			GetElapsed();
		}

		public static double GetElapsed()
		{
			int lastElapsedTime = elapsedTime;
			elapsedTime = System.Environment.TickCount;

			return (elapsedTime - lastElapsedTime)/(double)1000;
		}
  }
}
