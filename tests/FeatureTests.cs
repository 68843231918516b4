/*
 * The feature tests drive LFSRelax end to end. Each one opens a Run, starts the program, plays
 * script lines in the Packets format ("NAME Field=Value", "|" between MCI cars, "wait N",
 * TeamSpeak "TS" lines) and then looks for the lines the program sends back. Checks either wait
 * for a matching line with Sent or SentMatching, or count the lines already received. Positions
 * and speeds in the scripts use InSim's units: 65536 is one metre, and a Speed of 32768 is 100
 * m/s.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace LFSRelax.Tests {
	// One test a feature: the built LFSRelax.exe under mono, against the LFS stand-in's packets.
	public class FeatureTests {
		/// <summary>
		/// Reads the ClickID out of a printed BTN line; it gives an empty string when the line has
		/// none.
		/// </summary>
		static string ClickID(string btn) {
			return Regex.Match(btn, @"ClickID=(\d+)").Groups[1].Value;
		}

		/// <summary>
		/// Counts the lines received so far that contain every one of the parts. It does not wait,
		/// so a zero only means nothing has arrived yet.
		/// </summary>
		static int Count(Run run, params string[] parts) {
			return run.Lfs.Received().FindAll(l => Array.TrueForAll(parts, l.Contains)).Count;
		}

		[Fact]
		public void StartsConnectsAndRequestsTheState() {
			using (Run run = new Run()) {
				// The returned line is the program's ISI. The test checks it and then the SMALL
				// and TINY requests that follow it.
				string isi = run.Start(false, "test.cfg debug");
				Assert.Contains("ReqI=1", isi);
				Assert.Contains("Flags=36", isi);
				Assert.Contains("IName=\"LFSRelax\"", isi);
				run.Sent("SMALL", "SubT=7", "UVal=100");
				run.Sent("TINY", "ReqI=1", "SubT=7");
				Assert.True(run.WaitForOutput("Product:S2 Version:0.6B InSim Version:4"), run.Output);
				Assert.True(run.WaitForOutput("LFSRelax is running..."), run.Output);
				run.Play("RST RaceLaps=3 NumNodes=300");
				Assert.True(run.WaitForOutput("Race STart"), run.Output);
				run.Lfs.Dispose();
				Assert.True(run.WaitForOutput("LFS closed the connection"), run.Output);
			}
			using (Run run = new Run()) {
				// Three arguments are one too many, so the program prints its usage line instead
				// of connecting.
				run.StartProgram("LFSRelax.exe a b c");
				Assert.True(run.WaitForOutput("Usage: LFSRelax.exe"), run.Output);
			}
			using (Run run = new Run()) {
				run.StartProgram("LFSRelax.exe test.cfg");
				Assert.True(run.WaitForOutput("127.0.0.1:" + run.Port), run.Output);
				Assert.Contains("The following error occurred:", run.Output);
			}
		}

		[Fact]
		public void AnswersTheKeepAliveInUdpMode() {
			// With TCPmode off, a keep-alive TINY (SubT=0) still has to be answered with a TINY
			// carrying ReqI=0.
			using (Run run = new Run("TCPmode = false")) {
				run.Start();
				run.Play("TINY SubT=0");
				run.Sent("TINY", "ReqI=0", "SubT=0");
			}
		}

		[Fact]
		public void SendsTheAutoMessagesOneASecond() {
			using (Run run = new Run()) {
				run.Start();
				run.Play("ISM HName=Server",
					"NCN UCID=1 UName=rival PName=Rival Flags=1",
					"RST RaceLaps=3 NumNodes=300",
					"FIN PLID=2",
					"MSO UCID=0 UserType=0 TextStart=0 Msg=\"LFSW - new PB by Rival: 1.25.10\"",
					"MSO UCID=1 UserType=1 TextStart=12 Msg=\"^7Rival ^7: ^8!hello\"");
				// The clock starts before the first message arrives, so only the five gaps after
				// it are measured.
				Stopwatch watch = Stopwatch.StartNew();
				run.Sent("MST", "Hello all, LFSRelax is here");
				long first = watch.ElapsedMilliseconds;
				run.Sent("MST", "Welcome Rival (rival) in XRT");
				run.Sent("MST", "Good race everyone");
				run.Sent("MST", "Good race, thanks all");
				run.Sent("MST", "GG Rival, new PB: 1.25.10");
				run.Sent("MST", "Hi ^7Rival ^7: it is");
				// Five gaps at one message a second come to about 5000 ms, and the 4500 ms bound
				// leaves room for timing jitter.
				Assert.True(watch.ElapsedMilliseconds - first > 4500, "six messages in " + (watch.ElapsedMilliseconds - first) + " ms");
			}
		}

		[Fact]
		public void PitSpotterCallsACarOnTheLeftThenClear() {
			using (Run run = new Run()) {
				run.WatchSounds("left", "left2", "clearleft", "clear");
				run.Start();
				run.DriverInGame();
				// Alongside but heading the other way: no call (the spotter's first word is "clear"); heading 357 and 3 degrees: a call
				run.Play("NCN UCID=1 UName=rival PName=Rival Flags=1", "NPL PLID=2 UCID=1 CName=XRT",
					"MCI PLID=1 X=65536000 Y=65536000 Speed=4000 | PLID=2 X=65404928 Y=65536000 Speed=4000 Heading=32768",
					"wait 1000", "TINY SubT=0");
				// The keep-alive answer is awaited first, so the sound check below only runs once
				// that reply has come back.
				run.Sent("TINY", "ReqI=0", "SubT=0");
				// Rival is 131072 units, which is 2 m, away on X, but its Heading of 32768 is 180
				// degrees from ours. Only the plain "clear" may have played.
				Assert.Equal(new[] { "clear" }, run.SoundsPlayed);
				// Heading 65000 is about 357 degrees and 500 is about 3 degrees, so the two cars
				// now point almost the same way.
				run.Play("MCI PLID=1 X=65536000 Y=65536000 Speed=4000 Heading=65000 | PLID=2 X=65404928 Y=65536000 Speed=4000 Heading=500");
				Assert.True(run.WaitForSound(n => n.StartsWith("left")), string.Join(",", run.SoundsPlayed));
				// Moving Rival to 0,0 puts it far away, and that should bring the "clearleft"
				// call.
				run.Play("MCI PLID=1 X=65536000 Y=65536000 Speed=4000 | PLID=2 X=0 Y=0 Speed=4000");
				Assert.True(run.WaitForSound(n => n == "clearleft"), string.Join(",", run.SoundsPlayed));
			}
		}

		[Fact]
		public void ShowsTheGapsToTheCarsInFrontAndBehind() {
			using (Run run = new Run()) {
				run.Start();
				run.DriverInGame();
				// Each MCI moves every car on by two nodes, 300 ms apart. So the car in front and
				// the car behind are both two nodes, about 0.2 to 0.3 s, away, which is what the
				// [23] in the regexes below allows for.
				run.Play("NCN UCID=1 UName=rival PName=Rival Flags=1", "NPL PLID=2 UCID=1 CName=XRT",
					"NCN UCID=2 UName=chaser PName=Chaser Flags=1", "NPL PLID=3 UCID=2 CName=XRT",
					"RST RaceLaps=3 NumNodes=300",
					"MCI PLID=1 Position=2 Node=8 X=65536 | PLID=2 Position=1 Node=10 X=65536 | PLID=3 Position=3 Node=6 X=65536",
					"wait 300",
					"MCI PLID=1 Position=2 Node=10 X=65536 | PLID=2 Position=1 Node=12 X=65536 | PLID=3 Position=3 Node=8 X=65536",
					"wait 300",
					"MCI PLID=1 Position=2 Node=12 X=65536 | PLID=2 Position=1 Node=14 X=65536 | PLID=3 Position=3 Node=10 X=65536");
				run.Sent("BTN", "Text=\" Behind:\"");
				run.Sent("BTN", "Text=\"Rival\"");
				run.SentMatching("BTN .*L=85 T=5 .*Text=\"0.00.[23]");
				run.SentMatching("BTN .*L=85 T=10 .*Text=\"0.00.[23]");
				run.Sent("BTN", "Text=\"Chaser\"");
			}
		}

		[Fact]
		public void ShowsSplitsSectorsDifferencesAndAverageSpeed() {
			using (Run run = new Run()) {
				run.Start();
				run.DriverInGame();
				// Split 1 at 30 s gives 0.30.00. Split 2 at 62 s shows the sector time, 62000 -
				// 30000 = 0.32.00.
				run.Play("SPX PLID=1 STime=30000 Split=1");
				run.Sent("BTN", "Text=\"Split1:\"");
				run.Sent("BTN", "Text=\"0.30.00\"");
				run.Play("SPX PLID=1 STime=62000 Split=2");
				run.Sent("BTN", "Text=\"0.32.00\"");
				run.Play("LAP PLID=1 LTime=90000 LapsDone=1");
				run.Sent("BTN", "Text=\"1.30.00\"");
				run.Sent("BTN", "Text=\"0.28.00\"");
				// 132.28 Km/h is 3.307 km, BL1's length in wr, covered in 90 s. The last sector is
				// 90000 - 62000 = 0.28.00.
				run.Sent("BTN", "Text=\"132.28 Km/h\"");
				run.Play("SPX PLID=1 STime=29000 Split=1");
				// A split of 29000 against the best of 30000 is shown as -0.01.00.
				run.Sent("BTN", "Text=\"^2-0.01.00^2\"");
			}
		}

		[Fact]
		public void KeepsPersonalBestsAndDistanceInPBtxt() {
			// A fresh folder is used so that PB.txt starts out absent and the second run reads
			// only what the first run wrote.
			string dir = Path.Combine(Path.GetTempPath(), "lfsrelax-" + Guid.NewGuid().ToString("N"));
			try {
				using (Run run = new Run("", dir)) {
					run.Start();
					run.DriverInGame();
					run.Play("MCI PLID=1 X=655360 Y=655360", "MCI PLID=1 X=655360 Y=7208960",
						"SPX PLID=1 STime=30000 Split=1", "LAP PLID=1 LTime=90000 LapsDone=1");
					run.Sent("BTN", "Text=\"1.30.00\"");
				}
				Assert.True(File.Exists(Path.Combine(dir, "PB.txt")));
				using (Run run = new Run("", dir)) {
					run.Start();
					Assert.DoesNotContain("Warning", run.Output);
					run.DriverInGame();
					run.Play("MCI PLID=1 X=655360 Y=655360", "MCI PLID=1 X=655360 Y=7208960",
						"SPX PLID=1 STime=29000 Split=1");
					// The second run adds another 100 m to the 100 m saved by the first run,
					// giving 0.2 km. The split is compared with the 30000 from the earlier run.
					run.Sent("BTN", "Text=\"00000.2 km\"");
					run.Sent("BTN", "Text=\"^2-0.01.00^2\"");
				}
			} finally {
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void OdometerGrowsAsTheCarMoves() {
			using (Run run = new Run()) {
				run.Start();
				run.DriverInGame();
				// Y goes from 655360 to 7208960, which is 10 m to 110 m, so 100 m shows as 00000.1
				// km. The next position at 13762560 (210 m) brings the total to 0.2 km.
				run.Play("MCI PLID=1 X=655360 Y=655360", "MCI PLID=1 X=655360 Y=7208960");
				run.Sent("BTN", "Text=\"00000.1 km\"");
				run.Play("MCI PLID=1 X=655360 Y=13762560");
				run.Sent("BTN", "Text=\"00000.2 km\"");
			}
		}

		[Fact]
		public void ShowsLapsOfFuelLeftAndBlinksTheLowFuelLogo() {
			using (Run run = new Run()) {
				run.WatchSounds("lowfuel");
				run.Start();
				run.DriverInGame();
				// Fuel drops from 0.75 to 0.625, so 0.125 is used a lap, and 0.625 / 0.125 gives
				// the 5 laps checked below.
				run.Play("OUTG Fuel=0.75", "wait 200", "LAP PLID=1 LTime=90000 LapsDone=1", "wait 200",
					"OUTG Fuel=0.625", "wait 200", "LAP PLID=1 LTime=90000 LapsDone=2", "wait 200", "OUTG Fuel=0.625");
				run.Sent("BTN", "Text=\"^75 ^3Laps\"");
				Assert.Empty(run.SoundsPlayed);
				run.Play("OUTG Fuel=0.25", "wait 200", "LAP PLID=1 LTime=90000 LapsDone=3", "wait 200", "OUTG Fuel=0.25");
				// The next lap uses 0.625 - 0.25 = 0.375, so the 0.25 left lasts under one lap.
				// That shows 0 laps along with the logo.
				run.Sent("BTN", "Text=\"^70 ^3Laps ^1^L\u0094\"");
				string logo = run.Sent("BTN", "Text=\"^1^L\u0094\"");
				// A BFN with the logo's ClickID, meaning the button is removed, shows that the
				// logo blinks.
				run.Sent("BFN", "ClickID=" + ClickID(logo) + " ");
				Assert.True(run.WaitForSound(n => n == "lowfuel"));
			}
		}

		[Fact]
		public void BeepsOnTheShiftLight() {
			using (Run run = new Run()) {
				run.WatchSounds("shiftbip");
				run.Start();
				run.DriverInGame();
				// With ShowLights at 0 for 500 ms, no beep may play; the beep must follow only
				// once it turns to 1.
				run.Play("OUTG ShowLights=0", "wait 500");
				Assert.Empty(run.SoundsPlayed);
				run.Play("OUTG ShowLights=1");
				Assert.True(run.WaitForSound(n => n == "shiftbip"));
			}
		}

		[Fact]
		public void VirtualSpeedoShowsForAListedCarOnly() {
			using (Run run = new Run()) {
				run.Start();
				run.DriverInGame();
				// Speed 4000 is 4000 / 327.68, about 12.2 m/s, which is roughly 44 km/h.
				run.Play("MCI PLID=1 X=655360 Y=655360 Speed=4000");
				string speedo = run.Sent("BTN", "L=150 T=170", "Text=\"44\"");
				run.Play("NPL PLID=1 UCID=0 CName=BF1", "MCI PLID=1 X=655360 Y=655360 Speed=4000");
				// Once the car is a BF1, the speedo button with the same ClickID has to be
				// removed.
				run.Sent("BFN", "ClickID=" + ClickID(speedo) + " ");
			}
			using (Run run = new Run("EnableVirtualSpeedo = false")) {
				run.Start();
				run.DriverInGame();
				// The odometer button arriving shows that the MCIs were handled. The 500 ms sleep
				// then gives a speedo button time to appear before counting that none did.
				run.Play("MCI PLID=1 X=655360 Y=655360 Speed=4000", "MCI PLID=1 X=655360 Y=7208960 Speed=4000");
				run.Sent("BTN", "Text=\"00000.1 km\"");
				Thread.Sleep(500);
				Assert.Equal(0, Count(run, "BTN", "L=150 T=170"));
			}
		}

		[Fact]
		public void ShowsTheAccelerationTimeForThreeSeconds() {
			using (Run run = new Run()) {
				run.Start();
				run.DriverInGame();
				// Speed 9200 is about 28.1 m/s, or 101 km/h, reached about a second after standing
				// still.
				run.Play("MCI PLID=1 X=655360 Y=655360 Speed=0", "wait 1000", "MCI PLID=1 X=655360 Y=6553600 Speed=9200");
				Stopwatch watch = Stopwatch.StartNew();
				string message = run.Sent("BTN", "Text=\"0-100 Km/h in 1.");
				run.Sent("BFN", "ClickID=" + ClickID(message) + " ");
				// The message must go away after roughly three seconds, within 2500 to 4500 ms of
				// its arrival.
				Assert.InRange(watch.ElapsedMilliseconds, 2500, 4500);
			}
		}

		[Fact]
		public void ShowsWhoTalksOnTeamSpeak() {
			using (Run run = new Run("EnableTSView = true")) {
				run.Start(true);
				// Start(true) runs the TeamSpeak side as well. Talkers are listed from T=50, one
				// row of 5 apart, so the next one lands at T=55.
				run.Play("TS clid=1 name=driver talking=1", "TS clid=2 name=\"Rival Racer\" talking=1");
				string rival = run.Sent("BTN", "L=2 T=50", "Text=\"Rival Racer\"");
				run.Play("TS clid=3 name=Third talking=1");
				run.Sent("BTN", "L=2 T=55", "Text=\"Third\"");
				run.Play("TS clid=2 name=\"Rival Racer\" talking=0", "TS clid=3 name=Third talking=0");
				run.Sent("BFN", "ClickID=" + ClickID(rival) + " ");
				// The driver who was talking first never gets a button, and once Rival stops
				// talking its button is removed.
				Assert.Equal(0, Count(run, "BTN", "Text=\"driver\""));
			}
			using (Run run = new Run("EnableTSView = true")) {
				run.Start();
				// With no client query listening, the program reports that and keeps serving
				// InSim.
				Assert.True(run.WaitForOutput("TSView: no TeamSpeak 3 client query at 127.0.0.1:25639"), run.Output);
				run.Play("TINY SubT=0");
				run.Sent("TINY", "ReqI=0", "SubT=0");
			}
		}

		[Fact]
		public void BringsTheButtonsBackOnRequest() {
			using (Run run = new Run()) {
				run.Start();
				run.DriverInGame();
				run.Play("SPX PLID=1 STime=30000 Split=1");
				run.Sent("BTN", "Text=\"Split1:\"");
				int shown = Count(run, "BTN", "Text=\"Split1:\"");
				// After LFS sends a BFN with SubT=3, the split button must be sent again within 8
				// s.
				run.Play("BFN SubT=3 UCID=0");
				Assert.True(Run.Until(() => Count(run, "BTN", "Text=\"Split1:\"") > shown, 8000));
			}
		}

		[Fact]
		public void CtrlCClosesTheInSimConnection() {
			using (Run run = new Run()) {
				run.Lfs = new LFSStandIn.FakeLfs(run.Port, false, null);
				run.StartProgram("-qfc \"mono LFSRelax.exe test.cfg\" /dev/null", "script");
				Assert.NotNull(run.Lfs.Accept(15000));
				Assert.True(run.WaitForOutput("LFSRelax is running..."), run.Output);
				// The program has to answer Ctrl+C by sending a TINY with SubT=2.
				run.Type("\u0003");
				run.Sent("TINY", "ReqI=0", "SubT=2");
			}
		}
	}
}
