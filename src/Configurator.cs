/*
 * Reads "Key = value" lines into a map that Get looks up; call Load first, since Get gives "" for
 * any key not loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LFSRelax {
	// The program's settings, read from "Key = value" lines.
	class Configurator {
		Dictionary<string, string> values = new Dictionary<string, string>();

		public void Load(string path) {
			foreach (string line in File.ReadAllLines(path)) {
				string l = line.Trim();
				int eq = l.IndexOf('=');
				if (l == "" || l.StartsWith("#") || eq < 0) {
					continue;
				}
				// Splits at the first '=', so a value may itself contain '='. A later line with
				// the same key overwrites the earlier one.
				values[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
			}
		}

		public string Get(string key) {
			string value;
			if (values.TryGetValue(key, out value)) {
				return value;
			}
			return "";
		}
	}
}
