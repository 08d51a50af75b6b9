/*
 * Defines one chip's register map and bit layouts as enums, plus enum and delegate types shared by
 * the rest of the partial device class. Mem2948 keeps four address enums: Regs lists every
 * address, and RegsRW, RegsCoR and SpecialRegs list subsets that reuse the same numeric values.
 * This means a member can be matched across them through its integer value. Status registers and
 * their mask partners get paired [Flags] enums whose bits sit at the same positions. The outer
 * enums cover derivates, command codes, ADC modes, number formats and update groups, and the only
 * callable type is the ReadBytes delegate.
 */
using OBDEREN.Common.Utils;
using System;
using System.Linq;
using System.Threading;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.MixedSignalDevices
	{
	public partial class OBDEREN2947_8_9 : DeviceBase, IMemDerivate
		{
		public static partial class Mem2948
			{
			/// <summary>
			/// Members without an explicit value count up from the previous one. For example, C1
			/// takes 0x00–0x05, E1 takes 0x06–0x0B and TB1 takes 0x0C–0x0F, which matches the
			/// trailing comment. Multi-byte values keep the byte with the highest bit range at the
			/// lowest address.
			/// </summary>
			public enum Regs
				{
				C1_47_40 = 0x00,
				C1_39_32,
                C1_31_24,
                C1_23_16,
                C1_15_8,
                C1_7_0,
                E1_47_40,
                E1_39_32,
                E1_31_24,
                E1_23_16,
                E1_15_8,
                E1_7_0,
                TB1_31_24,
                TB1_23_16,
                TB1_15_8,
                TB1_7_0, // 0x0F
                C2_47_40,
                C2_39_32,
                C2_31_24,
                C2_23_16,
                C2_15_8,
                C2_7_0,
                E2_47_40,
                E2_39_32,
                E2_31_24,
                E2_23_16,
                E2_15_8,
                E2_7_0,
                TB2_31_24,
                TB2_23_16,
                TB2_15_8,
                TB2_7_0, // 0x1F

                /// <summary>
                /// Addresses 0x20–0x3F have no members, so a value in that range has no name in
                /// this enum.
                /// </summary>
                IMAX_15_8 = 0x40,
				IMAX_7_0,
				IMIN_15_8 = 0x42,
				IMIN_7_0,
				PMAX_15_8 = 0x44,
				PMAX_7_0,
				PMIN_15_8 = 0x46,
				PMIN_7_0, // 0x47

				VMAX_15_8 = 0x50,
				VMAX_7_0,
				VMIN_15_8 = 0x52,
				VMIN_7_0,
				TEMPMAX_15_8 = 0x54,
				TEMPMAX_7_0,
				TEMPMIN_15_8 = 0x56,
				TEMPMIN_7_0,
				VDVCCMAX_15_8 = 0x58,
				VDVCCMAX_7_0,
				VDVCCMIN_15_8 = 0x5A,
				VDVCCMIN_7_0,
				/// <summary>
				/// GPIOSTATCL stands alone at 0x67, after VDVCCMIN_7_0 at 0x5B.
				/// </summary>
				GPIOSTATCL = 0x67,

				STATUS = 0x80,
				STATVT = 0x81,
				STATIP = 0x82,
				STATC = 0x83,
				STATE = 0x84,
				STATCEOF = 0x85,
				STATTB = 0x86,
				STATVDVCC = 0x87,
				STATUSM = 0x88,
				STATVTM = 0x89,
				STATIPM = 0x8A,
				STATCM = 0x8B,
				STATEM = 0x8C,
				STATCEOFM = 0x8D,
				STATTBM = 0x8E,
				STATVDVCCM = 0x8F,

				I_23_16 = 0x90,
				I_15_8 = 0x91,
				I_7_0 = 0x92,
				P_23_16 = 0x93,
				P_15_8 = 0x94,
				P_7_0 = 0x95,
				V_15_8 = 0xA0,
				V_7_0 = 0xA1,
				TEMP_15_8 = 0xA2,
				TEMP_7_0 = 0xA3,
				VDVCC_15_8 = 0xA4,
				VDVCC_7_0 = 0xA5,
				IH1_23_16 = 0xB0,
				IH1_15_8 = 0xB1,
				IH1_7_0 = 0xB2,
				IH2_23_16 = 0xB3,
				IH2_15_8 = 0xB4,
				IH2_7_0 = 0xB5,
				IH3_23_16 = 0xB6,
				IH3_15_8 = 0xB7,
				IH3_7_0 = 0xB8,
				IH4_23_16 = 0xB9,
				IH4_15_8 = 0xBA,
				IH4_7_0 = 0xBB,
				IH5_23_16 = 0xBC,
				IH5_15_8 = 0xBD,
				IH5_7_0 = 0xBE,
				ACCICTL = 0xE1,
				ACCGPCTL = 0xE3,
				ACCIDB = 0xE4,
				ALERTBCTL = 0xE8,
				TBCTL = 0xE9,
				OPCTL = 0xF0,
				PGCTL = 0xFF,

				// Threshold values
				C1TH_47_40 = 0x100,
				C1TH_39_32,
				C1TH_31_24,
				C1TH_23_16,
				C1TH_15_8,
				C1TH_7_0,
				C1TL_47_40,
				C1TL_39_32,
				C1TL_31_24,
				C1TL_23_16,
				C1TL_15_8,
				C1TL_7_0,
				TB1TH_31_24,
				TB1TH_23_16,
				TB1TH_15_8,
				TB1TH_7_0, // 0x10F
				/// <summary>
				/// In this block TB1TH (0x10C–0x10F) comes before E1TH/E1TL (0x110–0x11B), whereas
				/// at 0x00 E1 precedes TB1. The C2/TB2/E2 block at 0x120 keeps this same order.
				/// From 0x100 up, addresses need more than eight bits.
				/// </summary>
				E1TH_47_40,
				E1TH_39_32,
				E1TH_31_24,
				E1TH_23_16,
				E1TH_15_8,
				E1TH_7_0,
				E1TL_47_40,
				E1TL_39_32,
				E1TL_31_24,
				E1TL_23_16,
				E1TL_15_8,
				E1TL_7_0, // 0x11B

				C2TH_47_40 = 0x120,
				C2TH_39_32,
				C2TH_31_24,
				C2TH_23_16,
				C2TH_15_8,
				C2TH_7_0,
				C2TL_47_40,
				C2TL_39_32,
				C2TL_31_24,
				C2TL_23_16,
				C2TL_15_8,
				C2TL_7_0,
				TB2TH_31_24,
				TB2TH_23_16,
				TB2TH_15_8,
				TB2TH_7_0, // 0x12F
				E2TH_47_40,
				E2TH_39_32,
				E2TH_31_24,
				E2TH_23_16,
				E2TH_15_8,
				E2TH_7_0,
				E2TL_47_40,
				E2TL_39_32,
				E2TL_31_24,
				E2TL_23_16,
				E2TL_15_8,
				E2TL_7_0, // 0x13B

				ITH_15_8 = 0x180,
				ITH_7_0,
				ITL_15_8,
				ITL_7_0,
				PTH_15_8,
				PTH_7_0,
				PTL_15_8,
				PTL_7_0,

				VTH_15_8 = 0x190,
				VTH_7_0,
				VTL_15_8,
				VTL_7_0,
				TEMPTH_15_8,
				TEMPTH_7_0,
				TEMPTL_15_8,
				TEMPTL_7_0,
				TEMPTFANH_15_8 = 0x19C,
				TEMPTFANH_7_0,
				TEMPTFANL_15_8,
				TEMPTFANL_7_0,
				}
			
			/// <summary>
			/// Holds the Regs entries with the same values, minus the STATUS–STATVDVCC block
			/// (0x80–0x87), TEMPMAX/TEMPMIN (0x54–0x57) and every register from 0x90 to 0xBE. The
			/// mask registers at 0x88–0x8F are kept.
			/// </summary>
			public enum RegsRW
				{
				C1_47_40 = 0x00,
				C1_39_32,
                C1_31_24,
                C1_23_16,
                C1_15_8,
                C1_7_0,
                E1_47_40,
                E1_39_32,
                E1_31_24,
                E1_23_16,
                E1_15_8,
                E1_7_0,
                TB1_31_24,
                TB1_23_16,
                TB1_15_8,
                TB1_7_0, // 0x0F
                C2_47_40,
                C2_39_32,
                C2_31_24,
                C2_23_16,
                C2_15_8,
                C2_7_0,
                E2_47_40,
                E2_39_32,
                E2_31_24,
                E2_23_16,
                E2_15_8,
                E2_7_0,
                TB2_31_24,
                TB2_23_16,
                TB2_15_8,
                TB2_7_0, // 0x1F

                IMAX_15_8 = 0x40,
				IMAX_7_0,
				IMIN_15_8 = 0x42,
				IMIN_7_0,
				PMAX_15_8 = 0x44,
				PMAX_7_0,
				PMIN_15_8 = 0x46,
				PMIN_7_0, // 0x47

				VMAX_15_8 = 0x50,
				VMAX_7_0,
				VMIN_15_8 = 0x52,
				VMIN_7_0,
				VDVCCMAX_15_8 = 0x58,
				VDVCCMAX_7_0,
				VDVCCMIN_15_8 = 0x5A,
				VDVCCMIN_7_0, // 0x5B

				GPIOSTATCL = 0x67,
				STATUSM = 0x88,
				STATVTM = 0x89,
				STATIPM = 0x8A,
				STATCM = 0x8B,
				STATEM = 0x8C,
				STATCEOFM = 0x8D,
				STATTBM = 0x8E,
				STATVDVCCM = 0x8F,

				ACCICTL = 0xE1,
				ACCGPCTL = 0xE3,
				ACCIDB = 0xE4,

				ALERTBCTL = 0xE8,
				TBCTL = 0xE9,
				OPCTL = 0xF0,
				PGCTL = 0xFF,

				// Threshold values
				C1TH_47_40 = 0x100,
				C1TH_39_32,
				C1TH_31_24,
				C1TH_23_16,
				C1TH_15_8,
				C1TH_7_0,
				C1TL_47_40,
				C1TL_39_32,
				C1TL_31_24,
				C1TL_23_16,
				C1TL_15_8,
				C1TL_7_0,
				TB1TH_31_24,
				TB1TH_23_16,
				TB1TH_15_8,
				TB1TH_7_0, // 0x10F
				E1TH_47_40,
				E1TH_39_32,
				E1TH_31_24,
				E1TH_23_16,
				E1TH_15_8,
				E1TH_7_0,
				E1TL_47_40,
				E1TL_39_32,
				E1TL_31_24,
				E1TL_23_16,
				E1TL_15_8,
				E1TL_7_0, // 0x11B

				C2TH_47_40 = 0x120,
				C2TH_39_32,
				C2TH_31_24,
				C2TH_23_16,
				C2TH_15_8,
				C2TH_7_0,
				C2TL_47_40,
				C2TL_39_32,
				C2TL_31_24,
				C2TL_23_16,
				C2TL_15_8,
				C2TL_7_0,
				TB2TH_31_24,
				TB2TH_23_16,
				TB2TH_15_8,
				TB2TH_7_0, // 0x12F
				E2TH_47_40,
				E2TH_39_32,
				E2TH_31_24,
				E2TH_23_16,
				E2TH_15_8,
				E2TH_7_0,
				E2TL_47_40,
				E2TL_39_32,
				E2TL_31_24,
				E2TL_23_16,
				E2TL_15_8,
				E2TL_7_0, // 0x13B

				ITH_15_8 = 0x180,
				ITH_7_0,
				ITL_15_8,
				ITL_7_0,
				PTH_15_8,
				PTH_7_0,
				PTL_15_8,
				PTL_7_0,

				VTH_15_8 = 0x190,
				VTH_7_0,
				VTL_15_8,
				VTL_7_0,
				TEMPTH_15_8,
				TEMPTH_7_0,
				TEMPTL_15_8,
				TEMPTL_7_0,
				TEMPTFANH_15_8 = 0x19C,
				TEMPTFANH_7_0,
				TEMPTFANL_15_8,
				TEMPTFANL_7_0,
				}

			/// <summary>
			/// Covers 0x80–0x8E, including several mask registers, but has no member for 0x8D
			/// (STATCEOFM) or 0x8F (STATVDVCCM).
			/// </summary>
			public enum RegsCoR
				{
				STATUS = 0x80,
				STATVT = 0x81,
				STATIP = 0x82,
				STATC = 0x83,
				STATE = 0x84,
				STATCEOF = 0x85,
				STATTB = 0x86,
				STATVDVCC = 0x87,
				STATUSM = 0x88,
				STATVTM = 0x89,
				STATIPM = 0x8A,
				STATCM = 0x8B,
				STATEM = 0x8C,
				STATTBM = 0x8E,
				}

			/// <summary>
			/// Shares values with OPCTL and PGCTL in Regs and RegsRW, so an integer comparison
			/// identifies them in either enum.
			/// </summary>
			public enum SpecialRegs
				{
				OPCTL = 0xF0,
				PGCTL = 0xFF,
				}

			/// <summary>
			/// The byte splits into a three-bit field in bits 0–2 and a five-bit field in bits 3–7.
			/// For example, 0x2B is PRE_0|PRE_1|DIV_0|DIV_2, which gives 3 for the low field and
			/// (0x2B &gt;&gt; 3) &amp; 0x1F = 5 for the high field.
			/// </summary>
			[Flags]
			public enum TBCTL : byte
				{
				PRE_0 = 1 << 0,
				PRE_1 = 1 << 1,
				PRE_2 = 1 << 2,
				DIV_0 = 1 << 3,
				DIV_1 = 1 << 4,
				DIV_2 = 1 << 5,
				DIV_3 = 1 << 6,
				DIV_4 = 1 << 7,
				}

			[Flags]
			public enum STATUS : byte
				{
				UVLOA = 1 << 0,
				PORA = 1 << 1,
				UVLOSTBY = 1 << 2,
				UVLOD = 1 << 3,
				UPDATE = 1 << 4,
				ADCERR = 1 << 5,
				TBERR = 1 << 6,
				}

			/// <summary>
			/// Uses the same bit positions as STATUS, but has no bits 1 and 2, so PORA and UVLOSTBY
			/// have no mask flag here.
			/// </summary>
			[Flags]
			public enum STATUSM : byte
				{
				UVLOAM = 1 << 0,
				UVLODM = 1 << 3,
				UPDATEM = 1 << 4,
				ADCERRM = 1 << 5,
				TBERRM = 1 << 6,
				}

			[Flags]
			public enum STATVT : byte
				{
				VH = 1 << 0,
				VL = 1 << 1,
				TEMPH = 1 << 2,
				TEMPL = 1 << 3,
				FANH = 1 << 4,
				FANL = 1 << 5,
				}

			[Flags]
			public enum STATVTM : byte
				{
				VHM = 1 << 0,
				VLM = 1 << 1,
				TEMPHM = 1 << 2,
				TEMPLM = 1 << 3,
				FANHM = 1 << 4,
				FANLM = 1 << 5,
				}

			[Flags]
			public enum STATIP : byte
				{
				IH = 1 << 0,
				IL = 1 << 1,
				PH = 1 << 2,
				PL = 1 << 3,
				}

			[Flags]
			public enum STATIPM : byte
				{
				IHM = 1 << 0,
				ILM = 1 << 1,
				PHM = 1 << 2,
				PLM = 1 << 3,
				}

			[Flags]
			public enum STATC : byte
				{
				C1H = 1 << 0,
				C1L = 1 << 1,
				C2H = 1 << 2,
				C2L = 1 << 3,
				}

			[Flags]
			public enum STATCM : byte
				{
				C1HM = 1 << 0,
				C1LM = 1 << 1,
				C2HM = 1 << 2,
				C2LM = 1 << 3,
				}

			[Flags]
			public enum STATE : byte
				{
				E1H = 1 << 0,
				E1L = 1 << 1,
				E2H = 1 << 2,
				E2L = 1 << 3,
				}

			[Flags]
			public enum STATEM : byte
				{
				E1HM = 1 << 0,
				E1LM = 1 << 1,
				E2HM = 1 << 2,
				E2LM = 1 << 3,
				}

			/// <summary>
			/// Bits 2 and 3 are unused. The C flags sit in the low nibble and the E flags in bits
			/// 4–5, and the mask enum below uses the same layout.
			/// </summary>
			[Flags]
			public enum STATCEOF : byte
				{
				C1OF = 1 << 0,
				C2OF = 1 << 1,
				E1OF = 1 << 4,
				E2OF = 1 << 5,
				}

			[Flags]
			public enum STATCEOFM : byte
				{
				C1OFM = 1 << 0,
				C2OFM = 1 << 1,
				E1OFM = 1 << 4,
				E2OFM = 1 << 5,
				}

			/// <summary>
			/// Threshold flags are at bits 0–1 and overflow flags at bits 4–5, the same as in
			/// STATTBM.
			/// </summary>
			[Flags]
			public enum STATTB : byte
				{
				TB1TH = 1 << 0,
				TB2TH = 1 << 1,
				TB1OF = 1 << 4,
				TB2OF = 1 << 5,
				}

			[Flags]
			public enum STATTBM : byte
				{
				TB1THM = 1 << 0,
				TB2THM = 1 << 1,
				TB1OFM = 1 << 4,
				TB2OFM = 1 << 5,
				}

			[Flags]
			public enum STATVDVCC : byte
				{
				VDVCCH = 1 << 0,  // Reset on read
				VDVCCL = 1 << 1
				}

			[Flags]
			public enum STATVDVCCM : byte
				{
				VDVCCHM = 1 << 0,
				VDVCCLM = 1 << 1
				}
			}

		#region Inherits from BaseDevice

		/// <summary>
		/// Undefined is 0, the default of an uninitialised field, and the three derivates follow as
		/// 1–3.
		/// </summary>
		public enum Derivates : byte { Undefined = 0, OBDEREN2947, OBDEREN2948, OBDEREN2949 }
		/// <summary>
		/// Several names are aliases of one value, such as WRCFGA and WRCFG = 0x0001 and RDCFGA and
		/// RDCFG = 0x0002. Parsing either name gives the same number, but turning the number back
		/// into a name may give either alias.
		/// </summary>
		public enum CmdCode68xx : ushort
			{
			WRCFGA = 0x0001, WRCFG = 0x0001, WRCFGB = 0x0024,
			RDCFGA = 0x0002, RDCFG = 0x0002, RDCFGB = 0x0026,
			RDCVA = 0x0004, RDCVB = 0x0006, RDCVC = 0x0008, RDCVD = 0x000a, RDCVE = 0x0009, RDCVF = 0x000b,
			RDAUXA = 0x000C, RDAUXB = 0x000E, RDAUXC = 0x000D, RDAUXD = 0x000F,
			RDSTATA = 0x0010, RDSTATB = 0x0012,
			WRSCTRL = 0x0014, WRPWM = 0x0020, WRPSB = 0x001C, RDSCTRL = 0x0016, RDPWM = 0x0022, RDPSB = 0x001E, STSCTRL = 0x0019, CLRSCTRL = 0x0018,

			ADCV = 0x0260, ADOW = 0x0228, CVST = 0x0207, ADOL = 0x0201,
			ADAX = 0x0460, ADAXD = 0x0400, AXST = 0x0407, ADSTAT = 0x0468, ADSTATD = 0x0408, STATST = 0x040F,
			ADCVAX = 0x046F, ADCVSC = 0x0467,

			CLRCELL = 0x0711, CLRAUX = 0x0712, CLRSTAT = 0x0713, PLADC = 0x0714, DIAGN = 0x0715, 
			WRCOMM = 0x0721, RDCOMM = 0x0722, STCOMM = 0x0723,

			/// <summary>
			/// Its value is one past STCOMM (0x0723), so it does not collide with any command code
			/// listed here.
			/// </summary>
			None68xx = 0x0724,     // Unused marker
			}

		/// <summary>
		/// Aliases follow the implicit count. ADCOPT14kHz = 1, so ADCOPT3kHz becomes 2 (the same as
		/// Normal7kHz) and ADCOPT2kHz becomes 3 (the same as Filtered26Hz). ADCOPT1kHz = 0, the
		/// same as Slow422HzMode.
		/// </summary>
		public enum ADCMode68xx : int
			{ Slow422HzMode, Fast27kHz, Normal7kHz, Filtered26Hz, ADCOPT14kHz = Fast27kHz, ADCOPT3kHz, ADCOPT2kHz, ADCOPT1kHz = Slow422HzMode }
		public enum RdcvCha : int { I1, I2, PasV, Aux }

		/// <summary>
		/// The flags use only the top three bits of a byte (0x20, 0x40, 0x80), which leaves bits
		/// 0–4 for other data in the same int.
		/// </summary>
		[Flags] public enum NumberFormat : int { Float24 = 0x20, ClockFactored = 0x40, Signed = 0x80 }

		[Flags] enum RdCmd68xxInfo : int { AnswerExpected = 1, RegsCtrlAdjusted = 2, RDCVConfBit = 4, Obderen68xxOnly = 8 }
		/// <summary>
		/// BitMask is LockRequ|LockAck = 0x30. A value ANDed with BitMask gives one of 0, 0x10,
		/// 0x20 or 0x30, and Idle is the case where the result is zero.
		/// </summary>
		[Flags] enum McpState : int { Idle = 0, LockRequ = 0x10, LockAck = 0x20, BitMask = LockRequ | LockAck }

		enum PayloadPageCfg : int { Page0, Page1, NoChange }

		/// <summary>
		/// The address is one byte, so it only reaches 0x00–0xFF. The length is a ushort, up to
		/// 65535 bytes.
		/// </summary>
		delegate byte[] ReadBytes(byte addr, ushort length);

		/// <summary>
		/// The reserved members are large negatives at -1002 to -1000 and CellMonitors is -1, while
		/// the chip groups start at 1. No member is 0, so default(AutoUpdateGroups) has no name.
		/// </summary>
		public enum AutoUpdateGroups
			{
			#region Reserved for OBDEREN3884 Internal Use AutoUpdateGroups
			All = -1002,
			AllPage0 = -1001,
			RESERVEDSeparatorSpecialOther = -1000,
			#endregion
			CellMonitors = -1,
			/// <summary>
			/// The implicit count runs from ChargeEnergyTb1 = 1 through FastI1 = 16, then ChargeTb3
			/// = 17 and EnergyTb4 = 18.
			/// </summary>
			ChargeEnergyTb1 = 1, ChargeEnergyTb2, TrackersMinMax, VoltageMinMax, CurrentMinMax, PowerMinMax, TempMinMax,
			StatusNAlerts, Ivpt, Vcc, CurrHist, AllNoCfg, FastAux, FastBAT, FastI2, FastI1,
			ChargeTb3, EnergyTb4,
			} // updatable memory groups on the chip


		#region Register Presentation

		#region Datatypes for register values

		/// <summary>
		/// Each member is a single bit, so ORing members works. Because the enum lacks [Flags],
		/// ToString on a combination prints the number rather than the names.
		/// </summary>
		public enum Reg68xx_CFGR0 : byte
			{
			REFON = 0x04,  //   Reference Powered Up Bit - By Default The Reference Shuts Down After 2 Ms to Reduce Power Consumption. When This Bit Is Set The Reference Will Remain Powered up
			ADCOPT = 0x01, // ADC MODE OPTION BIT - Along With The ADCOPT Bit In Register CONFIGB, Selects The ADC MODE
			DTEN = 0x02,  //Discharge Timer Enable Bit - This Bit Controls The Discharge Timer Monitor. When Set To 1 the Discharge Timer Will Turn Off at Cell Temperatures above 100C to Prevent Thermal Runaway
			GPIO1 = 0x08,  //GPIO Pin Control - GPIO5 to GPIO1  Controls The Pin Shunt Transistor. When PIN is Low the Transistor is Off
			GPIO2 = 0x10,
			GPIO3 = 0x20,
			GPIO4 = 0x40,
			GPIO5 = 0x80
			}

		#endregion datatypes

		#region collect registers

		/// <summary>
		/// Values run from 0 (AtomsOnly) to 3 (AtomSubRegistersOnly), so the default value is
		/// AtomsOnly.
		/// </summary>
		public enum RegReportType { AtomsOnly = 0, RegistersOnly, All, AtomSubRegistersOnly };

		#endregion
		#endregion RegisterPresentation
		#endregion

		}
	}
