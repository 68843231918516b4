using System;
using System.Globalization;
using System.IO;
using System.Threading;
using LFSStandIn;
using Xunit;

namespace LFSRelax.Tests {
	// The rules under the features: times, splits and bests, fuel, distance, settings, tracks, players, PB.txt and packets.
	public class RuleTests {
		[Fact]
		public void TimesConvertToAndFromLfsForm() {
			// 83450 ms is 1 minute, 23 seconds and 45 hundredths. Minutes never roll over into
			// hours, so an hour prints as 60.00.00, and a negative time gets its sign in front.
			Assert.Equal("1.23.45", timeConv.LongToHMS(83450));
			Assert.Equal("60.00.00", timeConv.LongToHMS(3600000));
			Assert.Equal("-0.01.23", timeConv.LongToHMS(-1230));
			Assert.Equal(3600000L, timeConv.HMSToLong(60, 0, 0));
			Assert.Equal(83450L, timeConv.HMSToLong(1, 23, 45));
		}

		[Fact]
		public void SplitsCompareWithTheSessionBestSectorAndThePersonalBest() {
			infoPlayer player = new infoPlayer();
			// A one-hour split does not count as a new best.
			player.updateSplit(1, 3600000, "BL1");
			Assert.False(player.newPBBestSplit);
			player.updateSplit(1, 30000, "BL1");
			Assert.Equal(0, player.infoSessBestSplitDiff[0]);
			Assert.Equal(0, player.infoPBSplit[0]);
			Assert.True(player.newPBBestSplit);
			player.updateSplit(2, 62000, "BL1");
			// 31000 against the first split of 30000 gives +1000, both against the session best
			// and against the PB.
			player.updateSplit(1, 31000, "BL1");
			Assert.Equal(1000, player.infoSessBestSplitDiff[0]);
			Assert.Equal(1000, player.infoPBSplit[0]);
			Assert.False(player.newPBBestSplit);
			// Sector 2 here is 62500 - 31000 = 31500, against the best sector of 32000, which
			// gives -500. The PB split 2 of 62000 gives +500.
			player.updateSplit(2, 62500, "BL1");
			Assert.Equal(-500, player.infoSessBestSplitDiff[1]);
			Assert.Equal(500, player.infoPBSplit[1]);
			player.updateSplit(1, 29000, "BL1");
			Assert.Equal(-1000, player.infoPBSplit[0]);
			Assert.True(player.newPBBestSplit);
			// Clearing the session keeps the PB of 29000, so 29500 is 0 against the new session
			// and +500 against the PB.
			player.clearSessionInfo();
			player.updateSplit(1, 29500, "BL1");
			Assert.Equal(0, player.infoSessBestSplitDiff[0]);
			Assert.Equal(500, player.infoPBSplit[0]);
		}

		[Fact]
		public void LapsKeepTheBestsTheAverageSpeedAndTheFuelUsed() {
			infoPlayer player = new infoPlayer();
			// An unknown track has length 0, so the average speed stays 0.
			player.updateLap(3600000, 0, false, "XX9");
			Assert.Equal(0, player.avgSpeed);
			player.currFuel = 0.75f;
			player.updateSplit(1, 30000, "BL1");
			player.updateSplit(2, 60000, "BL1");
			// BL1R is measured as BL1: 3.307 km in 90 s is 132.28 km/h. The first lap has no
			// earlier fuel reading, so used fuel stays 0.
			player.updateLap(90000, 1, false, "BL1R");
			Assert.Equal(90000, player.PermLtime);
			Assert.Equal(0, player.infoPBLTime);
			Assert.Equal(132.28, player.avgSpeed, 2);
			Assert.Equal(0f, player.usedFuel);
			player.currFuel = 0.625f;
			player.updateSplit(1, 31000, "BL1");
			player.updateSplit(2, 61000, "BL1");
			// The last sector is 92000 - 61000 = 31000 against 30000, which gives +1000. The lap
			// is 92000 - 90000 = +2000. With the fourth argument true, the speed is 129.41 km/h
			// divided by 1.609344, and fuel used is 0.75 - 0.625.
			player.updateLap(92000, 2, true, "BL1");
			Assert.Equal(1000, player.infoSessBestSplitDiffLast);
			Assert.Equal(2000, player.infoPBLTime);
			Assert.Equal(129.41 / 1.609344, player.avgSpeed, 2);
			Assert.Equal(0.125f, player.usedFuel);
		}

		[Fact]
		public void StateCountsDistanceNodeTimesAndOneAccelerationARun() {
			infoPlayer player = new infoPlayer();
			// Going from 10,10 to 13,14 is a 3-4-5 triangle, so the distance is 5 m.
			player.UpdateState(10, 10, 0, 0, 0, 0, 0, 5, 2, 1, 0, 100);
			Assert.Equal(0, player.totDistMeter);
			player.UpdateState(13, 14, 0, 50, 0, 0, 0, 5, 2, 1, 0, 100);
			Assert.Equal(5, player.totDistMeter, 6);
			Assert.Equal(2, player.position);
			long first = player.nodeTime[5].Time;
			Thread.Sleep(20);
			// A second visit to node 5 in the same lap keeps the first time. Only a new lap, in
			// the call with lap 2, replaces it.
			player.UpdateState(13, 14, 0, 100, 0, 0, 0, 5, 2, 1, 0, 100);
			Assert.Equal(first, player.nodeTime[5].Time);
			Assert.True(player.accelerationTimeValid);
			player.accelerationTimeValid = false;
			// Once the flag is cleared, another high-speed state does not set it again in the same
			// run.
			player.UpdateState(13, 14, 0, 120, 0, 0, 0, 5, 2, 2, 0, 100);
			Assert.False(player.accelerationTimeValid);
			Assert.Equal(2, player.nodeTime[5].lap);
			Assert.True(player.nodeTime[5].Time > first);
			// raz empties the node times and the position.
			player.raz();
			Assert.Null(player.nodeTime[5]);
			Assert.Equal(0, player.position);
		}

		[Fact]
		public void SettingsSkipCommentsAndTrimAndMissingOnesAreEmpty() {
			string path = Path.GetTempFileName();
			// The line starting with # is skipped and spaces around the key and value are trimmed.
			// Only the first = splits a line, so the rest of the AutoAction line stays in its
			// value.
			File.WriteAllLines(path, new[] { "# Host = 10.0.0.1", "", "  Host =  127.0.0.1 ", "Password =", "AutoAction = a:b|c = {Nickname}" });
			Configurator cfg = new Configurator();
			cfg.Load(path);
			File.Delete(path);
			Assert.Equal("127.0.0.1", cfg.Get("Host"));
			Assert.Equal("", cfg.Get("Password"));
			Assert.Equal("a:b|c = {Nickname}", cfg.Get("AutoAction"));
			Assert.Equal("", cfg.Get("Port"));
			// The file has already been deleted at this point, so Load has to throw.
			Assert.ThrowsAny<Exception>(() => new Configurator().Load(path));
		}

		[Fact]
		public void TrackLengthsIgnoreReverseAndUnknownTracksAreZero() {
			Assert.Equal(3.307, wr.lenTrack("BL1"));
			// The trailing R is dropped, so KY3R gives KY3's length.
			Assert.Equal(7.377, wr.lenTrack("KY3R"));
			Assert.Equal(0, wr.lenTrack("XX9"));
			Assert.Equal(0, wr.lenTrack(null));
		}

		[Fact]
		public void PlayersAreFoundByPlidOnlyWhileTheyDrive() {
			listPlayers players = new listPlayers();
			players.newPlayer(0, "driver", "Driver", "S2");
			players.newPlayer(1, "rival", "Rival", "S2");
			Assert.Null(players.getPlayerByPLID(-1));
			Assert.Null(players.getPlayerByPLID(0));
			// A player can be found by PLID only after majIndexPLID links one to its UCID, and
			// only until removeIndexPLID unlinks it.
			players.majIndexPLID(1, 2);
			Assert.Equal("rival", players.getPlayerByPLID(2).userName);
			players.removeIndexPLID(2);
			Assert.Null(players.getPlayerByPLID(2));
			Assert.NotNull(players.getPlayerByUCID(1));
			// newPlayer on a UCID that is already in use replaces that player and drops the PLID 3
			// link.
			players.majIndexPLID(1, 3);
			players.newPlayer(1, "other", "Other", "S2");
			Assert.Null(players.getPlayerByPLID(3));
			Assert.Equal("other", players.getPlayerByUCID(1).userName);
			players.removePlayer(1);
			Assert.Null(players.getPlayerByUCID(1));
		}

		[Fact]
		public void PBDatabaseRoundTripsWhateverTheCulture() {
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			try {
				// fr-FR writes decimals with a comma, yet the file must hold 1234.5 with a point
				// and read back the same.
				Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
				LFS.Db db = new LFS.Db();
				// Load fails on a missing file, but updateRow still writes to that path
				// afterwards.
				Assert.False(db.Load(path));
				infoPlayer player = new infoPlayer { userName = "Driver", CName = "XRT", totDistMeter = 1234.5 };
				player.updateSplit(1, 30000, "BL1");
				player.updateLap(90000, 1, false, "BL1");
				db.updateRow(player, "BL1");
				Assert.Contains("1234.5", File.ReadAllText(path));
				LFS.Db again = new LFS.Db();
				Assert.True(again.Load(path));
				// The row is found under "driver" even though it was saved as "Driver". A null
				// track or another car gives a row with bestLap 0.
				LFS.PlayerStats row = again.retreiveRow("driver", "XRT", "BL1");
				Assert.Equal(90000, row.bestLap);
				Assert.Equal(30000, row.bestSplit[0]);
				Assert.Equal(1234.5, row.distance);
				Assert.Equal(0, again.retreiveRow("driver", "XRT", null).bestLap);
				Assert.Equal(0, again.retreiveRow("driver", "FZ5", "BL1").bestLap);
			} finally {
				Thread.CurrentThread.CurrentCulture = culture;
				File.Delete(path);
			}
		}

		[Fact]
		public void PacketsDecodeAsLoopReadsThem() {
			InSim.Connect connect = new InSim.Connect();
			// Build sets Info bit 128 on the last car. X=-131072 is -2 m, read as signed, and
			// AngVel is a signed short.
			byte[] mci = Packets.Build("MCI PLID=1 Node=300 X=-131072 Speed=40000 Heading=49152 AngVel=-2000 | PLID=2 Position=3");
			Assert.Equal("MCI", connect.packetHead(mci));
			InSim.Decoder.MCI decoded = new InSim.Decoder.MCI(mci);
			Assert.Equal(2, decoded.numOfPlayers);
			Assert.Equal(-131072, decoded.compCar[0].x);
			Assert.Equal(40000, decoded.compCar[0].speed);
			Assert.Equal(49152, decoded.compCar[0].heading);
			Assert.Equal(-2000, decoded.compCar[0].angvel);
			Assert.Equal(300, decoded.compCar[0].node);
			Assert.Equal(3, decoded.compCar[1].Position);
			Assert.Equal(128, decoded.compCar[1].info & 128);
			// TextStart 12 skips "^7Rival ^7: ", which is 12 characters long, so message starts at
			// ^8.
			InSim.Decoder.MSO mso = new InSim.Decoder.MSO(Packets.Build("MSO TextStart=12 Msg=\"^7Rival ^7: ^8!hello\""));
			Assert.Equal("^8!hello", mso.message);
			Assert.Equal("^7Rival ^7: ^8!hello", mso.completeMessage);
			Assert.Equal("TINY_NONE", new InSim.Decoder.TINY(Packets.Build("TINY SubT=0")).SubT);
			// 4000000000 is above int.MaxValue, so LTime has to be read unsigned.
			Assert.Equal(4000000000L, new InSim.Decoder.LAP(Packets.Build("LAP LTime=4000000000")).LTime);
			Assert.Equal("OUTG", connect.packetHead(Packets.Build("OUTG Fuel=0.5")));
			// OUTG is recognised both without its ID (92 bytes) and with it (96 bytes).
			Assert.Equal("OUTG", connect.packetHead(Packets.Build("OUTG Fuel=0.5 ID=1")));
			Assert.Equal(0.5f, new InSim.Decoder.OUTG(Packets.Build("OUTG Fuel=0.5 ShowLights=1")).Fuel);
			// An unknown Type byte is returned as its number.
			Assert.Equal("99", connect.packetHead(new byte[] { 4, 99, 0, 0 }));
		}

		[Fact]
		public void MessagesAndButtonsAreCutAndPaddedToTheirFields() {
			// 4 header bytes plus the 64-byte Msg make 68 bytes, with the last byte 0, so only 63
			// of the 100 x's are kept.
			byte[] mst = InSim.Encoder.MST(0, new string('x', 100));
			Assert.Equal(68, mst.Length);
			Assert.Equal(0, mst[67]);
			Assert.Contains("Msg=\"" + new string('x', 63) + "\"", Packets.Format(mst));
			byte[] mtc = InSim.Encoder.MTC(0, 3, 0, "hi");
			Assert.Contains("UCID=3", Packets.Format(mtc));
			byte[] btn = InSim.Encoder.BTN(0, 7, 3, 1, 2, 3, 4, "", "abcd");
			// 12 header bytes plus "abcd" rounded up to 8 bytes with its terminating 0 make 20.
			// For 300 x's the text is cut to 239 characters plus the 0, which makes 12 + 240 =
			// 252.
			Assert.Equal(20, btn.Length);
			Assert.Contains("ClickID=7", Packets.Format(btn));
			Assert.Contains("Text=\"abcd\"", Packets.Format(btn));
			Assert.Equal(252, InSim.Encoder.BTN(0, 7, 3, 1, 2, 3, 4, "", new string('x', 300)).Length);
			Assert.Equal("^L\u0094", InSim.CodePage.chr('L', 148));
		}
	}
}
