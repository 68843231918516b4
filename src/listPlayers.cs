/*
 * Keeps infoPlayer objects in a map by UCID and, for those with a PLID, a second map by PLID
 * pointing at the same objects. majIndexPLID links the two entries, and removeIndexPLID unlinks
 * them and sets the player's PLID back to 0.
 */
using System;
using System.Collections.Generic;

namespace LFSRelax {
	// The connections on the server, found by UCID, and by PLID while they drive.
	class listPlayers {
		Dictionary<int, infoPlayer> byUCID = new Dictionary<int, infoPlayer>();
		Dictionary<int, infoPlayer> byPLID = new Dictionary<int, infoPlayer>();

		public void newPlayer(int UCID, string userName, string nickName, string product) {
			// A reused UCID replaces the old player, dropping its PLID entry first.
			removePlayer(UCID);
			byUCID[UCID] = new infoPlayer { userName = userName, nickName = nickName };
		}

		public infoPlayer getPlayerByUCID(int UCID) {
			infoPlayer player;
			byUCID.TryGetValue(UCID, out player);
			return player;
		}

		public infoPlayer getPlayerByPLID(int PLID) {
			infoPlayer player;
			byPLID.TryGetValue(PLID, out player);
			return player;
		}

		public void majIndexPLID(int UCID, int PLID) {
			// Throws if the UCID is unknown. It unlinks the player's old PLID and any player
			// holding the new one, so each PLID maps to one player.
			infoPlayer player = getPlayerByUCID(UCID);
			removeIndexPLID(player.PLID);
			removeIndexPLID(PLID);
			player.PLID = PLID;
			byPLID[PLID] = player;
		}

		public void removeIndexPLID(int PLID) {
			infoPlayer player = getPlayerByPLID(PLID);
			if (player != null) {
				player.PLID = 0;
				byPLID.Remove(PLID);
			}
		}

		public void removePlayer(int UCID) {
			infoPlayer player = getPlayerByUCID(UCID);
			if (player != null) {
				removeIndexPLID(player.PLID);
				byUCID.Remove(UCID);
			}
		}

		public void removeAllPlayer() {
			byUCID.Clear();
			byPLID.Clear();
		}

		public void raceRestart() {
			foreach (infoPlayer player in byUCID.Values) {
				player.raz();
			}
		}

		public void changeTrack() {
			// Unlike raceRestart, also drops each player's session bests.
			foreach (infoPlayer player in byUCID.Values) {
				player.clearSessionInfo();
				player.raz();
			}
		}
	}
}
