using System;
using System.Collections.Generic;

namespace LFSRelax {
	// The lengths of LFS's tracks.
	static class wr {
		static Dictionary<string, double> lengths = new Dictionary<string, double>() {
			{ "BL1", 3.307 },
			{ "SO1", 2.033 }, { "SO2", 2.048 }, { "SO3", 1.339 }, { "SO4", 4.029 }, { "SO5", 3.146 }, { "SO6", 2.917 },
			{ "FE1", 1.588 }, { "FE2", 3.081 }, { "FE3", 3.514 }, { "FE4", 6.559 }, { "FE5", 2.029 }, { "FE6", 0.745 },
			{ "AS1", 1.870 }, { "AS2", 3.077 }, { "AS3", 5.602 }, { "AS4", 8.089 }, { "AS5", 8.802 }, { "AS6", 8.015 }, { "AS7", 5.168 },
			{ "KY1", 2.980 }, { "KY2", 5.138 }, { "KY3", 7.377 }
		};

		// Length in km of a track from its short name ("BL1R" = "BL1"), 0 for an unknown one.
		public static double lenTrack(string track) {
			double km;
			if (track == null) {
				return 0;
			}
			if (track.EndsWith("R")) {
				track = track.Substring(0, track.Length - 1);
			}
			if (lengths.TryGetValue(track, out km)) {
				return km;
			}
			return 0;
		}
	}
}
