/*
 * Wraps one InSim button. show and updateText send its BTN packet, and hide sends a BFN to delete
 * it. One shared timer checks every 250 ms for buttons due to hide or blink. Each button built is
 * added to a static list that the timer walks, and none are removed from it. That list is also the
 * lock every method takes, since the timer runs on its own thread. Click ids wrap at 240, so the
 * 241st button reuses the first one's id.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ISMB {
	// A button on the local LFS screen, sent over InSim; a timer of the class's own hides it after
	// nbSecondVisible seconds and blinks it nbBlink times.
	class insimButton {
		static int nextClickID = 0;
		static List<insimButton> buttons = new List<insimButton>();
		static Timer timer = new Timer(tick, null, 250, 250);

		InSim.Connect connection;
		int UCID;
		int BStyle;
		int ClickID;
		string caption;
		bool shown = false;
		bool blinkHidden = false;
		DateTime hideAt = DateTime.MaxValue;

		public int L;
		public int T;
		public int W;
		public int H;
		public string buttonText;
		public int nbSecondVisible = 0;
		public int nbBlink = 0;

		/// <summary>
		/// coord holds "L,T,W,H", e.g. "10, 20, 30, 5"; a missing or non-numeric part throws.
		/// </summary>
		public insimButton(string name, InSim.Connect connection, string coord, int UCID, int BStyle, string caption, string text)
			: this(connection, coordPart(coord, 0), coordPart(coord, 1), coordPart(coord, 2), coordPart(coord, 3), UCID, BStyle, caption, text) {
		}

		public insimButton(InSim.Connect connection, int L, int T, int W, int H, int UCID, int BStyle, string caption, string text) {
			this.connection = connection;
			this.L = L;
			this.T = T;
			this.W = W;
			this.H = H;
			this.UCID = UCID;
			this.BStyle = BStyle;
			this.caption = caption;
			buttonText = text;
			lock (buttons) {
				ClickID = nextClickID++ % 240;
				buttons.Add(this);
			}
		}

		static int coordPart(string coord, int i) {
			return int.Parse(coord.Split(',')[i].Trim());
		}

		public void show() {
			lock (buttons) {
				// nbSecondVisible is consumed once: it sets hideAt and is reset to 0. A later show
				// without setting it again keeps the existing deadline.
				if (nbSecondVisible > 0) {
					hideAt = DateTime.Now.AddSeconds(nbSecondVisible);
					nbSecondVisible = 0;
				}
				send();
			}
		}

		/// <summary>
		/// Re-sends the current buttonText without touching the hide deadline.
		/// </summary>
		public void updateText() {
			lock (buttons) {
				send();
			}
		}

		public void hide() {
			lock (buttons) {
				hideAt = DateTime.MaxValue;
				nbBlink = 0;
				blinkHidden = false;
				delete();
			}
		}

		void send() {
			byte[] packet = InSim.Encoder.BTN(UCID, ClickID, BStyle, L, T, W, H, caption, buttonText);
			connection.Send(packet, packet.Length);
			shown = true;
			blinkHidden = false;
		}

		void delete() {
			// A BFN is sent only while the button is on screen, so repeated hides send nothing.
			if (shown) {
				byte[] packet = InSim.Encoder.BFN(0, UCID, ClickID);
				connection.Send(packet, packet.Length);
				shown = false;
			}
		}

		static void tick(object state) {
			lock (buttons) {
				try {
					// The deadline is checked before blinking. A shown blinking button is removed
					// on one tick and re-sent on the next, using up one blink, so each blink takes
					// 500 ms.
					foreach (insimButton button in buttons) {
						if (DateTime.Now >= button.hideAt) {
							button.hide();
						} else if (button.nbBlink > 0 && button.shown) {
							button.delete();
							button.blinkHidden = true;
						} else if (button.nbBlink > 0 && button.blinkHidden) {
							button.send();
							button.nbBlink--;
						}
					}
				} catch (Exception) {
					// LFS has gone: the loop reports it
				}
			}
		}
	}
}
