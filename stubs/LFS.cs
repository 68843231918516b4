// A stand-in for Live for Speed (InSim, OutGauge) and the TeamSpeak 3 client query, to run LFSRelax against:
// not the real game nor the real TeamSpeak. It plays a script of packets and prints what LFSRelax sends back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LFSStandIn {
	public class FakeLfs : IDisposable {
		public const int TeamSpeakPort = 25639;

		readonly TextWriter log;
		readonly object sync = new object(), printing = new object();
		readonly List<string> received = new List<string>();
		// TeamSpeak people: clid -> { nickname, talking }
		readonly SortedDictionary<int, string[]> talkers = new SortedDictionary<int, string[]>();
		readonly List<TcpClient> tsClients = new List<TcpClient>();
		TcpListener tcpListener, tsListener;
		UdpClient udp;
		TcpClient tcp;
		NetworkStream stream;
		// InSim by UDP (null in TCP mode), and OutGauge
		IPEndPoint insimTo, outGaugeTo;
		int tsMe = 1;
		volatile bool disposed;

		public FakeLfs(int port, bool teamSpeak, TextWriter log) {
			this.log = log;
			try {
				tcpListener = Listen(port);
				udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
				if (teamSpeak) {
					tsListener = Listen(TeamSpeakPort);
					new Thread(ServeTeamSpeak) { IsBackground = true }.Start();
				}
			} catch {
				Dispose();
				throw;
			}
		}

		static TcpListener Listen(int port) {
			var l = new TcpListener(IPAddress.Loopback, port);
			l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			l.Start();
			return l;
		}

		// Waits for LFSRelax's ISI (TCP or UDP), answers the VER, starts reading; the ISI's line, or null on timeout (< 0: no timeout).
		public string Accept(int timeoutMs) {
			DateTime until = timeoutMs < 0 ? DateTime.MaxValue : DateTime.Now.AddMilliseconds(timeoutMs);
			while (!disposed && DateTime.Now < until) {
				byte[] isi = null;
				IPEndPoint from = null;
				if (tcpListener.Pending()) {
					tcp = tcpListener.AcceptTcpClient();
					tcp.NoDelay = true;
					stream = tcp.GetStream();
					Note("TCP connection from " + tcp.Client.RemoteEndPoint);
					try {
						while (true) {
							int left = (int)Math.Min(int.MaxValue, (until - DateTime.Now).TotalMilliseconds);
							stream.ReadTimeout = timeoutMs < 0 ? Timeout.Infinite : Math.Max(1, left);
							isi = ReadPacket(stream);
							if (isi == null || isi[1] == 1) break;
							Note("not an ISI, ignored: " + Packets.Format(isi));
						}
					} catch (IOException) {
						isi = null;
					}
					if (isi == null) {
						Note("no ISI on the TCP connection");
						tcp.Close();
						tcp = null;
						continue;
					}
					stream.ReadTimeout = Timeout.Infinite;
				} else if (udp.Available > 0) {
					from = new IPEndPoint(IPAddress.Any, 0);
					isi = udp.Receive(ref from);
					if (isi.Length < 2 || isi[1] != 1) {
						Note("not an ISI, ignored: " + Packets.Format(isi));
						continue;
					}
				} else {
					Thread.Sleep(10);
					continue;
				}
				string line = Packets.Format(isi);
				Record(line);
				int udpPort = int.Parse(Packets.Value(line, "UDPPort"));
				if (tcp != null) {
					outGaugeTo = udpPort == 0 ? null : new IPEndPoint(IPAddress.Loopback, udpPort);
					Note("InSim by TCP, OutGauge by UDP to " + (outGaugeTo == null ? "nowhere (UDPPort 0)" : outGaugeTo.ToString()));
				} else {
					insimTo = outGaugeTo = from;
					Note("InSim and OutGauge by UDP to " + from);
				}
				// The stub always reports version 0.6B, product S2 and InSim version 4, whereas
				// LFS reports its own build.
				if (isi[2] != 0) Send(Packets.Build("VER ReqI=" + isi[2] + " Version=0.6B Product=S2 InSimVer=4"), false);
				new Thread(Read) { IsBackground = true }.Start();
				return line;
			}
			return null;
		}

		// One packet from the TCP stream, by its Size byte; null when the stream ends.
		static byte[] ReadPacket(Stream s) {
			int size = s.ReadByte();
			if (size < 2) return null;
			var p = new byte[size];
			p[0] = (byte)size;
			for (int got = 1; got < size;) {
				int n = s.Read(p, got, size - got);
				if (n <= 0) return null;
				got += n;
			}
			return p;
		}

		void Read() {
			try {
				while (!disposed) {
					byte[] p;
					if (tcp != null) {
						p = ReadPacket(stream);
						if (p == null) {
							if (!disposed) Note("LFSRelax closed the connection");
							return;
						}
					} else {
						var from = new IPEndPoint(IPAddress.Any, 0);
						p = udp.Receive(ref from);
					}
					Record(Packets.Format(p));
				}
			} catch (Exception e) {
				if (!disposed) Note("reading stopped: " + e.Message);
			}
		}

		void Send(byte[] p, bool outGauge) {
			if (outGauge && outGaugeTo == null && (tcp != null || insimTo != null)) {
				Note("not sent, no UDPPort: " + Packets.Format(p));
				return;
			}
			if (outGauge || insimTo != null) {
				udp.Send(p, p.Length, outGauge ? outGaugeTo : insimTo);
			} else if (tcp != null) {
				stream.Write(p, 0, p.Length);
			} else {
				throw new InvalidOperationException("LFSRelax is not connected (Accept first)");
			}
			Print("-> " + Packets.Format(p));
		}

		// One script line: "wait MS", "TS ...", or a packet "NAME Field=Value ..."; blank and # lines do nothing.
		public void Play(string line) {
			line = line.Trim();
			if (line == "" || line[0] == '#') return;
			var tokens = Packets.Tokens(line);
			if (tokens[0].Key == "wait") {
				Thread.Sleep(int.Parse(line.Substring(4).Trim()));
			} else if (tokens[0].Key == "TS") {
				SetTalker(tokens);
				Print("-> " + line);
			} else {
				Send(Packets.Build(line), tokens[0].Key == "OUTG");
			}
		}

		// TS clid=N name="..." talking=0|1 (the fields given change), TS me=N (whoami's clid; with name or talking: that person).
		void SetTalker(List<KeyValuePair<string, string>> tokens) {
			int me = -1, clid = -1;
			string name = null, talking = null;
			foreach (var t in tokens.Skip(1)) {
				if (t.Value == null) throw new ArgumentException("TS: no value for " + t.Key);
				switch (t.Key) {
					case "me": me = int.Parse(t.Value); break;
					case "clid": clid = int.Parse(t.Value); break;
					case "name": name = t.Value; break;
					case "talking": talking = int.Parse(t.Value) != 0 ? "1" : "0"; break;
					default: throw new ArgumentException("TS: unknown field " + t.Key);
				}
			}
			lock (sync) {
				if (me >= 0) tsMe = me;
				if (clid < 0) clid = me;
				if (name == null && talking == null) return;
				if (clid < 0) throw new ArgumentException("TS: no clid");
				string[] person;
				if (!talkers.TryGetValue(clid, out person)) talkers[clid] = person = new[] { "", "0" };
				if (name != null) person[0] = name;
				if (talking != null) person[1] = talking;
			}
		}

		// The first line received from LFSRelax (since Accept, the ISI first) that matches, waiting up to timeoutMs (< 0: no limit); else null.
		public string WaitFor(Func<string, bool> match, int timeoutMs) {
			DateTime until = timeoutMs < 0 ? DateTime.MaxValue : DateTime.Now.AddMilliseconds(timeoutMs);
			lock (sync) {
				for (int seen = 0; ; ) {
					for (; seen < received.Count; seen++) if (match(received[seen])) return received[seen];
					double left = (until - DateTime.Now).TotalMilliseconds;
					if (left <= 0) return null;
					Monitor.Wait(sync, (int)Math.Min(left, 1000));
				}
			}
		}

		public string WaitFor(string contains, int timeoutMs) {
			return WaitFor(l => l.Contains(contains), timeoutMs);
		}

		public List<string> Received() {
			lock (sync) return new List<string>(received);
		}

		void Record(string line) {
			lock (sync) {
				received.Add(line);
				Monitor.PulseAll(sync);
			}
			Print("<- " + line);
		}

		void Note(string text) {
			Print("# " + text);
		}

		void Print(string line) {
			if (log == null) return;
			lock (printing) log.WriteLine(line);
		}

		// The TeamSpeak 3 client query on 127.0.0.1:25639.
		void ServeTeamSpeak() {
			try {
				while (!disposed) {
					TcpClient c = tsListener.AcceptTcpClient();
					lock (sync) tsClients.Add(c);
					new Thread(() => TalkTeamSpeak(c)) { IsBackground = true }.Start();
				}
			} catch (Exception) {
				// the listener was stopped
			}
		}

		void TalkTeamSpeak(TcpClient c) {
			try {
				using (c) {
					var s = c.GetStream();
					var reader = new StreamReader(s, Encoding.UTF8);
					Write(s, "TS3 Client\n\rWelcome to the TeamSpeak 3 ClientQuery interface, type \"help\" for a list of commands and \"help <command>\" for information on a specific command.\n\rselected schandlerid=1\n\r");
					string command;
					while ((command = reader.ReadLine()) != null) {
						command = command.Trim();
						if (command != "") Write(s, Answer(command));
					}
				}
			} catch (Exception) {
				// the client left or the server was stopped
			}
			lock (sync) tsClients.Remove(c);
		}

		static void Write(Stream s, string text) {
			byte[] b = Encoding.UTF8.GetBytes(text);
			s.Write(b, 0, b.Length);
		}

		string Answer(string command) {
			const string ok = "error id=0 msg=ok\n\r";
			lock (sync) {
				if (command == "whoami") return "clid=" + tsMe + " cid=1\n\r" + ok;
				// This stub ignores options such as -voice and always includes
				// client_flag_talking; the TeamSpeak 3 client query lists that field only when
				// -voice is given.
				if (command.Split(' ')[0] == "clientlist") {
					return string.Join("|", talkers.Select(p => "clid=" + p.Key + " cid=1 client_database_id=" + p.Key + " client_nickname=" + Escape(p.Value[0]) + " client_type=0 client_flag_talking=" + p.Value[1])) + "\n\r" + ok;
				}
			}
			// Only whoami and clientlist are answered here; the TeamSpeak 3 client query answers
			// many more commands.
			return "error id=256 msg=command\\snot\\sfound\n\r";
		}

		static string Escape(string s) {
			// Only backslash, slash, space and pipe are escaped here; the TeamSpeak query also
			// escapes control characters such as newline and tab.
			return s.Replace("\\", "\\\\").Replace("/", "\\/").Replace(" ", "\\s").Replace("|", "\\p");
		}

		public void Dispose() {
			if (disposed) return;
			disposed = true;
			if (tcp != null) tcp.Close();
			if (tcpListener != null) tcpListener.Stop();
			if (udp != null) udp.Close();
			if (tsListener != null) tsListener.Stop();
			lock (sync) {
				foreach (TcpClient c in tsClients) c.Close();
				Monitor.PulseAll(sync);
			}
		}

		// mono LFS.exe SCRIPT [PORT]
		public static void Main(string[] args) {
			if (args.Length < 1 || args.Length > 2) {
				Console.Error.WriteLine("usage: mono LFS.exe SCRIPT [PORT]   (PORT 29999 when not given)");
				Environment.ExitCode = 2;
				return;
			}
			Console.SetOut(TextWriter.Synchronized(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true }));
			int port = args.Length > 1 ? int.Parse(args[1]) : 29999;
			string[] script = File.ReadAllLines(args[0]);
			using (var lfs = new FakeLfs(port, true, Console.Out)) {
				Console.WriteLine("# waiting for LFSRelax on 127.0.0.1:" + port + " (TCP and UDP), TeamSpeak query on 127.0.0.1:" + TeamSpeakPort);
				lfs.Accept(Timeout.Infinite);
				for (int i = 0; i < script.Length; i++) {
					try {
						lfs.Play(script[i]);
					} catch (Exception e) {
						Console.WriteLine("# " + args[0] + " line " + (i + 1) + ": " + e.Message);
						Environment.ExitCode = 1;
						return;
					}
				}
				Console.WriteLine("# end of the script");
			}
		}
	}
}
