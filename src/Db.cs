/*
 * Keeps personal-best rows in memory and in a semicolon-separated text file. Load reads the whole
 * file and remembers its path. updateRow copies a player's bests and distance into the matching
 * row, adding one if none matches, then rewrites the whole file at that path, so Load must have
 * been called first. retreiveRow returns a stored row, or a fresh row with zero bests that is not
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LFSRelax;

namespace LFS {
	// One saved row: a user's personal bests and distance with a car on a track.
	class PlayerStats {
		public string user = "";
		public string car = "";
		public string track = "";
		public long bestLap = 0;
		public long[] bestSplit = new long[3];
		public double distance = 0;
	}

	// The personal bests file, a row a line: user;car;track;bestLap;split1;split2;split3;distance.
	class Db {
		string path;
		List<PlayerStats> rows = new List<PlayerStats>();

		/// <summary>
		/// A missing file or any malformed line makes Load return false. Malformed means too few
		/// fields or a number that does not parse. Rows parsed before the failing line stay in the
		/// list, and the path is kept either way.
		/// </summary>
		public bool Load(string path) {
			this.path = path;
			rows = new List<PlayerStats>();
			try {
				foreach (string line in File.ReadAllLines(path)) {
					string[] f = line.Split(';');
					PlayerStats row = new PlayerStats { user = f[0], car = f[1], track = f[2] };
					row.bestLap = long.Parse(f[3], CultureInfo.InvariantCulture);
					for (int i = 0; i < 3; i++) {
						row.bestSplit[i] = long.Parse(f[4 + i], CultureInfo.InvariantCulture);
					}
					row.distance = double.Parse(f[7], CultureInfo.InvariantCulture);
					rows.Add(row);
				}
			} catch (Exception) {
				return false;
			}
			return true;
		}

		PlayerStats find(string user, string car, string track) {
			foreach (PlayerStats row in rows) {
				// User names match regardless of case; car and track must match exactly.
				if (String.Equals(row.user, user, StringComparison.OrdinalIgnoreCase) && row.car == car && row.track == track) {
					return row;
				}
			}
			return null;
		}

		public PlayerStats retreiveRow(string user, string car, string track) {
			PlayerStats row = find(user, car, track);
			// The new row is not added to rows, so nothing is saved for it; updateRow finds or
			// creates its own row.
			if (row == null) {
				row = new PlayerStats { user = user, car = car, track = track };
			}
			return row;
		}

		public void updateRow(infoPlayer player, string track) {
			PlayerStats row = find(player.userName, player.CName, track);
			if (row == null) {
				row = new PlayerStats { user = player.userName, car = player.CName, track = track };
				rows.Add(row);
			}
			row.bestLap = player.PBLap;
			// Cloned so that later changes to the player's array do not reach the stored row.
			row.bestSplit = (long[])player.PBSplit.Clone();
			row.distance = player.totDistMeter;

			List<string> lines = new List<string>();
			foreach (PlayerStats r in rows) {
				// Fields are written in the order Load reads them, with invariant culture. The "R"
				// format lets the distance parse back to the same double.
				lines.Add(String.Join(";", new string[] {
					r.user, r.car, r.track,
					r.bestLap.ToString(CultureInfo.InvariantCulture),
					r.bestSplit[0].ToString(CultureInfo.InvariantCulture),
					r.bestSplit[1].ToString(CultureInfo.InvariantCulture),
					r.bestSplit[2].ToString(CultureInfo.InvariantCulture),
					r.distance.ToString("R", CultureInfo.InvariantCulture)
				}));
			}
			File.WriteAllLines(path, lines);
		}
	}
}
