using System;

namespace LFSRelax {
	// Converts LFS times between milliseconds and LFS's m.ss.hh text.
	static class timeConv {
		public static string LongToHMS(long ms) {
			string sign = ms < 0 ? "-" : "";
			long t = Math.Abs(ms);
			return String.Format("{0}{1}.{2:00}.{3:00}", sign, t / 60000, t / 1000 % 60, t / 10 % 100);
		}

		public static long HMSToLong(int m, int s, int h) {
			return m * 60000L + s * 1000L + h * 10L;
		}
	}
}
