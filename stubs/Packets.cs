// A stand-in for Live for Speed and the TeamSpeak 3 client query, to run LFSRelax against: not the real thing.
// The InSim and OutGauge packet layouts of insim.md (the wire formats), to build packets from script lines and print them back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LFSStandIn {
	public static class Packets {
		public class Field {
			public string Name;
			// byte, word, short, int, unsigned, float, char (Length bytes) or text (BTN's variable text)
			public string Kind;
			public int Offset;
			public int Length;
		}

		public class Layout {
			public string Name;
			// the Type byte; -1 for OUTG and CompCar, which have none
			public int Type;
			// bytes of the fixed part (MCI: without its cars; BTN: without its text; OUTG: without ID)
			public int Size;
			public List<Field> Fields = new List<Field>();

			public Field Find(string name) {
				return Fields.Find(f => f.Name == name);
			}
		}

		// The one table: name, Type, then the fields in order (byte when no kind is written).
		static readonly string[] Table = {
			"ISI 1 Size Type ReqI Zero UDPPort:word Flags:word Sp0 Prefix Interval:word Admin:char[16] IName:char[16]",
			"VER 2 Size Type ReqI Zero Version:char[8] Product:char[6] InSimVer:word",
			"TINY 3 Size Type ReqI SubT",
			"SMALL 4 Size Type ReqI SubT UVal:unsigned",
			"STA 5 Size Type ReqI Zero ReplaySpeed:float Flags:word InGameCam ViewPLID NumP NumConns NumFinished RaceInProg QualMins RaceLaps Spare2 Spare3 Track:char[6] Weather Wind",
			"ISM 10 Size Type ReqI Zero Host Sp1 Sp2 Sp3 HName:char[32]",
			"MSO 11 Size Type ReqI Zero UCID PLID UserType TextStart Msg:char[128]",
			"MST 13 Size Type ReqI Zero Msg:char[64]",
			"MTC 14 Size Type ReqI Zero UCID PLID Sp2 Sp3 Msg:char[64]",
			"RST 17 Size Type ReqI Zero RaceLaps QualMins NumP Spare Track:char[6] Weather Wind Flags:word NumNodes:word Finish:word Split1:word Split2:word Split3:word",
			"NCN 18 Size Type ReqI UCID UName:char[24] PName:char[24] Admin Total Flags Sp3",
			"CNL 19 Size Type ReqI UCID Reason Total Sp2 Sp3",
			"CPR 20 Size Type ReqI UCID PName:char[24] Plate:char[8]",
			"NPL 21 Size Type ReqI PLID UCID PType Flags:word PName:char[24] Plate:char[8] CName:char[4] SName:char[16] Tyres0 Tyres1 Tyres2 Tyres3 H_Mass H_TRes Model Pass Spare:int SetF NumP Sp2 Sp3",
			"PLP 22 Size Type ReqI PLID",
			"PLL 23 Size Type ReqI PLID",
			"LAP 24 Size Type ReqI PLID LTime:unsigned ETime:unsigned LapsDone:word Flags:word Sp0 Penalty NumStops Sp3",
			"SPX 25 Size Type ReqI PLID STime:unsigned ETime:unsigned Split Penalty NumStops Sp3",
			"PIT 26 Size Type ReqI PLID LapsDone:word Flags:word Sp0 Penalty NumStops Sp3 Tyres0 Tyres1 Tyres2 Tyres3 Work:unsigned Spare:unsigned",
			"PSF 27 Size Type ReqI PLID STime:unsigned Spare:unsigned",
			"FIN 34 Size Type ReqI PLID TTime:unsigned BTime:unsigned SpA NumStops Confirm SpB LapsDone:word Flags:word",
			"MCI 38 Size Type ReqI NumC",
			"CompCar -1 Node:word Lap:word PLID Position Info Sp3 X:int Y:int Z:int Speed:word Direction:word Heading:word AngVel:short",
			"BFN 42 Size Type ReqI SubT UCID ClickID Inst Sp3",
			"BTN 45 Size Type ReqI UCID ClickID Inst BStyle TypeIn L T W H Text:text",
			"BTC 46 Size Type ReqI UCID ClickID Inst CFlags Sp3",
			"OUTG -1 Time:unsigned Car:char[4] Flags:word Gear PLID Speed:float RPM:float Turbo:float EngTemp:float Fuel:float OilPressure:float OilTemp:float DashLights:unsigned ShowLights:unsigned Throttle:float Brake:float Clutch:float Display1:char[16] Display2:char[16] ID:int",
		};

		static readonly Dictionary<string, Layout> layouts = new Dictionary<string, Layout>();
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

		static Packets() {
			foreach (string row in Table) {
				string[] w = row.Split(' ');
				var l = new Layout { Name = w[0], Type = int.Parse(w[1]) };
				for (int i = 2; i < w.Length; i++) {
					string[] nk = w[i].Split(':');
					var f = new Field { Name = nk[0], Kind = nk.Length > 1 ? nk[1] : "byte", Offset = l.Size };
					if (f.Kind.StartsWith("char[")) {
						f.Length = int.Parse(f.Kind.Substring(5, f.Kind.Length - 6));
						f.Kind = "char";
					} else {
						f.Length = f.Kind == "byte" ? 1 : f.Kind == "word" || f.Kind == "short" ? 2 : f.Kind == "text" ? 0 : 4;
					}
					if (f.Name != "ID") l.Size += f.Length;
					l.Fields.Add(f);
				}
				layouts[l.Name] = l;
			}
		}

		// The layout of packet NAME (also "CompCar", MCI's repeated part); throws when there is none.
		public static Layout Get(string name) {
			Layout l;
			if (!layouts.TryGetValue(name, out l)) throw new ArgumentException("unknown packet " + name);
			return l;
		}

		// The layout of an InSim Type byte, or null.
		public static Layout ByType(int type) {
			foreach (Layout l in layouts.Values) if (l.Type == type && type >= 0) return l;
			return null;
		}

		public static IEnumerable<Layout> Layouts {
			get { return layouts.Values; }
		}

		// Padding fields, left out of printouts.
		public static bool IsPadding(string name) {
			return name == "Zero" || name.StartsWith("Spare") || (name.Length == 3 && name.StartsWith("Sp"));
		}

		// A script line "NAME Field=Value ..." (MCI: cars separated by |) to the packet bytes.
		public static byte[] Build(string line) {
			var tokens = Tokens(line);
			if (tokens.Count == 0 || tokens[0].Value != null || tokens[0].Key == "|") throw new ArgumentException("no packet name in: " + line);
			Layout head = Get(tokens[0].Key), car = Get("CompCar");
			if (head.Type < 0 && head.Name != "OUTG") throw new ArgumentException("unknown packet " + head.Name);
			bool mci = head.Name == "MCI";
			var cars = new List<List<KeyValuePair<string, string>>> { new List<KeyValuePair<string, string>>() };
			var heads = new List<KeyValuePair<string, string>>();
			for (int i = 1; i < tokens.Count; i++) {
				var t = tokens[i];
				if (t.Key == "|") {
					if (!mci) throw new ArgumentException("| in " + head.Name + " (only MCI has cars)");
					cars.Add(new List<KeyValuePair<string, string>>());
				} else if (t.Value == null) {
					throw new ArgumentException("no value for " + t.Key + " in " + head.Name);
				} else if (head.Find(t.Key) != null) {
					heads.Add(t);
				} else if (mci && car.Find(t.Key) != null) {
					cars[cars.Count - 1].Add(t);
				} else {
					throw new ArgumentException("unknown field " + t.Key + " in " + head.Name);
				}
			}
			int size = head.Size;
			byte[] text = null;
			var textField = head.Fields.Find(f => f.Kind == "text");
			if (textField != null) {
				var tv = heads.FindLast(t => t.Key == textField.Name).Value ?? "";
				text = Latin1(tv.Length > 239 ? tv.Substring(0, 239) : tv);
				size += (text.Length + 4) / 4 * 4;
			}
			if (mci) size += car.Size * cars.Count;
			if (head.Name == "OUTG" && heads.Exists(t => t.Key == "ID")) size += 4;
			var p = new byte[size];
			foreach (var t in heads) {
				if (t.Key != textField?.Name) Put(p, 0, head.Find(t.Key), head.Name, t.Value);
			}
			if (text != null) Array.Copy(text, 0, p, head.Size, text.Length);
			if (mci) {
				p[head.Find("NumC").Offset] = (byte)cars.Count;
				for (int c = 0; c < cars.Count; c++) {
					int at = head.Size + c * car.Size;
					foreach (var t in cars[c]) Put(p, at, car.Find(t.Key), head.Name, t.Value);
					if (c == 0) p[at + car.Find("Info").Offset] |= 64;
					if (c == cars.Count - 1) p[at + car.Find("Info").Offset] |= 128;
				}
			}
			if (head.Type >= 0) {
				p[0] = (byte)size;
				p[1] = (byte)head.Type;
			}
			return p;
		}

		// The packet as one line "NAME Field=Value ...", the inverse of Build.
		public static string Format(byte[] p) {
			// 92 or 96 bytes is OutGauge, unless the bytes read as an InSim packet of that size (a BTN with a long text)
			Layout l = p.Length >= 4 ? ByType(p[1]) : null;
			if ((p.Length == 92 || p.Length == 96) && !(l != null && l.Name == "BTN" && p[0] == p.Length)) l = Get("OUTG");
			if (l == null) return "TYPE" + (p.Length > 1 ? p[1].ToString() : "?") + " Raw=" + BitConverter.ToString(p).Replace("-", "");
			var sb = new StringBuilder(l.Name);
			Append(sb, p, 0, l);
			if (l.Name == "MCI") {
				Layout car = Get("CompCar");
				int n = p[l.Find("NumC").Offset];
				for (int c = 0; c < n && l.Size + (c + 1) * car.Size <= p.Length; c++) {
					if (c > 0) sb.Append(" |");
					Append(sb, p, l.Size + c * car.Size, car);
				}
			}
			return sb.ToString();
		}

		// The value of a field in a printed or script line (texts without their quotes; MCI: the first car's), or null.
		public static string Value(string line, string field) {
			foreach (var t in Tokens(line)) if (t.Key == field && t.Value != null) return t.Value;
			return null;
		}

		static void Append(StringBuilder sb, byte[] p, int at, Layout l) {
			foreach (Field f in l.Fields) {
				int o = at + f.Offset;
				if (f.Name == "Size" || f.Name == "Type" || IsPadding(f.Name) || o + f.Length > p.Length) continue;
				sb.Append(' ').Append(f.Name).Append('=');
				switch (f.Kind) {
					case "byte": sb.Append(p[o]); break;
					case "word": sb.Append(BitConverter.ToUInt16(p, o)); break;
					case "short": sb.Append(BitConverter.ToInt16(p, o)); break;
					case "int": sb.Append(BitConverter.ToInt32(p, o)); break;
					case "unsigned": sb.Append(BitConverter.ToUInt32(p, o)); break;
					case "float": sb.Append(BitConverter.ToSingle(p, o).ToString("R", Inv)); break;
					default: sb.Append(Quote(Text(p, o, f.Kind == "text" ? p.Length - o : f.Length))); break;
				}
			}
		}

		static void Put(byte[] p, int at, Field f, string packet, string value) {
			int o = at + f.Offset;
			try {
				long v = 0;
				switch (f.Kind) {
					case "char":
						byte[] b = Latin1(value);
						Array.Copy(b, 0, p, o, Math.Min(b.Length, f.Length));
						return;
					case "float":
						Array.Copy(BitConverter.GetBytes(float.Parse(value, NumberStyles.Float, Inv)), 0, p, o, 4);
						return;
					case "byte": v = Num(value, 0, 255); break;
					case "word": v = Num(value, 0, 65535); break;
					case "short": v = Num(value, short.MinValue, short.MaxValue); break;
					case "int": v = Num(value, int.MinValue, int.MaxValue); break;
					case "unsigned": v = Num(value, 0, uint.MaxValue); break;
				}
				for (int k = 0; k < f.Length; k++) p[o + k] = (byte)(v >> (8 * k));
			} catch (Exception e) when (e is FormatException || e is OverflowException) {
				throw new ArgumentException("bad value " + f.Name + "=" + value + " in " + packet + " (" + f.Kind + ")");
			}
		}

		static long Num(string s, long min, long max) {
			long v = long.Parse(s, NumberStyles.AllowLeadingSign, Inv);
			if (v < min || v > max) throw new OverflowException();
			return v;
		}

		static byte[] Latin1(string s) {
			var b = new byte[s.Length];
			for (int i = 0; i < s.Length; i++) b[i] = (byte)(s[i] < 256 ? s[i] : '?');
			return b;
		}

		static string Text(byte[] p, int o, int n) {
			var sb = new StringBuilder();
			for (int i = o; i < o + n && i < p.Length && p[i] != 0; i++) sb.Append((char)p[i]);
			return sb.ToString();
		}

		static string Quote(string s) {
			return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		}

		// A line in words: "Field=Value" gives (Field, Value), a bare word (word, null), "|" ("|", null).
		// A value in double quotes may hold spaces, \" and \\.
		internal static List<KeyValuePair<string, string>> Tokens(string line) {
			var list = new List<KeyValuePair<string, string>>();
			int i = 0;
			while (i < line.Length) {
				char c = line[i];
				if (c == ' ' || c == '\t') {
					i++;
					continue;
				}
				if (c == '|') {
					list.Add(new KeyValuePair<string, string>("|", null));
					i++;
					continue;
				}
				int start = i;
				while (i < line.Length && line[i] != '=' && line[i] != ' ' && line[i] != '\t' && line[i] != '|') i++;
				string key = line.Substring(start, i - start);
				if (i >= line.Length || line[i] != '=') {
					list.Add(new KeyValuePair<string, string>(key, null));
					continue;
				}
				i++;
				var sb = new StringBuilder();
				if (i < line.Length && line[i] == '"') {
					for (i++; i < line.Length && line[i] != '"'; i++) {
						if (line[i] == '\\' && i + 1 < line.Length && (line[i + 1] == '"' || line[i + 1] == '\\')) i++;
						sb.Append(line[i]);
					}
					if (i >= line.Length) throw new ArgumentException("no closing quote in: " + line);
					i++;
				} else {
					while (i < line.Length && line[i] != ' ' && line[i] != '\t' && line[i] != '|') sb.Append(line[i++]);
				}
				list.Add(new KeyValuePair<string, string>(key, sb.ToString()));
			}
			return list;
		}
	}
}
