/*
 * Holds one driver's live race state and the arithmetic on it. UpdateState, fed each position
 * sample, adds straight-line distance, records the first time each node is reached per lap, and
 * times a run between two speeds. updateSplit and updateLap turn split and lap times in
 * milliseconds into sector times and differences against the session bests and the personal bests.
 * updateSaved loads stored bests; raz, raznode and clearSessionInfo reset lap and session data.
 */
using System;

namespace LFSRelax {
	// When a car first reached a node on a lap.
	class infoNodeTime {
		public int lap;
		public long Time;
	}

	// One connection and its car: times, bests, distance, fuel and acceleration.
	class infoPlayer {
		const long noTime = 3600000; // LFS's 60.00.00

		public string userName = "";
		public string nickName = "";
		public string CName = "";
		public int PLID = 0;
		public int position = 0;
		public int lapDone = 0;
		public long PermLtime = 0;
		public long Ltime = 0;
		public long[] split = new long[3];
		public double avgSpeed = 0;
		public long[] infoSessBestSplitDiff = new long[3];
		public long infoSessBestSplitDiffLast = 0;
		public long[] infoPBSplit = new long[3];
		public long infoPBLTime = 0;
		public bool newPBBestSplit = false;
		public long PBLap = 0;
		public long[] PBSplit = new long[3];
		public double totDistMeter = 0;
		public double old_X = 0;
		public double old_Y = 0;
		public double old_Z = 0;
		public int oldNode = 0;
		/// <summary>
		/// Indexed directly by the 16-bit node number.
		/// </summary>
		public infoNodeTime[] nodeTime = new infoNodeTime[65535];
		public float currFuel = 0;
		public float usedFuel = 0;
		/// <summary>
		/// Stays -1 until the first lap end, so no used fuel is computed for that lap.
		/// </summary>
		public float lastLapFuel = -1;
		public bool reserveFuel = false;
		public bool forceFuelNotify = false;
		public bool forceLastLapFuel = false;
		public TimeSpan accelerationTime = TimeSpan.Zero;
		public bool accelerationTimeValid = false;

		long[] sessBestSector = new long[3];
		long sessBestLast = 0;
		DateTime accStartInstant;
		bool accRunning = false;

		public void Rename(string nick) {
			nickName = nick;
		}

		public void UpdateState(double x, double y, double z, double speed, double heading, double direction, double angvel, int node, int position, int lap, double accStart, double accEnd) {
			DateTime now = DateTime.Now;
			this.position = position;
			// Skips the sample while the old position is still 0,0,0, so the jump from the origin
			// to the first position is not counted.
			if (old_X != 0 || old_Y != 0 || old_Z != 0) {
				totDistMeter += Math.Sqrt((x - old_X) * (x - old_X) + (y - old_Y) * (y - old_Y) + (z - old_Z) * (z - old_Z));
			}
			old_X = x;
			old_Y = y;
			old_Z = z;
			if (nodeTime[node] == null || nodeTime[node].lap != lap) {
				// Ticks / 10000 gives milliseconds. Only the first arrival on a lap is kept, and a
				// later lap overwrites it.
				nodeTime[node] = new infoNodeTime { lap = lap, Time = now.Ticks / 10000 };
			}
			// The start instant is reset on every sample at or below accStart. The time therefore
			// runs from the last such sample to the first one at or above accEnd.
			if (speed <= accStart) {
				accStartInstant = now;
				accRunning = true;
			} else if (accRunning && speed >= accEnd) {
				accelerationTime = now - accStartInstant;
				accelerationTimeValid = true;
				accRunning = false;
			}
		}

		public double getSpeed(bool isMph, double kmh) {
			// 1.609344 km to the mile: 160.9344 km/h gives 100.
			return isMph ? kmh / 1.609344 : kmh;
		}

		public void updateSplit(int split, long ms, string track) {
			int i = split - 1;
			bool valid = ms != noTime;
			this.split[i] = ms;
			// Splits count from the lap's start, and a sector is the difference from the previous
			// split. For example, splits of 30000 then 65000 ms make sector 2 last 35000 ms.
			long sector = i == 0 ? ms : ms - this.split[i - 1];
			// The difference is 0 while no best exists. It is taken before the best is updated, so
			// a new best shows as negative.
			infoSessBestSplitDiff[i] = sessBestSector[i] == 0 ? 0 : sector - sessBestSector[i];
			if (valid && (sessBestSector[i] == 0 || sector < sessBestSector[i])) {
				sessBestSector[i] = sector;
			}
			infoPBSplit[i] = PBSplit[i] == 0 ? 0 : ms - PBSplit[i];
			// A time equal to noTime is stored and compared but never becomes a best.
			newPBBestSplit = valid && (PBSplit[i] == 0 || ms < PBSplit[i]);
			if (newPBBestSplit) {
				PBSplit[i] = ms;
			}
		}

		public void updateLap(long ms, int lapsDone, bool isMph, string track) {
			bool valid = ms != noTime;
			long lastSplit = 0;
			Ltime = ms;
			PermLtime = ms;
			lapDone = lapsDone;
			// Takes the last nonzero split as the start of the final sector; with no splits, the
			// whole lap is that sector.
			foreach (long s in split) {
				if (s != 0) {
					lastSplit = s;
				}
			}
			long sector = ms - lastSplit;
			infoSessBestSplitDiffLast = sessBestLast == 0 ? 0 : sector - sessBestLast;
			if (valid && (sessBestLast == 0 || sector < sessBestLast)) {
				sessBestLast = sector;
			}
			infoPBLTime = PBLap == 0 ? 0 : ms - PBLap;
			if (valid && (PBLap == 0 || ms < PBLap)) {
				PBLap = ms;
			}
			// Kilometres divided by hours. A 3.307 km lap in 120000 ms gives 3.307 / (120000 /
			// 3600000) = 99.21 km/h; an unknown track gives 0.
			avgSpeed = getSpeed(isMph, wr.lenTrack(track) / (ms / 3600000.0));
			// Fuel used over a lap is the drop in currFuel since the previous lap end. It is
			// skipped while lastLapFuel is -1 or 0.
			if (lastLapFuel > 0) {
				usedFuel = lastLapFuel - currFuel;
			}
			lastLapFuel = currFuel;
		}

		public void updateSaved(LFS.PlayerStats stats) {
			PBLap = stats.bestLap;
			// Cloned so that later bests do not write into the stats object's array.
			PBSplit = (long[])stats.bestSplit.Clone();
			totDistMeter = stats.distance;
		}

		/// <summary>
		/// Clears lap data but keeps bests, distance, fuel and session bests; clearSessionInfo
		/// resets the session bests.
		/// </summary>
		public void raz() {
			split = new long[3];
			Ltime = 0;
			avgSpeed = 0;
			infoSessBestSplitDiff = new long[3];
			infoSessBestSplitDiffLast = 0;
			infoPBSplit = new long[3];
			infoPBLTime = 0;
			lapDone = 0;
			PermLtime = 0;
			position = 0;
			raznode();
		}

		public void raznode() {
			Array.Clear(nodeTime, 0, nodeTime.Length);
		}

		public void clearSessionInfo() {
			sessBestSector = new long[3];
			sessBestLast = 0;
		}
	}
}
