/*
 * Converts a binary oscillogram file into COMTRADE configuration text and binary data records.
 * Every setting and result lives in static fields of nested structs that the steps share.
 * process_txt can take channel masks, ratios, a comment and names from INI text. process_header
 * checks the 512-byte header, reads the scales and recording time, finds the first usable record,
 * and falls back to header values when TxtErr marks the INI as unusable. process_data needs the
 * FileOk flag that process_header sets; it walks the DI, analog and IRIG records, writes one DAT
 * record per DI record, then derives the start time and writes the CFG lines. A false reply from
 * the DlPrint callback stops a step early.
 */
using System;
using System.IO;
using System.Globalization;

namespace BinToComtrade
{
	/// <summary>
	/// Every member is static, so only one conversion can be in progress at a time, and the
	/// process_ methods pass their results to each other through these fields rather than through
	/// return values.
	/// </summary>
	class Shrd
	{
		//--------------------
		//--------------------
		/// <summary>
		/// BIN to COMTRADE converter ver.v.1.0
		/// </summary>
		///********************************************************************

		static public bool TxtErr = false; //INI file Errors Detected!
		/// <summary>
		/// Set together with ErrStr on each failing return. The codes used here run from 3 to 12,
		/// for example 4 for a missing header marker and 8 when no first record is found. The
		/// header-flag failure in process_data sets only ErrStr.
		/// </summary>
		static public int ErrCode = 0;
		static public string ErrStr = "";
		/// <summary>
		/// Shared buffer for the verbose reports. Each report block clears or overwrites it before
		/// appending, and process_data also uses it to build the CFG station line.
		/// </summary>
		static public string MessStr = "";
		/// <summary>
		/// Both values appear in the CFG station line, so the default gives a device field that
		/// starts with "(v.5.0".
		/// </summary>
		static public int ProcVer = 5;
		static public int ProcRel = 0;

        /// <summary>
        /// Holds the whole INI text, loaded by process_txt before any read_ini_ call. Every lookup
        /// searches this one string through get_ini_data.
        /// </summary>
        static private string IniDataStr = "";

		/// <summary>
		/// Bin File Header
		/// </summary>
		/******************************************************************/
		//Const//
		public struct Bin //File Header Structure
		{
			/// <summary>
			/// Header size in bytes. process_header requires OscStart to equal it, and each
			/// additional header found inside the data has the same size.
			/// </summary>
			public const int HD_LEN = 512; ///byte
			/// <summary>
			/// Marker that process_header expects, read with the first byte as most significant, in
			/// both the first and the last two bytes of every header.
			/// </summary>
			public const int HD_MAGIC = 0xAA55;
			//Datagramms//
			public const ushort REC_ADE = 0x0C01; //отсчеты ADE
			public const ushort REC_DI = 0x0602; //отсчеты DI (7,8,DO)
			public const ushort REC_IRIG = 0x0803; //отсчеты IRIG-B
			//Address//
			public const ushort BT_START = 0x00; //Начало заголовка
			public const ushort BT_HD_TYPE = 0x02; //Тип заголовка, version запись
			public const ushort BT_OSC_START = 0x04; //Начало данных (байт)
			public const ushort BT_DEV_ID_NM = 0x06; //ID прибора(Hex) + номер прибора (Bcd слова)
			public const ushort BT_DATE_Y = 0x16; //Дата (год) запись
			public const ushort BT_DATE_M = 0x18; //Дата (месяц) запись,
			public const ushort BT_DATE_D = 0x19; //Дата (день) запись,
			public const ushort BT_TIME_H = 0x1A; //Время (час) запись
			public const ushort BT_TIME_M = 0x1B; //Время (мин) запись,
			public const ushort BT_TIME_S = 0x1C; //Время (сек) запись,
			public const ushort BT_OSC_TYPE = 0x1D; //Тип записи.
			public const ushort BT_OSC_LEN = 0x1E; //Длина осциллограммы (байт)
			public const ushort BT_SYNC_ERR = 0x22; //SYNC_ERR
			public const ushort BT_CFTRANS_A = 0x26; //Ктрансформации
			public const ushort BT_CFTRANS_U = 0x2A; //Ктрансформации
			public const ushort BT_MAX_AA_FLOAT = 0x2E;
			public const ushort BT_MIN_AA_FLOAT = 0x32;
			public const ushort BT_MAX_AB_FLOAT = 0x36;
			public const ushort BT_MIN_AB_FLOAT = 0x3A;
			public const ushort BT_MAX_AC_FLOAT = 0x3E;
			public const ushort BT_MIN_AC_FLOAT = 0x42;
			public const ushort BT_MAX_AN_FLOAT = 0x46;
			public const ushort BT_MIN_AN_FLOAT = 0x4A;
			public const ushort BT_MAX_UA_FLOAT = 0x4E;
			public const ushort BT_MIN_UA_FLOAT = 0x52;
			public const ushort BT_MAX_UB_FLOAT = 0x56;
			public const ushort BT_MIN_UB_FLOAT = 0x5A;
			public const ushort BT_MAX_UC_FLOAT = 0x5E;
			public const ushort BT_MIN_UC_FLOAT = 0x62;
			public const ushort BT_OFFSET_A_FLOAT = 0x66;
			public const ushort BT_OFFSET_U_FLOAT = 0x6A;
			/// <summary>
			/// These are four-byte fields, but only their last two bytes (offsets +2 and +3) are
			/// read, as the 16-bit ADC code.
			/// </summary>
			public const ushort BT_ADC_MAX = 0x6E;
			public const ushort BT_ADC_MIN = 0x72;
			public const ushort BT_AIEN_CODE = 0x76;
			public const ushort BT_DIEN_CODE = 0x78;
			public const ushort BT_DOEN_CODE = 0x7A;
			/// <summary>
			/// The comment text starts at BT_COMMENT. Its reading stops after CommentLen bytes or
			/// at BT_END, whichever comes first.
			/// </summary>
			public const ushort BT_COMMENT_LEN = 0x7C;
			public const ushort BT_COMMENT = 0x7E;
			public const ushort BT_END = 0x1FE; //Конец заголовка.

			//Vars//
			public static DateTime DtTm;
			public static long DtTmBin = 0;
			/// <summary>
			/// Shared read buffer. process_header fills it with the 512-byte header plus the bytes
			/// that follow, which the first-data search scans, and process_data reuses its start
			/// for record bytes. Many reads take the first byte from the data parameter and the
			/// next from this array, so results hold together only when data is this array.
			/// </summary>
			public static byte[] Dt = new byte[1524];  //File data
			/// <summary>
			/// process_data reads record-type words from its fs parameter but record bodies from
			/// this stream. The two reads follow each other only when both refer to the same
			/// stream.
			/// </summary>
			public static FileStream Fs;

			/// <summary>
			/// File offset of the first record that starts a chain of three valid record-type
			/// words. process_header sets it, and process_data uses it both to Seek and to size the
			/// first byte count.
			/// </summary>
			public static uint FirstDataAdr = 0;

			/// <summary>
			/// Handshake between the two steps. process_header sets it only after a complete pass.
			/// process_data refuses to run while it is false, clears it while working and sets it
			/// again only on success.
			/// </summary>
			public static bool FileOk = false;

			//Register Structures//
			public struct Rg
			{
				//Main//
				public static ushort HeaderType = 0;
				public static ushort OscStart = 0;
				public static byte[] DevIdNm = new byte[16];
				public static ushort DateYear = 0;
				public static byte DateMonth = 0;
				public static byte DateDay = 0;
				public static byte TimeHour = 0;
				public static byte TimeMinute = 0;
				public static byte TimeSecond = 0;
				public static byte OscType = 0;
				public static string OscTypeTxt = "";
				/// <summary>
				/// Byte length of the oscillogram that follows this header. process_data replaces
				/// it with the length from each additional header it meets.
				/// </summary>
				public static uint OscLenByte = 0;
				public static uint SyncErr = 0;
				/// <summary>
				/// The primary ratio written for current channels; CfTransU is the one for voltage
				/// channels. A zero from the INI becomes 1.
				/// </summary>
				public static uint CfTransA = 1;
				public static uint CfTransU = 1;

				/// <summary>
				/// Indexed by analog channel. Indices 0, 2, 4 and 6 hold the A, B, C and N current
				/// scales, and 1, 3 and 5 hold the A, B and C voltage scales, matching the A flags
				/// below.
				/// </summary>
				public static float[] MaxFloatAi = new float[Def.CH_CNT_MAX];
				public static float[] MinFloatAi = new float[Def.CH_CNT_MAX];
				public static float OffsetFloatA = 0;
				public static float OffsetFloatU = 0;
				public static ushort AdcMax = 0;
				public static ushort AdcMin = 0;
				/// <summary>
				/// Enable masks in which bit n enables channel n+1. process_txt fills them from the
				/// INI, or process_header fills them from the header when TxtErr is true.
				/// </summary>
				public static ushort AiEnCode = Def.MASK_AI;
				public static ushort DiEnCode = Def.MASK_DI;
				public static ushort DoEnCode = Def.MASK_DO;
				/// <summary>
				/// True marks a current channel, which gets unit A, CfTransA and OffsetFloatA.
				/// False marks a voltage channel, which gets unit V, CfTransU and OffsetFloatU in
				/// the CFG analog lines.
				/// </summary>
				public static bool[] A = { true, false, true, false, true, false, true, false, false, false, false, false, false, false, false, false };

				public static ushort CommentLen = 0;
				public static string Comment = "";
				/// <summary>
				/// Channel names written to the CFG. process_txt turns any comma in them into a
				/// space, because the CFG fields are comma-separated. On the TxtErr path
				/// process_header replaces them with the Def names.
				/// </summary>
				public static string[] AiName = { ".", ".", ".", ".", ".", ".", ".", ".", ".", ".", ".", ".", ".", ".", ".", "." };
				public static string[] DiName = { ".", ".", ".", ".", ".", ".", ".", ".", ".", ".", ".", ".", ".", ".", ".", "." };
				public static string[] DoName = { ".", ".", ".", ".", ".", ".", ".", ".", ".", ".", ".", ".", ".", ".", ".", "." };
			}
			/************************************/
			/// End Bin structure
			/************************************/
		}

		//Enable//
		public struct En
		{
			/// <summary>
			/// Per-channel enable flags expanded from the masks, plus the count of true entries.
			/// Both process_txt and process_header recompute them. process_data uses them to choose
			/// the words in each DAT record and the CFG channel lines.
			/// </summary>
			public static bool[] Ai = new bool[Def.CH_CNT_MAX];
			public static bool[] Di = new bool[Def.CH_CNT_MAX];
			public static bool[] Do = new bool[Def.CH_CNT_MAX];
			public static int AiCnt = 0;
			public static int DiCnt = 0;
			public static int DoCnt = 0; //Amount of enabled Di, Do, Ai.
		}

		/// <summary>
		/// Device Definition
		/// </summary>
		/******************************************************************/
		public struct Def
		{
			/// <summary>
			/// Size of every per-channel array. CH_CNT_AI and CH_CNT_DO bound the loops that handle
			/// analog words and DO bits.
			/// </summary>
			public const ushort CH_CNT_MAX = 16;
			public const ushort CH_CNT_AI = 7;
			public const ushort CH_CNT_DI = 16;
			public const ushort CH_CNT_DO = 4;

			/// <summary>
			/// Expected ADC code limits, which read as signed 16-bit numbers are 32767 and -32768.
			/// process_header forces the header values to these.
			/// </summary>
			public static ushort CODE_AI_MAX = 0x7FFF;
			public static ushort CODE_AI_MIN = 0x8000;

			/// <summary>
			/// Default and largest accepted masks. 0x7F enables 7 analog channels, 0xFFFF enables
			/// all 16 DI and 0x0F enables 4 DO.
			/// </summary>
			public static ushort MASK_AI = 0x7F;
			public static ushort MASK_DI = 0xFFFF;
			public static ushort MASK_DO = 0x0F;

			public static string[] AiName = { "Ai_1", "Ai_2", "Ai_3", "Ai_4", "Ai_5", "Ai_6", "Ai_7", "Ai_8", "Ai_9", "Ai_10", "Ai_11", "Ai_12", "Ai_13", "Ai_14", "Ai_15", "Ai_16" };
			public static string[] DiName = { "Di_1", "Di_2", "Di_3", "Di_4", "Di_5", "Di_6", "Di_7", "Di_8", "Di_9", "Di_10", "Di_11", "Di_12", "Di_13", "Di_14", "Di_15", "Di_16" };
			public static string[] DoName = { "Do_1", "Do_2", "Do_3", "Do_4", "Do_5", "Do_6", "Do_7", "Do_8", "Do_9", "Do_10", "Do_11", "Do_12", "Do_13", "Do_14", "Do_15", "Do_16" };
		}
		/// <summary>
		/// OSC Validation Indicator Process
		/// </summary>
		/******************************************************************/
		public enum OscTypes { UNKNOWN = 0, GPS, STM, NONE };
		/// <summary>
		/// Bin to COMTRADE convert Process
		/// </summary>
		/******************************************************************/
		public struct CmTrade
		{
			//Var//
			public static StreamWriter FsCfg;
			public static StreamReader FsTxt;
			/// <summary>
			/// FsDat receives the binary sample records and FsCfg the CFG text. process_data writes
			/// to both only when its convert argument is true.
			/// </summary>
			public static FileStream FsDat;

			public struct RecNm
			{
				public static uint Before = 0;
				public static uint After = 0;
				public static uint Total = 0;
			} //Количество отсчетов дискретизации осциллограммы до и после SYNC.

			/// <summary>
			/// Each slice lasts 125 microseconds (8000 per second), so these intervals are the
			/// RecNm counts times 125.
			/// </summary>
			public struct OscInterval
			{
				public static uint Before = 0;
				public static uint After = 0;
				public static uint Total = 0;
			} //Интервал осциллограммы до и после SYNC в микросекундах

			/// <summary>
			/// Initially taken from the time field of the first DI record. When there is a
			/// pre-trigger part, process_data replaces them with the negative whole seconds before
			/// the trigger and a microsecond value in the range 0 to 999999.
			/// </summary>
			public static int StartSec = 0;
			public static int StartMksec = 0; //Время срабатывания SYNC от даты записи в Header.

			//Const//
			public const int LEN_DI = 12;
			/// <summary>
			/// Record lengths in bytes, including the 2-byte type word.
			/// </summary>
			public const int LEN_AI = 24;
			public const int LEN_IRIG = 16;

			//Arrays//
			//Rec data
			public static byte[] Dt = new byte[1024];
			/// <summary>
			/// Latest decoded values. Ai holds the last analog record, and Di and Do the last DI
			/// record. Each DI record writes the current set out as one slice.
			/// </summary>
			public struct Rg
			{
				public static uint Sec = 0;
				public static uint Mksec = 0;
				public static ushort[] Ai = new ushort[Def.CH_CNT_MAX];
				public static ushort Di = 0;
				public static ushort Do = 0;
			}
		}
		/// <summary>
		/// Fields decoded by irig_data_convert from one IRIG record. process_data builds DtTm from
		/// them.
		/// </summary>
		public struct Irig
		{
			public static DateTime DtTm;
			public static long DtTmBin;
			public static byte Sec;
			public static byte Min;
			public static byte Hour;
			public static uint DayOfYear;
			public static byte Month;
			public static byte DayOfWeek;
			public static byte DayOfMonth;
			public static uint Year;
			public static byte Status;
			public static bool SourceGps;
			public static bool DataValid;
		}
		/// <summary>
		/// Output callback for the reports. A false return makes the calling step return true at
		/// once, skipping its remaining work.
		/// </summary>
		public delegate bool DlPrint(string str);

		/// <summary>
		/// Tests one bit of data, and any position above 31 gives false. For example, bit_set(0x7F,
		/// 6) is true and bit_set(0x7F, 7) is false.
		/// </summary>
		public static bool bit_set(uint data, int bit)
		{
			if (bit > 31) return false;
			if ((data & (1 << bit)) != 0) return true;
			return false;
		}

		/// <summary>
		/// Returns data with the given bit set. A position above 31 returns data unchanged.
		/// </summary>
		public static uint bit_on(uint data, int bit)
		{
			uint d, mask = 1;
			d = data;
			if (bit > 31) return d;
			d = d | (mask << bit);
			return d;
		}
		//Pack Bytes-Words
		/******************************************************************/
		private static ushort pack_bytes_to_word16(byte BtH, byte BtL)
		{
			// The first argument is the most significant byte, so (0x0C, 0x01) gives 0x0C01. File
			// words read this way are therefore big-endian.
			return (ushort)((BtH << 8) | BtL);
		}
		private static uint pack_bytes_to_word32(byte BtH, byte Bt2, byte Bt1, byte BtL)
		{
			// Same byte order over four bytes. For example, bytes 0x00, 0x01, 0x77, 0x00 give
			// 0x00017700, which is 96000.
			return (uint)((BtH << 24) | (Bt2 << 16) | (Bt1 << 8) | BtL);
		}

		//UnPack Words to bytes
		/******************************************************************/
		private static void unpack_bytes_to_word16(ushort rg, ref byte Hi, ref byte Lo)
		{
			// Reverses pack_bytes_to_word16. process_data passes the higher buffer index as Hi, so
			// its output words are stored little-endian.
			Hi = (byte)(rg >> 8);
			Lo = (byte)(rg);
		}
		private static void unpack_bytes_to_word32(uint rg, ref byte Hi, ref byte Md2, ref byte Md1, ref byte Lo)
		{
			// Four-byte form of the same split. process_data passes slots 3, 2, 1, 0 so the lowest
			// byte lands first.
			Hi = (byte)(rg >> 24);
			Md2 = (byte)(rg >> 16);
			Md1 = (byte)(rg >> 8);
			Lo = (byte)(rg);
		}

		public static uint pack_words_to_word32(ushort wH, ushort wL)
		{
			// wH fills the upper 16 bits, so (0x0001, 0x0002) gives 0x00010002.
			return (uint)((wH << 16) | (wL));
		}

		/// <summary>
		/// Reinterprets the 32 bits of Data as an IEEE single-precision value by copying them
		/// through 4 bytes of unmanaged memory, which is how the header stores its scales. For
		/// example, 0x3F800000 gives 1.0. If either copy throws, the result stays 0.
		/// </summary>
		private static float int32_to_float(Int32 Data)
		{ //Not Safe... 32bit integer to Float
			float [] datat={0}; int [] bfr = {0}; IntPtr val;
			val = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
			bfr[0] = Data;
			if (val == IntPtr.Zero)
				return 0;
			try
			{
				System.Runtime.InteropServices.Marshal.Copy(bfr, 0, val, bfr.Length);
				System.Runtime.InteropServices.Marshal.Copy(val, datat, 0, datat.Length);
			}
			catch (Exception ex)
			{ex.GetBaseException(); }

			// Freed after the try block, so the memory is released whether or not a copy failed.
			System.Runtime.InteropServices.Marshal.FreeHGlobal(val);
			return datat[0];
		}

		/// <summary>
		/// Here len is an end index, not a count: bytes strt to len-1 are scanned. Only printable
		/// ASCII (0x20 to 0x7E) is appended, so control and non-ASCII bytes are dropped.
		/// </summary>
		public static void print_bytes_string(byte[] data, int strt, int len, ref string strout)
		{
			for (int i = strt; i < len; i++)
				if ((data[i] >= 0x20) && (data[i] <= 0x7E))
					 strout += ((char)(data[i])).ToString();
		}
		/// <summary>
		/// Here len is a count. Each byte becomes two hex digits and a dot. With outln 0 everything
		/// stays on one line. Otherwise the output starts with a newline and adds another after
		/// every outln bytes, so 16 bytes with outln 8 give two lines of 8.
		/// </summary>
		private static void print_bytes_hex(byte[] dtin, int strt, int len, ref string strout, uint outln)
		{
			int cnt = 0;
			bool start = true;

			if (outln == 0)
				for (int i = strt; i < len + strt; i++)
					strout = strout + wrhex0(dtin[i], 2) + ".";
			else
			{
				strout += "\n";
				for (int i = strt; i < len + strt; i++)
				{
					if (start) { start = false; strout = strout + wrhex0(dtin[i], 2) + "."; cnt++; }
					else
					{
						if ((cnt % outln) == 0) strout += "\n"; strout = strout + wrhex0(dtin[i], 2) + "."; cnt++;
					}
				}
			}
		}

		//Output format
		///******************************************************************/
		private static string wrhex(uint data, byte nm)
		{
			// Masks data to nm hex digits, pads it with zeros and appends h. Any nm other than 2,
			// 4, 6 or 8 is treated as 8. For example, wrhex(0x8000, 4) gives 8000h.
			uint msk;
			switch (nm)
			{
				case 2: msk = 0x00FF; break;
				case 4: msk = 0xFFFF; break;
				case 6: msk = 0xFFFFFF; break;
				case 8: msk = 0xFFFFFFFF; break;
				default: msk = 0xFFFFFFFF; nm = 8; break;
			}
			return (data & msk).ToString("X" + nm.ToString()) + "h";
		}
		private static string wrhex0(uint data, byte nm)
		{
			// Same as wrhex without the h suffix. print_bytes_hex calls it with nm 2, so 0x0A
			// prints as 0A.
			uint msk;
			switch (nm)
			{
				case 2: msk = 0x00FF; break;
				case 4: msk = 0xFFFF; break;
				case 6: msk = 0xFFFFFF; break;
				case 8: msk = 0xFFFFFFFF; break;
				default: msk = 0xFFFFFFFF; nm = 8; break;
			}
			return (data & msk).ToString("X" + nm.ToString());
		}
		private static string wrreal(double data, bool before, byte after)
		{
			// Writes a sign column ('-' or a space) and then the absolute value with the requested
			// decimals; values outside 1 to 10 give none. With before set, leading spaces pad
			// numbers under 10000 to a common width. For example, wrreal(-3.5, false, 4) gives
			// -3.5000. The decimal separator follows the current culture.
			string s = "";
			string f = "";
			string sgn = "-";
			if (data >= 0) sgn = " ";
			data = Math.Abs(data);
			switch (after)
			{
				case 1: f = "F1"; break;
				case 2: f = "F2"; break;
				case 3: f = "F3"; break;
				case 4: f = "F4"; break;
				case 5: f = "F5"; break;
				case 6: f = "F6"; break;
				case 7: f = "F7"; break;
				case 8: f = "F8"; break;
				case 9: f = "F9"; break;
				case 10: f = "F10"; break;
				default: f = "F0"; break;
			}
			if (before)
			{
				if ((Math.Abs(data) < 10)) s = "    ";
				else if ((Math.Abs(data) < 100)) s = "   ";
				else if ((Math.Abs(data) < 1000)) s = "  ";
				else if ((Math.Abs(data) < 10000)) s = " ";
				else s = "";
			}
			s = s + sgn + data.ToString(f);
			return s;
		}
		private static string wrrealE(double data, byte after)
		{
			// Exponential format with the requested decimals; plain E gives six. Commas become
			// dots, so a culture with a comma decimal separator cannot split a CFG field. For
			// example, 0.0030518 with 5 decimals gives 3.05180E-003.
			string f = "";
			switch (after)
			{
				case 1: f = "E1"; break;
				case 2: f = "E2"; break;
				case 3: f = "E3"; break;
				case 4: f = "E4"; break;
				case 5: f = "E5"; break;
				case 6: f = "E6"; break;
				case 7: f = "E7"; break;
				case 8: f = "E8"; break;
				case 9: f = "E9"; break;
				case 10: f = "E10"; break;
				default: f = "E"; break;
			}
			return data.ToString(f).Replace(',', '.');
		}
		private static string wrbin(uint data, byte nm)
		{
			// Prints the low nm bits (at most 32), most significant first. Bit i of the loop tests
			// bit 31-i of data. A space goes before loop positions 8, 16 and 24, so a 16-bit print
			// starts with a space: wrbin(0x7F, 16) gives " 00000000 01111111".
			byte i;
			string strb = "";
			if (nm > 32) nm = 32;
			for (i = (byte)(32 - nm); i < 32; i++)
			{
				switch (i)
				{
						case 8: case 16: case 24:
						strb += " "; break;
					default: break;
				}
				if ((data << i & 0x80000000) == 0x00000000)
					strb += "0";
				else strb += "1";
			}
			return strb;
		}
		public static string wrdec(uint data, byte lngth)
		{
			// Right-aligns data to 3, 5 or 10 characters for lngth 8, 16 or 32. Other lengths, or
			// numbers wider than the field, get no padding. For example, wrdec(7, 8) gives "  7".
			string s = "";

			//Sufficient Length//
			switch(lngth)
			{
				case 8: //8 bit
					if (data > 99) s = "";
					else if(data > 9) s = " ";
					else s = "  ";
					break;
				case 16: //16 bit
					if (data > 9999) s = "";
					else if (data > 999) s = " ";
					else if (data > 99) s = "  ";
					else if (data > 9) s = "   ";
					else s = "    ";
					break;
				case 32: //32 bit
					if (data > 999999999) s = "";
					else if (data > 99999999) s = " ";
					else if (data > 9999999) s = "  ";
					else if (data > 999999) s = "   ";
					else if (data > 99999) s = "    ";
					else if (data > 9999) s = "     ";
					else if (data > 999) s = "      ";
					else if (data > 99) s = "       ";
					else if (data > 9) s = "        ";
					else s = "         ";
					break;
			default:break;
			}

			//Print//
			s = s + data.ToString();
			return s;
		}

		//Read INI file
		///******************************************************************/
		private static string get_ini_data(string strin, string lbl)
		{
			// Finds the first "[lbl]" and returns the text after its closing bracket, up to the
			// next carriage return or the end of strin. A missing label gives an empty result, and
			// leading spaces are kept. For example, "[AI Mask]127" followed by CR LF gives 127.
			int ps;
			string s = "";
			ps = strin.IndexOf("[" + lbl + "]");
			if (ps > -1)
			{
				s = strin.Substring(ps);
				s = s.Remove(0, s.IndexOf("]") + 1);
				ps = s.IndexOf('\r');
				if (ps > -1) s = s.Remove(s.IndexOf('\r'));
			}
			return s;
		}
        /// <summary>
        /// Returns the value with leading whitespace removed. It falls back to defult when the
        /// label is missing, the value is empty, or the lookup throws.
        /// </summary>
        private static string read_ini_str(string title, string defult)
        { string s = "";
            try { s = get_ini_data(IniDataStr, title); s = s.TrimStart(); if (s == "") s = defult; }
            catch (Exception ex) { ex.GetBaseException(); s = defult; }
            return s; }
		/// <summary>
		/// Parses the raw value as a decimal unsigned integer. A missing label, hex text such as
		/// 0x7F, a negative number or a value above 4294967295 all give defult.
		/// </summary>
		private static uint read_ini_uint(string title, uint defult)
		{
			uint idata;
			try { if (!uint.TryParse(get_ini_data(IniDataStr, title), out idata)) idata = defult; }
			catch (Exception ex) { ex.GetBaseException(); idata = defult;}
			return idata;
		}
		/// <summary>
		/// Str delete commas
		/// </summary>
		/// <param name="str"></param>
		private static void del_commas(ref string str)
		{
			// CFG fields are comma-separated, so every comma in a name or comment becomes a space.
			str = str.Replace(',', ' ');
		}
		/// <summary>
		/// Process ini file and get data to comtrade config file
		/// </summary>
		/******************************************************************/
		public static bool process_txt(StreamReader fs, bool verb, DlPrint print_m)
		{
            //Var//
            IniDataStr = fs.ReadToEnd();

            // The casts keep only the low 16 bits, so 65537 becomes 1. The range checks further
            // down see the value after the cast.
            Shrd.Bin.Rg.AiEnCode = (ushort)read_ini_uint("AI Mask", Def.MASK_AI);
            Shrd.Bin.Rg.DiEnCode = (ushort)read_ini_uint("DI Mask", Def.MASK_DI);
            Shrd.Bin.Rg.DoEnCode = (ushort)read_ini_uint("DO Mask", Def.MASK_DO);

            // Boost A and Boost V become the primary ratios written for current and voltage
            // channels in the CFG analog lines.
            Shrd.Bin.Rg.CfTransA = read_ini_uint("Boost A", 1);
            Shrd.Bin.Rg.CfTransU = read_ini_uint("Boost V", 1);
            Shrd.Bin.Rg.Comment = read_ini_str("Comment", "");
		
            //Read Names
			for (int i = 0; i < Def.CH_CNT_MAX; i++)
			{
				// Channels 1 to 9 are looked up with a space, as "AI 1" to "AI 9", and channels 10
				// to 16 without one, as "AI10" to "AI16". A missing label keeps the Def name, for
				// example Ai_3.
				int j = i + 1;
				Shrd.Bin.Rg.AiName[i] = read_ini_str("AI" + ((j > 9) ? "" : " ") + j.ToString(), Def.AiName[i]);
				Shrd.Bin.Rg.DiName[i] = read_ini_str("DI" + ((j > 9) ? "" : " ") + j.ToString(), Def.DiName[i]);
				Shrd.Bin.Rg.DoName[i] = read_ini_str("DO" + ((j > 9) ? "" : " ") + j.ToString(), Def.DoName[i]);
			}
			// Runs after all the lookups, so default names and INI names are both cleaned.
			del_commas(ref Shrd.Bin.Rg.Comment);
			for (int i = 0; i < Def.CH_CNT_MAX; i++)
			{
				del_commas(ref Shrd.Bin.Rg.AiName[i]);
				del_commas(ref Shrd.Bin.Rg.DiName[i]);
				del_commas(ref Shrd.Bin.Rg.DoName[i]);
			}

			// Any bit above bit 6 rejects the whole AI mask, which falls back to 0x7F rather than
			// just losing the stray bits; the DO check works the same way against 0x0F. When
			// print_m refuses a warning, the method returns true without the remaining checks or
			// the enable tables.
			if (Shrd.Bin.Rg.AiEnCode > Def.MASK_AI) 
			{
				if(verb) if (!print_m("\n...WARNING: AI Mask ERROR! Defaults Applied.")) return true;
				Shrd.Bin.Rg.AiEnCode = Def.MASK_AI; 
			}
			if (Shrd.Bin.Rg.DiEnCode > Def.MASK_DI) 
			{
				if(verb) if (!print_m("\n...WARNING: DI Mask ERROR! Defaults Applied.")) return true; 
				Shrd.Bin.Rg.DiEnCode = Def.MASK_DI; 
			}
			if (Shrd.Bin.Rg.DoEnCode > Def.MASK_DO) 
			{
				if(verb) if (!print_m("\n...WARNING: DO Mask ERROR! Defaults Applied.")) return true; 
				Shrd.Bin.Rg.DoEnCode = Def.MASK_DO;
			}
			// A zero ratio would be written to the CFG as a zero primary value, so it becomes 1.
			if (Shrd.Bin.Rg.CfTransA == 0) 
			{
				if(verb) if (!print_m("\n...WARNING: Cf Trans A ERROR! Defaults Applied.")) return true;
				Shrd.Bin.Rg.CfTransA = 1;
			}
			if (Shrd.Bin.Rg.CfTransU == 0) 
			{
				if(verb) if (!print_m("\n...WARNING: Cf Trans V ERROR! Defaults Applied.")) return true;
				Shrd.Bin.Rg.CfTransU = 1;
			}


            //Enable//
			// The enable counts are reset before being recounted from the masks.
			En.DoCnt = 0; 
			En.DiCnt = 0;
			En.AiCnt = 0;
			// Bit i of each mask enables channel i+1. For example, AI mask 0x15 enables AI 1, 3
			// and 5 and gives AiCnt 3.
			for (int i = 0; i < Def.CH_CNT_MAX; i++)
			{
				En.Ai[i] = bit_set(Shrd.Bin.Rg.AiEnCode, i);
				En.Di[i] = bit_set(Shrd.Bin.Rg.DiEnCode, i);
				En.Do[i] = bit_set(Shrd.Bin.Rg.DoEnCode, i);
				if (En.Ai[i]) En.AiCnt++;
				if (En.Di[i]) En.DiCnt++;
				if (En.Do[i]) En.DoCnt++;
			}
        	if (verb)
			{
				MessStr = ""; //Print Data
				// Masks print as binary digits, and only enabled channels are listed by name.
				MessStr += "\n...AI Mask....: " + wrbin(Shrd.Bin.Rg.AiEnCode, 16);
				MessStr += "\n...DI Mask....: " + wrbin(Shrd.Bin.Rg.DiEnCode, 16);
				MessStr += "\n...DO Mask....: " + wrbin(Shrd.Bin.Rg.DoEnCode, 16);
				MessStr += "\n...CfBoost A..: " + Shrd.Bin.Rg.CfTransA.ToString();
				MessStr += "\n...CfBoost V..: " + Shrd.Bin.Rg.CfTransU.ToString();
				MessStr += "\n...Comment....: " + Shrd.Bin.Rg.Comment;
				for (int i = 0; i < Def.CH_CNT_MAX; i++)
				{ if (En.Ai[i]) MessStr += "\n...AI" + wrdec((uint)(i + 1), 8) + " Name..: " + Shrd.Bin.Rg.AiName[i]; }
				for (int i = 0; i < Def.CH_CNT_MAX; i++)
				{ if (En.Di[i]) MessStr += "\n...DI" + wrdec((uint)(i + 1), 8) + " Name..: " + Shrd.Bin.Rg.DiName[i]; }
				for (int i = 0; i < Def.CH_CNT_MAX; i++)
				{ if (En.Do[i]) MessStr += "\n...DO" + wrdec((uint)(i + 1), 8) + " Name..: " + Shrd.Bin.Rg.DoName[i]; }
				if (!print_m(MessStr)) return true;
			}
			// process_txt never reports failure; invalid values are replaced with defaults
			// instead.
			return true;
		}

		/// <summary>
		/// Process bins file header
		/// </summary>
		/******************************************************************/
		public static bool process_header(byte[] data, FileStream fs, bool verb, DlPrint print_m)
		{
			//Var//
			ushort wrd;
			uint dt, adr;
			int cnt;

			// Cleared first, so any early return, including one caused by print_m returning false,
			// leaves process_data unable to run.
			Bin.FileOk = false;

			//Check Data Length//
			if (data.Length < Bin.HD_LEN)
			{
				// The buffer must hold at least the 512-byte header; a shorter one fails with code
				// 3 before anything is read.
				ErrStr = "Array Length Mismatch! "+data.Length.ToString()+":"+Bin.HD_LEN.ToString();
				ErrCode = 3;
				return false;
			}

			//Read Header//
			fs.Read(data, 0, data.Length);

			//Check Start and End//
			if ((pack_bytes_to_word16(data[Bin.BT_START], Bin.Dt[Bin.BT_START + 1]) != Bin.HD_MAGIC) ||
				(pack_bytes_to_word16(data[Bin.BT_END], Bin.Dt[Bin.BT_END + 1]) != Bin.HD_MAGIC))
			{
				ErrStr = "Start\\End code was not found!";
				ErrCode = 4;
				return false;
			}

			//Check Header Type//
			Bin.Rg.HeaderType = pack_bytes_to_word16(data[Bin.BT_HD_TYPE], Bin.Dt[Bin.BT_HD_TYPE + 1]);
			// Only header type 1 is accepted (code 5), and the data must start right after a
			// 512-byte header (code 6).
			if (Bin.Rg.HeaderType != 1)
			{
				ErrStr = "Header Type Unknown!";
				ErrCode = 5;
				return false;
			}

			//OSC Start//
			Bin.Rg.OscStart = pack_bytes_to_word16(data[Bin.BT_OSC_START], Bin.Dt[Bin.BT_OSC_START + 1]);
			if (Bin.Rg.OscStart != Bin.HD_LEN)
			{
				ErrStr = "Header Length Error!";
				ErrCode = 6;
				return false;
			}

			//DEV ID & Number//
			for (int i = 0; i < Bin.Rg.DevIdNm.Length; i++) Bin.Rg.DevIdNm[i] = data[Bin.BT_DEV_ID_NM + i];

			//Read Main Values
			/******************************************************************/
			Bin.Rg.DateYear = pack_bytes_to_word16(data[Bin.BT_DATE_Y], Bin.Dt[Bin.BT_DATE_Y + 1]);
			// Month, day and time parts are single bytes, and the year is the 16-bit word before
			// them. They are combined into DtTm further down, where an impossible date fails with
			// code 7.
			Bin.Rg.DateMonth = Bin.Dt[Bin.BT_DATE_M];
			Bin.Rg.DateDay = Bin.Dt[Bin.BT_DATE_D];
			Bin.Rg.TimeHour = Bin.Dt[Bin.BT_TIME_H];
			Bin.Rg.TimeMinute = Bin.Dt[Bin.BT_TIME_M];
			Bin.Rg.TimeSecond = Bin.Dt[Bin.BT_TIME_S];
			Bin.Rg.OscType = Bin.Dt[Bin.BT_OSC_TYPE];
			// Byte value 1 means IRIG sync, 2 means STM and 3 means none. 0 and any other value
			// are rewritten to 3 after a warning, so OscType ends as 1, 2 or 3 unless print_m
			// stops the method first.
			switch ((OscTypes)Bin.Rg.OscType)
			{
				case OscTypes.GPS: Bin.Rg.OscTypeTxt = " Sync IRIG."; break;
				case OscTypes.STM: Bin.Rg.OscTypeTxt = " Sync STM."; break;
				case OscTypes.NONE: Bin.Rg.OscTypeTxt = " No Sync!"; break;
				default:
					if (verb) if (!print_m("\n...WARNING: OSC Type Unknown! Code: " + Bin.Rg.OscType.ToString() + ". 'No Sync' Type Applied.")) return true;
						Bin.Rg.OscTypeTxt = " No Sync!";
						Bin.Rg.OscType = (byte)OscTypes.NONE;
					break;
			}
			// For example, bytes 00 01 77 00 at offset 0x1E give an oscillogram of 96000 bytes.
			Bin.Rg.OscLenByte = pack_bytes_to_word32(data[Bin.BT_OSC_LEN], Bin.Dt[Bin.BT_OSC_LEN + 1], Bin.Dt[Bin.BT_OSC_LEN + 2], Bin.Dt[Bin.BT_OSC_LEN + 3]);
			Bin.Rg.SyncErr = pack_bytes_to_word32(data[Bin.BT_SYNC_ERR], Bin.Dt[Bin.BT_SYNC_ERR + 1], Bin.Dt[Bin.BT_SYNC_ERR + 2], Bin.Dt[Bin.BT_SYNC_ERR + 3]);
			// The ratios, masks and comment come from the header only when TxtErr is set.
			// Otherwise the values left by an earlier process_txt run stay in place.
			if (TxtErr)
			{
				//INI error
				Bin.Rg.CfTransA = pack_bytes_to_word32(data[Bin.BT_CFTRANS_A], Bin.Dt[Bin.BT_CFTRANS_A + 1], Bin.Dt[Bin.BT_CFTRANS_A + 2], Bin.Dt[Bin.BT_CFTRANS_A + 3]);
				Bin.Rg.CfTransU = pack_bytes_to_word32(data[Bin.BT_CFTRANS_U], Bin.Dt[Bin.BT_CFTRANS_U + 1], Bin.Dt[Bin.BT_CFTRANS_U + 2], Bin.Dt[Bin.BT_CFTRANS_U + 3]);
			}

			// Each scale is four big-endian bytes reinterpreted as a float. The header lists them
			// as AA, AB, AC, AN, UA, UB, UC, but they are stored at 0, 2, 4, 6 for currents and 1,
			// 3, 5 for voltages, so each index matches its A flag.
			dt = pack_bytes_to_word32(data[Bin.BT_MAX_AA_FLOAT], Bin.Dt[Bin.BT_MAX_AA_FLOAT + 1], Bin.Dt[Bin.BT_MAX_AA_FLOAT + 2], Bin.Dt[Bin.BT_MAX_AA_FLOAT + 3]);
			Bin.Rg.MaxFloatAi[0] = int32_to_float((Int32)dt);
			dt = pack_bytes_to_word32(data[Bin.BT_MIN_AA_FLOAT], Bin.Dt[Bin.BT_MIN_AA_FLOAT + 1], Bin.Dt[Bin.BT_MIN_AA_FLOAT + 2], Bin.Dt[Bin.BT_MIN_AA_FLOAT + 3]);
			Bin.Rg.MinFloatAi[0] = int32_to_float((Int32)dt);

			dt = pack_bytes_to_word32(data[Bin.BT_MAX_AC_FLOAT], Bin.Dt[Bin.BT_MAX_AC_FLOAT + 1], Bin.Dt[Bin.BT_MAX_AC_FLOAT + 2], Bin.Dt[Bin.BT_MAX_AC_FLOAT + 3]);
			Bin.Rg.MaxFloatAi[4] = int32_to_float((Int32)dt);
			dt = pack_bytes_to_word32(data[Bin.BT_MIN_AC_FLOAT], Bin.Dt[Bin.BT_MIN_AC_FLOAT + 1], Bin.Dt[Bin.BT_MIN_AC_FLOAT + 2], Bin.Dt[Bin.BT_MIN_AC_FLOAT + 3]);
			Bin.Rg.MinFloatAi[4] = int32_to_float((Int32)dt);

			dt = pack_bytes_to_word32(data[Bin.BT_MAX_UA_FLOAT], Bin.Dt[Bin.BT_MAX_UA_FLOAT + 1], Bin.Dt[Bin.BT_MAX_UA_FLOAT + 2], Bin.Dt[Bin.BT_MAX_UA_FLOAT + 3]);
			Bin.Rg.MaxFloatAi[1] = int32_to_float((Int32)dt);
			dt = pack_bytes_to_word32(data[Bin.BT_MIN_UA_FLOAT], Bin.Dt[Bin.BT_MIN_UA_FLOAT + 1], Bin.Dt[Bin.BT_MIN_UA_FLOAT + 2], Bin.Dt[Bin.BT_MIN_UA_FLOAT + 3]);
			Bin.Rg.MinFloatAi[1] = int32_to_float((Int32)dt);

			dt = pack_bytes_to_word32(data[Bin.BT_MAX_UC_FLOAT], Bin.Dt[Bin.BT_MAX_UC_FLOAT + 1], Bin.Dt[Bin.BT_MAX_UC_FLOAT + 2], Bin.Dt[Bin.BT_MAX_UC_FLOAT + 3]);
			Bin.Rg.MaxFloatAi[5] = int32_to_float((Int32)dt);
			dt = pack_bytes_to_word32(data[Bin.BT_MIN_UC_FLOAT], Bin.Dt[Bin.BT_MIN_UC_FLOAT + 1], Bin.Dt[Bin.BT_MIN_UC_FLOAT + 2], Bin.Dt[Bin.BT_MIN_UC_FLOAT + 3]);
			Bin.Rg.MinFloatAi[5] = int32_to_float((Int32)dt);


			dt = pack_bytes_to_word32(data[Bin.BT_MAX_AB_FLOAT], Bin.Dt[Bin.BT_MAX_AB_FLOAT + 1], Bin.Dt[Bin.BT_MAX_AB_FLOAT + 2], Bin.Dt[Bin.BT_MAX_AB_FLOAT + 3]);
			Bin.Rg.MaxFloatAi[2] = int32_to_float((Int32)dt);
			dt = pack_bytes_to_word32(data[Bin.BT_MIN_AB_FLOAT], Bin.Dt[Bin.BT_MIN_AB_FLOAT + 1], Bin.Dt[Bin.BT_MIN_AB_FLOAT + 2], Bin.Dt[Bin.BT_MIN_AB_FLOAT + 3]);
			Bin.Rg.MinFloatAi[2] = int32_to_float((Int32)dt);

			dt = pack_bytes_to_word32(data[Bin.BT_MAX_AN_FLOAT], Bin.Dt[Bin.BT_MAX_AN_FLOAT + 1], Bin.Dt[Bin.BT_MAX_AN_FLOAT + 2], Bin.Dt[Bin.BT_MAX_AN_FLOAT + 3]);
			Bin.Rg.MaxFloatAi[6] = int32_to_float((Int32)dt);
			dt = pack_bytes_to_word32(data[Bin.BT_MIN_AN_FLOAT], Bin.Dt[Bin.BT_MIN_AN_FLOAT + 1], Bin.Dt[Bin.BT_MIN_AN_FLOAT + 2], Bin.Dt[Bin.BT_MIN_AN_FLOAT + 3]);
			Bin.Rg.MinFloatAi[6] = int32_to_float((Int32)dt);

			dt = pack_bytes_to_word32(data[Bin.BT_MAX_UB_FLOAT], Bin.Dt[Bin.BT_MAX_UB_FLOAT + 1], Bin.Dt[Bin.BT_MAX_UB_FLOAT + 2], Bin.Dt[Bin.BT_MAX_UB_FLOAT + 3]);
			Bin.Rg.MaxFloatAi[3] = int32_to_float((Int32)dt);
			dt = pack_bytes_to_word32(data[Bin.BT_MIN_UB_FLOAT], Bin.Dt[Bin.BT_MIN_UB_FLOAT + 1], Bin.Dt[Bin.BT_MIN_UB_FLOAT + 2], Bin.Dt[Bin.BT_MIN_UB_FLOAT + 3]);
			Bin.Rg.MinFloatAi[3] = int32_to_float((Int32)dt);

			dt = pack_bytes_to_word32(data[Bin.BT_OFFSET_A_FLOAT], Bin.Dt[Bin.BT_OFFSET_A_FLOAT + 1], Bin.Dt[Bin.BT_OFFSET_A_FLOAT + 2], Bin.Dt[Bin.BT_OFFSET_A_FLOAT + 3]);
			Bin.Rg.OffsetFloatA = int32_to_float((Int32)dt);
			dt = pack_bytes_to_word32(data[Bin.BT_OFFSET_U_FLOAT], Bin.Dt[Bin.BT_OFFSET_U_FLOAT + 1], Bin.Dt[Bin.BT_OFFSET_U_FLOAT + 2], Bin.Dt[Bin.BT_OFFSET_U_FLOAT + 3]);
			Bin.Rg.OffsetFloatU = int32_to_float((Int32)dt);

			// Only the low two bytes of each four-byte ADC field are read.
			Bin.Rg.AdcMax = pack_bytes_to_word16(data[Bin.BT_ADC_MAX + 2], Bin.Dt[Bin.BT_ADC_MAX + 3]);
			Bin.Rg.AdcMin = pack_bytes_to_word16(data[Bin.BT_ADC_MIN + 2], Bin.Dt[Bin.BT_ADC_MIN + 3]);
			if (TxtErr)
			{
				//INI Error
				Bin.Rg.AiEnCode = pack_bytes_to_word16(data[Bin.BT_AIEN_CODE], Bin.Dt[Bin.BT_AIEN_CODE + 1]);
				Bin.Rg.DiEnCode = pack_bytes_to_word16(data[Bin.BT_DIEN_CODE], Bin.Dt[Bin.BT_DIEN_CODE + 1]);
				Bin.Rg.DoEnCode = pack_bytes_to_word16(data[Bin.BT_DOEN_CODE], Bin.Dt[Bin.BT_DOEN_CODE + 1]);
				Bin.Rg.CommentLen = pack_bytes_to_word16(data[Bin.BT_COMMENT_LEN], Bin.Dt[Bin.BT_COMMENT_LEN + 1]);
				Bin.Rg.Comment = "";
				// For example, CommentLen 20 reads offsets 0x7E to 0x91. A larger length stops at
				// BT_END, so the end marker is never read as text.
				print_bytes_string(Bin.Dt, Bin.BT_COMMENT, Math.Min(Bin.BT_COMMENT + Bin.Rg.CommentLen, Bin.BT_END), ref Bin.Rg.Comment);
				del_commas(ref Bin.Rg.Comment);
				// The header carries no channel names, so the Def names are used on this path.
				for (int i = 0; i < Def.CH_CNT_MAX; i++)
				{
					//INI File Error//
					Bin.Rg.AiName[i] = Def.AiName[i];
					Bin.Rg.DiName[i] = Def.DiName[i];
					Bin.Rg.DoName[i] = Def.DoName[i];
				}
				//Check//
				if (Bin.Rg.AiEnCode != Def.MASK_AI)
				{
					if (verb) if (!print_m("\n...WARNING: AI Mask ERROR! Defaults Applied.")) return true;
					Bin.Rg.AiEnCode = Def.MASK_AI;
				}
				if (Bin.Rg.DiEnCode != Def.MASK_DI)
				{
					if (verb) if (!print_m("\n...WARNING: DI Mask ERROR! Defaults Applied.")) return true; 
					Bin.Rg.DiEnCode = Def.MASK_DI;
				}
				if (Bin.Rg.DoEnCode != Def.MASK_DO)
				{
					if (verb) if (!print_m("\n...WARNING: DO Mask ERROR! Defaults Applied.")) return true; 
					Bin.Rg.DoEnCode = Def.MASK_DO; 
				}
				if (Bin.Rg.CfTransA != 1)
				{
					if (verb) if (!print_m("\n...WARNING: Cf Trans A ERROR! Defaults Applied.")) return true; 
					Bin.Rg.CfTransA = 1; 
				}
				if (Bin.Rg.CfTransU != 1)
				{ 
					if (verb) if (!print_m("\n...WARNING: Cf Trans V ERROR! Defaults Applied.")) return true; 
					Bin.Rg.CfTransU = 1; 
				}
			}

			//Enable//
			En.DoCnt = 0; 
			En.DiCnt = 0;
			En.AiCnt = 0;
			// The ADC limits are forced to 0x7FFF and 0x8000 whatever the header says.
			// process_data divides by their unsigned sum, which is then always 65535.
			if (Bin.Rg.AdcMax != Def.CODE_AI_MAX)
			{
				if (verb) if (!print_m("\n...WARNING: AI Max Code ERROR! Defaults Applied.")) return true;
				Bin.Rg.AdcMax = Def.CODE_AI_MAX;
			}
			if (Bin.Rg.AdcMin != Def.CODE_AI_MIN)
			{
				if (verb) if (!print_m("\n...WARNING: AI Min Code ERROR! Defaults Applied.")) return true;
				Bin.Rg.AdcMin = Def.CODE_AI_MIN;
			}
			// Recomputed here because the TxtErr path may have changed the masks since process_txt
			// ran.
			for (int i = 0; i < Def.CH_CNT_MAX; i++)
			{
				En.Ai[i] = bit_set(Bin.Rg.AiEnCode, i);
				En.Di[i] = bit_set(Bin.Rg.DiEnCode, i);
				En.Do[i] = bit_set(Bin.Rg.DoEnCode, i);
				if (En.Ai[i]) En.AiCnt++;
				if (En.Di[i]) En.DiCnt++;
				if (En.Do[i]) En.DoCnt++;
			}

			if (verb)
			{
				//Print Data
				/******************************************************************/
				MessStr = "\n   File Size (byte).....: " + fs.Length.ToString();
				MessStr += "\n   Header Type..........: " + Bin.Rg.HeaderType.ToString();
				MessStr += "\n   OSC Start Byte.......: " + Bin.Rg.OscStart.ToString();
				MessStr += "\n   DEV Unic ID..........: "; print_bytes_hex(Bin.Rg.DevIdNm, 0, Bin.Rg.DevIdNm.Length, ref MessStr, 0);
				MessStr += "\n   Date (Y.M.D).........: " + Bin.Rg.DateYear.ToString() + "." + Bin.Rg.DateMonth.ToString() + "." + Bin.Rg.DateDay.ToString();
				MessStr += "\n   Time (H.M.S).........: " + Bin.Rg.TimeHour.ToString() + "." + Bin.Rg.TimeMinute.ToString() + "." + Bin.Rg.TimeSecond.ToString();
				MessStr += "\n   OSC Type.............: " + Bin.Rg.OscType.ToString() + Bin.Rg.OscTypeTxt;
				MessStr += "\n   OSC Length (byte)....: " + Bin.Rg.OscLenByte.ToString();
				MessStr += "\n   OSC Syncro Error (us): " + Bin.Rg.SyncErr.ToString();
				MessStr += "\n   Cf.Trans.A...........: " + Bin.Rg.CfTransA.ToString();
				MessStr += "\n   Cf.Trans.U...........: " + Bin.Rg.CfTransU.ToString();
				MessStr += "\n   Max Scale Aa.........: " + wrreal(Bin.Rg.MaxFloatAi[0], false, 4);
				MessStr += "\n   Min Scale Aa.........: " + wrreal(Bin.Rg.MinFloatAi[0], false, 4);
				MessStr += "\n   Max Scale Ab.........: " + wrreal(Bin.Rg.MaxFloatAi[2], false, 4);
				MessStr += "\n   Min Scale Ab.........: " + wrreal(Bin.Rg.MinFloatAi[2], false, 4);
				MessStr += "\n   Max Scale Ac.........: " + wrreal(Bin.Rg.MaxFloatAi[4], false, 4);
				MessStr += "\n   Min Scale Ac.........: " + wrreal(Bin.Rg.MinFloatAi[4], false, 4);
				MessStr += "\n   Max Scale An.........: " + wrreal(Bin.Rg.MaxFloatAi[6], false, 4);
				MessStr += "\n   Min Scale An.........: " + wrreal(Bin.Rg.MinFloatAi[6], false, 4);
				MessStr += "\n   Max Scale Ua.........: " + wrreal(Bin.Rg.MaxFloatAi[1], false, 4);
				MessStr += "\n   Min Scale Ua.........: " + wrreal(Bin.Rg.MinFloatAi[1], false, 4);
				MessStr += "\n   Max Scale Ub.........: " + wrreal(Bin.Rg.MaxFloatAi[3], false, 4);
				MessStr += "\n   Min Scale Ub.........: " + wrreal(Bin.Rg.MinFloatAi[3], false, 4);
				MessStr += "\n   Max Scale Uc.........: " + wrreal(Bin.Rg.MaxFloatAi[5], false, 4);
				MessStr += "\n   Min Scale Uc.........: " + wrreal(Bin.Rg.MinFloatAi[5], false, 4);
				MessStr += "\n   Offset A.............: " + wrreal(Bin.Rg.OffsetFloatA, false, 4);
				MessStr += "\n   Offset U.............: " + wrreal(Bin.Rg.OffsetFloatU, false, 4);
				// Each limit prints in hex and as a signed 16-bit number, for example 7FFFh
				// (32767) and 8000h (-32768).
				MessStr += "\n   Max ADC Code.........: " + wrhex(Bin.Rg.AdcMax, 4) + " (" + ((Int16)Bin.Rg.AdcMax).ToString() + ")";
				MessStr += "\n   Min ADC Code.........: " + wrhex(Bin.Rg.AdcMin, 4) + " (" + ((Int16)Bin.Rg.AdcMin).ToString() + ")";
				MessStr += "\n   AI Mask..............: " + wrbin(Bin.Rg.AiEnCode, (byte)Def.CH_CNT_MAX);
				MessStr += "\n   DI Mask..............: " + wrbin(Bin.Rg.DiEnCode, (byte)Def.CH_CNT_MAX);
				MessStr += "\n   DO Mask..............: " + wrbin(Bin.Rg.DoEnCode, (byte)Def.CH_CNT_MAX);
				MessStr += "\n   Comment Length.......: " + Bin.Rg.CommentLen.ToString();
				MessStr += "\n   Comment..............: " + Bin.Rg.Comment;
				for (int i = 0; i < Def.CH_CNT_MAX; i++)
				{ if (En.Ai[i]) MessStr += "\n   AI#" + wrdec((uint)(i + 1), 8) + " Name...........: " + Bin.Rg.AiName[i]; }
				for (int i = 0; i < Def.CH_CNT_MAX; i++)
				{ if (En.Di[i]) MessStr += "\n   DI#" + wrdec((uint)(i + 1), 8) + " Name...........: " + Bin.Rg.DiName[i]; }
				for (int i = 0; i < Def.CH_CNT_MAX; i++)
				{ if (En.Do[i]) MessStr += "\n   DO#" + wrdec((uint)(i + 1), 8) + " Name...........: " + Bin.Rg.DoName[i]; }
				MessStr += "\n   Ai,Di,Do Num.........: " + En.AiCnt.ToString() + "," + En.DiCnt.ToString() + "," + En.DoCnt.ToString();
				if (!print_m(MessStr)) return true;
			}

			//Date Time//
			try
			{
				// The header time has whole seconds only. ToBinary of this unspecified-kind value
				// equals its tick count, which process_data shifts by adding ticks (10,000,000 per
				// second).
				Bin.DtTm = new DateTime(Bin.Rg.DateYear, Bin.Rg.DateMonth, Bin.Rg.DateDay,
					Bin.Rg.TimeHour, Bin.Rg.TimeMinute, Bin.Rg.TimeSecond);
				Bin.DtTmBin = Bin.DtTm.ToBinary();
			}
			catch (Exception ex)
			{
				ex.GetBaseException();
				ErrStr = "Date Time Format Error!";
				ErrCode = 7;
				return false;
			}

			if (verb)
			{
				//Print Date+Time
				MessStr = "";
				MessStr += "\n   OSC Date Time........: " + Bin.DtTm.ToString("yyyy-MM-dd HH:mm:ss");
				MessStr += "\n   OSC Date Time Bin....: " + Bin.DtTmBin.ToString();
				if (!print_m(MessStr)) return true;
			}

			//Find First Related OSC DATA Entry//
			/******************************************************************/
			adr = Bin.Rg.OscStart; //File Seek Offset Adr//
			// A candidate address is accepted only if it holds a record-type word, a type word
			// also sits one record length later, and another one record length after that.
			// Otherwise the search moves 2 bytes on. After 51 failed candidates (offsets 512 to
			// 612) it fails with code 8. Offsets in Bin.Dt equal file offsets only if the header
			// read began at the start of the file.
			dt = adr;
			cnt = 0;
			while (true)
			{
				if (cnt > 50) { ErrStr = "Data Beginning was not Found!"; ErrCode = 8; return false; }
				wrd = pack_bytes_to_word16(Bin.Dt[adr], Bin.Dt[adr + 1]);
				if ((wrd != Bin.REC_ADE) && (wrd != Bin.REC_DI) && (wrd != Bin.REC_IRIG))
				{
					//First Data Word is corrupted! Read Next//
					adr += 2; 
					cnt++;
				}
				else
				{
					//First Data Word is possible alignment byte! Read to the SYNC word//
					dt = adr + ((uint)(wrd >> 8 & 0x0FF) * 2);
					wrd = pack_bytes_to_word16(Bin.Dt[dt], Bin.Dt[dt + 1]);
					if ((wrd != Bin.REC_ADE) && (wrd != Bin.REC_DI) && (wrd != Bin.REC_IRIG))
					{
						//First Data Word is corrupted! Read Next//
						adr += 2; 
						cnt++;
					}
					else
					{
						dt += ((uint)(wrd >> 8 & 0x0FF) * 2);
						wrd = pack_bytes_to_word16(Bin.Dt[dt], Bin.Dt[dt + 1]);
						if ((wrd == Bin.REC_ADE) || (wrd == Bin.REC_DI) || (wrd == Bin.REC_IRIG)) 
							break; //Found Uncorrupted Address//
						else
						{
							//First Data Word is corrupted! Read Next//
							adr += 2; 
							cnt++;
						}
					}
				}
			}

			//Success//
			Bin.FirstDataAdr = adr; //File Seek Offset Adr//
			if (verb) if (!print_m("\n   First Data Entry.....: " + Bin.FirstDataAdr.ToString())) return true;
			// Set last, after the verbose print, so a refusal from print_m leaves the header
			// marked as not ready.
			Bin.FileOk = true;

			//Exit - Skip//
			return true;
		}

		/// <summary>
		/// Process Sync
		/// </summary>
		/******************************************************************/
		private static bool c_sync(byte[] data, bool fpass, ref bool waitforsync, ref bool syncon)
		{
			// Decodes bytes 2 to 7 of a DI record. The first 28 bits (bytes 2 to 4 and the top
			// nibble of byte 5) form sec, and the last 20 bits form the microseconds. For example,
			// bytes 00 00 00 10 00 7D give sec 1 and 125 microseconds. On the first pass both
			// values are stored.
			uint intdata, sec;

			intdata = data[2]; intdata = (intdata << 8) + data[3]; intdata = (intdata << 8) + data[4];
			sec = ((intdata << 4) + (uint)((data[5] >> 4) & 0x0F));
			//Mksec
			intdata = (uint)(data[5] & 0x0F); intdata = (intdata << 8) + data[6]; intdata = (intdata << 8) + data[7];
			if (fpass)
			{ CmTrade.Rg.Mksec = (intdata); CmTrade.Rg.Sec = (sec); }

			// A sync is reported only on the record where sec becomes zero after being nonzero, or
			// is zero from the start. Later zero records give syncon false until a nonzero one
			// sets waitforsync again.
			if (sec == 0)
			{
				if (waitforsync)
				{
					syncon = true; waitforsync = false;
					CmTrade.Rg.Mksec = intdata; CmTrade.Rg.Sec = (sec);
				}
				else syncon = false;
			}
			else { waitforsync = true; syncon = false; }
			// Always returns true, and process_data ignores the result.
			return true;
		}

		/// <summary>
		/// Process IRIG
		/// </summary>
		/******************************************************************/
		public static bool irig_data_convert(ushort statyear, ushort dayhour, ushort minsec)
		{
			// Decodes BCD fields: units come from the low four bits and tens from higher bits.
			// Seconds use bits 5 to 7 (10, 20, 40) and skip bit 4. Hours use bits 4 and 5 (10,
			// 20). Day of year starts at bit 6 of dayhour, with weights up to 200. The two-digit
			// year is added to 2000, so a year byte of 0x24 adds 24.
			uint dt;
			System.DateTime calc;
			Calendar calendar = CultureInfo.InvariantCulture.Calendar;

			// Both flags start false, so every false return leaves them false.
			Shrd.Irig.DataValid = false;
			Shrd.Irig.SourceGps = false;

			//SEC//
			dt = (uint)(minsec & 0xF); if (bit_set(minsec, 5)) dt += 10;
			if (bit_set(minsec, 6)) dt += 20; if (bit_set(minsec, 7)) dt += 40;
			Shrd.Irig.Sec = (byte)dt;
			//MIN//
			minsec = (ushort)((minsec >> 8) & 0x00FF);
			dt = (uint)(minsec & 0xF); if (bit_set(minsec, 5)) dt += 10;
			if (bit_set(minsec, 6)) dt += 20; if (bit_set(minsec, 7)) dt += 40;
			Shrd.Irig.Min = (byte)dt;
			//HOUR//
			dt = (uint)(dayhour & 0xF); if (bit_set(dayhour, 4)) dt += 10;
			if (bit_set(dayhour, 5)) dt += 20;
			Shrd.Irig.Hour = (byte)dt;
			//DAY//
			dayhour = (ushort)((dayhour >> 6) & 0x03FF);
			dt = (uint)(dayhour & 0xF); if (bit_set(dayhour, 4)) dt += 10;
			if (bit_set(dayhour, 5)) dt += 20; if (bit_set(dayhour, 6)) dt += 40; if (bit_set(dayhour, 7)) dt += 80;
			if (bit_set(dayhour, 8)) dt += 100; if (bit_set(dayhour, 9)) dt += 200;
			Shrd.Irig.DayOfYear = dt;
			//YEAR//
			dt = (uint)(statyear & 0xF); if (bit_set(statyear, 4)) dt += 10;
			if (bit_set(statyear, 5)) dt += 20; if (bit_set(statyear, 6)) dt += 40; if (bit_set(statyear, 7)) dt += 80;
			Shrd.Irig.Year = 2000 + dt;

			//DayMontOfYear//
			if (Shrd.Irig.DayOfYear > 0)
			{
				try
				{
					// Day of year counts from 1: day 1 is the first of January and day 32 the
					// first of February. Day 0, or a date the calendar rejects, sets month, day
					// and weekday to 0 and returns false before the status is read.
					calc = new System.DateTime((int)Shrd.Irig.Year, 1, 1, new System.Globalization.GregorianCalendar());
					calc = calendar.AddDays(calc, (int)(Shrd.Irig.DayOfYear - 1));
					Shrd.Irig.DayOfMonth = (byte)calendar.GetDayOfMonth(calc);
					Shrd.Irig.Month = (byte)calendar.GetMonth(calc);
					Shrd.Irig.DayOfWeek = (byte)calendar.GetDayOfWeek(calc);
				}
				catch (Exception ex)
				{
					ex.GetBaseException();
					Shrd.Irig.DayOfMonth = 0;
					Shrd.Irig.Month = 0;
					Shrd.Irig.DayOfWeek = 0;
					return false;
				}
			}
			else
			{
				Shrd.Irig.DayOfMonth = 0;
				Shrd.Irig.Month = 0;
				Shrd.Irig.DayOfWeek = 0;
				return false;
			}

			//Status//
			Shrd.Irig.Status = (byte)((statyear >> 8) & 0x00FF);
			// The record is valid only when the status byte, ignoring bit 2, equals 2, that is
			// 0x02 or 0x06. Bit 2 clear marks GPS as the source; bit 2 set is reported as CNT.
			if ((Shrd.Irig.Status & 0xFB) == 2) Shrd.Irig.DataValid = true;
			Shrd.Irig.SourceGps = !bit_set(Shrd.Irig.Status, 2);

			//Exit//
			return Shrd.Irig.DataValid;
		}

		/// <summary>
		/// Reads records from FirstDataAdr through the oscillogram and any additional headers,
		/// writing one DAT record per DI record when convert is true. It then derives the slice
		/// counts and start time and writes the CFG lines. Results are consistent only when data is
		/// Bin.Dt and fs is Bin.Fs, since type words and record bodies come from both.
		/// </summary>
		public static bool process_data(byte[] data, FileStream fs, bool convert, bool verb,
			DlPrint print_m)
		{
			//Var//
			bool fsync = true;
			int recLen = 0;
			// Bytes left in the first oscillogram after any skipped lead-in. For example,
			// OscLenByte 96000 with FirstDataAdr 516 gives 95996.
			int bytesLeft = (int)(Bin.Rg.OscLenByte - (Bin.FirstDataAdr - Bin.HD_LEN));
			int bef = 0, syncSlice = 0;
			int cnt = 0, diRecs = 0;
			int written = 0;
			int aiRecs = 0;
			// Only a DI record sets this, so each DI record produces exactly one output slice.
			bool accread = false;
			bool waitforsync = true;
			bool syncon = false;
			bool irigSync = false;
			int aiSinceDi = 0;
			int after = 0, irigRecs = 0, irigSlice = 0;
			bool irigGps = false;

			float scale;

			ushort wrd;
			uint dt;
			int cx, cc;

			if (!Bin.FileOk)
			{
				ErrStr = "Header Error Detected!";
				return false;
			}
			//Var//
			ushort tp;
			Bin.FileOk = false;
			// Only the 7 analog words are reset, to 0x8000, which is -32768 when read as signed.
			// Slices before the first analog record carry that code.
			for (int i = 0; i < Def.CH_CNT_AI; i++) CmTrade.Rg.Ai[i] = 0x00008000;
			fs.Seek(Bin.FirstDataAdr, SeekOrigin.Begin);
			while (bytesLeft > 0)
			{
				// The 2-byte type word is read through data but packed from Bin.Dt. A short read
				// ends the loop as end of file.
				if (fs.Read(data, 0, 2) != 2) break;
				wrd = pack_bytes_to_word16(Bin.Dt[0], Bin.Dt[1]);
				switch (wrd)
				{
					// Layout: the type word, six time bytes decoded by c_sync, the DO word at
					// bytes 8 and 9, and the DI word at bytes 10 and 11, all big-endian.
					case Bin.REC_DI: diRecs++; recLen = CmTrade.LEN_DI;
						//Read Rec
						Bin.Fs.Read(data, 2, recLen - 2);
						c_sync(data, fsync, ref waitforsync, ref syncon);
						CmTrade.Rg.Do = pack_bytes_to_word16(data[8], data[9]);
						CmTrade.Rg.Di = pack_bytes_to_word16(data[10], data[11]);
						accread = true;
						// aiSinceDi counts analog records since the last DI record. A DI record with no
						// analog record before it drives aiSinceDi below zero. That slice is then
						// written with every analog code reset to 0x8000.
						aiSinceDi--; if (aiSinceDi < 0) { aiSinceDi = 0; for (int i = 0; i < Def.CH_CNT_AI; i++) CmTrade.Rg.Ai[i] = 0x00008000; }
						// The first DI record fixes the start time that is used when the file has
						// no pre-trigger part.
						if (fsync) { fsync = false; CmTrade.StartSec = (int)CmTrade.Rg.Sec; CmTrade.StartMksec = (int)CmTrade.Rg.Mksec; }
						cnt++;
						// At a sync, bef is the number of slices before the sync slice and syncSlice is
						// the sync slice number.
						if ((syncon) && (recLen > 0))
						{ bef = cnt - 1; syncSlice = cnt; if (verb) if (!print_m("\n...SYNC Detected....: " + wrdec((uint)syncSlice, 32) + "."
							+ wrdec((uint)(syncSlice * 125), 32) + " us.")) return true; }
						// Recomputed on every DI record, so it ends as the number of slices from
						// the last sync, inclusive, to the end. With no sync, bef stays 0 and
						// after equals cnt.
						after = (cnt - bef);

						
						break;
					// Layout: year and status at bytes 8 and 9, day and hour at 10 and 11, minute
					// and second at 12 and 13. An invalid record leaves the switch through break,
					// but its length still counts against bytesLeft.
					case Bin.REC_IRIG: irigRecs++; recLen = CmTrade.LEN_IRIG;
						Bin.Fs.Read(data, 2, recLen - 2);
						//PPS//
						if (!irig_data_convert(pack_bytes_to_word16(data[8], data[9]), pack_bytes_to_word16(data[10], data[11]), 
							pack_bytes_to_word16(data[12], data[13]))) break;
						//Date Time//
						irigSlice = cnt;
						// irigSlice is the number of DI slices read before this valid IRIG record;
						// a later valid record overrides it. A date the DateTime constructor
						// rejects ends the whole conversion with code 7.
						try
						{
							Shrd.Irig.DtTm = new DateTime((int)Shrd.Irig.Year, Shrd.Irig.Month, Shrd.Irig.DayOfMonth,
								Shrd.Irig.Hour, Shrd.Irig.Min, Shrd.Irig.Sec);
							Shrd.Irig.DtTmBin = Shrd.Irig.DtTm.ToBinary();
						}
						catch (Exception ex)
						{
							ex.GetBaseException();
							ErrStr = "IRIG-B Date Time Format Error!";
							ErrCode = 7;
							return false;
						}							
						//Remember Irig Source//
						irigGps = Shrd.Irig.SourceGps;
						//Sync Indicator//
						irigSync = true;

						if (verb) if (!print_m("\n...GPS_SYNC Detected: " + wrdec((uint)cnt, 32) + "."
							+ wrdec((uint)(cnt * 125), 32)
							+ " us. (" + Shrd.Irig.DtTm.ToString("yyyy-MM-dd HH:mm:ss") + "  Valid: " + (Shrd.Irig.DataValid ? "Yes" : "NO!") + 
							" Source: " + (Shrd.Irig.SourceGps ? "GPS" : "CNT") + ")")) return true;
						break;
					// Bytes 2 to 9 are skipped. The seven analog words at bytes 10 to 23 stay in
					// Rg.Ai until a DI record writes them out.
					case Bin.REC_ADE: aiRecs++; recLen = CmTrade.LEN_AI;
						//ADE//
						Bin.Fs.Read(data, 2, recLen - 2);
						CmTrade.Rg.Ai[0] = pack_bytes_to_word16(data[10], data[11]);
						CmTrade.Rg.Ai[1] = pack_bytes_to_word16(data[12], data[13]);
						CmTrade.Rg.Ai[2] = pack_bytes_to_word16(data[14], data[15]);
						CmTrade.Rg.Ai[3] = pack_bytes_to_word16(data[16], data[17]);
						CmTrade.Rg.Ai[4] = pack_bytes_to_word16(data[18], data[19]);
						CmTrade.Rg.Ai[5] = pack_bytes_to_word16(data[20], data[21]);
						CmTrade.Rg.Ai[6] = pack_bytes_to_word16(data[22], data[23]);
						aiSinceDi++;
						break;
					default:
						// The reported position is the file offset of the unknown word. For
						// example, with FirstDataAdr 512, OscLenByte 96000 and bytesLeft 95000, it
						// is byte 1512.
						ErrStr = "Record Type Unknown! Jump from Byte #" + (Bin.Rg.OscLenByte - bytesLeft + Bin.HD_LEN).ToString() +
							". Unknown Record: " + wrhex(wrd, 4); ErrCode = 9; return false;
				}
				// bytesLeft falls by the length of each record read. A value below zero ends the
				// loop without reading another header.
				bytesLeft -= recLen;
				//Send Buffer//
				if (accread)
				{
					accread = false;
					// Rises once per DI record, just like cnt, so sample numbers run from 1 up to
					// the Total written in the CFG.
					written++;
					if (convert)
					{
						// Each binary data record holds a 4-byte sample number, then a 4-byte time
						// field, then one 2-byte word per enabled analog channel, then one or two
						// packed digital words. All fields are little-endian because the unpack
						// calls put the high byte at the higher index. Example: sample 1 is written
						// as 01 00 00 00.
						cx = 0;
						//Num, Time//
						unpack_bytes_to_word32((uint)written,
							ref CmTrade.Dt[3], ref CmTrade.Dt[2], ref CmTrade.Dt[1], ref CmTrade.Dt[0]);
						// The 4-byte time field is always written as zero.
						unpack_bytes_to_word32(0,
							ref CmTrade.Dt[7], ref CmTrade.Dt[6], ref CmTrade.Dt[5], ref CmTrade.Dt[4]);

						//Write ADE//
						for (int i = 0; i < Def.CH_CNT_AI; i++)
						{
							// cx counts the 16-bit words placed after the 8-byte prefix. Offset 8
							// + 2*cx takes the low byte and the next offset the high byte.
							if (En.Ai[i])
							{
								unpack_bytes_to_word16(CmTrade.Rg.Ai[i],
									ref CmTrade.Dt[8 + (cx * 2) + 1], ref CmTrade.Dt[8 + (cx * 2)]);
								cx++;
							}
						}
						//Write DI//
						dt = 0; cc = 0;
						//DI Read - 0 - Channel//
						for (int i = 0; i < Def.CH_CNT_MAX; i++)
						{
							// Enabled DI bits are packed first and enabled DO bits after them,
							// into consecutive bits of dt, with cc counting them. For example, DI
							// mask 0x0003 and DO mask 0x0F put DI 1 and 2 in bits 0 and 1 and DO 1
							// to 4 in bits 2 to 5, all in one word.
							if (En.Di[i]) { 
								if (bit_set(CmTrade.Rg.Di, i)) dt = bit_on(dt, cc); cc++; 
							}
						}
						//DO Read//
						for (int i = 0; i < Def.CH_CNT_DO; i++)
						{
							if (En.Do[i]) { 
								if (bit_set(CmTrade.Rg.Do, i)) dt = bit_on(dt, cc); cc++; 
							}
						}

						//DI Write - 1 - Channel//
						if (cc > 0)
						{
							unpack_bytes_to_word16((ushort)(dt & 0xFFFF),
								ref CmTrade.Dt[8 + (cx * 2) + 1], ref CmTrade.Dt[8 + (cx * 2)]);
							cx++;
						}
						//DI Write - 2 - Channel//
						if (cc > 16)
						{
							// More than 16 packed bits need a second word. All 16 DI plus 4 DO
							// give cc 20, with the DO bits in bits 0 to 3 of the second word, and
							// the record becomes 8 + 7*2 + 2*2 = 26 bytes.
							unpack_bytes_to_word16((ushort)((dt >> 16) & 0xFFFF),
								ref CmTrade.Dt[8 + (cx * 2) + 1], ref CmTrade.Dt[8 + (cx * 2)]);
							cx++;
						}

						//Write Data//
						CmTrade.FsDat.Write(CmTrade.Dt, 0, cx * 2 + 8);
					}
				}

				//Check Additional Header//
				if (bytesLeft == 0)
				{
					// Reached only when the records ended exactly on the oscillogram length. End
					// of file here is a normal finish; anything other than the header marker fails
					// with code 10.
					if (fs.Read(data, 0, 2) != 2) break; //EOF-Check
					tp = pack_bytes_to_word16(Bin.Dt[0], Bin.Dt[1]);
					if (tp != Bin.HD_MAGIC)
					{
						ErrStr = "Record Type Unknown (Additional Header)! ";
						ErrCode = 10;
						return false;
					}
					//OSC Length Exchange//
					if (verb) if (!print_m("\n...Additional Header Detected (" + (Bin.Rg.OscLenByte + Bin.HD_LEN).ToString() + ")!!!"))
							return true;
					// The rest of the header lands at index 0, so header offset k sits at index
					// k-2. The end marker at header offset 510 is checked at 508, and the length
					// field at 0x1E (30) is read from 28 to 31.
					if (fs.Read(data, 0, Bin.HD_LEN - 2) != (Bin.HD_LEN - 2))
					{
						ErrStr = "Error reading File! ";
						ErrCode = 11;
						return false;
					}
					tp = pack_bytes_to_word16(Bin.Dt[Bin.HD_LEN - 4], Bin.Dt[Bin.HD_LEN - 3]);
					if (tp != Bin.HD_MAGIC)
					{
						ErrStr = "Additional Header End was not found! ";
						ErrCode = 12;
						return false;
					}
					//OSC Length//
					Bin.Rg.OscLenByte = pack_bytes_to_word32(Bin.Dt[28], Bin.Dt[29], Bin.Dt[30], Bin.Dt[31]);
					if (verb) if (!print_m("\n   ADD OSC Length (byte): " + Bin.Rg.OscLenByte.ToString())) return true;
					// The new length counts from the end of this additional header, so no lead-in
					// is subtracted.
					bytesLeft = (int)Bin.Rg.OscLenByte;
				}
			}

			//Edit Before\after
			if (irigSync)
			{
				// A valid IRIG record takes priority over a DI sync: the pre-trigger part becomes
				// the slices before it, and the base time becomes the IRIG second. For example, an
				// IRIG record after 400 of 16000 slices gives Before 399 and After 15601. An
				// irigSlice of 0 is treated as 1, giving Before 0.
				if (irigSlice == 0) irigSlice = 1;
				bef = irigSlice - 1;
				after = cnt - bef;
				Shrd.Bin.DtTmBin = Shrd.Irig.DtTmBin;
			}

			CmTrade.RecNm.Total = (uint)cnt; CmTrade.RecNm.Before = (uint)bef; CmTrade.RecNm.After = (uint)after;
			// 125 microseconds per slice, so 16000 slices give 2,000,000 microseconds.
			CmTrade.OscInterval.Total = (uint)(cnt * 125); CmTrade.OscInterval.Before = (uint)(bef * 125); CmTrade.OscInterval.After = (uint)(after * 125);
			//Time//Detect time stamp
			if (CmTrade.OscInterval.Before != 0)
			{
				// The start time is the trigger time minus Before. For example, Before 2,500,125
				// microseconds gives StartSec -2 and StartMksec -500125, and the tick value moves
				// back 20,000,000 + 5,001,250 = 25,001,250 ticks.
				CmTrade.StartSec = -(int)CmTrade.OscInterval.Before / 1000000;
				CmTrade.StartMksec = -(int)CmTrade.OscInterval.Before % 1000000;
				Shrd.Bin.DtTmBin = Shrd.Bin.DtTmBin + ((long)CmTrade.StartSec * 10000000) + ((long)CmTrade.StartMksec * 10);
				// Adding 1000000 turns the negative remainder positive, so -500125 becomes 499875,
				// the microseconds past the whole second of the new start. The modulo maps an
				// exact whole-second shift (remainder 0) to 0 rather than 1000000.
				CmTrade.StartMksec = (1000000 + CmTrade.StartMksec) % 1000000;
			}
			else
				if (Shrd.Bin.Rg.OscType != (byte)OscTypes.NONE) //Don't rerecord datetime in non-sub data files!//
				{ Shrd.Bin.DtTmBin = Shrd.Bin.DtTmBin + ((long)CmTrade.StartSec * 10000000); }
			// With no pre-trigger part, a synced file's time moves forward by the first record's
			// sec value while StartMksec keeps that record's microseconds. DtTm is rebuilt from
			// the final tick value for the CFG.
			Shrd.Bin.DtTm = DateTime.FromBinary(Shrd.Bin.DtTmBin);
			//Print Time, Data Count, etc...
			if (verb)
			{
				MessStr = "";
				MessStr += "\n   Slices,Interval Total..........: " + wrdec(CmTrade.RecNm.Total, 32) + "," + wrdec(CmTrade.OscInterval.Total, 32) + " us.";
				MessStr += "\n   Slices,Interval Before SYNC....: " + wrdec(CmTrade.RecNm.Before, 32) + "," + wrdec(CmTrade.OscInterval.Before, 32) + " us.";
				MessStr += "\n   Slices,Interval After SYNC.....: " + wrdec(CmTrade.RecNm.After, 32) + "," + wrdec(CmTrade.OscInterval.After, 32) + " us.";
				MessStr += "\n   Last SYNC Slice,Time...........: " + wrdec((uint)syncSlice, 32) + "," + wrdec((uint)(syncSlice * 125), 32) + " us.";
				MessStr += "\n   Last GPS_SYNC Slice,Time.......: " + wrdec((uint)irigSlice, 32) + "," + wrdec((uint)(irigSlice * 125), 32) + " us.";
				MessStr += "\n   IRIG SYNC Event Applied........: " + (irigSync ? "Yes." : "--");
				MessStr += "\n   Osc Start Time (S.U)...........: " + Shrd.CmTrade.StartSec.ToString() + "." + Shrd.CmTrade.StartMksec.ToString();
				MessStr += "\n   Actual Start Time..............: " + Bin.DtTm.ToString("yyyy-MM-dd HH:mm:ss") + "." + (Shrd.CmTrade.StartMksec / 1000).ToString();
				MessStr += "\n   Actual Slices Written..........: " + written.ToString();
				MessStr += "\n   AI,DIDO,IRIG Records Registered: " + aiRecs.ToString() + ", " + diRecs.ToString() + ", " + irigRecs.ToString();
				if (!print_m(MessStr)) return true;
			}

			//Prepare Comtrade Header + Write//
			/******************************************************************/
			if (convert)
			{
				MessStr = "";
				//Station Comm,Dev,Time//
				if (Bin.Rg.Comment.Length > 64) Bin.Rg.Comment = Bin.Rg.Comment.Remove(64, Bin.Rg.Comment.Length - 64); 
				Bin.Rg.Comment = Bin.Rg.Comment.Replace(',', ' ');
				if (irigSync)
				{ Bin.Rg.OscTypeTxt = "(v." + ProcVer.ToString() + "." + ProcRel.ToString() + " p:" + (irigGps ? "GPS" : "CNT") + ")."; }
				else
				{ Bin.Rg.OscTypeTxt = "(v." + ProcVer.ToString() + "." + ProcRel.ToString() + " s:" + Bin.Rg.OscTypeTxt + ")."; }
				if (Bin.Rg.OscTypeTxt.Length > 64) Bin.Rg.OscTypeTxt = Bin.Rg.OscTypeTxt.Remove(64, Bin.Rg.OscTypeTxt.Length - 64); 
				MessStr += Bin.Rg.Comment + "," + Bin.Rg.OscTypeTxt + ",1999\r\n";
				// The channel count line follows, for example 27,7A,20D for the default masks of 7
				// AI, 16 DI and 4 DO.
				CmTrade.FsCfg.Write(MessStr);
				//HEADER CfgData//
				CmTrade.FsCfg.Write((En.AiCnt + En.DiCnt + En.DoCnt).ToString() + "," + En.AiCnt.ToString() + "A," + (En.DiCnt + En.DoCnt).ToString() + "D\r\n");
				//AI//
				cc = 0;
				for (int i = 0; i < Def.CH_CNT_AI; i++)
				{
					if (En.Ai[i])
					{
						cc++;
						// Since process_header forces the ADC limits, the divisor is 32767 + 32768
						// = 65535. For example, max 100 and min -100 give 200/65535, about
						// 3.05180E-003 per code.
						scale = (Math.Abs(Bin.Rg.MaxFloatAi[i]) + Math.Abs(Bin.Rg.MinFloatAi[i])) / (Bin.Rg.AdcMax + Bin.Rg.AdcMin);
						// The code limits are written as signed 16-bit values, -32768 and 32767.
						// CfTransA (CfTransU for V channels) is written as the primary ratio with
						// secondary 1, and S marks secondary values.
						MessStr = cc.ToString() + "," + Bin.Rg.AiName[i] + ",,," + (Bin.Rg.A[i] ? "A" : "V") + "," + wrrealE(scale, 5) +
							"," + wrrealE(Bin.Rg.A[i] ? Bin.Rg.OffsetFloatA : Bin.Rg.OffsetFloatU, 5) + ",0.0," + ((Int16)Bin.Rg.AdcMin).ToString() + "," +
							((Int16)Bin.Rg.AdcMax).ToString() + "," + (Bin.Rg.A[i] ? Bin.Rg.CfTransA : Bin.Rg.CfTransU).ToString() + ",1,S\r\n";
						CmTrade.FsCfg.Write(MessStr);
					}
				}
				//DI//
				cc = 0;
				for (int i = 0; i < Def.CH_CNT_MAX; i++)
				{
					if (En.Di[i])
					{
						cc++;
						// Digital lines are numbered from 1, and the DO lines continue the same
						// count after the DI lines, matching the bit order in the DAT records.
						CmTrade.FsCfg.Write(cc.ToString() + "," + Bin.Rg.DiName[i] + ",,,,,\r\n");
					}
				}
				//DO//
				for (int i = 0; i < Def.CH_CNT_DO; i++)
				{
					if (En.Do[i]) { cc++; CmTrade.FsCfg.Write(cc.ToString() + "," + Bin.Rg.DoName[i] + ",,,,,\r\n"); }
				}
				//HEADER FREQUENCIES//
				CmTrade.FsCfg.Write("50\r\n");
				//HEADER NRATES//
				CmTrade.FsCfg.Write("1\r\n");
				// Sample rate of 8000 per second (one slice per 125 microseconds), followed by the
				// last sample number, which equals the number of slices written.
				CmTrade.FsCfg.Write("8000," + CmTrade.RecNm.Total.ToString() + "\r\n");
				//HEADER DateTime//
				//dd/mm/yyyy,hh:mm:ss.xxxxxx 	 *REC_TIMESTAMP*
				//16/08/1999,18:30:00.000000
				MessStr = (Bin.DtTm.Day).ToString() + "/" + Bin.DtTm.Month.ToString() + "/" + Bin.DtTm.Year.ToString() +
					"," + Bin.DtTm.ToString("HH:mm:ss") + "." + (CmTrade.StartMksec).ToString("d6") + "\r\n";
				// Day and month are not zero-padded. The seconds come from DtTm, and the six
				// fraction digits are StartMksec.
				CmTrade.FsCfg.Write(MessStr);
				//HEADER FTIMESTAMP//
				CmTrade.FsCfg.Write("0/0/0,0:0:0.0\r\n");
				//HEADER FormatData//
				CmTrade.FsCfg.Write("BINARY\r\n");
				//HEADER timemult//
				CmTrade.FsCfg.Write("1\r\n");
			}

			//Success//
			Bin.FileOk = true;
			// FileOk returns to true only here, so any earlier return leaves it false.
			return true;
		}

		/// <summary>
		/// Bin to COMTRADE convert Process END
		/// </summary>
		///********************************************************************/
	}
}
