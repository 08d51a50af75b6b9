/*
 * Decodes captured SPI traffic for this device family and holds static register-map tables for the
 * 2947 part. ProcessSPIData walks the frames in order, checks each command's PEC, and splits the
 * frames into data commands (bits 1 and 2 of the first byte both set) and 16-bit commands. When
 * publishData is true, valid data-command reads go into the register dictionary through
 * SortIntoDictionary, and valid read-command results become FastSSHTSet entries. Errors are
 * published whatever publishData is. The Mem2947 tables are keyed by register address, with page 1
 * at 0x100 plus the offset, which matches the page bit the DCMD path adds when GetDictPage is
 * true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;
using Utils = OBDEREN.Common.Utils;


namespace OBDEREN.MixedSignalDevices
{
	public partial class OBDEREN2947_8_9 : DeviceBase, IMemDerivate, IAsyncDeviceAccess, IDeviceAccess
	{
		public static readonly byte[] EserPossibleAddr = { 0b0101_1100, 0b0101_1101, 0b0101_1110, 0b0110_0100, 0b0110_0101, 0b0110_0110 };
		private static readonly char[] Comma = {','};

		/// <summary>
		/// Public, mutable and static, so a change here affects every instance at once.
		/// </summary>
		public static double OBDEREN2947NominalSenseResistor = 0.0003;

		private static readonly Utils.NumericExtensions.IEEEFloatDef f24def = new Utils.NumericExtensions.IEEEFloatDef
			(7, 16);

		/// <summary>
		/// Frames are handled strictly in array order and none are held between frames, so a
		/// failure only drops the frame it occurs in. With publishData false the method still
		/// validates and reports errors, but no register values or FastSSHTSet entries are stored.
		/// </summary>
		public void ProcessSPIData(MessagePublisher.SpiData[] data, bool publishData = false)
		{
			int ctr = 0;

			foreach (MessagePublisher.SpiData spiData in data)
			{
				ctr++;
				// The counter includes skipped and failed frames, so progress is reported on every
				// 1000th frame seen, not every 1000th valid one.
				if (ctr % 1000 == 0)
				{
					PublishMessage(MsgType.Info, "{0} messages parsed", ctr);
				}

				// Frames whose MISO side is shorter than 4 bytes are dropped before any command
				// bytes are read. They still count toward the totals.
				if (spiData.miso.Length < 4)
				{
					if (publishData) PublishMessage("RAW", $"{spiData},skip dummy");
					continue;
				}

				// The first four MOSI bytes are always the two command bytes followed by their two
				// PEC bytes.
				byte cmdMsb = spiData.mosi[0];
				byte cmdLsb = spiData.mosi[1];
				byte cmdPecMsb = spiData.mosi[2];
				byte cmdPecLsb = spiData.mosi[3];

				// Take(4).ToArray() makes a copy, so the captured MOSI buffer is left untouched.
				// The comparison below expects the helper to leave the computed PEC in bytes 2 and
				// 3 of that copy.
				var pecData = spiData.mosi.Take(4).ToArray();
				Utils.CRCCalculators.AddCANCRC15(pecData, dataStart: 2);
				bool pectOk = cmdPecMsb == pecData[2] && cmdPecLsb == pecData[3];

				bool mpu = cmdMsb.IsBitSet(7);
				bool pecError;

				// The test needs bits 1 and 2 both set: a first byte of 0x06 or 0x86 takes this
				// branch, while 0x02 or 0x04 falls through to the 16-bit command path.
				if ((cmdMsb & 6) == 6)
				{
					//DCMD

					if (publishData) PublishMessage("DCMD", spiData);

					// The mode byte sits at MOSI index 4, so a 4-byte frame cannot be decoded as a
					// data command and is reported as an error.
					if (spiData.mosi.Length < 5)
					{
						PublishMessage(MsgType.Error, "DCMD frame too short, no mode byte");
						PublishMessage("DCMD", spiData);
						continue;
					}

					byte dcmdModeByte = spiData.mosi[4];

					// Packs mode-byte bits 0-1 into result bits 0-1 and bits 3-4 into result bits
					// 2-3, so the value ranges 0-15. Bits 2 and 5 are skipped because they carry
					// the check below. Example: 0x45 gives ((0x22 & 12) | 1) = 1.
					int tcaps = ((dcmdModeByte >> 1) & 12) | (dcmdModeByte & 3);
					// Builds the expected check bits: bit 2 = bit1 XOR bit0 and bit 5 = bit4 XOR
					// bit3 of the mode byte. For 0x45 that is bit 2 = 0^1 = 1 and bit 5 = 0^0 = 0,
					// giving 4.
					int tcapsv = ((dcmdModeByte << 1) ^ (dcmdModeByte << 2)) & 36;

					// For 0x45 the byte's own bits 2 and 5 are 0x45 & 36 = 4, which equals the
					// expected 4, so the check passes. 0x41 would give 0 against 4 and fail.
					bool tcapsChkOk = (dcmdModeByte & 36) == tcapsv;

					// Only the top two bits select the direction: 01 counts as write-equal only,
					// 10 as both read and write, and 00 or 11 as neither, which later makes isRead
					// false.
					int rrrr = dcmdModeByte & 192;

					bool equalRead;
					bool equalWrite;
					switch (rrrr)
					{
						case 0b01_000000:
							equalRead = false;
							equalWrite = true;
							break;
						case 0b10_000000:
							equalRead = true;
							equalWrite = true;
							break;
						default:
							equalRead = false;
							equalWrite = false;
							break;
					}

					int startaddr = cmdLsb;

					// for readings..
					int rSize = tcaps + 1;
					// Each item is rSize data bytes plus 2 PEC bytes after the 5-byte header.
					// Example: rSize 2 with a 17-byte frame gives rLen = 12/4 = 3, rCont = 6 and
					// rMosiLen = 17, so the length check passes. An 18-byte frame still gives rLen
					// 3 but fails the check.
					int rLen = (spiData.mosi.Length - 5) / (rSize + 2);
					int rCont = rLen * rSize;
					int rMosiLen = rLen * (rSize + 2) + 5;
					// A length mismatch is only reported in the message. It does not take part in
					// isRead, so it never blocks sorting by itself.
					bool mosiLenCheck = rMosiLen == spiData.mosi.Length;

					// Treated as a read only when the direction bits are 01 or 10, the command PEC
					// matches and the mode-byte check bits agree.
					var isRead = equalWrite && pectOk && tcapsChkOk;

					// Pattern 10 decodes the device's MISO reply, otherwise the host's MOSI bytes
					// are decoded. pecError reflects only this payload decode, separate from the
					// command PEC in pectOk.
					var returnPayload = DecodePayload2949((byte)rSize, equalRead ? spiData.miso : spiData.mosi, out pecError);

					// Frames failing any isRead condition are always reported at Error level.
					// Passing frames are reported at Debug only when publishData is set. Each
					// field shows OK or the offending value.
					if (publishData || !isRead)
					{
						PublishMessage(isRead ? MsgType.Debug : MsgType.Error, "DCMD,DPEC {0},RW {1},PECC {2},RAWLEN {3},{4}",
							pectOk ? "OK" : $"ERR {pecData.Skip(2).ToArray().ByteArrayToHex()}",
							equalWrite ? "OK" : $"ERR {rrrr:X}",
							tcapsChkOk ? "OK" : $"ERR {tcapsv:X}!={dcmdModeByte & 0b00100100:X}",
							mosiLenCheck ? "OK" : $"ERR {rMosiLen:X}!={spiData.mosi.Length:X}",
							spiData);
					}

					// The checks run in a fixed order: short payload, then data PEC, then the
					// isRead conditions. Only the first failing one is reported.
					if (returnPayload.Length < rCont)
					{
						// tRegDevice is used as an enum type so the start register is named when
						// known. Otherwise it is shown in hex, e.g. 7 becomes "0x7". Here the page
						// bit has not been added yet.
						var target = Enum.IsDefined(tRegDevice, startaddr)
							? Enum.ToObject(this.tRegDevice, startaddr)
							: "0x" + startaddr.ToString("X");

						PublishMessage(MsgType.Error, "Couldn't read specified number of bytes starting at " + target
													 + " expected " + rCont + " bytes got " + returnPayload.Length + " bytes");
						PublishMessage("DCMD", spiData);
					}
					else if (pecError)
					{
						PublishMessage(MsgType.Error, "Won't sort read data to dictionary due to data PEC error!");
						PublishMessage("DCMD", spiData);
					}
					else if (isRead)
					{
						// Setting bit 8 moves the address into the page 1 key range of the
						// register tables, e.g. start register 0x80 becomes 0x180. This only
						// affects the address passed to the dictionary.
						if (GetDictPage) startaddr |= 1 << 8;

						// A fully valid read is stored only when publishData is true. Otherwise
						// this branch does nothing.
						if (publishData)
						{
							SortIntoDictionary(returnPayload, startaddr, equalRead);
						}
					}
					else
					{
						PublishMessage(MsgType.Error, "Won't sort read data to dictionary due to other error!");
						PublishMessage("DCMD", spiData);
					}
				}
				else
				{
					//16 Bit Commands, mostly 68xx

					int cmdWord = (cmdMsb << 8) | cmdLsb;

					bool bSd;
					// Commands recognised here are checked before read commands, so a word
					// matching both is treated only as this kind.
					var adCmdEnum = GetAdCmd((ushort)cmdWord, out bSd);

					// These commands carry no read data to decode. They are at most published, and
					// the loop moves on to the next frame.
					if (adCmdEnum != CmdCode68xx.None68xx)
					{
						if (publishData) PublishMessage(adCmdEnum, spiData);
						continue;
					}

					var code = GetRdCmd((ushort)cmdWord, out bSd);
					if (publishData) PublishMessage(code, spiData);

					// Words that IsValidRdCmds rejects are always reported as unknown commands,
					// even when publishData is false.
					if (IsValidRdCmds(code))
					{
						// Read-command data is always taken from the MISO side, i.e. the device's
						// response.
						var txPayload = DecodePayload68xxRdCmd(spiData.miso, code, true, false, out pecError);

						if (pecError)
						{
							PublishMessage(MsgType.Error, "Won't sort read data to dictionary due to data PEC error!");
							PublishMessage(code, spiData);
						}
						else if (publishData)
						{
							// The set captures the current dictionary values of registers 0xF5 and
							// 0x1DF, so their meaning depends on earlier frames having filled
							// them. The timestamp is LastAdcvTimestamp only when
							// GetDictFastSSHTEnabled is true, otherwise the wall-clock time of
							// parsing.
							FastSSHTSet thisSet = new FastSSHTSet(txPayload, (Mem2949.FACTRL)GetDictReg(0xF5), (Mem2949.ADCCONF)GetDictReg(0x1DF), GetDictFastSSHTEnabled ? LastAdcvTimestamp : DateTime.Now);
							FastSSHTList.Add(thisSet);
							PublishMessage(typeof(FastSSHTSet), thisSet);
						}
					}
					else
					{
						PublishMessage(MsgType.Error, "unknown command");
						PublishMessage( code, spiData);
					}
				}
			}
			// The final count includes every frame, skipped and failed ones too.
			PublishMessage(MsgType.Info, "{0} messages parsed, done!", ctr);
		}

		/// <summary>
		/// Sends the payload's raw bytes through _ICom.Cmd_WriteAndRead and returns its tagged
		/// result unchanged.
		/// </summary>
		private TaggedObject Rx(PayloadSet b)
		{
			return _ICom.Cmd_WriteAndRead(b.rawData);
		}

		public static partial class Mem2947
		{
			/// <summary>
			/// Its keys are exactly the seven atoms whose AtomUnit entry is °C, each mapped to 5.5.
			/// </summary>
			public static readonly Dictionary<int, double> AtomOffset = new Dictionary<int, double>
			{
				{0x54, 5.5},
				{0x56, 5.5},
				{0x19C, 5.5},
				{0x19E, 5.5},
				{0x194, 5.5},
				{0x196, 5.5},
				{0xA2, 5.5}
			};

			/// <summary>
			/// Every type listed here has an eight-entry text array in BitMasksDescriptions,
			/// indexed by bit number 0-7.
			/// </summary>
			public static readonly Dictionary<int, Type> BitMasks = new Dictionary<int, Type>
			{
				{0x67, typeof (GPIOSTATCL)},
				{0x80, typeof (STATUS)},
				{0x81, typeof (STATVT)},
				{0x82, typeof (STATIP)},
				{0x83, typeof (STATC)},
				{0x84, typeof (STATE)},
				{0x85, typeof (STATCEOF)},
				{0x86, typeof (STATTB)},
				{0x87, typeof (STATVDVCC)},
				{0x88, typeof (STATUSM)},
				{0x89, typeof (STATVTM)},
				{0x8A, typeof (STATIPM)},
				{0x8B, typeof (STATCM)},
				{0x8C, typeof (STATEM)},
				{0x8D, typeof (STATCEOFM)},
				{0x8E, typeof (STATTBM)},
				{0x8F, typeof (STATVDVCCM)},
				{0xE1, typeof (ACCICTL)},
				{0xE3, typeof (ACCGPCTL)},
				{0xE8, typeof (ALERTBCTL)},
				{0xE9, typeof (TBCTL)},
				{0xF0, typeof (OPCTL)},
				{0xFF, typeof (PGCTL)},
			};

			/// <summary>
			/// Defaults are keyed per byte, unlike the atom tables, which use the first byte of a
			/// multi-byte value. Example: STATUS at 0x80 defaults to 15, i.e. bits 0-3 set, which
			/// per BitMasksDescriptions are the three undervoltage flags and the power-on-reset
			/// flag. TBCTL at 0xE9 defaults to 7, i.e. prescaler bits 0-2 set and divider 0.
			/// </summary>
			public static readonly Dictionary<int, byte> Defaults = new Dictionary<int, byte>
			{
				{0x0, 0},
				{0x1, 0},
				{0x2, 0},
				{0x3, 0},
				{0x4, 0},
				{0x5, 0},
				{0x6, 0},
				{0x7, 0},
				{0x8, 0},
				{0x9, 0},
				{0xA, 0},
				{0xB, 0},
				{0xC, 0},
				{0xD, 0},
				{0xE, 0},
				{0xF, 0},
				{0x10, 0},
				{0x11, 0},
				{0x12, 0},
				{0x13, 0},
				{0x14, 0},
				{0x15, 0},
				{0x16, 0},
				{0x17, 0},
				{0x18, 0},
				{0x19, 0},
				{0x1A, 0},
				{0x1B, 0},
				{0x1C, 0},
				{0x1D, 0},
				{0x1E, 0},
				{0x1F, 0},
				{0x40, 128},
				{0x41, 0},
				{0x42, 127},
				{0x43, 255},
				{0x44, 128},
				{0x45, 0},
				{0x46, 127},
				{0x47, 255},
				{0x50, 128},
				{0x51, 0},
				{0x52, 127},
				{0x53, 255},
				{0x54, 128},
				{0x55, 0},
				{0x56, 127},
				{0x57, 255},
				{0x58, 128},
				{0x59, 0},
				{0x5A, 127},
				{0x5B, 255},
				{0x67, 0},
				{0x80, 15},
				{0x81, 0},
				{0x82, 0},
				{0x83, 0},
				{0x84, 0},
				{0x85, 0},
				{0x86, 0},
				{0x87, 0},
				{0x88, 121},
				{0x89, 63},
				{0x8A, 15},
				{0x8B, 63},
				{0x8C, 63},
				{0x8D, 51},
				{0x8E, 51},
				{0x8F, 3},
				{0x90, 0},
				{0x91, 0},
				{0x92, 0},
				{0x93, 0},
				{0x94, 0},
				{0x95, 0},
				{0xA0, 0},
				{0xA1, 0},
				{0xA2, 0},
				{0xA3, 0},
				{0xA4, 0},
				{0xA5, 0},
				{0xB0, 0},
				{0xB1, 0},
				{0xB2, 0},
				{0xB3, 0},
				{0xB4, 0},
				{0xB5, 0},
				{0xB6, 0},
				{0xB7, 0},
				{0xB8, 0},
				{0xB9, 0},
				{0xBA, 0},
				{0xBB, 0},
				{0xBC, 0},
				{0xBD, 0},
				{0xBE, 0},
				{0xE1, 0},
				{0xE3, 0},
				{0xE4, 0},
				{0xE8, 1},
				{0xE9, 7},
				{0xF0, 0},
				{0xFF, 0},
				{0x100, 127},
				{0x101, 255},
				{0x102, 255},
				{0x103, 255},
				{0x104, 255},
				{0x105, 255},
				{0x106, 128},
				{0x107, 0},
				{0x108, 0},
				{0x109, 0},
				{0x10A, 0},
				{0x10B, 0},
				{0x10C, 255},
				{0x10D, 255},
				{0x10E, 255},
				{0x10F, 255},
				{0x110, 127},
				{0x111, 255},
				{0x112, 255},
				{0x113, 255},
				{0x114, 255},
				{0x115, 255},
				{0x116, 128},
				{0x117, 0},
				{0x118, 0},
				{0x119, 0},
				{0x11A, 0},
				{0x11B, 0},
				{0x120, 127},
				{0x121, 255},
				{0x122, 255},
				{0x123, 255},
				{0x124, 255},
				{0x125, 255},
				{0x126, 128},
				{0x127, 0},
				{0x128, 0},
				{0x129, 0},
				{0x12A, 0},
				{0x12B, 0},
				{0x12C, 255},
				{0x12D, 255},
				{0x12E, 255},
				{0x12F, 255},
				{0x130, 127},
				{0x131, 255},
				{0x132, 255},
				{0x133, 255},
				{0x134, 255},
				{0x135, 255},
				{0x136, 128},
				{0x137, 0},
				{0x138, 0},
				{0x139, 0},
				{0x13A, 0},
				{0x13B, 0},
				{0x180, 127},
				{0x181, 255},
				{0x182, 128},
				{0x183, 0},
				{0x184, 127},
				{0x185, 255},
				{0x186, 128},
				{0x187, 0},
				{0x190, 127},
				{0x191, 255},
				{0x192, 128},
				{0x193, 0},
				{0x194, 127},
				{0x195, 255},
				{0x196, 128},
				{0x197, 0},
				{0x198, 127},
				{0x199, 255},
				{0x19A, 128},
				{0x19B, 0},
				{0x19C, 127},
				{0x19D, 255},
				{0x19E, 128},
				{0x19F, 0}
			};

			/// <summary>
			/// Text only, keyed either by a single-byte register or by the first byte of a
			/// multi-byte atom. Embedded \r\n line breaks split longer entries for display.
			/// </summary>
			public static readonly Dictionary<int, string> Description = new Dictionary<int, string>
			{
				{0x00, "Charge1"},
				{0x06, "Energy1"},
				{0x0C, "Time1"},

				{0x10, "Charge2"},
				{0x16, "Energy2"},
				{0x1C, "Time2"},

				{0x40, "Maximum current tracking"},
				{0x42, "Minimum Current tracking"},

				{0x44, "Maximum Power tracking"},
				{0x46, "Minimum Power tracking"},

				{0x50, "Maximum Voltage (VD = VP - VM) tracking"},
				{0x52, "Minimum Voltage (VD = VP - VM) tracking"},

				{0x54, "Maximum Temperature tracking"},
				{0x56, "Minimum Temperature tracking"},

				{0x58, "Maximum Voltage at DVCC tracking"},
				{0x5A, "Minimum Voltage at DVCC tracking"},

				{0x67, "GPIO status and control"},

				{0x80, "Status register (active high)"},
				{0x81, "Voltage, Temperature Threshold Alerts"},
				{0x82, "Current Power Threshold Alerts"},
				{0x83, "Charge Threshold Alerts"},
				{0x84, "Energy Threshold Alerts"},
				{0x85, "Charge, Energy Overflow Alerts"},
				{0x86, "Time Base Alerts"},
				{0x87, "DVCC threshold alerts"},
				{0x88, "STATUS mask register (1: alert from STATUS is disabled)"},
				{0x89, "STATVT mask register (1: alert from STATVT is disabled)"},
				{0x8A, "STATIP mask register (1: alert from STATIP is disabled)"},
				{0x8B, "STATC mask register (1: alert from STATC is disabled)"},
				{0x8C, "STATE mask register (1: alert from STATE is disabled)"},
				{0x8D, "STATCEOF mask register (1: alert from STATCEOF is disabled)"},
				{0x8E, "STATTB mask register (1: alert from STATTB is disabled)"},
				{0x8F, "STATVDVCC mask register (1: alert from STATVDVCC is disabled)"},

				{0x90, "Current"},
				{0x93, "Power"},

				{0xA0, "Voltage (VD = VP - VM)"},
				{0xA2, "Temperature"},
				{0xA4, "Voltage at DVCC"},

				{0xB0, "Current History 1 (prev. result)"},
				{0xB3, "Current History 2 (prev. result '-1')"},
				{0xB6, "Current History 3 (prev. result '-2')"},
				{0xB9, "Current History 4 (prev. result '-3')"},
				{0xBC, "Current History 5 (prev. result '-4')"},

				{0xE1, "Accumulation control of Charge1/2 and Energy1/2 by current polarity.\r\n" +
					   "00: Accumulation takes place always, \r\n" + "01: only if the current is positive, \r\n" +
					   "10: only if the current is negative, \r\n" + "11: No accumulation takes place."},
				{0xE3, "Accumulation control of Charge1/2, Energy1/2 and TB1/2 by pin GPIO.\r\n" +
					   "00: Accumulation takes place always, \r\n" + "01: only if pin GPIO is 1, \r\n"
					   + "10: only if pin GPIO is 0, \r\n" + "11: RESERVED"},

				{0xE4, "Deadband current for accumulation\r\n"
					   + "If the absolute current value is higher than or equal this value, accumulation of " +
					   "Charge1/Charge2 and Energy1/Energy2 and comparison to their respective threshold takes place. " 
					   + "If lower, Charge1/Charge2 and Energy1/Energy2 values are not accumulated and there is no comparison against thresholds."},
				 {0xE8, "Alert Master Control Enable"},
				{0xE9, "Time Base Control"},

				{0xF0, "Operation Control"},
				{0xFF, "Page Control Register"},

				//Page 1

				{0x100, "Charge 1 threshold high"},
				{0x106, "Charge 1 threshold low"},
				{0x10C, "Time Base 1 threshold high"},
				{0x110, "Energy 1 threshold high"},
				{0x116, "Energy 1 threshold low"},

				{0x120, "Charge 2 threshold high"},
				{0x126, "Charge 2 threshold low"},
				{0x12C, "Time Base 2 threshold high"},
				{0x130, "Energy 2 threshold high"},
				{0x136, "Energy 2 threshold low"},

				{0x180, "Current threshold high"},
				{0x182, "Current threshold low"},
				{0x184, "Power threshold high"},
				{0x186, "Power threshold low"},

				{0x190, "Voltage (VD = VP - VM) threshold high"},
				{0x192, "Voltage (VD = VP - VM) threshold low"},
				{0x194, "Temperature threshold high"},
				{0x196, "Temperature threshold low"},
				{0x198, "DVCC Voltage threshold high"},
				{0x19A, "DVCC Voltage threshold low"},
				{0x19C,
					"Fan temperature threshold high (if this temperature is exceeded the fan is enabled, see GPIOSTATCL)"},
				{0x19E,
					"Fan temperature threshold low (if temperature falls below this value the fan is disabled, see GPIOSTATCL)"},
			};

			/// <summary>
			/// The low nibble of each value equals the byte distance to the next atom in the map.
			/// For example, 0x00 maps to 0xC6 and Energy1 starts at 0x06, and 0x90 maps to 0x83
			/// with Power at 0x93.
			/// </summary>
			public static readonly Dictionary<int, byte> AtomFormatSize = new Dictionary<int, byte>
			{
				{0x0, 0xC6},
				{0x6, 0xC6},
				{0xC, 0x44},
				{0x10, 0xC6},
				{0x16, 0xC6},
				{0x1C, 0x44},
				{0x40, 0x82},
				{0x42, 0x82},
				{0x44, 0x82},
				{0x46, 0x82},
				{0x50, 0x82},
				{0x52, 0x82},
				{0x54, 0x82},
				{0x56, 0x82},
				{0x58, 0x82},
				{0x5A, 0x82},
				{0x90, 0x83},
				{0x93, 0x83},
				{0xA0, 0x82},
				{0xA2, 0x82},
				{0xA4, 0x82},
				{0xB0, 0x83},
				{0xB3, 0x83},
				{0xB6, 0x83},
				{0xB9, 0x83},
				{0xBC, 0x83},
				{0x100, 0xC6},
				{0x106, 0xC6},
				{0x10C, 0x44},
				{0x110, 0xC6},
				{0x116, 0xC6},
				{0x120, 0xC6},
				{0x126, 0xC6},
				{0x12C, 0x44},
				{0x130, 0xC6},
				{0x136, 0xC6},
				{0x180, 0x82},
				{0x182, 0x82},
				{0x184, 0x82},
				{0x186, 0x82},
				{0x190, 0x82},
				{0x192, 0x82},
				{0x194, 0x82},
				{0x196, 0x82},
				{0x198, 0x82},
				{0x19A, 0x82},
				{0x19C, 0x82},
				{0x19E, 0x82}
			};

			/// <summary>
			/// Per-atom LSB weight, keyed by the same addresses as AtomFormatSize and AtomUnit.
			/// Page 0 and page 1 copies of a quantity use the same weight, apart from the Time Base
			/// entries.
			/// </summary>
			public static readonly Dictionary<int, double> AtomLSB = new Dictionary<int, double>
			{
				{0x0, 0.0384945679422409},
				{0x6, 0.641576138744168},
				{0xC, 12.8315227748834},
				{0x10, 0.0384945679422409},
				{0x16, 0.641576138744168},
				{0x1C, 12.8315227748834},
				{0x40, 12},
				{0x42, 12},
				{0x44, 200},
				{0x46, 200},
				{0x50, 2},
				{0x52, 2},
				{0x54, 0.204},
				{0x56, 0.204},
				{0x58, 145},
				{0x5A, 145},
				{0x90, 3},
				{0x93, 50},
				{0xA0, 2},
				{0xA2, 0.204},
				{0xA4, 145},
				{0xB0, 3},
				{0xB3, 3},
				{0xB6, 3},
				{0xB9, 3},
				{0xBC, 3},
				{0x100, 0.0384945679422409},
				{0x106, 0.0384945679422409},
				{0x10C, 12.8315134058585},
				{0x110, 0.641576138744168},
				{0x116, 0.641576138744168},
				{0x120, 0.0384945679422409},
				{0x126, 0.0384945679422409},
				{0x12C, 12.8315134058585},
				{0x130, 0.641576138744168},
				{0x136, 0.641576138744168},
				{0x180, 12},
				{0x182, 12},
				{0x184, 200},
				{0x186, 200},
				{0x190, 2},
				{0x192, 2},
				{0x194, 0.204},
				{0x196, 0.204},
				{0x198, 145},
				{0x19A, 145},
				{0x19C, 0.204},
				{0x19E, 0.204}
			};

			/// <summary>
			/// Unit string for each atom, sharing its keys with AtomLSB and AtomFormatSize. It is
			/// the only table here that marks which atoms are temperatures.
			/// </summary>
			public static readonly Dictionary<int, string> AtomUnit = new Dictionary<int, string>
			{
				{0x0, "As"},
				{0x6, "Ws"},
				{0xC, "s"},
				{0x10, "As"},
				{0x16, "Ws"},
				{0x1C, "s"},
				{0x40, "mA"},
				{0x42, "mA"},
				{0x44, "mW"},
				{0x46, "mW"},
				{0x50, "mV"},
				{0x52, "mV"},
				{0x54, "°C"},
				{0x56, "°C"},
				{0x58, "mV"},
				{0x5A, "mV"},
				{0x90, "mA"},
				{0x93, "mW"},
				{0xA0, "mV"},
				{0xA2, "°C"},
				{0xA4, "mV"},
				{0xB0, "mA"},
				{0xB3, "mA"},
				{0xB6, "mA"},
				{0xB9, "mA"},
				{0xBC, "mA"},
				{0x100, "As"},
				{0x106, "As"},
				{0x10C, "s"},
				{0x110, "Ws"},
				{0x116, "Ws"},
				{0x120, "As"},
				{0x126, "As"},
				{0x12C, "s"},
				{0x130, "Ws"},
				{0x136, "Ws"},
				{0x180, "mA"},
				{0x182, "mA"},
				{0x184, "mW"},
				{0x186, "mW"},
				{0x190, "mV"},
				{0x192, "mV"},
				{0x194, "°C"},
				{0x196, "°C"},
				{0x198, "mV"},
				{0x19A, "mV"},
				{0x19C, "°C"},
				{0x19E, "°C"}
			};

			/// <summary>
			/// Each array is ordered bit 0 first and always has eight entries, with "BITn"
			/// placeholders for bits that have no described meaning. For example, ACCICTL index 0
			/// describes ACC1I0 = 0x1.
			/// </summary>
			public static readonly Dictionary<Type, string[]> BitMasksDescriptions = new Dictionary<Type, string[]>
			{
				{
					typeof (GPIOSTATCL), new[]
					{
						"GPIO output enable (0: input, 1: output)",
						"BIT1",
						"BIT2",
						"BIT3",
						"This register shows the applied level at pin GPIO\r\n0: Logical level 0 at pin GPIO\r\n1: Logical level 1 at pin GPIO",
						"This register sets the level at GPIO if set as output provided there is a pull-up resistor at GPIO\r\n0: Pin GPIO is set to 0 if set as output\r\n1: Pin GPIO is set to 1 if set as output",
						"GPIO fan control enable\r\n0:GPIO controlled by GPO\r\n1: GPIO controlled by temperature measurement against thresholds",
						"Polarity of GPIO if FANEN = 1\r\n0: low active\r\n1: high active"
					}
				},
				{
					typeof (STATUS), new[]
					{
						"1: Undervoltage in the analog domain including ADCs during a conversion",
						"1: Power On Reset has occurred due to undervoltage in the analog domain.",
						"1: Undervoltage in the standby domain",
						"1: Undervoltage in the digital domain",
						"1: Result registers have been updated\r\n",
						"1: The ADC conversion is not valid due to undervoltage during a conversion",
						"1: External clock provided does not fit to TBC settings. Also LSB values of accumulated registers are wrong.",
						"BIT7"
					}
				},
				{
					typeof (STATVT), new[]
					{"1: Voltage (VD = VP - VM) high threshold exceeded",
						"1: Voltage (VD = VP - VM) low threshold exceeded", "1: Temperature high threshold exceeded",
						"1: Temperature low threshold exceeded", "1: Fan high temperature threshold exceeded",
						"1: Fan low temperature threshold exceeded", "BIT6", "BIT7"}
				},
				{
					typeof (STATIP), new[]
					{
						"1: Current high threshold exceeded", "1: Current low threshold exceeded",
						"1: Power high threshold exceeded", "1: Power low threshold exceeded", "BIT4", "BIT5", "BIT6",
						"BIT7"
					}
				},
				{
					typeof (STATC), new[]
					{
						"1: Charge1 high threshold exceeded", "1: Charge1 low threshold exceeded",
						"1: Charge2 high threshold exceeded", "1: Charge2 low threshold exceeded", "BIT4", "BIT5", "BIT6",
						"BIT7"
					}
				},
				{
					typeof (STATE), new[]
					{
						"1: Energy1 high threshold exceeded", "1: Energy1 low threshold exceeded",
						"1: Energy2 high threshold exceeded", "1: Energy2 low threshold exceeded", "BIT4", "BIT5", "BIT6",
						"BIT7"
					}
				},
				{
					typeof (STATCEOF), new[]
					{
						"1: Charge1 overflow alert", "1: Charge2 overflow alert", "BIT2", "BIT3", "1: Energy1 overflow alert",
						"1: Energy2 overflow alert", "BIT6", "BIT7"
					}
				},
				{
					typeof (STATTB), new[]
					{
						"1: Time1 threshold exceeded", "1: Time2 threshold exceeded", "BIT2", "BIT3", "1: Time1 overflow",
						"1: Time 2 overflow", "BIT6", "BIT7"
					}
				},
				{
					typeof (STATVDVCC), new[]
					{
						"1: DVCC high threshold exceeded", "1: DVCC low threshold exceeded", "BIT2", "BIT3", "BIT4", "BIT5",
						"BIT6", "BIT7"
					}
				},
				{
					typeof (STATUSM), new[]
					{"UVLOA mask", "BIT1", "BIT2", "UVLOD mask", "UPDATE mask", "ADCERR mask", "TBERR mask", "BIT7"}
				},
				{
					typeof (STATVTM), new[]
					{"VH mask", "VL mask", "TEMPH mask", "TEMPL mask", "FANH mask", "FANL mask", "BIT6", "BIT7"}
				},
				{
					typeof (STATIPM), new[]
					{"IH mask", "IL mask", "PH mask", "PL mask", "BIT4", "BIT5", "BIT6", "BIT7"}
				},
				{
					typeof (STATCM), new[]
					{"C1H mask", "C1L mask", "C2H mask", "C2L mask", "BIT4", "BIT5", "BIT6", "BIT7"}
				},
				{
					typeof (STATEM), new[]
					{"E1H mask", "E1L mask", "E2H mask", "E2L mask", "BIT4", "BIT5", "BIT6", "BIT7"}
				},
				{
					typeof (STATCEOFM), new[]
					{"C1OF mask", "C2OF mask", "BIT2", "BIT3", "E1OF mask", "E2OF mask", "BIT6", "BIT7"}
				},
				{
					typeof (STATTBM), new[]
					{"TB1TH mask", "TB2TH mask", "BIT2", "BIT3", "TB1OF mask", "TB2OF mask", "BIT6", "BIT7"}
				},
				{
					typeof (STATVDVCCM), new[]
					{"VDVCCH mask", "VDVCCL mask", "BIT2", "BIT3", "BIT4", "BIT5", "BIT6", "BIT7"}
				},
				{
					typeof (ACCICTL), new[]
					{
						"accumulator 1 current control (bit 0)", "accumulator 1 current control (bit 1)",
						"accumulator 2 current control (bit 0)", "accumulator 2 current control (bit 1)", "BIT4", "BIT5",
						"BIT6", "BIT7"
					}
				},
				{
					typeof (ACCGPCTL), new[]
					{
						"accumulator 1 GPIO control (bit 0)", "accumulator 1 GPIO control (bit 1)",
						"accumulator 2 GPIO control (bit 0)", "accumulator 2 GPIO control (bit 1)", "BIT4", "BIT5", "BIT6", "BIT7"
					}
				},
				{
					typeof (ALERTBCTL), new[]
					{
						"0: Unmasked alerts (see MASK registers) are not forwarded to ALERT pin  \r\n" +
						"1: Unmasked alerts (see MASK registers) are forwarded to ALERT pin",
						"BIT1", "BIT2", "BIT3", "BIT4", "BIT5", "BIT6", "BIT7"
					}
				},
				{
					typeof (TBCTL), new[]
					{
						"Prescaler value bit 0, binary coded.", "Prescaler value bit 1, binary coded.",
						"Prescaler value bit 2, binary coded.", "Divider value bit 0, binary coded.",
						"Divider value bit 1, binary coded.", "Divider value bit 2, binary coded.",
						"Divider value bit 3, binary coded.", "Divider value bit 4, binary coded."
					}
				},
				{
					typeof (OPCTL), new[]
					{"0: Normal operation\r\n1: Shutdown. The OBDEREN2947 will exit shutdown in SPI mode if the pin AD1/CS is" +
					 " pulled lowand in I2C mode if it receives the correct I2C address (programmed at the ADx pins).",
						"1: Clear. The accumulation and tracking (max/min) registers are cleared: C1, E1, TB1, C2, E2, TB2," +
						" IMAX, IMIN, PMAX, PMIN, VMAX, VMIN, TEMPMAX, TEMPMIN, VDVCCMAX,VDVCCMIN.",
						"1: Single Shot Measurement. A single set of measurements of current, voltage, power, temperature and" +
						" VDVCC are performed and the result registers updated. If CONT is set, it is cleared after completion" +
						" of any conversion cycle in progress and the single shot measurement is executed." +
						" SSHOT is cleared after the single measurement cycle is complete.",
						"0: Idle mode (no measurement)\r\n1: Continuous measurement is enabled. Measurement cycles run" +
						" continuously. Charge and energy measurements are only active in continuous mode.",
						"BIT4", "BIT5", "BIT6", "Global Reset. When set, the 2947 is reset and all registers are set to their default values."}
				},
				{
					typeof (PGCTL), new[]
					{"Memory Map Page Select.\r\n0: PAGE 0 of memory map is selected. \r\n1: PAGE1 of memory map is selected.",
						"BIT1", "BIT2", "BIT3", "BIT4", "BIT5", "BIT6", "BIT7"}
				}
			};

			/// <summary>
			/// Holds two 2-bit fields, accumulator 1 in bits 0-1 and accumulator 2 in bits 2-3,
			/// coded as in the 0xE1 description. Example: ACC1I0 alone is 01, so accumulator 1
			/// accumulates only while the current is positive, and ACC1I0 | ACC1I1 stops it.
			/// </summary>
			[Flags]
			public enum ACCICTL : byte
			{
				ACC1I0 = 0x1,
				ACC1I1 = 0x2,
				ACC2I0 = 0x4,
				ACC2I1 = 0x8
			}

			/// <summary>
			/// Same 2-bit layout as ACCICTL but gated by the GPIO pin level, coded as in the 0xE3
			/// description. The value 11 is reserved.
			/// </summary>
			[Flags]
			public enum ACCGPCTL : byte
			{
				ACC1GP0 = 0x1,
				ACC1GP1 = 0x2,
				ACC2GP0 = 0x4,
				ACC2GP1 = 0x8
			}

			/// <summary>
			/// Only bit 0 is defined. The Defaults entry for 0xE8 is 1, so alert forwarding to the
			/// ALERT pin starts enabled.
			/// </summary>
			[Flags]
			public enum ALERTBCTL : byte
			{
				ALERTBEN = 0x1
			}
		}
	}
}
