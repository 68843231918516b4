/*
 * Runs a console client that loads a key/value script file, connects through InSim, and then
 * reacts to incoming packets for as long as the process lives. It draws on-screen buttons for
 * split times, gaps, remaining fuel, distance, speed and acceleration, and it plays pit-spotter
 * warnings from sound files. Main only picks the script name and debug flag and builds
 * LFSRelaxClient. That constructor loads settings, connects, sends the first requests and then
 * calls Loop, which never returns. Loop polls the connection and switches on each packet's header
 * keyword, updating the shared listOfPlayers, the button fields and the listMsg queue. Queued chat
 * leaves at most one line per second.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Media;
using System.Globalization;
using ISMB;

namespace LFSRelax {
	class LFSRelax {

		/// <summary>
		/// Prints the running assembly's display name and the licence notice; Main calls it before
		/// any argument check, so it appears even when only the usage text follows.
		/// </summary>
		static void PrintLicense() {
			System.Console.WriteLine(System.Reflection.Assembly.GetExecutingAssembly().ToString());
			System.Console.WriteLine("Copyright (C) 2007 Sample Author");
			System.Console.WriteLine("LFSRelax comes with ABSOLUTELY NO WARRANTY");
			System.Console.WriteLine("This is free software, and you are welcome to redistribute it");
			System.Console.WriteLine("under certain conditions. Read LICENSE for details.");
			System.Console.WriteLine();
		}

		/// <summary>
		/// Shown only when more than two arguments are given; Main then returns without connecting.
		/// </summary>
		static void PrintUsage() {
			System.Console.WriteLine("Usage: LFSRelax.exe scriptfilename [debug]\n");
			System.Console.WriteLine("Report bugs and suggestions to: bugs@mail.example\n");
		}

		/// <summary>
		/// Argument count picks the mode: none uses LFSRelax.cfg without debug, one is the script
		/// file, two adds the debug switch, and more than two prints usage and stops.
		/// </summary>
		static void Main(string[] args) {
			try {
				PrintLicense();
				if (args.Length > 2) {
					PrintUsage();
					return;
				}
				bool debug = false;
				if (args.Length > 1) {
					// ToUpper makes the switch case-insensitive, so "debug" and "Debug" both work;
					// any other second argument leaves debug off.
					debug = args[1].ToUpper() == "DEBUG";
				}
				if (args.Length == 0) {
					new LFSRelaxClient("LFSRelax.cfg", false);
				} else {
					// The constructor runs Loop, which has no exit, so normally control never
					// comes back here; any exception from loading, connecting or packet handling
					// ends up in the catch below.
					new LFSRelaxClient(args[0], debug);
				}
			} catch (System.Exception e) {
				System.Console.WriteLine("The following error occurred:");
				System.Console.WriteLine(e.Message);
				System.Console.WriteLine(e.Source);
				System.Console.WriteLine(e.StackTrace);
				System.Console.WriteLine(e.TargetSite);
				// Keeps the process alive 50 seconds after printing the error details, so the
				// console output stays readable before the process ends.
				System.Threading.Thread.Sleep(50000);
			}
		}

		/// <summary>
		/// Holds all runtime state: settings read from the script, the InSim connection, the player
		/// list, the on-screen buttons and the outgoing chat queue. Its constructor does the setup
		/// and then enters Loop.
		/// </summary>
		class LFSRelaxClient {

			// BOOLEAN
			bool debugmode;
			/// <summary>
			/// Short track name from the last STA packet. It stays null until the first STA
			/// arrives, and string.Replace with a null replacement simply removes the
			/// {ShortTrackName} placeholder.
			/// </summary>
			string currentTrackName;
			double currentDistTrack = 0;
			/// <summary>
			/// Node count of the current track, taken from each RST packet.
			/// </summary>
			int currentNodesTrack = 0;
			/// <summary>
			/// Passed to the TSView display together with the four button geometry values below.
			/// </summary>
			bool SeeHimSelf;
			/// <summary>
			/// Button geometry (width, height, top, left) handed to the TSView constructor in Loop;
			/// each can be overridden by the script.
			/// </summary>
			int Wbutton = 30;
			// VARS
			int Hbutton = 5;
			int Tbutton = 50;
			int Lbutton = 2;
			/// <summary>
			/// Pit-spotter zone sizes: left, right, front and back reach around the viewed car.
			/// They are read in whole units and multiplied by 65536 in the constructor, so they
			/// compare directly with raw MCI coordinates.
			/// </summary>
			int DxL = 10;
			int DxR = 10;
			int DyF = 5;
			int DyB = 5;
			/// <summary>
			/// Minimum own speed in km/h (compared with speedC) below which no side warning is
			/// given.
			/// </summary>
			int MinSpeed = 25;
			/// <summary>
			/// A side warning is dropped when the other car is faster by more than this many km/h;
			/// MaxSpeedDiffSlower is the same limit for a slower car.
			/// </summary>
			int MaxSpeedDiffFaster = 75;
			int MaxSpeedDiffSlower = 50;
			/// <summary>
			/// Largest heading difference in degrees between the viewed car and a neighbour that
			/// still allows a warning.
			/// </summary>
			int MaxAngleDiff = 30;
			/// <summary>
			/// Milliseconds between repeated "still there" sounds while a car stays beside the
			/// viewed one, and the delay before the first repeat after a change.
			/// </summary>
			int StillThereInterval = 2500;

			/// <summary>
			/// Pairs of entries from the AutoAction setting: even indexes hold ':'-separated
			/// trigger words, the following odd index holds ':'-separated reply lines.
			/// </summary>
			string[] autoActionLines;

			/// <summary>
			/// Split-display buttons are assigned in Loop before any packet is handled; splitNotify
			/// and remainFuelNotify rely on them being set.
			/// </summary>
			insimButton libelSplit1;
			insimButton libelSplit2;
			insimButton libelSplit3;
			insimButton libelSplitL;
			insimButton libelAvgSpeed;
			insimButton buttSplit1;
			insimButton buttAvgSpeed;
			insimButton diffSessButtSplit1;
			insimButton buttSplit2;
			insimButton diffSessButtSplit2;
			insimButton buttSplit3;
			insimButton diffSessButtSplit3;
			insimButton buttSplitL;
			insimButton diffSessButtSplitL;

			/// <summary>
			/// The "D" buttons show each segment's own duration rather than the time since the lap
			/// started.
			/// </summary>
			insimButton buttDSplit1;
			insimButton diffSessButtDSplit1;
			insimButton buttDSplit2;
			insimButton diffSessButtDSplit2;
			insimButton buttDSplit3;
			insimButton diffSessButtDSplit3;
			insimButton buttDSplitL;
			insimButton diffSessButtDSplitL;

			/// <summary>
			/// Odometer, remaining-laps, low-fuel icon, acceleration result and speedometer
			/// buttons, all created at the start of Loop.
			/// </summary>
			insimButton buttDistKm;
			insimButton buttFuel;
			insimButton buttLogoFuel;
			insimButton buttAcc;
			insimButton buttVirtualSpeedo;

			/// <summary>
			/// Feature switches default to true, and each can be overridden by a parsable
			/// "true"/"false" entry in the script.
			/// </summary>
			bool EnableAutoMessage = true;
			bool EnableVirtualSpeedo = true;
			bool EnablePitSpotter = true;
			bool EnableTSView = true;
			bool EnableGameStat = true;
			bool EnableGap = true;
			bool EnableSplit = true;
			bool EnableDistKm = true;
			bool EnableRemainFuel = true;
			bool EnableOutGauge = true;
			bool EnableShiftBip = true;
			/// <summary>
			/// Interval passed to insimConnect and to SSG requests; the constructor sets it to 0
			/// when OutGauge is disabled.
			/// </summary>
			int outGreplyFreq = 10;

			/// <summary>
			/// The km/h pair is used directly when isMph is false; the Mph pair is converted to
			/// km/h before it goes to UpdateState.
			/// </summary>
			double AccelerationStartSpeed = 1000;
			double AccelerationEndSpeed = 10000;
			double AccelerationStartSpeedMph = 1000;
			double AccelerationEndSpeedMph = 10000;
			string AccelerationPrivateMessage = "";
			/// <summary>
			/// Longest acceleration time, in seconds, that still produces the private acceleration
			/// message.
			/// </summary>
			double AccelerationPrivateMaxTime = 10.0;

			bool TCPmode = true;

			/// <summary>
			/// Sends a private message to one connection; empty text is skipped so no blank packet
			/// goes out.
			/// </summary>
			void SendMsgToConnection(int UCID, string msg) {
				if (msg.Length>0) {
					byte[] d = InSim.Encoder.MTC(0, UCID, 0, msg);
					insimConnection.Send(d, d.Length);
				}
			}

			/// <summary>
			/// Byte-array variant, which sends without the empty check.
			/// </summary>
			void SendMsgToConnection(int UCID, byte[] msg) {
				byte[] d = InSim.Encoder.MTC(0, UCID, 0, msg);
				insimConnection.Send(d, d.Length);
			}

			/// <summary>
			/// Queues a chat line for pullMsg; empty strings are dropped, so blank template parts
			/// produce nothing.
			/// </summary>
			void pushMsg(string msg) {
				if (msg.Length>0) {
					listMsg.Add(msg);
				}
			}

			/// <summary>
			/// First in, first out: sends the oldest queued line and removes it. Loop calls this at
			/// most once per second, which spaces out multi-line templates.
			/// </summary>
			void pullMsg() {
				if (listMsg.Count!=0) {
					SendMsg((string)listMsg[0]);
					listMsg.RemoveAt(0);
				}
			}

			/// <summary>
			/// Sends a chat message through an MST packet; empty text is ignored.
			/// </summary>
			void SendMsg(string msg) {
				if (msg.Length>0) {
					byte[] d = InSim.Encoder.MST(0, msg);
					insimConnection.Send(d, d.Length);
				}
			}

			void SendMsg(byte[] msg) {
				byte[] d = InSim.Encoder.MST(0, msg);
				insimConnection.Send(d, d.Length);
			}

			/// <summary>
			/// Row height for the split display; Loop replaces this default with the height of
			/// buttSplit1.
			/// </summary>
			int newLineSplit = 5;
			/// <summary>
			/// Remaining-lap threshold; at or below it the fuel button turns red and the low-fuel
			/// sound plays.
			/// </summary>
			int resLaps = 2;
			/// <summary>
			/// Special character built with the library's code-page helper, shown as the low-fuel
			/// marker.
			/// </summary>
			string charFuel = InSim.CodePage.chr('L', 148);
			string charUp = InSim.CodePage.chr('L', 143);
			string charDown = InSim.CodePage.chr('L', 144);
			/// <summary>
			/// Script settings; every Get in this class reads from it after Load in the
			/// constructor.
			/// </summary>
			Configurator cfg = new Configurator();
			InSim.Connect insimConnection = new InSim.Connect();
			/// <summary>
			/// Per-user, per-car, per-track records that are loaded at startup and updated after
			/// laps and new best splits of the local user.
			/// </summary>
			LFS.Db lfsDb = new LFS.Db();
			/// <summary>
			/// Players indexed both by connection (UCID) and by car (PLID), filled and cleared by
			/// the connection and player packets in Loop.
			/// </summary>
			listPlayers listOfPlayers = new listPlayers();

			/// <summary>
			/// Local user's name in lower case; every comparison lowers the other name too, so
			/// matching ignores case.
			/// </summary>
			private string MyUsername = "";

			/// <summary>
			/// Outgoing chat queue filled by pushMsg and drained by pullMsg.
			/// </summary>
			ArrayList listMsg = new ArrayList();

			/// <summary>
			/// Expands the shared placeholders in a template line. {colon} and {vbar} exist because
			/// templates are split on ':' and AutoAction on '|', so a literal colon or bar can only
			/// come back after splitting, for example "Time{colon} {ShortTime}" becomes "Time:
			/// 14:05".
			/// </summary>
			string GlobalOptionsReplace(string action) {
				action = action.Replace("{ShortTime}", DateTime.Now.ToShortTimeString());
				action = action.Replace("{LongTime}", DateTime.Now.ToLongTimeString());
				action = action.Replace("{ShortDate}", DateTime.Now.ToShortDateString());
				action = action.Replace("{LongDate}", DateTime.Now.ToLongDateString());
				action = action.Replace("{ShortTrackName}", currentTrackName);
				action = action.Replace("{colon}", ":");
				action = action.Replace("{vbar}", "|");
				action = action.Replace("{at}", "@");
				return action;
			}

			/// <summary>
			/// Shows how many laps the current fuel lasts for the local user's car. Fuel per lap is
			/// compared with the fuel level that OUTG packets keep updating, and a one-time warning
			/// fires when the count drops into the reserve.
			/// </summary>
			void remainFuelNotify(infoPlayer currInfoPlayer, int currViewedPLID) {
				float currRemainFuel=0f;
				// For any car not driven by the local user the fuel button is hidden and nothing
				// else is done.
				if (currInfoPlayer.userName.ToLower()!=MyUsername) {
					buttFuel.hide();
					return;
				}

				// Nothing is updated when the feature is off or when the car is not the one being
				// viewed.
				if (!EnableGameStat || !EnableRemainFuel || currViewedPLID != currInfoPlayer.PLID) {
					return;
				}

				// Lap estimate is fuel left divided by fuel used per lap; usedFuel 0 (no lap
				// measured yet) leaves it 0 and the button shows "--".
				if (currInfoPlayer.usedFuel != 0) {
					currRemainFuel = currInfoPlayer.currFuel / currInfoPlayer.usedFuel;
				}
				string text = InSim.CodePage.WHITE + "{0:0} " + InSim.CodePage.YELLOW + "Laps";
				// The cast truncates: currFuel 0.30 with usedFuel 0.07 gives 4.28, shown as 4
				// laps; with resLaps 2 that is not reserve, while 0.12/0.07 = 1.71 gives 1 and
				// turns red.
				int NumLaps = (int)currRemainFuel;
				if (NumLaps <= resLaps && currInfoPlayer.usedFuel != 0) {
					text = text + " " + InSim.CodePage.RED + charFuel;
					// reserveFuel makes the blink and sound happen only on entry into the reserve;
					// it is cleared again once the estimate rises above resLaps.
					if (!currInfoPlayer.reserveFuel) {
						buttLogoFuel.nbSecondVisible = 10;
						buttLogoFuel.nbBlink = 30;
						if (EnableGameStat && EnableRemainFuel) buttLogoFuel.show();
						buttFuel.nbBlink = 20;
						System.Media.SoundPlayer sndBeepLowFuel = new System.Media.SoundPlayer();
						sndBeepLowFuel.SoundLocation = "./sounds/lowfuel.wav";
						sndBeepLowFuel.Play();
					}
					// Set after the check above, so later packets in the reserve keep the red
					// marker without repeating the sound.
					currInfoPlayer.reserveFuel = true;
				} else {
					currInfoPlayer.reserveFuel = false;
				}
				if (currInfoPlayer.usedFuel == 0) {
					buttFuel.buttonText = InSim.CodePage.WHITE + "-- " + InSim.CodePage.YELLOW + "Laps";
				} else {
					buttFuel.buttonText = String.Format(text, NumLaps);
				}

				// Pushes the new text to the existing button; the earlier branches only changed
				// buttonText.
				buttFuel.updateText();
			}

			/// <summary>
			/// Lays out the viewed car's split block from top T downward in steps of inc. Each
			/// present split takes two rows (times, then comparison diffs) and missing ones are
			/// hidden so the rest move up. Example: T 100, inc 5 puts split 1 at 100, its diffs at
			/// 105 and split 2 at 110.
			/// </summary>
			void splitNotify(infoPlayer currInfoPlayer, int currViewedPLID, int T, int inc) {
				long dsplit = 0;
				string textToDisplay = "";
				if (!EnableGameStat || !EnableSplit) {
					return;
				}
				// Only the viewed car's data is drawn; calls for other cars change nothing.
				if (currInfoPlayer.PLID == currViewedPLID) {

					// A zero split means it has not been reached on this lap yet; its row pair is
					// hidden and no space is taken.
					if (currInfoPlayer.split[0] != 0) {
						libelSplit1.T = T;
						buttSplit1.T = T;
						buttDSplit1.T = T;

						// For the first split the cumulative time and the segment time are the
						// same value.
						buttSplit1.buttonText = timeConv.LongToHMS(currInfoPlayer.split[0]);
						buttDSplit1.buttonText = timeConv.LongToHMS(currInfoPlayer.split[0]);
						buttDSplit1.show();
						libelSplit1.show();
						buttSplit1.show();

						// Moves down one row for the comparison line under this split.
						T += inc;

						diffSessButtDSplit1.T = T;
						diffSessButtSplit1.T = T;

						// Negative means faster than the session best, shown green; zero or
						// positive is red. The colour code is written on both sides of the time.
						if (currInfoPlayer.infoSessBestSplitDiff[0] < 0)
							textToDisplay = InSim.CodePage.GREEN;
						else
							textToDisplay = InSim.CodePage.RED;

						diffSessButtDSplit1.buttonText = textToDisplay + timeConv.LongToHMS(currInfoPlayer.infoSessBestSplitDiff[0]) + textToDisplay;

						// Same colouring rule against the personal best for this split.
						if (currInfoPlayer.infoPBSplit[0] < 0)
							textToDisplay = InSim.CodePage.GREEN;
						else
							textToDisplay = InSim.CodePage.RED;

						diffSessButtSplit1.buttonText = textToDisplay + timeConv.LongToHMS(currInfoPlayer.infoPBSplit[0]) + textToDisplay;

						diffSessButtDSplit1.show();
						diffSessButtSplit1.show();

						// Remembers the latest present split so the last-segment time can be taken
						// from it.
						dsplit = currInfoPlayer.split[0];
						T += inc;

					} else {
						libelSplit1.hide();
						buttSplit1.hide();
						buttDSplit1.hide();

						diffSessButtDSplit1.hide();
						diffSessButtSplit1.hide();
					}
					if (currInfoPlayer.split[1] != 0) {
						libelSplit2.T = T;
						buttSplit2.T = T;
						buttDSplit2.T = T;
						buttSplit2.buttonText = timeConv.LongToHMS(currInfoPlayer.split[1]);
						// Segment time is this split minus the previous one, for example 62.40 s
						// minus 30.10 s shows 32.30 s.
						buttDSplit2.buttonText = timeConv.LongToHMS(currInfoPlayer.split[1]-currInfoPlayer.split[0]);
						buttSplit2.show();
						buttDSplit2.show();
						libelSplit2.show();
						buttSplit2.show();
						buttDSplit2.show();
						T += inc;
						diffSessButtDSplit2.T = T;
						diffSessButtSplit2.T = T;

						if (currInfoPlayer.infoSessBestSplitDiff[1] < 0)
							textToDisplay = InSim.CodePage.GREEN;
						else
							textToDisplay = InSim.CodePage.RED;

						diffSessButtDSplit2.buttonText = textToDisplay + timeConv.LongToHMS(currInfoPlayer.infoSessBestSplitDiff[1]) + textToDisplay;

						if (currInfoPlayer.infoPBSplit[1] < 0)
							textToDisplay = InSim.CodePage.GREEN;
						else
							textToDisplay = InSim.CodePage.RED;

						diffSessButtSplit2.buttonText = textToDisplay + timeConv.LongToHMS(currInfoPlayer.infoPBSplit[1]) + textToDisplay;
						diffSessButtDSplit2.show();
						diffSessButtSplit2.show();
						dsplit = currInfoPlayer.split[1];
						T += inc;
					} else {
						libelSplit2.hide();
						buttSplit2.hide();
						buttDSplit2.hide();

						diffSessButtDSplit2.hide();
						diffSessButtSplit2.hide();

					}
					if (currInfoPlayer.split[2] != 0) {
						libelSplit3.T = T;
						buttSplit3.T = T;
						buttDSplit3.T = T;
						buttSplit3.buttonText = timeConv.LongToHMS(currInfoPlayer.split[2]);
						buttDSplit3.buttonText = timeConv.LongToHMS(currInfoPlayer.split[2]-currInfoPlayer.split[1]);

						libelSplit3.show();
						buttSplit3.show();
						buttDSplit3.show();
						T += inc;
						diffSessButtDSplit3.T = T;
						diffSessButtSplit3.T = T;

						if (currInfoPlayer.infoSessBestSplitDiff[2] < 0)
							textToDisplay = InSim.CodePage.GREEN;
						else
							textToDisplay = InSim.CodePage.RED;

						diffSessButtDSplit3.buttonText = textToDisplay + timeConv.LongToHMS(currInfoPlayer.infoSessBestSplitDiff[2]) + textToDisplay;

						if (currInfoPlayer.infoPBSplit[2] < 0)
							textToDisplay = InSim.CodePage.GREEN;
						else
							textToDisplay = InSim.CodePage.RED;

						diffSessButtSplit3.buttonText = textToDisplay + timeConv.LongToHMS(currInfoPlayer.infoPBSplit[2]) + textToDisplay;
						diffSessButtDSplit3.show();
						diffSessButtSplit3.show();
						dsplit = currInfoPlayer.split[2];
						T += inc;
					} else {
						libelSplit3.hide();
						buttSplit3.hide();
						buttDSplit3.hide();

						diffSessButtDSplit3.hide();
						diffSessButtSplit3.hide();
					}

					// Ltime is the completed lap time. The last segment is measured from dsplit,
					// the latest split drawn above, or from 0 when none was.
					if (currInfoPlayer.Ltime != 0) {
						libelSplitL.T = T;
						buttSplitL.T = T;
						buttDSplitL.T = T;
						buttSplitL.buttonText = timeConv.LongToHMS(currInfoPlayer.Ltime);
						buttDSplitL.buttonText = timeConv.LongToHMS(currInfoPlayer.Ltime - dsplit);
						libelSplitL.show();
						buttSplitL.show();
						buttDSplitL.show();

						T += inc;
						diffSessButtDSplitL.T = T;
						diffSessButtSplitL.T = T;

						if (currInfoPlayer.infoSessBestSplitDiffLast < 0)
							textToDisplay = InSim.CodePage.GREEN;
						else
							textToDisplay = InSim.CodePage.RED;

						diffSessButtDSplitL.buttonText = textToDisplay + timeConv.LongToHMS(currInfoPlayer.infoSessBestSplitDiffLast) + textToDisplay;

						if (currInfoPlayer.infoPBLTime < 0)
							textToDisplay = InSim.CodePage.GREEN;
						else
							textToDisplay = InSim.CodePage.RED;

						diffSessButtSplitL.buttonText = textToDisplay + timeConv.LongToHMS(currInfoPlayer.infoPBLTime) + textToDisplay;
						diffSessButtDSplitL.show();
						diffSessButtSplitL.show();
						T += inc;
					} else {

						libelSplitL.hide();
						buttSplitL.hide();
						buttDSplitL.hide();

						diffSessButtDSplitL.hide();
						diffSessButtSplitL.hide();
					}

					// Average speed row is a single line; zero hides it. The unit label follows
					// isMph.
					if (currInfoPlayer.avgSpeed != 0) {
						string textSpeed = "km/h";
						if (isMph) {
							textSpeed = "Mph";
						} else {
							textSpeed = "Km/h";
						}

						libelAvgSpeed.T = T;
						buttAvgSpeed.T = T;
						// "{0:n}" uses the current culture's grouping and two decimals, so 123.456
						// shows as "123.46" in a culture using '.' as decimal point.
						buttAvgSpeed.buttonText = string.Format("{0:n}", currInfoPlayer.avgSpeed) + " " + textSpeed;
						libelAvgSpeed.show();
						buttAvgSpeed.show();
						T += inc;
					} else {
						libelAvgSpeed.hide();
						buttAvgSpeed.hide();
					}

				}
			}


			/// <summary>
			/// Loads all settings, connects, sends the initial requests and then runs Loop on this
			/// thread, so the constructor does not return while the client runs.
			/// </summary>
			public LFSRelaxClient(string scriptfilename, bool debg) {
				debugmode = debg;
				// On Ctrl+C a packet is sent over the connection before the process exits with
				// code -1.
				Console.CancelKeyPress += new ConsoleCancelEventHandler((d, e) =>
				{
					Console.WriteLine("Clean-up code invoked in CancelKeyPress handler.");

					byte[] quit = InSim.Encoder.IS_TINY(3, 0, 2);
					insimConnection.Send(quit, quit.Length);

					Environment.Exit(-1);
				});
				// Loading section
				cfg.Load(scriptfilename);
				// Connection settings. An empty Host falls back to the local machine and a Port
				// that does not parse stays 29999.
				String pass = cfg.Get("Password");

				String Host = cfg.Get("Host");
				MyUsername = cfg.Get("MyUsername").ToLower();
				if (Host == "") {
					Host = "127.0.0.1";
				}


				int Port = 29999;
				// Each numeric or boolean setting is parsed inside its own try; a missing or
				// malformed value is ignored and the field keeps its default.
				try {
					Port = int.Parse(cfg.Get("Port"));
				} catch(System.Exception) {}

				try {
					TCPmode = bool.Parse(cfg.Get("TCPmode"));
				} catch(System.Exception) {}

				try {
					isMph = bool.Parse(cfg.Get("isMph"));
				} catch(System.Exception) {}

				try {
					Hbutton = int.Parse(cfg.Get("Hbutton"));
				} catch(System.Exception) {}

				try {
					Wbutton = int.Parse(cfg.Get("Wbutton"));
				} catch(System.Exception) {}

				try {
					Tbutton = int.Parse(cfg.Get("Tbutton"));
				} catch(System.Exception) {}

				try {
					Lbutton = int.Parse(cfg.Get("Lbutton"));
				} catch(System.Exception) {}

				try {
					SeeHimSelf = bool.Parse(cfg.Get("SeeHimSelf"));
				} catch(System.Exception) {}

				try {
					DxL = int.Parse(cfg.Get("DxL"));
				} catch(System.Exception) {}

				try {
					DxR = int.Parse(cfg.Get("DxR"));
				} catch(System.Exception) {}

				try {
					DyF = int.Parse(cfg.Get("DyF"));
				} catch(System.Exception) {}

				try {
					DyB = int.Parse(cfg.Get("DyB"));
				} catch(System.Exception) {}

				try {
					MinSpeed = int.Parse(cfg.Get("MinSpeed"));
				} catch(System.Exception) {}

				try {
					MaxSpeedDiffFaster = int.Parse(cfg.Get("MaxSpeedDiffFaster"));
				} catch(System.Exception) {}

				try {
					MaxSpeedDiffSlower = int.Parse(cfg.Get("MaxSpeedDiffSlower"));
				} catch(System.Exception) {}

				try {
					MaxAngleDiff = int.Parse(cfg.Get("MaxAngleDiff"));
				} catch(System.Exception) {}

				try {
					StillThereInterval = int.Parse(cfg.Get("StillThereInterval"));
				} catch(System.Exception) {}


				// Splitting on '|' gives alternating trigger and reply entries; the pairing is
				// read in the MSO handler.
				autoActionLines = cfg.Get("AutoAction").Split('|');


				// Event templates whose ':'-separated parts become separate chat lines when the
				// event occurs.
				OnConnectServer = cfg.Get("OnConnectServer");
				OnNewPlayerConnect = cfg.Get("OnNewPlayerConnect");
				OnRaceStart = cfg.Get("OnRaceStart");
				OnRaceEnd = cfg.Get("OnRaceEnd");
				OnNewPB = cfg.Get("OnNewPB");


				try {
					EnableShiftBip = bool.Parse(cfg.Get("EnableShiftBip"));
				} catch(System.Exception) {}

				try {
					EnableTSView = bool.Parse(cfg.Get("EnableTSView"));
				} catch(System.Exception) {}

				try {
					EnableAutoMessage = bool.Parse(cfg.Get("EnableAutoMessage"));
				} catch(System.Exception) {}

				try {
					EnablePitSpotter = bool.Parse(cfg.Get("EnablePitSpotter"));
				} catch(System.Exception) {}


				try {
					EnableGameStat = bool.Parse(cfg.Get("EnableGameStat"));
				} catch(System.Exception) {}

				try {
					EnableGap = bool.Parse(cfg.Get("EnableGap"));
				} catch(System.Exception) {}

				try {
					EnableSplit = bool.Parse(cfg.Get("EnableSplit"));
				} catch(System.Exception) {}

				try {
					EnableDistKm = bool.Parse(cfg.Get("EnableDistKm"));
				} catch(System.Exception) {}

				try {
					EnableRemainFuel = bool.Parse(cfg.Get("EnableRemainFuel"));
				} catch(System.Exception) {}

				try {
					EnableVirtualSpeedo = bool.Parse(cfg.Get("EnableVirtualSpeedo"));
				} catch(System.Exception) {}

				try {
					EnableOutGauge = bool.Parse(cfg.Get("EnableOutGauge"));
				} catch(System.Exception) {}

				// Fuel levels arrive only in OUTG packets, so turning OutGauge off also turns off
				// the remaining-fuel display and asks for no OutGauge interval.
				if (EnableOutGauge) {
					outGreplyFreq = 10;
				} else {
					outGreplyFreq = 0;
					EnableRemainFuel = false;
				}

				try {
					resLaps = int.Parse(cfg.Get("resLaps"));
				} catch(System.Exception) {}

				// Car name used for {Car} in join messages and for players whose car is not known
				// yet.
				defaultCar = cfg.Get("DefaultCar");
				if (defaultCar == "") {
					defaultCar = "XRT";
				}


				// Record file path, "./PB.txt" when not set.
				string DbFilename = cfg.Get("Database");

				if (DbFilename=="") {
					DbFilename = "./PB.txt";
				}

				// A failed load only prints a warning; the client continues with no stored
				// records.
				if (!lfsDb.Load(DbFilename))
				{
					System.Console.WriteLine("Warning:Error loading {0} or file does not exist yet!", DbFilename);
				}

				try {
					// The script writes decimals with '.', which is swapped for the current
					// culture's separator before parsing, so "100.5" parses as 100.5 where ',' is
					// used.
					AccelerationStartSpeed = double.Parse(cfg.Get("AccelerationStartSpeed").Replace(".", System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator));
				} catch(System.Exception) {}

				try {
					AccelerationEndSpeed = double.Parse(cfg.Get("AccelerationEndSpeed").Replace(".", System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator));
				} catch(System.Exception) {}


				try {
					AccelerationStartSpeedMph = double.Parse(cfg.Get("AccelerationStartSpeedMph").Replace(".", System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator));
				} catch(System.Exception) {}

				try {
					AccelerationEndSpeedMph = double.Parse(cfg.Get("AccelerationEndSpeedMph").Replace(".", System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator));
				} catch(System.Exception) {}


				try {
					AccelerationPrivateMaxTime = double.Parse(cfg.Get("AccelerationPrivateMaxTime").Replace(".", System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator));
				} catch(System.Exception) {}

				AccelerationPrivateMessage = cfg.Get("AccelerationPrivateMessage");

				// Converts zone sizes to raw coordinate units, for example DxL 10 becomes 655360,
				// matching the scale that MCI positions use.
				DxL *= 65536;
				DxR *= 65536;
				DyB *= 65536;
				DyF *= 65536;
				// End of loading section

				// Connection
				insimConnection.insimConnect(Host, Port, pass, "U", "LFSRelax", true, TCPmode, outGreplyFreq);
				// Reports the product and version values that the connection holds after
				// insimConnect.
				String TextToDisplay = "Product:" + insimConnection.Product + " Version:" + insimConnection.Version + " InSim Version:" + insimConnection.InSimVersion;
				System.Console.WriteLine(TextToDisplay);

				// Request connection list
				byte[] nci = InSim.Encoder.NLI(100);
				// Asks for node and lap data with request id 100.
				insimConnection.Send(nci, nci.Length);
				System.Console.WriteLine("LFSRelax is running...");
				// Request for status
				byte[] sst = InSim.Encoder.SST();
				// Asks for the current state; the resulting STA packet sets the track and viewed
				// car and can trigger the NCN/NPL/RST requests in Loop.
				insimConnection.Send(sst, sst.Length);
				// Enters the packet loop; code placed after this line would not run.
				Loop(insimConnection);
			}

			/// <summary>
			/// Default car code, "XRT" when the setting is empty.
			/// </summary>
			string defaultCar;

			/// <summary>
			/// Top row of the split block, taken from buttSplit1 in Loop and passed to every
			/// splitNotify call.
			/// </summary>
			int topSplit = 0;
			string OnConnectServer;
			string OnNewPlayerConnect;
			string OnRaceStart;
			string OnRaceEnd;
			string OnNewPB;
			/// <summary>
			/// Switches labels, odometer and acceleration thresholds to miles; read from the isMph
			/// setting.
			/// </summary>
			bool isMph = false;

			/// The Program Loop.
			void Loop(InSim.Connect insimConnection) {
				// Allows the one-time NCN/NPL/RST request after an STA; it is set again whenever
				// the player list is cleared from an STA.
				bool sendOnce = true;

				// Last raw position of the viewed car; -1 means unknown, and no spotter check or
				// sound happens until an MCI entry fills it.
				int oldHitX = -1;
				int oldHitY = -1;
				int oldHitZ = -1;

				// PLID of the car currently viewed, updated from STA; -1 until the first STA.
				int currPLID = -1;

				int i;
				int angle;
				// Pit-spotter state: currGlyph is the zone found in the current pass ("C" none,
				// "L" left, "R" right, "M" both) and oldGlyph the previous pass's result.
				string currGlyph = "C";
				string oldGlyph = "";

				double angle_Rad = 0;
				double angle_Deg = 0;
				// Own turning direction from angular velocity: "L", "R" or "N"; it decides whether
				// a side warning is worded as left/right or inside/outside.
				string Relativ = "N";
				// Cosine and sine of the viewed car's heading scaled by 65536, used to rotate
				// neighbours into the car's own frame.
				long CARcodir=0;
				long CARsindir=0;
				// oldMessage remembers which warning was last spoken, so the clear sound can name
				// the side that cleared.
				string currentMessage = "";
				string oldMessage = "";
				// Only one of these is true at a time; RST sets one, and FIN or an STA with no
				// race in progress clears them.
				bool flagRaceIsInProgress = false;
				bool flagQualifyingSessionIsInProgress = false;
				bool sendShiftBip = false;
				// Earliest time for the next queued chat line and for the next "still there"
				// repeat.
				DateTime dtNextMsgToLFS = DateTime.Now;
				DateTime dtNextStillThere = DateTime.Now;

				// Car one place ahead of the viewed car, found during MCI processing; it stays
				// until another is found or the view changes.
				infoPlayer currentLeader = null;

				// Variables for the odometer
				string DistKmFormat = "";
				// Odometer factor: 1 for km, 0.6214 for miles, so 12340 m shows "00012.3 km" or
				// "00007.7 Miles".
				double ConvertKmToMiles = 0.6214;

				if (!isMph) {
					DistKmFormat = "{0:00000.0} km";
					ConvertKmToMiles = 1;
				} else {
					DistKmFormat = "{0:00000.0} Miles";
					ConvertKmToMiles = 0.6214;
				}
				TSView.TSView TSDisplay = null;
				// Forces the odometer text to be resent on the next MCI even if the value is
				// unchanged.
				bool forceRefreshDistKm = false;
				// One player is shared by all spotter sounds, and each new warning stops the
				// previous one first.
				SoundPlayer SndPlayer = new SoundPlayer();

				// Debug option that shows the viewed car's heading and neighbours' relative
				// distances on extra buttons.
				bool viewCollision = false;

				double CARrelativeX=0;
				double CARrelativeY=0;

				int rndLeft;
				string strLeft = "";

				// Viewed car's speed in km/h from the latest MCI entry.
				int speedC = 0;

				infoPlayer currInfoPlayer;

				// Gap buttons take their placement from coordinate strings in the script.
				insimButton libelDiffBehind = new insimButton("LibelDiffBehind", insimConnection, cfg.Get("coordLibelDiffBehind"), 0, 35, "", " Behind:");
				insimButton buttDiffBehind = new insimButton("ButtDiffBehind", insimConnection, cfg.Get("coordButtDiffBehind"), 0, 19, "", "0.00.00");
				insimButton buttLapDoneBehind = new insimButton("ButtLapDoneBehind", insimConnection, cfg.Get("coordButtLapDoneBehind"), 0, 129, "", "0.00.00");
				insimButton buttLapTimeBehind = new insimButton("ButtLapTimeBehind", insimConnection, cfg.Get("coordButtLapTimeBehind"), 0, 19, "", "0.00.00");
				// Only the "behind" label and value are shown at start; the others appear once gap
				// data exists.
				libelDiffBehind.show();
				buttDiffBehind.show();

				insimButton libelDiffBefore = new insimButton("LibelDiffBefore", insimConnection, cfg.Get("coordLibelDiffBefore"), 0, 32, "", "Infront:");
				insimButton buttDiffBefore = new insimButton("ButtDiffBefore", insimConnection, cfg.Get("coordButtDiffBefore"), 0, 19, "", "0.00.00");
				insimButton buttLapDoneBefore = new insimButton("ButtLapDoneBefore", insimConnection, cfg.Get("coordButtLapDoneBefore"), 0, 129, "", "0.00.00");
				insimButton buttLapTimeBefore = new insimButton("ButtLapTimeBefore", insimConnection, cfg.Get("coordButtLapTimeBefore"), 0, 19, "", "0.00.00");

				libelSplit1 = new insimButton("LibelSplit1", insimConnection, cfg.Get("coordLibelSplit"), 0, 129, "", "Split1:");
				buttDSplit1 = new insimButton("ButtDiffSplit1", insimConnection, cfg.Get("coordButtDiffSplit"), 0, 19, "", "-.--.--");
				buttSplit1 = new insimButton("ButSplit1", insimConnection, cfg.Get("coordButtSplit"), 0, 19, "", "-.--.--");
				diffSessButtDSplit1 = new insimButton("diffSessButtDiffSplit1", insimConnection, cfg.Get("coordButtDiffSplit"), 0, 0, "", "-.--.--");
				diffSessButtSplit1 = new insimButton("diffSessButSplit1", insimConnection, cfg.Get("coordButtSplit"), 0, 0, "", "-.--.--");
				// Row height and top of the split block come from the first split button, so the
				// script's coordinates set the spacing of the whole block.
				newLineSplit = buttSplit1.H;
				topSplit = buttSplit1.T;

				libelSplit2 = new insimButton("LibelSplit2", insimConnection, cfg.Get("coordLibelSplit"), 0, 129, "", "Split2:");
				buttDSplit2 = new insimButton("ButtDiffSplit2", insimConnection, cfg.Get("coordButtDiffSplit"), 0, 19, "", "-.--.--");
				buttSplit2 = new insimButton("ButSplit2", insimConnection, cfg.Get("coordButtSplit"), 0, 19, "", "-.--.--");
				diffSessButtDSplit2 = new insimButton("diffSessButtDiffSplit2", insimConnection, cfg.Get("coordButtDiffSplit"), 0, 0, "", "-.--.--");
				diffSessButtSplit2 = new insimButton("diffSessButSplit2", insimConnection, cfg.Get("coordButtSplit"), 0, 0, "", "-.--.--");

				libelSplit3 = new insimButton("LibelSplit3", insimConnection, cfg.Get("coordLibelSplit"), 0, 129, "", "Split3:");
				buttDSplit3 = new insimButton("ButtDiffSplit3", insimConnection, cfg.Get("coordButtDiffSplit"), 0, 19, "", "-.--.--");
				buttSplit3 = new insimButton("ButSplit3", insimConnection, cfg.Get("coordButtSplit"), 0, 19, "", "-.--.--");
				diffSessButtDSplit3 = new insimButton("diffSessButtDiffSplit3", insimConnection, cfg.Get("coordButtDiffSplit"), 0, 0, "", "-.--.--");
				diffSessButtSplit3 = new insimButton("diffSessButSplit3", insimConnection, cfg.Get("coordButtSplit"), 0, 0, "", "-.--.--");

				libelSplitL = new insimButton("LibelSplitL", insimConnection, cfg.Get("coordLibelSplit"), 0, 129, "", "Last Split:");
				buttDSplitL = new insimButton("ButtDiffSplitL", insimConnection, cfg.Get("coordButtDiffSplit"), 0, 19, "", "-.--.--");
				buttSplitL = new insimButton("ButSplitL", insimConnection, cfg.Get("coordButtSplit"), 0, 19, "", "-.--.--");
				diffSessButtDSplitL = new insimButton("diffSessButtDiffSplit3", insimConnection, cfg.Get("coordButtDiffSplit"), 0, 0, "", "-.--.--");
				diffSessButtSplitL = new insimButton("diffSessButSplit3", insimConnection, cfg.Get("coordButtSplit"), 0, 0, "", "-.--.--");

				libelAvgSpeed = new insimButton("libelAvgSpeed", insimConnection, cfg.Get("coordLibelSplit"), 0, 129, "", "Avg Speed:");
				buttAvgSpeed = new insimButton("buttAvgSpeed", insimConnection, cfg.Get("coordButtDiffSplit"), 0, 19, "", "0.0");
				// Average speed text is longer, so its width is 1.5 times that of the split value
				// button, e.g. 20 becomes 30.
				buttAvgSpeed.W = (int)(buttAvgSpeed.W * 1.5);

				buttFuel = new insimButton("coordButtFuel", insimConnection, cfg.Get("coordButtFuel"), 0, 0, "", InSim.CodePage.WHITE + "-- " + InSim.CodePage.YELLOW + "Laps");
				// Fuel and odometer buttons are only shown when their feature and the game
				// statistics are both enabled.
				if (EnableGameStat && EnableRemainFuel) {
					buttFuel.show();
				}
				buttLogoFuel = new insimButton("coordButtLogoFuel", insimConnection, cfg.Get("coordButtLogoFuel"), 0, 0, "", InSim.CodePage.RED + charFuel);

				if (isMph) {
					buttDistKm = new insimButton("buttDistKm", insimConnection, cfg.Get("coordDistKm"), 0, 3, "", "00000.0 Miles");
				} else {
					buttDistKm = new insimButton("buttDistKm", insimConnection, cfg.Get("coordDistKm"), 0, 3, "", "00000.0 Km");
				}
				if (EnableGameStat && EnableDistKm) {
					buttDistKm.show();
				}

				buttAcc = new insimButton("coordButtAcc", insimConnection, cfg.Get("coordButtAcc"), 0, 0, "", "");
				buttVirtualSpeedo = new insimButton("coordVirtualSpeedo", insimConnection, cfg.Get("coordVirtualSpeedo"), 0, 131, "", InSim.CodePage.WHITE + "0.00");
				if (EnableVirtualSpeedo) {
					buttVirtualSpeedo.show();
				}

				try {
					viewCollision = bool.Parse(cfg.Get("ViewCollision"));
				} catch(System.Exception) {}

				// Pit Spotter
				insimButton buttDiffYlatBehind = new insimButton(insimConnection, 70 , 50, 20, 20, 0, 129, "", "");
				// Three buttons at fixed coordinates: the heading readout and the lateral and
				// longitudinal distances of a nearby car, shown only with ViewCollision.
				insimButton buttLatDistBehind = new insimButton(insimConnection, 88 , 50, 20, 20, 0, 129, "", "");
				insimButton buttLonDistBehind = new insimButton(insimConnection, 110 , 90, 20, 20, 0, 129, "", "");
				// Collects car entries over several MCI packets so the spotter can compare against
				// every car, not only those in one packet.
				ArrayList listCompCar = new ArrayList();

				// TSDisplay is only built when enabled; the loop calls display only under the same
				// flag, so it is never used while null.
				if (EnableTSView) {
					TSDisplay = new TSView.TSView(insimConnection, Lbutton, Tbutton, Wbutton, Hbutton, SeeHimSelf);
				}

				// Single-threaded loop: poll, refresh TSView, release at most one chat line per
				// second, then handle one packet or sleep 10 ms.
				while (true) {

					byte[] receive;
					// Receive is only called when data is waiting, so the loop keeps running
					// display and queue work between packets.
					if (insimConnection.Available) {
						receive = insimConnection.Receive();
					} else {
						receive = null;
					}

					if (EnableTSView) {
						TSDisplay.display();
					}

					if (dtNextMsgToLFS < DateTime.Now) {
						pullMsg(); /// Send string every second to prevent flooding issue
						dtNextMsgToLFS = DateTime.Now.AddMilliseconds(1000);
					}
					if (receive == null) {
						System.Threading.Thread.Sleep(10);
					} else if (receive.Length > 3) {
						// The header keyword chooses the handler below; verifyID is called for
						// every packet before the switch.
						String keyWord = insimConnection.packetHead(receive);
						insimConnection.verifyID(receive);
						switch (keyWord) {
							// Replying to a TINY_NONE with a TINY_NONE keeps the connection alive;
							// other TINY subtypes are ignored.
							case "TINY": // Keep Alive Packet
								InSim.Decoder.TINY TINYdecodedPacket = new InSim.Decoder.TINY(receive);
								if (TINYdecodedPacket.SubT == "TINY_NONE") {
									byte[] TINYalive = InSim.Encoder.TINY_NONE();
									insimConnection.Send(TINYalive, TINYalive.Length);
								}
								break;

							// OutGauge data is applied to the currently viewed car (currPLID),
							// since the packet carries no player id used here.
							case "OUTG":
								InSim.Decoder.OUTG OUTGdecodedPacket = new InSim.Decoder.OUTG(receive);
								currInfoPlayer = listOfPlayers.getPlayerByPLID(currPLID);

								if (currInfoPlayer != null) {
									currInfoPlayer.currFuel = OUTGdecodedPacket.Fuel;

									// forceFuelNotify is a one-shot request set by many handlers;
									// the fuel display is refreshed here because this is where a
									// fresh fuel level is known.
									if (currInfoPlayer.forceFuelNotify) {
										remainFuelNotify(currInfoPlayer, currPLID);
										currInfoPlayer.forceFuelNotify = false;
									}

									// Records the fuel level at the start of a lap once, when
									// another handler asked for it.
									if (currInfoPlayer.forceLastLapFuel) {
										currInfoPlayer.lastLapFuel = currInfoPlayer.currFuel;
										currInfoPlayer.forceLastLapFuel = false;
									}

									if (currInfoPlayer.userName.ToLower() == MyUsername) {
										// Beep personal
										if (EnableShiftBip) {
											// Shift beep is edge-triggered: the sound plays when
											// bit 1 of ShowLights turns on and is allowed again
											// only after that bit turns off.
											if ((OUTGdecodedPacket.ShowLights & 1) == 1) {
												if (sendShiftBip == false) {
													sendShiftBip = true;
													SoundPlayer OUTGSndPlayer = new SoundPlayer();
													OUTGSndPlayer.SoundLocation = "./sounds/shiftbip.wav";
													OUTGSndPlayer.Play();
												}

											} else {
												sendShiftBip = false;
											}
										}

									}
								}
								break;

							// Race start: stores the node count, queues the start messages, resets
							// per-race player data and sets the race or qualifying flag.
							case "RST":
								InSim.Decoder.RST RSTdecodedPacket = new InSim.Decoder.RST(receive);
								if (debugmode) Console.WriteLine("Race STart");
								currentNodesTrack = RSTdecodedPacket.NumNodes;

								string[] raceStartLines = OnRaceStart.Split(':');
								// Pushes the next chat send one second ahead so the new lines do
								// not go out immediately.
								dtNextMsgToLFS = DateTime.Now.AddMilliseconds(1000);

								// Start messages are queued only for RST packets with ReqI 0.
								if(EnableAutoMessage && RSTdecodedPacket.ReqI == 0) {
									foreach(string messageLine in raceStartLines)
									{
										currentMessage = messageLine;
										pushMsg(GlobalOptionsReplace(currentMessage));
									}
								}

								// Per-race data is reset in the player list before the view's fuel
								// state is refreshed below.
								listOfPlayers.raceRestart();

								if (RSTdecodedPacket.RaceLaps != 0) {
									flagRaceIsInProgress = true;
									flagQualifyingSessionIsInProgress = false;
								}

								// Checked after RaceLaps, so when both are non-zero the qualifying
								// flag wins.
								if (RSTdecodedPacket.QualMins != 0) {
									flagQualifyingSessionIsInProgress = true;
									flagRaceIsInProgress = false;
								}

								// Asks the next OUTG to record the start-of-lap fuel and refresh
								// the fuel display.
								currInfoPlayer = listOfPlayers.getPlayerByPLID(currPLID);
								if (currInfoPlayer != null) {
									currInfoPlayer.forceLastLapFuel = true;
									currInfoPlayer.forceFuelNotify = true;
								}
								break;


							case "REN":
								if (debugmode) Console.WriteLine("Race ENd (return to entry screen)");
								break;


							// New connection: queues the welcome lines, registers the player and,
							// for the local user, loads stored records for the current car and
							// track.
							case "NCN": // PLayer joins server
								InSim.Decoder.NCN NCNdecodedPacket = new InSim.Decoder.NCN(receive);
								// announce arriving
								if (EnableAutoMessage && NCNdecodedPacket.ReqI == 0)
								{
									string[] messageLines = OnNewPlayerConnect.Split(':');
									dtNextMsgToLFS = DateTime.Now.AddMilliseconds(1000);
									foreach(string messageLine in messageLines)
									{
										currentMessage = messageLine;
										currentMessage = currentMessage.Replace("{Nickname}", NCNdecodedPacket.nickName);
										currentMessage = currentMessage.Replace("{Username}", NCNdecodedPacket.userName);
										currentMessage = currentMessage.Replace("{Car}", defaultCar);
										pushMsg(GlobalOptionsReplace(currentMessage));
									}
								}

								String newPlayerName = NCNdecodedPacket.userName;
								// An empty user name with Flags 0 is taken as the local user.
								if (newPlayerName == "" && NCNdecodedPacket.Flags == 0)
								{
									newPlayerName = MyUsername;
								}

								// For Flags 0 an SSG request carrying the OutGauge interval is
								// sent.
								if (NCNdecodedPacket.Flags == 0) {
									byte[] iss = InSim.Encoder.SSG(outGreplyFreq);
									insimConnection.Send(iss, iss.Length);
								}

								listOfPlayers.newPlayer(NCNdecodedPacket.UCID, newPlayerName, NCNdecodedPacket.nickName, insimConnection.Product);
								currInfoPlayer = listOfPlayers.getPlayerByUCID(NCNdecodedPacket.UCID);
								if (currInfoPlayer != null) {
									// A player without a car gets defaultCar, so the record lookup
									// below always has a car name.
									if (currInfoPlayer.CName == "") {
										currInfoPlayer.CName = defaultCar;
									}

									if (currInfoPlayer.CName != "") {
										if (currInfoPlayer.userName.ToLower()==MyUsername) {
											LFS.PlayerStats tmpPLstats = lfsDb.retreiveRow(currInfoPlayer.userName, currInfoPlayer.CName, currentTrackName);
											currInfoPlayer.updateSaved(tmpPLstats);
										}
									}
								}
								break;

							// Connection left: the player is removed only if it was known.
							case "CNL": // PLayer quits server

								InSim.Decoder.CNL CNLdecodedPacket = new InSim.Decoder.CNL(receive);
								if (debugmode) Console.WriteLine("ConN Leave (end connection is moved down into this slot)");
								currInfoPlayer = listOfPlayers.getPlayerByUCID(CNLdecodedPacket.UCID);
								if (currInfoPlayer != null) {
									listOfPlayers.removePlayer(CNLdecodedPacket.UCID);
								}
								break;


							case "NPL":
								if (debugmode) Console.WriteLine("New PLayer joining race (if number already exists, then leaving pits)");

								InSim.Decoder.NPL NPLdecodedPacket = new InSim.Decoder.NPL(receive);
								currInfoPlayer = listOfPlayers.getPlayerByUCID(NPLdecodedPacket.UCID);
								if (currInfoPlayer != null) {
									// Links the new PLID to the connection so later packets that
									// carry only a PLID find this player.
									listOfPlayers.majIndexPLID(NPLdecodedPacket.UCID, NPLdecodedPacket.PLID);

									// A different car invalidates per-car data: statistics and
									// session info are reset, and fuel tracking starts over with
									// lastLapFuel -1 and usedFuel 0.
									if (currInfoPlayer.CName!=NPLdecodedPacket.CName) {
										currInfoPlayer.raz();
										currInfoPlayer.clearSessionInfo();
										currInfoPlayer.CName = NPLdecodedPacket.CName;
										currInfoPlayer.lastLapFuel = -1;
										currInfoPlayer.usedFuel = 0;
									}

									currInfoPlayer.CName = NPLdecodedPacket.CName;
									// Stored records are loaded only for the local user, keyed by
									// user, car and track.
									if (currInfoPlayer.userName.ToLower() == MyUsername) {
										LFS.PlayerStats tmpPLstats = lfsDb.retreiveRow(currInfoPlayer.userName, currInfoPlayer.CName, currentTrackName);
										currInfoPlayer.updateSaved(tmpPLstats);
									}

									currInfoPlayer.forceFuelNotify = true;
								}
								break;


							// Pit entry to settings: node tracking and the stored position are
							// reset and the lap fuel marker cleared; the player stays in the list.
							case "PLP":
								if (debugmode) Console.WriteLine("PLayer Pits (go to settings - stays in player list)");
								InSim.Decoder.PLP PLPdecodedPacket = new InSim.Decoder.PLP(receive);
								currInfoPlayer = listOfPlayers.getPlayerByPLID(PLPdecodedPacket.PLID);
								if (currInfoPlayer != null) {
									currInfoPlayer.raznode();
									currInfoPlayer.old_X = 0;
									currInfoPlayer.old_Y = 0;
									currInfoPlayer.old_Z = 0;
									currInfoPlayer.lastLapFuel = -1;
								}
								break;


							// Leaving the race drops only the PLID mapping, so the connection
							// entry remains for a later NPL.
							case "PLL":
								if (debugmode) Console.WriteLine("PLayer Leave race (spectate - leaves player list, all are shunted down)");
								InSim.Decoder.PLL PLLdecodedPacket =new InSim.Decoder.PLL(receive);
								currInfoPlayer = listOfPlayers.getPlayerByPLID(PLLdecodedPacket.PLID);
								if (currInfoPlayer != null) {
									listOfPlayers.removeIndexPLID(PLLdecodedPacket.PLID);
									currInfoPlayer.raznode();
									currInfoPlayer.old_X = 0;
									currInfoPlayer.old_Y = 0;
									currInfoPlayer.old_Z = 0;
									currInfoPlayer.lastLapFuel = -1;
								}

								break;


							// Rename keeps the same connection entry and only changes the
							// nickname.
							case "CPR": // Rename of a player
								InSim.Decoder.CPR CPRdecodedPacket = new InSim.Decoder.CPR(receive);
								currInfoPlayer = listOfPlayers.getPlayerByUCID(CPRdecodedPacket.UCID);
								if (currInfoPlayer != null) {
									currInfoPlayer.Rename(CPRdecodedPacket.newNickName);
								}
								break;

							case "CLR":

								if (debugmode) Console.WriteLine("CLear Race - all players removed from race in one go");
								break;


							// Completed lap: updates lap data, saves the local user's record and
							// redraws the split block.
							case "LAP": // Register all the lap timings and number of laps done.
								InSim.Decoder.LAP LAPdecodedPacket = new InSim.Decoder.LAP(receive);

								currInfoPlayer = listOfPlayers.getPlayerByPLID(LAPdecodedPacket.PLID);
								if (currInfoPlayer != null) {
									currInfoPlayer.updateLap(LAPdecodedPacket.LTime, LAPdecodedPacket.LapsDone, isMph, currentTrackName);

									if (currInfoPlayer.userName.ToLower() == MyUsername) {
										lfsDb.updateRow(currInfoPlayer, currentTrackName);
									}

									// A lap time that formats as "60.00.00" updates the data but
									// is not shown in the split block.
									if (timeConv.LongToHMS(LAPdecodedPacket.LTime)!="60.00.00") {
										splitNotify(currInfoPlayer, currPLID, topSplit, newLineSplit);
									}

									// After each lap the fuel estimate is redone on the next OUTG.
									currInfoPlayer.forceFuelNotify = true;
								}

								break;


							// All split keywords use the same decoder; Split tells which split was
							// passed.
							case "SP1": // Take note of the split times
							case "SP2":
							case "SP3":
							case "SPX":
								InSim.Decoder.SPX SPXdecodedPacket = new InSim.Decoder.SPX(receive);

								currInfoPlayer = listOfPlayers.getPlayerByPLID(SPXdecodedPacket.PLID);
								if (currInfoPlayer != null) {
									// A split time equal to 60:00:00 is skipped entirely, so no
									// data changes and nothing is drawn.
									if (SPXdecodedPacket.STime == timeConv.HMSToLong(60, 0, 0)) {
										break;
									}

									currInfoPlayer.updateSplit(SPXdecodedPacket.Split, SPXdecodedPacket.STime, currentTrackName);

									// A new best split for the local user is written to the record
									// file at once.
									if (currInfoPlayer.newPBBestSplit) {
										if (currInfoPlayer.userName.ToLower() == MyUsername) {
											lfsDb.updateRow(currInfoPlayer, currentTrackName);
										}
									}

									// Passing split 1 starts a new lap display: later splits, lap
									// time and average speed are cleared so the old lap's values
									// are not shown.
									if (SPXdecodedPacket.Split == 1) {
										currInfoPlayer.split[1] = 0;
										currInfoPlayer.split[2] = 0;
										currInfoPlayer.Ltime = 0;
										currInfoPlayer.avgSpeed = 0;
									}
									splitNotify(currInfoPlayer, currPLID, topSplit, newLineSplit);
								}

								break;


							case "RES":
								if (debugmode) Console.WriteLine("RESult (qualify or finish)");
								break;


							// End of race messages are queued once, because the race flag is
							// cleared right after.
							case "FIN":
								InSim.Decoder.FIN FINdecodedPacket = new InSim.Decoder.FIN(receive);
								if (debugmode) Console.WriteLine("FINISH (qualify or finish)");
								if (flagRaceIsInProgress) {
									if (EnableAutoMessage)
									{
										string[] messageLines = OnRaceEnd.Split(':');
										dtNextMsgToLFS = DateTime.Now.AddMilliseconds(1000);
										foreach (string messageLine in messageLines)
										{
											currentMessage = messageLine;
											pushMsg(GlobalOptionsReplace(currentMessage));
										}
									}
									flagRaceIsInProgress = false;
								}
								break;



							case "REO":
								if (debugmode) Console.WriteLine("REOrder (when race restarts after qualifying)");
								break;


							// State change: can clear players, change track, switch the viewed car
							// and ask for a full refresh.
							case "STA":
								InSim.Decoder.STA STAdecodedPacket = new InSim.Decoder.STA(receive);

								if (debugmode)
								{
									Console.WriteLine(STAdecodedPacket.Flags);
								}

								// When bit 256 of Flags is set the player list is emptied and the
								// one-time refresh request below is allowed again.
								if ((STAdecodedPacket.Flags & 256) == 256) {
									listOfPlayers.removeAllPlayer();
									sendOnce = true;
								}
								// Compared before currentTrackName is overwritten, so changeTrack
								// runs only on a real track change.
								if (currentTrackName != STAdecodedPacket.ShortTrackName) {
									listOfPlayers.changeTrack();
								}

								currentTrackName = STAdecodedPacket.ShortTrackName;

								currentDistTrack = wr.lenTrack(currentTrackName);

								// A new viewed car resets all spotter state and the leader,
								// redraws its splits, asks for a fuel update and hides the
								// collision debug buttons.
								if (currPLID != STAdecodedPacket.ViewPlayer) {
									currPLID = STAdecodedPacket.ViewPlayer;
									oldHitX = -1;
									oldHitY = -1;
									oldHitZ = -1;
									oldGlyph = "";
									oldMessage = "";
									currentLeader = null;
									currInfoPlayer = listOfPlayers.getPlayerByPLID(STAdecodedPacket.ViewPlayer);
									if (currInfoPlayer != null) {
										splitNotify(currInfoPlayer, STAdecodedPacket.ViewPlayer, topSplit, newLineSplit);
										// What is my remaining fuel?
										currInfoPlayer.forceFuelNotify = true;
									}

									buttDiffYlatBehind.hide();
									buttLatDistBehind.hide();
									buttLonDistBehind.hide();
								}

								// With bit 1 of Flags set and a refresh still allowed,
								// connections, players and race state are requested once; the 100
								// ms pause spaces the RST request from the others.
								if (sendOnce == true && (STAdecodedPacket.Flags & 1) == 1) {
									sendOnce = false;
									byte[] NCNpacket = InSim.Encoder.NCN();
									insimConnection.Send(NCNpacket, NCNpacket.Length);
									byte[] NPLpacket = InSim.Encoder.NPL();
									insimConnection.Send(NPLpacket, NPLpacket.Length);
									System.Threading.Thread.Sleep(100);
									byte[] RSTpacket = InSim.Encoder.RST();
									insimConnection.Send(RSTpacket, RSTpacket.Length);
								}

								// No race in progress ends both the race and qualifying state.
								if (STAdecodedPacket.RaceInProg == 0) {
									if (flagRaceIsInProgress) {
										flagRaceIsInProgress = false;
									}
								}

								if (STAdecodedPacket.RaceInProg == 0) {
									if (flagQualifyingSessionIsInProgress) {
										flagQualifyingSessionIsInProgress = false;
									}
								}
								break;

							// Chat handling: builds a new-PB announcement and answers AutoAction
							// triggers, both only when automatic messages are enabled.
							case "MSO": // Auto message parsing
								InSim.Decoder.MSO MSOdecodedPacket = new InSim.Decoder.MSO(receive);
								if (debugmode) Console.WriteLine("MSO Message received:" + MSOdecodedPacket.UserType + "," + MSOdecodedPacket.message);
								if (EnableAutoMessage)
								{
									if (MSOdecodedPacket.message.IndexOf("LFSW - new PB by") != -1)
									{
										currentMessage = "";
										string tmpPseudo = "";
										string newPB = "";
										try
										{
											// Drops the first 16 characters, the length of "LFSW -
											// new PB by", and keeps the text up to the first colon
											// as the name. For "LFSW - new PB by Racer: 1.23.45"
											// this gives " Racer"; a failure leaves the name
											// empty.
											currentMessage = MSOdecodedPacket.message.Remove(0, 16);
											tmpPseudo = currentMessage.Remove(currentMessage.IndexOf(":"));
										}
										catch { }
										try
										{
											// The PB time is everything from the message's first
											// colon onward, colon included, e.g. ": 1.23.45".
											currentMessage = MSOdecodedPacket.message.Remove(0, (MSOdecodedPacket.message.IndexOf(":")));
											newPB = currentMessage;
										}
										catch { }

										string[] messageLines = OnNewPB.Split(':');
										dtNextMsgToLFS = DateTime.Now.AddMilliseconds(1000);
										foreach (string messageLine in messageLines)
										{
											currentMessage = messageLine;
											currentMessage = currentMessage.Replace("{Username}", tmpPseudo);
											currentMessage = currentMessage.Replace("{PBTime}", newPB);
											pushMsg(GlobalOptionsReplace(currentMessage));
										}
									}

									// Steps through trigger/reply pairs; the l + 1 bound skips a
									// final trigger entry that has no reply.
									for (int l = 0; l + 1 < autoActionLines.Length; l +=2) {
										string lineToCheck = autoActionLines[l];
										string[] actionsLine = lineToCheck.Split(':');

										string lineToSend = autoActionLines[l+1];
										foreach (String action in actionsLine) {
											// Matching is a case-insensitive substring test, so
											// trigger "hi" also matches "this". Each matching
											// trigger word queues the replies again.
											if (MSOdecodedPacket.message.ToUpper().IndexOf(action.ToUpper()) != -1) {

												string[] actionLines = lineToSend.Split(':');
												dtNextMsgToLFS = DateTime.Now.AddMilliseconds(1000);
												foreach (string actionLine in actionLines) {
													int msgPosEnd;
													// {Nickname} is the text before TextStart minus one
													// character; with TextStart 0 the substring is
													// empty.
													if (MSOdecodedPacket.TextStart > 0) {
														msgPosEnd = MSOdecodedPacket.TextStart - 1;
													} else {
														msgPosEnd = MSOdecodedPacket.TextStart;
													}

													currentMessage = actionLine;
													currentMessage = currentMessage.Replace("{Nickname}", MSOdecodedPacket.completeMessage.Substring(0, msgPosEnd));
													pushMsg(GlobalOptionsReplace(currentMessage));
												}
											}
										}
									}
								}
								break;



							// Car positions drive two features: the pit spotter, when enabled, and
							// the gap, odometer, speedometer and acceleration updates for up to
							// eight cars.
							case "MCI": // Multi Car Information
								InSim.Decoder.MCI MCIdecodedPacket = new InSim.Decoder.MCI(receive);
								// A new Random per packet supplies the choice between the two
								// sound variants below.
								Random randomFile = new Random();

								rndLeft = 0;

								// Pit Spotter
								if (EnablePitSpotter) {
									for (i = 0; i < MCIdecodedPacket.numOfPlayers; i++) {
										// An entry with bit 0x40 in info starts a new collection,
										// discarding cars kept from earlier packets.
										if ((MCIdecodedPacket.compCar[i].info & 0x40) != 0) {
											listCompCar.Clear();
										}

										listCompCar.Add(MCIdecodedPacket.compCar[i]);

										// The viewed car's entry sets the reference position,
										// heading and speed for comparing the other cars.
										if (MCIdecodedPacket.compCar[i].PLID == currPLID) {
											// Self update
											oldHitX = MCIdecodedPacket.compCar[i].x;
											oldHitY = MCIdecodedPacket.compCar[i].y;
											oldHitZ = MCIdecodedPacket.compCar[i].z;
											angle = MCIdecodedPacket.compCar[i].heading;

											// Heading 0..65535 covers a full turn. For heading
											// 16384, angle_Deg is 90 and angle_Rad is 3π/2, giving
											// CARcodir 0 and CARsindir -65536.
											angle_Rad = (2 * Math.PI - angle * 2.0 * Math.PI / 65536.0);
											angle_Deg = angle * 360.0 / 65536.0;

											CARcodir = (long)(Math.Cos(angle_Rad) * 65536);
											CARsindir = (long)(Math.Sin(angle_Rad) * 65536);

											Relativ = "N";
											// Angular velocity above 1000 counts as turning left,
											// below -1000 as turning right; anything in between
											// leaves "N".
											if (MCIdecodedPacket.compCar[i].angvel > 1000)
												Relativ = "L";
											if (MCIdecodedPacket.compCar[i].angvel < -1000)
												Relativ = "R";

											// Raw speed divided by 327.68 gives metres per second
											// and times 3.6 gives km/h, so 32768 becomes 360 km/h.
											speedC = (int)(MCIdecodedPacket.compCar[i].speed / 327.68 * 3.600);
											if (viewCollision) {
												buttDiffYlatBehind.buttonText = String.Format("{0:n}ｰ", angle_Deg);
												buttDiffYlatBehind.show();
											}
										}

										// Bit 0x80 in info triggers evaluation against all
										// collected cars; earlier entries only add to the list.
										if ((MCIdecodedPacket.compCar[i].info & 0x80) != 0) {
											for (int t = 0; t < listCompCar.Count; t ++) {
												InSim.Decoder.DefCompCar tmpCar = ((InSim.Decoder.DefCompCar)listCompCar[t]);
												if (tmpCar.PLID != currPLID) {
													// No comparison is made until the viewed car's
													// position is known.
													if (oldHitX != -1 && oldHitY != -1 && oldHitZ != -1) {
														long dx=tmpCar.x - oldHitX;
														long dy=tmpCar.y - oldHitY;
														long dz=tmpCar.z - oldHitZ;

														// Rotates the offset into the viewed car's frame,
														// keeping the 65536 scale. With the 16384 heading
														// above, CARrelativeX equals dy and CARrelativeY
														// equals -dx.
														CARrelativeX = (dx*CARcodir - dy*CARsindir)/65536;
														CARrelativeY = (dx*CARsindir + dy*CARcodir)/65536;

														int CARspeedC = (int)(tmpCar.speed / 327.68 * 3.600);

														double heading = tmpCar.heading * 360 / 65536;
														// Folds the heading difference into 0..180: own 10°
														// against 350° gives |−340| = 340, |340−180| = 160,
														// 180−160 = 20.
														int angleDiff = (int)(180 - Math.Abs(Math.Abs(angle_Deg - heading) - 180));
														// Positive means the viewed car is faster than the
														// neighbour.
														int speedDiff = speedC - CARspeedC;
														string thisGlyph = "";
														string currentColor = InSim.CodePage.WHITE;
														// Left zone: negative X within DxL, Y between -DyF
														// and DyB, and height difference under 50000 raw
														// units. If a car was already found on the right in
														// this pass, the result becomes "M".
														if ((CARrelativeX < 0 && Math.Abs(dz) < 50000 && CARrelativeX > -DxL) && (CARrelativeY < DyB && CARrelativeY > -DyF)) {
															currentColor = InSim.CodePage.RED;
															if (currGlyph == "R") {
																thisGlyph = "M";
															} else {
																thisGlyph = "L";
															}
														}


														// Right zone mirrors the left one with DxR; a car
														// already found on the left makes it "M".
														if ((CARrelativeX > 0 && Math.Abs(dz) < 50000 && CARrelativeX < DxR) && (CARrelativeY < DyB && CARrelativeY > -DyF)) {
															currentColor = InSim.CodePage.RED;
															if (currGlyph == "L") {
																thisGlyph = "M";
															} else {
																thisGlyph = "R";
															}
														}

														if (viewCollision == true)
														{
															if ((CARrelativeX < DxL && CARrelativeX > 0 && (CARrelativeY < DyB && CARrelativeY > -DyF)) && (Math.Abs(dz) < 50000))
															{
																buttLatDistBehind.buttonText = currentColor + String.Format("{0:n}", (CARrelativeX / 65536.0));
																buttLonDistBehind.buttonText = currentColor + String.Format("{0:n}", (CARrelativeY / 65536.0));
																buttLatDistBehind.show();
																buttLonDistBehind.show();
															}
															if ((CARrelativeX > -DxR && CARrelativeX < 0 && (CARrelativeY < DyB && CARrelativeY > -DyF)) && (Math.Abs(dz) < 50000))
															{
																buttLatDistBehind.buttonText = currentColor + String.Format("{0:n}", (CARrelativeX / 65536.0));
																buttLonDistBehind.buttonText = currentColor + String.Format("{0:n}", (CARrelativeY / 65536.0));
																buttLatDistBehind.show();
																buttLonDistBehind.show();
															}
														}

														// A zone hit is cancelled when the speed difference
														// exceeds its limit, the viewed car is below
														// MinSpeed, or the headings differ by more than
														// MaxAngleDiff.
														if (thisGlyph != "") {
															if (speedDiff < 0) {
																if (-speedDiff > MaxSpeedDiffFaster) {
																	thisGlyph = "";
																}
															} else {
																if (speedDiff > MaxSpeedDiffSlower) {
																	thisGlyph = "";
																}
															}

															if (speedC < MinSpeed) {
																thisGlyph = "";
															}

															if (angleDiff > MaxAngleDiff) {
																thisGlyph = "";
															}
														}

														// Only a surviving hit changes currGlyph, so a later
														// car outside the zones cannot erase an earlier hit
														// in the same pass.
														if (thisGlyph != "") {
															currGlyph = thisGlyph;
														}
													}
												}
											}

											// Sound decisions run once per completed collection.
											// The "still there" timer restarts on every change of
											// state.
											if (oldHitX != -1 && oldHitY != -1 && oldHitZ != -1) {
												if (oldGlyph != currGlyph) {
													dtNextStillThere = DateTime.Now.AddMilliseconds(StillThereInterval);
													switch (currGlyph) {
														// Clearing picks the sound for the side that was
														// last announced, using oldMessage; an unknown side
														// uses the generic clear sound.
														case "C":
															switch (oldMessage) {
																case "L":
																	SndPlayer.SoundLocation = "./sounds/clearleft.wav";
																	break;
																case "R":
																	SndPlayer.SoundLocation = "./sounds/clearright.wav";
																	break;
																case "I":
																	SndPlayer.SoundLocation = "./sounds/clearin.wav";
																	break;
																case "O":
																	SndPlayer.SoundLocation = "./sounds/clearout.wav";
																	break;
																case "M":
																	SndPlayer.SoundLocation = "./sounds/clear.wav";
																	break;
																default:
																	SndPlayer.SoundLocation = "./sounds/clear.wav";
																	break;
															}

															SndPlayer.Stop();
															SndPlayer.Play();
															oldMessage = "C";
															break;
														// A left hit is spoken as left when driving
														// straight, inside when turning left and outside
														// when turning right; rndLeft 1 picks the "2"
														// variant of the file.
														case "L":
															rndLeft = randomFile.Next(0, 2);

															strLeft = "";
															if (rndLeft == 1) {
																strLeft = "2";
															}

															if (Relativ == "N") {
																SndPlayer.SoundLocation = "./sounds/left" + strLeft + ".wav";
																oldMessage = "L";
															}
															if (Relativ == "L") {
																SndPlayer.SoundLocation = "./sounds/inside" + strLeft + ".wav";
																oldMessage = "I";
															}
															if (Relativ == "R") {
																SndPlayer.SoundLocation = "./sounds/outside" + strLeft + ".wav";
																oldMessage = "O";
															}

															SndPlayer.Stop();
															SndPlayer.Play();
															break;
														// Right hits use the opposite inside/outside
														// mapping, so a car on the right while turning left
														// is outside.
														case "R":
															rndLeft = randomFile.Next(0, 2);

															strLeft = "";
															if (rndLeft == 1) {
																strLeft = "2";
															}

															if (Relativ == "N") {
																SndPlayer.SoundLocation = "./sounds/right" + strLeft + ".wav";
																oldMessage = "R";
															}
															if (Relativ == "L") {
																SndPlayer.SoundLocation = "./sounds/outside" + strLeft + ".wav";
																oldMessage = "O";
															}
															if (Relativ == "R") {
																SndPlayer.SoundLocation = "./sounds/inside" + strLeft + ".wav";
																oldMessage = "I";
															}

															SndPlayer.Stop();
															SndPlayer.Play();
															break;
														case "M":
															SndPlayer.SoundLocation = "./sounds/middle.wav";
															oldMessage = "M";
															SndPlayer.Stop();
															SndPlayer.Play();
															break;
													}
												} else if (currGlyph != "C" && DateTime.Now > dtNextStillThere) {
													// Unchanged non-clear state repeats a reminder each
													// StillThereInterval milliseconds.
													rndLeft = randomFile.Next(0, 2);

													strLeft = "";
													dtNextStillThere = DateTime.Now.AddMilliseconds(StillThereInterval);
													SndPlayer.SoundLocation = "./sounds/stillthere" + strLeft + ".wav";
													SndPlayer.Stop();
													SndPlayer.Play();
												}
												// The result is stored and currGlyph reset to "C",
												// so each new collection starts with no car beside.
												oldGlyph = currGlyph;
												currGlyph = "C";
											}
										}
									}
								}

								/// Time for rear gap stuff
								infoPlayer viewedPlayer = listOfPlayers.getPlayerByPLID(currPLID);
								// Only the first eight entries of the packet are processed in this
								// part.
								for (i=0; (i < Math.Min(8, MCIdecodedPacket.numOfPlayers)); i++) {
									double convertX = MCIdecodedPacket.compCar[i].x/65536.0;
									double convertY = MCIdecodedPacket.compCar[i].y/65536.0;
									double convertZ = MCIdecodedPacket.compCar[i].z/65536.0;

									// Converts raw values: speed to km/h as above, direction and
									// heading to degrees (32768 is 180°), angular velocity by
									// 180/8192.
									double convertSpeed = MCIdecodedPacket.compCar[i].speed/327.68*3.6;
									double convertDirection = MCIdecodedPacket.compCar[i].direction*180/32768.0;
									double convertHeading = MCIdecodedPacket.compCar[i].heading*180/32768.0;
									double convertAngVel = MCIdecodedPacket.compCar[i].angvel*180/8192.0;

									// We update all player position even if not viewed
									// To know which one is around the actual player.
									currInfoPlayer = listOfPlayers.getPlayerByPLID(MCIdecodedPacket.compCar[i].PLID);
									// Entries whose node is 65535 are skipped, and nothing is done
									// until the viewed player is known.
									if (viewedPlayer != null && currInfoPlayer != null && MCIdecodedPacket.compCar[i].node!=65535) {
										// Odometer text before UpdateState; comparing it with the
										// text afterwards shows whether the displayed value
										// changed.
										String currentDisplayDistKm = String.Format(DistKmFormat, currInfoPlayer.totDistMeter/1000.0);
										double AccelerationLocalStartSpeed = 0;
										double AccelerationLocalEndSpeed = 0;
										if (!isMph) {
											AccelerationLocalStartSpeed = AccelerationStartSpeed;
											AccelerationLocalEndSpeed = AccelerationEndSpeed;
										} else {
											// Mph thresholds are converted to km/h to match
											// convertSpeed: 60 mph becomes 96.56 km/h.
											AccelerationLocalStartSpeed = AccelerationStartSpeedMph * 1.609344;
											AccelerationLocalEndSpeed = AccelerationEndSpeedMph * 1.609344;
										}

										currInfoPlayer.UpdateState(convertX, convertY, convertZ, convertSpeed, convertHeading, convertDirection, convertAngVel, MCIdecodedPacket.compCar[i].node, MCIdecodedPacket.compCar[i].Position, MCIdecodedPacket.compCar[i].lap, AccelerationLocalStartSpeed, AccelerationLocalEndSpeed);

										if (currInfoPlayer.PLID == currPLID && EnableGameStat && EnableDistKm) {
											// The odometer is resent only when its formatted value
											// changes or a refresh was forced, which keeps button
											// packets down.
											if (currentDisplayDistKm != String.Format(DistKmFormat, currInfoPlayer.totDistMeter/1000.0) || forceRefreshDistKm ) {
												// Update only when the value is changed
												buttDistKm.buttonText = String.Format(DistKmFormat, currInfoPlayer.totDistMeter*ConvertKmToMiles/1000.0);
												buttDistKm.updateText();
												forceRefreshDistKm = false;
											}
										}

										if (currInfoPlayer.oldNode != MCIdecodedPacket.compCar[i].node)
										{
											currInfoPlayer.oldNode = MCIdecodedPacket.compCar[i].node;
										}

										// Gap display needs a race in progress; otherwise, in the
										// else branch below, all gap buttons are hidden.
										if (flagRaceIsInProgress && EnableGameStat && EnableGap) {
											// The car whose position is one less than the viewed
											// car's is the one ahead: with the viewed car 3rd, the
											// 2nd becomes currentLeader.
											if (viewedPlayer.position == (currInfoPlayer.position + 1)) {
												currentLeader = currInfoPlayer;
											}

											// The gap ahead is worked out while handling the
											// viewed car's own entry, at its current node.
											if (currInfoPlayer.PLID == currPLID && currentLeader != null) {
												if (currInfoPlayer.position != 1) {
													// Compares the times both cars recorded at the same
													// node. Leader at 61.20 s and viewed car at 62.70 s
													// shows 1.50 s; different laps show the lap count
													// instead, e.g. 5 − 4 = "1 Laps".
													if (currInfoPlayer.nodeTime[MCIdecodedPacket.compCar[i].node] != null && currentLeader.nodeTime[MCIdecodedPacket.compCar[i].node] != null) {
														int lapC = currentLeader.nodeTime[MCIdecodedPacket.compCar[i].node].lap;
														int lapP = currInfoPlayer.nodeTime[MCIdecodedPacket.compCar[i].node].lap;
														libelDiffBefore.buttonText = currentLeader.nickName;
														if (lapC != lapP) {
															buttDiffBefore.buttonText = (lapC - lapP) + " Laps";
														} else {
															buttDiffBefore.buttonText = timeConv.LongToHMS(currInfoPlayer.nodeTime[MCIdecodedPacket.compCar[i].node].Time - currentLeader.nodeTime[MCIdecodedPacket.compCar[i].node].Time);
														}

														libelDiffBefore.show();
														buttDiffBefore.show();

														// Lap-time buttons are resent only when the text
														// changes; a car without a completed lap hides them.
														if (currentLeader.PermLtime != 0) {
															if (buttLapTimeBefore.buttonText !=timeConv.LongToHMS(currentLeader.PermLtime)) {
																buttLapTimeBefore.buttonText = timeConv.LongToHMS(currentLeader.PermLtime);
																buttLapDoneBefore.buttonText = "Lap " + currentLeader.lapDone;

																buttLapDoneBefore.show();
																buttLapTimeBefore.show();
															}
														} else {
															buttLapDoneBefore.hide();
															buttLapTimeBefore.hide();
														}
													} else {
														libelDiffBefore.buttonText = currentLeader.nickName;
														buttDiffBefore.buttonText = "-.--.--";

														libelDiffBefore.show();
														buttDiffBefore.show();
													}
												} else {
													// The race leader has no car ahead, so that side is
													// hidden.
													libelDiffBefore.hide();
													buttDiffBefore.hide();
													buttLapDoneBefore.hide();
													buttLapTimeBefore.hide();
												}
											}

											// The car one position behind, e.g. 4th when viewing
											// 3rd, is compared at its own current node, so the gap
											// is its time minus the viewed car's time there.
											if (viewedPlayer.position == (currInfoPlayer.position - 1)) {

												if (currInfoPlayer.nodeTime[MCIdecodedPacket.compCar[i].node] != null && viewedPlayer.nodeTime[MCIdecodedPacket.compCar[i].node] != null) {
													int lapC = currInfoPlayer.nodeTime[MCIdecodedPacket.compCar[i].node].lap;
													int lapP = viewedPlayer.nodeTime[MCIdecodedPacket.compCar[i].node].lap;

													libelDiffBehind.buttonText = currInfoPlayer.nickName;
													if (lapC != lapP) {
														buttDiffBehind.buttonText = (lapP - lapC) + " Laps";
													} else {
														buttDiffBehind.buttonText = timeConv.LongToHMS((currInfoPlayer.nodeTime[MCIdecodedPacket.compCar[i].node].Time - viewedPlayer.nodeTime[MCIdecodedPacket.compCar[i].node].Time));
													}

													libelDiffBehind.show();
													buttDiffBehind.show();

													if (currInfoPlayer.PermLtime != 0) {
														if(buttLapTimeBehind.buttonText != timeConv.LongToHMS(currInfoPlayer.PermLtime)) {
															buttLapTimeBehind.buttonText = timeConv.LongToHMS(currInfoPlayer.PermLtime);
															buttLapDoneBehind.buttonText = "Lap " + currInfoPlayer.lapDone;

															buttLapDoneBehind.show();
															buttLapTimeBehind.show();
														}
													} else {
														buttLapTimeBehind.hide();
														buttLapDoneBehind.hide();
													}
												} else {
													libelDiffBehind.buttonText = currInfoPlayer.nickName;
													buttDiffBehind.buttonText = "-.--.--";

													libelDiffBehind.show();
													buttDiffBehind.show();
												}
											}
										}
										else
										{
											libelDiffBefore.hide();
											buttDiffBefore.hide();
											buttLapDoneBefore.hide();
											buttLapTimeBefore.hide();

											libelDiffBehind.hide();
											buttDiffBehind.hide();
											buttLapDoneBehind.hide();
											buttLapTimeBehind.hide();
										}
									}

									if (currInfoPlayer != null) {
										// The speedometer text is updated only for the cars
										// listed; for any other car the button is hidden.
										if (currInfoPlayer.PLID == currPLID && EnableVirtualSpeedo) {

											buttVirtualSpeedo.buttonText = currInfoPlayer.getSpeed(isMph, convertSpeed).ToString("F0");
											switch (currInfoPlayer.CName) {
												case "UF1":
												case "XFG":
												case "XRG":
												case "LX4":
												case "LX6":
												case "RB4":
												case "FXO":
												case "XRT":
												case "RAC":
												case "FZ5":
													buttVirtualSpeedo.updateText();
													break;
												default:
													buttVirtualSpeedo.hide();
													break;
											}
										}


										// An acceleration result is reported once: the valid flag
										// is cleared here, and results slower than
										// AccelerationPrivateMaxTime are not shown.
										if (currInfoPlayer.PLID == currPLID && currInfoPlayer.accelerationTimeValid && currInfoPlayer.accelerationTime.TotalSeconds <= AccelerationPrivateMaxTime) {
											currInfoPlayer.accelerationTimeValid = false;
											string AccelerationCompleteText = AccelerationPrivateMessage;
											string AccelerationSpeedUnit = "";

											if (!isMph) {
												AccelerationCompleteText = AccelerationCompleteText.Replace("{AccelerationStartSpeed}", AccelerationStartSpeed.ToString("F0"));
												AccelerationCompleteText = AccelerationCompleteText.Replace("{AccelerationEndSpeed}", AccelerationEndSpeed.ToString("F0"));
												AccelerationSpeedUnit = "Km/h";
											} else {
												AccelerationCompleteText = AccelerationCompleteText.Replace("{AccelerationStartSpeed}", AccelerationStartSpeedMph.ToString("F0"));
												AccelerationCompleteText = AccelerationCompleteText.Replace("{AccelerationEndSpeed}", AccelerationEndSpeedMph.ToString("F0"));
												AccelerationSpeedUnit = "Mph";
											}

											AccelerationCompleteText = AccelerationCompleteText.Replace("{UnitSpeed}", AccelerationSpeedUnit);
											AccelerationCompleteText = AccelerationCompleteText.Replace("{AccelerationTime}", currInfoPlayer.accelerationTime.TotalSeconds.ToString("F1"));
											// With an empty message template the result is
											// consumed but no button appears; otherwise it shows
											// for three seconds.
											if (AccelerationPrivateMessage != "") {
												buttAcc.buttonText = AccelerationCompleteText;
												buttAcc.nbSecondVisible = 3;
												buttAcc.show();
											}
										}
									}
								}

								break;

							// On this packet the connect messages are queued, the player list is
							// emptied and connections, players and race state are requested again,
							// with 100 ms between requests.
							case "ISM":
								InSim.Decoder.ISM ISMdecodedPacket = new InSim.Decoder.ISM(receive);
								if (debugmode) Console.WriteLine("ISM multiplayer notification packet");
								if (EnableAutoMessage)
								{
									string[] messageLines = OnConnectServer.Split(':');
									dtNextMsgToLFS = DateTime.Now.AddMilliseconds(1000);
									foreach(string messageLine in messageLines)
									{
										pushMsg(GlobalOptionsReplace(messageLine));
									}
								}
								// Remove all player
								listOfPlayers.removeAllPlayer();

								System.Threading.Thread.Sleep(100);
								byte[] NCNrequest = InSim.Encoder.NCN();
								insimConnection.Send(NCNrequest, NCNrequest.Length);
								System.Threading.Thread.Sleep(100);
								byte[] NPLrequest = InSim.Encoder.NPL();
								insimConnection.Send(NPLrequest, NPLrequest.Length);
								System.Threading.Thread.Sleep(100);
								byte[] RSTrequest = InSim.Encoder.RST();
								insimConnection.Send(RSTrequest, RSTrequest.Length);
								break;

							// On SubT 3 for a known connection the split block, fuel and odometer
							// are redrawn on the following packets.
							case "BFN":
								InSim.Decoder.BFN BFNdecodedPacket = new InSim.Decoder.BFN(receive);
								currInfoPlayer = listOfPlayers.getPlayerByUCID(BFNdecodedPacket.UCID);

								if (currInfoPlayer != null) {
									if (BFNdecodedPacket.SubT == 3) {
										splitNotify(currInfoPlayer, currPLID, topSplit, newLineSplit);
										currInfoPlayer.forceFuelNotify = true;
										forceRefreshDistKm = true;
									}
								}
								break;

							case "BTC":
								InSim.Decoder.BTC BTCdecodedPacket = new InSim.Decoder.BTC(receive);
								break;

							// A pit stop asks for a fresh fuel estimate.
							case "PIT":
								InSim.Decoder.PIT PITdecodedPacket= new InSim.Decoder.PIT(receive);
								currInfoPlayer = listOfPlayers.getPlayerByPLID(PITdecodedPacket.PLID);

								if (currInfoPlayer != null) {
									currInfoPlayer.forceFuelNotify = true;
								}

								break;

							// Clearing lastLapFuel restarts lap fuel tracking after this event,
							// and the fuel display is refreshed.
							case "PSF":
								InSim.Decoder.PSF PSFdecodedPacket = new InSim.Decoder.PSF(receive);
								currInfoPlayer = listOfPlayers.getPlayerByPLID(PSFdecodedPacket.PLID);

								if (currInfoPlayer != null) {
									currInfoPlayer.lastLapFuel = -1;
									currInfoPlayer.forceFuelNotify = true;
								}
								break;

							// Known packets that need no action here.
							case "PEN":
							case "NLP":
							case "AXI":
							case "AXC":
							case "VTC":
							case "VTN":
							case "VTA":
							case "III":
							case "PLA":
							case "TOC":
							case "FLG":
							case "PFL":
							case "CCH":
								break;

							// Any other keyword is only reported in debug mode.
							default:
								if (debugmode) Console.WriteLine("Unknown packet received:" + keyWord);
								break;
						}
					}
				}
			} // Loop
		}
	}
}
