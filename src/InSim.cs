/*
 * Speaks the InSim byte protocol with LFS. Connect opens TCP or UDP, sends the ISI greeting, waits
 * for the VER reply, and then hands received packets to the caller one at a time. Packets that
 * arrive while it waits for VER are queued and returned by Receive ahead of newer ones. Encoder
 * builds outgoing packets as byte arrays, and the Decoder classes read fields out of received ones
 * at fixed offsets. Bytes holds the field helpers they share, and CodePage builds colour and
 * character codes for texts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace InSim {
	// Reading and writing the fields of a packet.
	static class Bytes {
		public static Encoding Latin = Encoding.GetEncoding(28591);

		/// <summary>
		/// Unsigned 16-bit little-endian: bytes 0x34, 0x12 give 0x1234 = 4660.
		/// </summary>
		public static int Word(byte[] p, int at) {
			return p[at] | p[at + 1] << 8;
		}

		/// <summary>
		/// Unsigned 32-bit widened to long so it never goes negative; BitConverter reads in the
		/// machine's byte order.
		/// </summary>
		public static long Unsigned(byte[] p, int at) {
			return BitConverter.ToUInt32(p, at);
		}

		/// <summary>
		/// Stops at the first zero byte, after size bytes, or at the packet's end, whichever comes
		/// first. For example, size 6 over "BL1R\0\0" gives "BL1R".
		/// </summary>
		public static string Text(byte[] p, int at, int size) {
			int end = at;
			while (end < at + size && end < p.Length && p[end] != 0) {
				end++;
			}
			return Latin.GetString(p, at, end - at);
		}

		/// <summary>
		/// Copies at most size-1 bytes, so the field's last byte keeps what the array held, zero in
		/// a new packet, and that zero ends the text. Longer text is cut. Bytes after the copied
		/// text are not cleared.
		/// </summary>
		public static void PutText(byte[] p, int at, int size, byte[] text) {
			Array.Copy(text, 0, p, at, Math.Min(text.Length, size - 1));
		}
	}

	// The connection to LFS: InSim over TCP or UDP, plus a UDP socket for OutGauge in TCP mode.
	public class Connect {
		public string Version = "";
		public string Product = "";
		public int InSimVersion;

		/// <summary>
		/// Packet names indexed by the type byte; empty entries make packetHead fall back to the
		/// number.
		/// </summary>
		static string[] names = "|ISI|VER|TINY|SMALL|STA|||||ISM|MSO|III|MST|MTC||VTN|RST|NCN|CNL|CPR|NPL|PLP|PLL|LAP|SPX|PIT|PSF|PLA|CCH|PEN|TOC|FLG|PFL|FIN|RES|REO|NLP|MCI||||BFN|AXI||BTN|BTC".Split('|');
		TcpClient tcp;
		NetworkStream stream;
		/// <summary>
		/// The InSim channel in UDP mode. In TCP mode it receives OutGauge, and it stays null when
		/// outGaugeInterval is 0.
		/// </summary>
		UdpClient udp;
		/// <summary>
		/// Serialises Send, which insimButton's timer thread calls as well as the caller's own
		/// thread.
		/// </summary>
		object sendLock = new object();
		/// <summary>
		/// Packets read before VER arrived, handed out first by Receive.
		/// </summary>
		Queue<byte[]> pending = new Queue<byte[]>();

		public void insimConnect(string host, int port, string adminPassword, string mode, string nameApp, bool isLocal, bool TCPmode, int outGaugeInterval) {
			try {
				int udpPort = 0;
				if (TCPmode) {
					tcp = new TcpClient(host, port);
					tcp.NoDelay = true;
					stream = tcp.GetStream();
					if (outGaugeInterval > 0) {
						// Port 0 lets the system pick a free port. That port is then written
						// little-endian into the ISI at bytes 4 and 5.
						udp = new UdpClient(0);
						udpPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
					}
				} else {
					udp = new UdpClient();
					// Connecting fixes the peer so that Send(bytes, length) works without an
					// endpoint.
					udp.Connect(host, port);
				}
				// ISI, 44 bytes: size 44, type 1 (ISI in names), a nonzero ReqI, the UDP port,
				// flags at 6, then the admin password at 12 and the program name at 28, each cut
				// to 15 bytes.
				byte[] isi = new byte[44];
				isi[0] = 44;
				isi[1] = 1;
				isi[2] = 1;
				isi[4] = (byte)udpPort;
				isi[5] = (byte)(udpPort >> 8);
				isi[6] = (byte)(isLocal ? 32 + 4 : 32);
				Bytes.PutText(isi, 12, 16, Bytes.Latin.GetBytes(adminPassword));
				Bytes.PutText(isi, 28, 16, Bytes.Latin.GetBytes(nameApp));
				Send(isi, isi.Length);
				// Polls for up to 5 seconds for a 20-byte packet of type 2 (VER in names).
				// Anything else received meanwhile is queued rather than lost.
				DateTime until = DateTime.Now.AddSeconds(5);
				while (DateTime.Now < until) {
					if (!SocketAvailable()) {
						System.Threading.Thread.Sleep(10);
						continue;
					}
					byte[] p = ReadPacket();
					if (p.Length == 20 && p[1] == 2) {
						Version = Bytes.Text(p, 4, 8);
						Product = Bytes.Text(p, 12, 6);
						InSimVersion = Bytes.Word(p, 18);
						return;
					}
					pending.Enqueue(p);
				}
			} catch (Exception) {}
			// Reached on a timeout or on any exception above, whose detail is dropped.
			throw new Exception("LFS does not answer at " + host + ":" + port);
		}

		/// <summary>
		/// TCP mode writes everything to the stream; otherwise it goes to the connected UDP peer.
		/// length lets a caller send only a prefix of the buffer.
		/// </summary>
		public void Send(byte[] bytes, int length) {
			lock (sendLock) {
				if (tcp != null) {
					stream.Write(bytes, 0, length);
				} else {
					udp.Send(bytes, length);
				}
			}
		}

		/// <summary>
		/// Poll also reports true on a closed TCP connection; Receive then throws from ReadAll.
		/// </summary>
		public bool Available {
			get {
				return pending.Count > 0 || SocketAvailable();
			}
		}

		public byte[] Receive() {
			if (pending.Count > 0) {
				return pending.Dequeue();
			}
			return ReadPacket();
		}

		bool SocketAvailable() {
			return (udp != null && udp.Available > 0) || (tcp != null && tcp.Client.Poll(0, SelectMode.SelectRead));
		}

		/// <summary>
		/// UDP datagrams are whole packets, and in TCP mode waiting OutGauge datagrams are read
		/// before the stream. On TCP the first byte is the size, counting itself: size 4 reads 3
		/// more bytes and returns all 4. A size byte of 0 gives an empty array.
		/// </summary>
		byte[] ReadPacket() {
			if (tcp == null || (udp != null && udp.Available > 0)) {
				IPEndPoint from = null;
				return udp.Receive(ref from);
			}
			byte[] size = new byte[1];
			ReadAll(size);
			byte[] packet = new byte[size[0]];
			if (packet.Length > 0) {
				packet[0] = size[0];
				ReadAll(packet, 1);
			}
			return packet;
		}

		/// <summary>
		/// Loops because a stream Read may return fewer bytes than asked. A read of 0 bytes or an
		/// IOException both end in the exception below.
		/// </summary>
		void ReadAll(byte[] buffer, int offset = 0) {
			while (offset < buffer.Length) {
				int n = 0;
				try {
					n = stream.Read(buffer, offset, buffer.Length - offset);
				} catch (IOException) {}
				if (n <= 0) {
					throw new Exception("LFS closed the connection");
				}
				offset += n;
			}
		}

		/// <summary>
		/// Any 92- or 96-byte packet is named OUTG without its type byte being read. Others are
		/// named from names[type], or get the number as text when the table has no entry.
		/// </summary>
		public string packetHead(byte[] packet) {
			if (packet.Length == 92 || packet.Length == 96) {
				return "OUTG";
			}
			int type = packet[1];
			if (type < names.Length && names[type] != "") {
				return names[type];
			}
			return type.ToString();
		}

		/// <summary>
		/// Byte 2 whatever the packet kind; in InSim packets that is ReqI.
		/// </summary>
		public int verifyID(byte[] packet) {
			return packet[2];
		}
	}

	// Builds the packets sent to LFS.
	public static class Encoder {
		/// <summary>
		/// Four bytes: size, type, ReqI, SubT. The helpers below pass type 3 (TINY in names) and a
		/// SubT whose name sits at that index in Decoder.TINY's table, so 13 is NCN.
		/// </summary>
		public static byte[] IS_TINY(int type, int reqI, int subT) {
			return new byte[] { 4, (byte)type, (byte)reqI, (byte)subT };
		}

		/// <summary>
		/// ReqI 0 here, while the requests below use ReqI 1.
		/// </summary>
		public static byte[] TINY_NONE() {
			return IS_TINY(3, 0, 0);
		}

		public static byte[] SST() {
			return IS_TINY(3, 1, 7);
		}

		public static byte[] NCN() {
			return IS_TINY(3, 1, 13);
		}

		public static byte[] NPL() {
			return IS_TINY(3, 1, 14);
		}

		public static byte[] RST() {
			return IS_TINY(3, 1, 19);
		}

		/// <summary>
		/// Eight bytes of type 4 (SMALL in names); BitConverter writes uVal at 4..7 in the
		/// machine's byte order.
		/// </summary>
		static byte[] SMALL(int subT, int uVal) {
			byte[] p = new byte[8];
			p[0] = 8;
			p[1] = 4;
			p[3] = (byte)subT;
			BitConverter.GetBytes(uVal).CopyTo(p, 4);
			return p;
		}

		public static byte[] NLI(int ms) {
			return SMALL(7, ms);
		}

		public static byte[] SSG(int hundredths) {
			return SMALL(2, hundredths);
		}

		public static byte[] MST(int reqI, string text) {
			return MST(reqI, Bytes.Latin.GetBytes(text));
		}

		/// <summary>
		/// 68 bytes: a 4-byte header, then up to 63 bytes of text at 4, with the 64th byte left
		/// zero by PutText.
		/// </summary>
		public static byte[] MST(int reqI, byte[] text) {
			byte[] p = new byte[68];
			p[0] = 68;
			p[1] = 13;
			p[2] = (byte)reqI;
			Bytes.PutText(p, 4, 64, text);
			return p;
		}

		public static byte[] MTC(int reqI, int UCID, int PLID, string text) {
			return MTC(reqI, UCID, PLID, Bytes.Latin.GetBytes(text));
		}

		/// <summary>
		/// 72 bytes: UCID at 4 and PLID at 5, then up to 63 bytes of text at 8.
		/// </summary>
		public static byte[] MTC(int reqI, int UCID, int PLID, byte[] text) {
			byte[] p = new byte[72];
			p[0] = 72;
			p[1] = 14;
			p[2] = (byte)reqI;
			p[4] = (byte)UCID;
			p[5] = (byte)PLID;
			Bytes.PutText(p, 8, 64, text);
			return p;
		}

		public static byte[] BTN(int UCID, int clickID, int bStyle, int L, int T, int W, int H, string caption, string text) {
			// With a caption the text is sent as "\0caption\0text"; without one, text alone.
			byte[] t = Bytes.Latin.GetBytes(string.IsNullOrEmpty(caption) ? text : "\0" + caption + "\0" + text);
			int n = Math.Min(t.Length, 239);
			// Text is cut to 239 bytes and padded up to a multiple of 4, always with at least one
			// zero byte. For example, 10 bytes give 12+12 = 24, 12 bytes give 12+16 = 28, and 239
			// bytes give 12+240 = 252, which still fits the size byte.
			int size = 12 + (n + 4) / 4 * 4;
			byte[] p = new byte[size];
			p[0] = (byte)size;
			// Type 45 (BTN in names) with ReqI fixed at 1. Bytes 5 and 7 stay zero, and L, T, W
			// and H are cut to one byte each.
			p[1] = 45;
			p[2] = 1;
			p[3] = (byte)UCID;
			p[4] = (byte)clickID;
			p[6] = (byte)bStyle;
			p[8] = (byte)L;
			p[9] = (byte)T;
			p[10] = (byte)W;
			p[11] = (byte)H;
			Array.Copy(t, 0, p, 12, n);
			return p;
		}

		public static byte[] BFN(int subT, int UCID, int clickID) {
			// Eight bytes of type 42 (BFN in names), with ReqI and the last two bytes zero.
			return new byte[] { 8, 42, 0, (byte)subT, (byte)UCID, (byte)clickID, 0, 0 };
		}
	}

	// Colour codes and code-page characters for LFS texts.
	public static class CodePage {
		public const string WHITE = "^7";
		public const string YELLOW = "^3";
		public const string RED = "^1";
		public const string GREEN = "^2";

		/// <summary>
		/// A caret, the page letter, then the character with that code: chr('L', 65) gives "^LA".
		/// </summary>
		public static string chr(char page, int code) {
			return "^" + page + (char)code;
		}
	}
}

namespace InSim.Decoder {
	// IS_TINY: SubT as "TINY_" + its name.
	public class TINY {
		static string[] names = "NONE|VER|CLOSE|PING|REPLY|VTC|SCP|SST|GTH|MPE|ISM|REN|CLR|NCN|NPL|RES|NLP|MCI|REO|RST|AXI|AXC|RIP".Split('|');
		public string SubT;

		public TINY(byte[] p) {
			// A SubT outside the table gives its bare number, without the TINY_ prefix.
			SubT = p[3] < names.Length ? "TINY_" + names[p[3]] : p[3].ToString();
		}
	}

	// OutGauge packet.
	public class OUTG {
		public float Fuel;
		public long ShowLights;

		public OUTG(byte[] p) {
			// Fuel is a float at 28 and ShowLights an unsigned 32-bit value at 44, both in the
			// machine's byte order.
			Fuel = BitConverter.ToSingle(p, 28);
			ShowLights = Bytes.Unsigned(p, 44);
		}
	}

	// IS_RST: race start.
	public class RST {
		public int ReqI, RaceLaps, QualMins, NumNodes;

		public RST(byte[] p) {
			ReqI = p[2];
			RaceLaps = p[4];
			QualMins = p[5];
			// NumNodes is the 16-bit word at 18 and 19.
			NumNodes = Bytes.Word(p, 18);
		}
	}

	// IS_NCN: new connection.
	public class NCN {
		public int ReqI, UCID, Flags;
		public string userName, nickName;

		public NCN(byte[] p) {
			ReqI = p[2];
			UCID = p[3];
			userName = Bytes.Text(p, 4, 24);
			nickName = Bytes.Text(p, 28, 24);
			Flags = p[54];
		}
	}

	// IS_CNL: connection left.
	public class CNL {
		public int UCID;

		public CNL(byte[] p) {
			UCID = p[3];
		}
	}

	// IS_NPL: new player joining the race.
	public class NPL {
		public int PLID, UCID;
		public string CName;

		public NPL(byte[] p) {
			PLID = p[3];
			UCID = p[4];
			// Four bytes at 40, shorter if a zero byte comes first.
			CName = Bytes.Text(p, 40, 4);
		}
	}

	// IS_PLP: player pits.
	public class PLP {
		public int PLID;

		public PLP(byte[] p) {
			PLID = p[3];
		}
	}

	// IS_PLL: player leaves the race.
	public class PLL {
		public int PLID;

		public PLL(byte[] p) {
			PLID = p[3];
		}
	}

	// IS_CPR: connection renamed.
	public class CPR {
		public int UCID;
		public string newNickName;

		public CPR(byte[] p) {
			UCID = p[3];
			newNickName = Bytes.Text(p, 4, 24);
		}
	}

	// IS_LAP: lap time.
	public class LAP {
		public int PLID, LapsDone;
		public long LTime;

		public LAP(byte[] p) {
			PLID = p[3];
			// LTime is the 32-bit value at 4..7, and LapsDone a 16-bit count at 12.
			LTime = Bytes.Unsigned(p, 4);
			LapsDone = Bytes.Word(p, 12);
		}
	}

	// IS_SPX: split time.
	public class SPX {
		public int PLID, Split;
		public long STime;

		public SPX(byte[] p) {
			PLID = p[3];
			STime = Bytes.Unsigned(p, 4);
			Split = p[12];
		}
	}

	// IS_FIN: player finished.
	public class FIN {
		public int PLID;

		public FIN(byte[] p) {
			PLID = p[3];
		}
	}

	// IS_STA: state.
	public class STA {
		public int Flags, ViewPlayer, RaceInProg;
		public string ShortTrackName;

		public STA(byte[] p) {
			Flags = Bytes.Word(p, 8);
			ViewPlayer = p[11];
			RaceInProg = p[15];
			ShortTrackName = Bytes.Text(p, 20, 6);
		}
	}

	// IS_MSO: chat message.
	public class MSO {
		public int UserType, TextStart;
		public string completeMessage, message;

		public MSO(byte[] p) {
			UserType = p[6];
			TextStart = p[7];
			completeMessage = Bytes.Text(p, 8, 128);
			// TextStart skips the part of the 128-byte text field before the message proper. For
			// example, TextStart 10 reads from byte 18 for at most 118 bytes.
			message = Bytes.Text(p, 8 + TextStart, 128 - TextStart);
		}
	}

	// One car of an IS_MCI.
	public class DefCompCar {
		public int node, lap, PLID, Position, info, x, y, z, speed, direction, heading, angvel;

		/// <summary>
		/// A 28-byte record starting at at. x, y and z are signed 32-bit values and angvel signed
		/// 16-bit; the other words are unsigned.
		/// </summary>
		public DefCompCar(byte[] p, int at) {
			node = Bytes.Word(p, at);
			lap = Bytes.Word(p, at + 2);
			PLID = p[at + 4];
			Position = p[at + 5];
			info = p[at + 6];
			x = BitConverter.ToInt32(p, at + 8);
			y = BitConverter.ToInt32(p, at + 12);
			z = BitConverter.ToInt32(p, at + 16);
			speed = Bytes.Word(p, at + 20);
			direction = Bytes.Word(p, at + 22);
			heading = Bytes.Word(p, at + 24);
			angvel = BitConverter.ToInt16(p, at + 26);
		}
	}

	// IS_MCI: positions of up to 8 cars.
	public class MCI {
		public int numOfPlayers;
		public DefCompCar[] compCar;

		public MCI(byte[] p) {
			numOfPlayers = p[3];
			// Cars follow the 4-byte header, 28 bytes apart, so car 2 starts at 4+56 = 60. The
			// count is taken from byte 3 as given.
			compCar = new DefCompCar[numOfPlayers];
			for (int i = 0; i < numOfPlayers; i++) {
				compCar[i] = new DefCompCar(p, 4 + 28 * i);
			}
		}
	}

	// IS_ISM: joined a multiplayer host.
	public class ISM {
		/// <summary>
		/// Reads no field.
		/// </summary>
		public ISM(byte[] p) {
		}
	}

	// IS_BFN: button function.
	public class BFN {
		public int SubT, UCID;

		public BFN(byte[] p) {
			SubT = p[3];
			UCID = p[4];
		}
	}

	// IS_BTC: button clicked.
	public class BTC {
		/// <summary>
		/// Reads no field.
		/// </summary>
		public BTC(byte[] p) {
		}
	}

	// IS_PIT: pit stop.
	public class PIT {
		public int PLID;

		public PIT(byte[] p) {
			PLID = p[3];
		}
	}

	// IS_PSF: pit stop finished.
	public class PSF {
		public int PLID;

		public PSF(byte[] p) {
			PLID = p[3];
		}
	}
}
