/*
 * Polls a TeamSpeak 3 client query on the local machine over TCP and keeps one InSim button for
 * each person talking, stacked downward from (L, T), one H apart. The constructor opens the query
 * and asks whoami for its own clid. display, called repeatedly, asks for the client list at most
 * every 500 ms and shows, changes or hides buttons to match. Any query failure calls stop, which
 * closes the connection and hides the buttons for good; display does nothing after that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using ISMB;

namespace TSView {
	// Shows in LFS, one button each, who is talking right now on the driver's TeamSpeak 3 client,
	// read from the client's query interface.
	class TSView {
		const string queryHost = "127.0.0.1";
		const int queryPort = 25639;

		InSim.Connect insimConnection;
		int L;
		int T;
		int W;
		int H;
		bool seeHimSelf;
		TcpClient query;
		StreamReader reader;
		StreamWriter writer;
		string myClid = "";
		DateTime nextAsk = DateTime.MinValue;
		List<insimButton> buttons = new List<insimButton>();
		int shownCount = 0;

		public TSView(InSim.Connect insimConnection, int L, int T, int W, int H, bool seeHimSelf) {
			this.insimConnection = insimConnection;
			this.L = L;
			this.T = T;
			this.W = W;
			this.H = H;
			this.seeHimSelf = seeHimSelf;
			try {
				query = new TcpClient(queryHost, queryPort);
				query.ReceiveTimeout = 2000;
				reader = new StreamReader(query.GetStream(), Encoding.UTF8);
				// UTF8Encoding(false) writes no byte-order mark ahead of the first command.
				// Commands end with a bare newline and are flushed at once.
				writer = new StreamWriter(query.GetStream(), new UTF8Encoding(false));
				writer.NewLine = "\n";
				writer.AutoFlush = true;
				foreach (string line in ask("whoami")) {
					// If no line starts with clid=, myClid stays "". No entry's clid equals "", so
					// the driver is shown even when seeHimSelf is false.
					if (line.StartsWith("clid=")) {
						myClid = value(line, "clid");
					}
				}
			} catch (Exception) {
				stop();
			}
		}

		/// Asks at most twice a second who talks, and shows them.
		public void display() {
			if (query == null || DateTime.Now < nextAsk) {
				return;
			}
			nextAsk = DateTime.Now.AddMilliseconds(500);
			List<string> talkers = new List<string>();
			try {
				foreach (string line in ask("clientlist -voice")) {
					// One answer line holds all clients, separated by '|', with fields separated
					// by spaces.
					foreach (string entry in line.Split('|')) {
						if (value(entry, "client_flag_talking") == "1" && (seeHimSelf || value(entry, "clid") != myClid)) {
							talkers.Add(unescape(value(entry, "client_nickname")));
						}
					}
				}
			} catch (Exception) {
				stop();
				return;
			}
			for (int i = 0; i < talkers.Count; i++) {
				// Buttons are created only when needed and then kept, so i == buttons.Count adds
				// exactly the next one. Their click ids come from insimButton's shared counter.
				if (i == buttons.Count) {
					buttons.Add(new insimButton(insimConnection, L, T + i * H, W, H, 0, 96, "", ""));
				}
				// Only buttons newly in use or whose name changed are re-sent.
				if (i >= shownCount || buttons[i].buttonText != talkers[i]) {
					buttons[i].buttonText = talkers[i];
					buttons[i].show();
				}
			}
			// Hides the buttons left over when fewer people talk than last time: with 3 shown and
			// 1 talking, buttons 1 and 2 are hidden.
			for (int i = talkers.Count; i < shownCount; i++) {
				buttons[i].hide();
			}
			shownCount = talkers.Count;
		}

		/// Sends one command; the lines of its answer, up to its "error id=" line.
		List<string> ask(string command) {
			// Blank lines are skipped. A closed connection throws, and ReceiveTimeout makes a read
			// that waits over 2 seconds throw too; either way display or the constructor then
			// calls stop.
			writer.WriteLine(command);
			List<string> lines = new List<string>();
			while (true) {
				string line = reader.ReadLine();
				if (line == null) {
					throw new IOException("TeamSpeak closed the query connection");
				}
				line = line.Trim();
				if (line.StartsWith("error id=")) {
					return lines;
				}
				if (line != "") {
					lines.Add(line);
				}
			}
		}

		void stop() {
			System.Console.WriteLine("TSView: no TeamSpeak 3 client query at {0}:{1}, TSView is off", queryHost, queryPort);
			if (query != null) {
				query.Close();
				query = null;
			}
			for (int i = 0; i < shownCount; i++) {
				buttons[i].hide();
			}
			shownCount = 0;
		}

		/// <summary>
		/// Returns "" when the key is missing. Matching on key plus "=" keeps "clid" from matching
		/// "client_database_id=".
		/// </summary>
		static string value(string entry, string key) {
			foreach (string pair in entry.Split(' ')) {
				if (pair.StartsWith(key + "=")) {
					return pair.Substring(key.Length + 1);
				}
			}
			return "";
		}

		/// <summary>
		/// \s becomes a space, \p a pipe, and any other escaped character itself, so "\/" gives
		/// "/". A lone trailing backslash stays.
		/// </summary>
		static string unescape(string text) {
			StringBuilder result = new StringBuilder();
			for (int i = 0; i < text.Length; i++) {
				if (text[i] == '\\' && i + 1 < text.Length) {
					i++;
					switch (text[i]) {
						case 's': result.Append(' '); break;
						case 'p': result.Append('|'); break;
						default: result.Append(text[i]); break;
					}
				} else {
					result.Append(text[i]);
				}
			}
			return result.ToString();
		}
	}
}
