using System.Diagnostics;

namespace HPVFDtest
{
	internal static class Module1
	{
		private static readonly Stopwatch watch = Stopwatch.StartNew();

		/// <summary>
		/// The milliseconds since the program started, which the point test uses to time its waits.
		/// </summary>
		public static double clock()
		{
			return Module1.watch.Elapsed.TotalMilliseconds;
		}
	}
}
