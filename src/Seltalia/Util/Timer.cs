/*
 * Measures time with the Windows high-resolution performance counter. A static constructor reads
 * the counter frequency once, and the static Milliseconds property converts the current count to
 * milliseconds. Each instance records the count at construction and reports the time passed since
 * its previous query.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace Seltalia.Util
{
    public class Timer
    {

        [DllImport("Kernel32.dll")]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool QueryPerformanceCounter(out long perfcount);

        [DllImport("Kernel32.dll")]
        [SuppressUnmanagedCodeSecurity]
        private static extern bool QueryPerformanceFrequency(out long freq);

        [StructLayout(LayoutKind.Sequential)]
        public struct FILETIME
        {
            public uint dwLowDateTime;
            public uint dwHighDateTime;
        }
        [DllImport("kernel32.dll")]
        public extern static void GetSystemTimeAsFileTime(out FILETIME lpSystemTimeAsFileTime);

		/// <summary>
		/// Counter ticks per second, shared by all instances and set once in the static
		/// constructor; it is the divisor of every conversion below.
		/// </summary>
		static long frequency;
		long first;
		long lastMs;
		
		static Timer()
		{
			QueryPerformanceFrequency(out frequency);
		}
		
		public static long Milliseconds
		{
			get
			{
				long count;
				QueryPerformanceCounter(out count);
				return count * 1000 / frequency;
			}
		}
		
		public Timer()
		{
            QueryPerformanceCounter(out first);
			lastMs = 0;
		}
		
		public long GetElapsed()
		{
			long now;
            QueryPerformanceCounter(out now);
            // Multiplying before dividing keeps precision below one tick. For example, with a
            // frequency of 10,000,000 and 25,000,000 ticks since construction, this gives 2500 ms.
            long curMs = 1000 * (now - first) / frequency;
			// The result is the time since the previous call; on the first call it is the time
			// since construction, because lastMs starts at 0.
			long elapsed = curMs - lastMs;
			lastMs = curMs;
			return elapsed;
		}

		public long GetElapsedMicroSeconds()
		{
			long now;
            QueryPerformanceCounter(out now);
            long curMicroSeconds = 1000000 * (now - first) / frequency;
			long elapsed = curMicroSeconds - lastMs;
			lastMs = curMicroSeconds;
			return elapsed;
		}
	}	
}
