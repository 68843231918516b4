using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using LFSStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LFSRelax.Tests {
	// One run of the built LFSRelax.exe under mono, in a folder of its own, against the LFS stand-in.
	class Run : IDisposable {
		public static readonly string ExeDir = AppDomain.CurrentDomain.BaseDirectory;
		public readonly string Dir;
		bool ownDir;
		public readonly int Port;
		public FakeLfs Lfs;
		Process program;
		StringBuilder output = new StringBuilder();
		List<string> soundsOpened = new List<string>();

		/// Prepares the folder: LFSRelax.exe, its sounds, and test.cfg (the shipped settings, then these lines).
		public Run(string settings = "", string dir = null) {
			// Only a folder made here is deleted, so a folder passed in can carry PB.txt over to a
			// later run.
			ownDir = dir == null;
			Dir = dir ?? Path.Combine(Path.GetTempPath(), "lfsrelax-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(Dir, "sounds"));
			File.Copy(Path.Combine(ExeDir, "LFSRelax.exe"), Path.Combine(Dir, "LFSRelax.exe"), true);
			foreach (string wav in Directory.GetFiles(Path.Combine(ExeDir, "sounds"))) {
				File.Copy(wav, Path.Combine(Dir, "sounds", Path.GetFileName(wav)), true);
			}
			Port = FreePort();
			// The shipped settings come first; the test's own lines are appended after them.
			File.WriteAllText(Path.Combine(Dir, "test.cfg"), File.ReadAllText(Path.Combine(ExeDir, "LFSRelax.cfg"))
				+ "\nPort = " + Port + "\nDatabase = " + Path.Combine(Dir, "PB.txt") + "\nEnableTSView = false\n" + settings + "\n");
		}

		/// Starts the stand-in, then LFSRelax with these arguments, and waits for its ISI.
		public string Start(bool teamSpeak = false, string args = "test.cfg") {
			Lfs = new FakeLfs(Port, teamSpeak, null);
			if (teamSpeak) {
				Lfs.Play("TS me=1");
			}
			StartProgram("LFSRelax.exe " + args);
			string isi = Lfs.Accept(15000);
			Assert.True(isi != null, "no ISI; LFSRelax printed: " + Output);
			return isi;
		}

		public void StartProgram(string arguments, string fileName = "mono") {
			ProcessStartInfo info = new ProcessStartInfo(fileName, arguments)
				{ WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
			program = Process.Start(info);
			new Thread(() => {
				int c;
				// Reads char by char, so text without a trailing newline is still seen.
				while ((c = program.StandardOutput.Read()) >= 0) {
					lock (output) {
						output.Append((char)c);
					}
				}
			}) { IsBackground = true }.Start();
		}

		public string Output {
			get { lock (output) { return output.ToString(); } }
		}

		public void Type(string text) {
			program.StandardInput.Write(text);
			program.StandardInput.Flush();
		}

		public bool WaitForOutput(string text, int timeoutMs = 10000) {
			return Until(() => Output.Contains(text), timeoutMs);
		}

		/// Whether the condition comes true within the time.
		public static bool Until(Func<bool> condition, int timeoutMs) {
			Stopwatch watch = Stopwatch.StartNew();
			// Polls every 20 ms and returns false only once the time is exceeded.
			while (!condition()) {
				if (watch.ElapsedMilliseconds > timeoutMs) {
					return false;
				}
				Thread.Sleep(20);
			}
			return true;
		}

		public void Play(params string[] lines) {
			foreach (string line in lines) {
				Lfs.Play(line);
			}
		}

		/// The first packet LFSRelax sent that contains every one of these parts; fails after a few seconds.
		public string Sent(params string[] parts) {
			// Waits up to 8 s and fails the test with everything received so far.
			return SentWhere(l => Array.TrueForAll(parts, l.Contains), "with " + string.Join(" ", parts));
		}

		/// The first packet LFSRelax sent that matches this pattern; fails after a few seconds.
		public string SentMatching(string pattern) {
			return SentWhere(l => Regex.IsMatch(l, pattern), "matching " + pattern);
		}

		string SentWhere(Func<string, bool> match, string what) {
			string line = Lfs.WaitFor(match, 8000);
			Assert.True(line != null, "LFSRelax sent no packet " + what + "; it sent:\n" + string.Join("\n", Lfs.Received()));
			return line;
		}

		/// The driver's own connection and car (PLID 1), in game at BL1 viewing it.
		public void DriverInGame(string car = "XRT") {
			Play("STA Flags=1 ViewPLID=1 Track=BL1 RaceInProg=1",
				"NCN UCID=0 UName=\"\" PName=Driver Flags=0",
				"NPL PLID=1 UCID=0 CName=" + car, "wait 200");
			// The request the program sends once it sees its own car in game shows the setup was
			// handled.
			Sent("TINY", "SubT=19");
		}

		/// Makes these sounds named pipes; a sound counts as played once the program opens it.
		public void WatchSounds(params string[] names) {
			foreach (string name in names) {
				string path = Path.Combine(Dir, "sounds", name + ".wav");
				byte[] wav = File.ReadAllBytes(path);
				File.Delete(path);
				// Needs mkfifo, so this only runs on Unix.
				Process.Start("mkfifo", path).WaitForExit();
				new Thread(() => {
					// Opening for write blocks until the program opens the sound. Each pipe is
					// served once, so later plays of the same name are not recorded.
					using (FileStream pipe = new FileStream(path, FileMode.Open, FileAccess.Write)) {
						lock (soundsOpened) {
							soundsOpened.Add(name);
						}
						pipe.Write(wav, 0, wav.Length);
					}
				}) { IsBackground = true }.Start();
			}
		}

		public string[] SoundsPlayed {
			get { lock (soundsOpened) { return soundsOpened.ToArray(); } }
		}

		public bool WaitForSound(Func<string, bool> match, int timeoutMs = 8000) {
			return Until(() => Array.Exists(SoundsPlayed, n => match(n)), timeoutMs);
		}

		public static int FreePort() {
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public void Dispose() {
			if (program != null && !program.HasExited) {
				program.Kill();
				program.WaitForExit(5000);
			}
			if (Lfs != null) {
				Lfs.Dispose();
			}
			if (ownDir) {
				Directory.Delete(Dir, true);
			}
		}
	}
}
