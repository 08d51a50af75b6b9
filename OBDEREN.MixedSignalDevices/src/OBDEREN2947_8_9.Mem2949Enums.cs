/*
 * Names the register map of a mixed-signal device as fixed integer constants, nested in Mem2949
 * and brought into scope unqualified by the static using below. Regs has one member per byte-wide
 * register. AtomRegs and AtomValues have one member per multi-byte quantity, valued at the Regs
 * number of that quantity's first byte. The byte-based [Flags] enums give the bit masks for
 * single-byte control, status and fault registers. Nothing here holds state or runs code, so
 * changing a value changes the number that any cast of that member yields.
 */
using System;
using static OBDEREN.MixedSignalDevices.OBDEREN2947_8_9.Mem2949;
using OBDEREN.ComInterfaces;

namespace OBDEREN.MixedSignalDevices
{
    public partial class OBDEREN2947_8_9 : DeviceBase, IDeviceAccess, IMemDerivate, IAsyncDeviceAccess
    {
        public static partial class Mem2949
        {
            /// <summary>
            /// Byte-backed list of 24 consecutive values from 0 to 23 with no gaps, so every value
            /// fits in five bits. V1 to V14 equal their suffix, so a channel index from 1 to 14
            /// casts directly; for example, (AuxMux)7 is V7.
            /// </summary>
            public enum AuxMux : byte
            {
                GND = 0, V1 = 1, V2 = 2, V3 = 3, V4 = 4, V5 = 5, V6 = 6, V7 = 7, V8 = 8, V9 = 9, V10 = 10, V11 = 11, V12 = 12,
                V13 = 13, V14 = 14,
                /// <summary>
                /// The non-V entries continue at 15, right after V14, and OPEN stays the highest at
                /// 23. Inserting a member anywhere renumbers everything after it.
                /// </summary>
                VBATM = 15, VBATP = 16, CFI2M = 17, CFI2P = 18, CFI1M = 19, CFI1P = 20, TA1 = 21, VREF2 = 22,
                OPEN = 23
            }

            /// <summary>
            /// One member per byte register. Going by the names, the suffix gives the bit range
            /// each byte holds, most significant first, so the lowest value carries the highest
            /// bits. C1, for instance, runs from 0x00 (bits 47-40) to 0x05 (bits 7-0): six bytes
            /// for 48 bits. Values reach past 0xFF, so this enum keeps the default int base.
            /// </summary>
            public enum Regs
            {
                C1_47_40=0x00, C1_39_32 = 0x01, C1_31_24 = 0x02 ,C1_23_16 = 0x03 ,C1_15_8 = 0x04, C1_7_0 = 0x05,
                E1_47_40 = 0x06, E1_39_32 = 0x07, E1_31_24 = 0x08 ,E1_23_16 = 0x09 ,E1_15_8 = 0x0A, E1_7_0 = 0x0B,
                TB1_31_24 = 0x0C, TB1_23_16 = 0x0D, TB1_15_8 = 0x0E , TB1_7_0 = 0x0F,

                C2_47_40 = 0x10, C2_39_32 = 0x11, C2_31_24 = 0x12, C2_23_16 = 0x13, C2_15_8 = 0x14, C2_7_0 = 0x15,
                E2_47_40 = 0x16, E2_39_32 = 0x17, E2_31_24 = 0x18, E2_23_16 = 0x19, E2_15_8 = 0x1A, E2_7_0 = 0x1B,
                TB2_31_24 = 0x1C, TB2_23_16 = 0x1D, TB2_15_8 = 0x1E, TB2_7_0=0x1F,

                /// <summary>
                /// C3 takes eight bytes (0x24 to 0x2B, bits 63-0), where C1 and C2 take six. 0x20
                /// to 0x23 have no member.
                /// </summary>
                C3_63_56 =0x24,C3_55_48 = 0x25,C3_47_40 = 0x26,C3_39_32 = 0x27,C3_31_24 = 0x28,C3_23_16 = 0x29,C3_15_8 = 0x2A,C3_7_0 = 0x2B,
                TB3_31_24 = 0x2C,TB3_23_16 = 0x2D,TB3_15_8 = 0x2E,TB3_7_0 = 0x2F,

                /// <summary>
                /// E4 likewise takes eight bytes, at 0x34 to 0x3B, and 0x30 to 0x33 have no member.
                /// </summary>
                E4_63_56 = 0x34, E4_55_48 = 0x35, E4_47_40 = 0x36, E4_39_32 = 0x37, E4_31_24 = 0x38, E4_23_16 = 0x39, E4_15_8 = 0x3A, E4_7_0 = 0x3B,
                TB4_31_24 = 0x3C, TB4_23_16 = 0x3D, TB4_15_8 = 0x3E,TB4_7_0=0x3F ,

                /// <summary>
                /// The MAX/MIN pairs take two bytes each, high byte first, and fill 0x40 through
                /// 0x63 with no gap.
                /// </summary>
                I1MAX_15_8 = 0x40 ,I1MAX_7_0 = 0x41,I1MIN_15_8 = 0x42,I1MIN_7_0 = 0x43,P1MAX_15_8 = 0x44 ,P1MAX_7_0 = 0x45,
                P1MIN_15_8 = 0x46 , P1MIN_7_0 = 0x47,I2MAX_15_8 = 0x48 ,I2MAX_7_0 = 0x49,I2MIN_15_8 = 0x4A,I2MIN_7_0 = 0x4B,
                P2MAX_15_8 = 0x4C,P2MAX_7_0 = 0x4D,P2MIN_15_8 = 0x4E , P2MIN_7_0 = 0x4F ,BATMAX_15_8 = 0x50 , BATMAX_7_0 = 0x51,
                BATMIN_15_8 = 0x52, BATMIN_7_0 = 0x53, TEMPMAX_15_8 = 0x54, TEMPMAX_7_0 = 0x55, TEMPMIN_15_8 = 0x56,TEMPMIN_7_0 = 0x57,
                VCCMAX_15_8 = 0x58,VCCMAX_7_0 = 0x59,VCCMIN_15_8 = 0x5A,VCCMIN_7_0 = 0x5B,SLOT1MAX_15_8 = 0x5C, SLOT1MAX_7_0 = 0x5D,
                SLOT1MIN_15_8 = 0x5E, SLOT1MIN_7_0 = 0x5F, SLOT2MAX_15_8 = 0x60, SLOT2MAX_7_0 = 0x61, SLOT2MIN_15_8 = 0x62, SLOT2MIN_7_0 = 0x63,
                WKUPACK = 0x70,

                I1RAW_23_16=0x79, I1RAW_15_8 = 0x7A, I1RAW_7_0 = 0x7B,
                I2RAW_23_26 = 0x7C, I2RAW_25_8 = 0x7D, I2RAW_7_0 = 0x7E,

                /// <summary>
                /// Each status byte at 0x80 to 0x87 has an M-suffixed partner exactly 0x08 higher;
                /// for example, STATC is 0x83 and STATCM is 0x8B.
                /// </summary>
                STATUS = 0x80,STATVT = 0x81,STATIP = 0x82,STATC = 0x83,STATE = 0x84,STATCEOF = 0x85,STATTB = 0x86,STATVCC = 0x87,
                STATUSM = 0x88,STATVTM = 0x89,STATIPM = 0x8A,STATCM = 0x8B,STATEM = 0x8C,STATCEOFM = 0x8D,STATTBM = 0x8E,STATVCCM = 0x8F,

                /// <summary>
                /// The three-byte values here run back to back, each starting three above the one
                /// before: I1 at 0x90, P1 at 0x93, I2 at 0x96, up to IAVG1 ending at 0x9E.
                /// </summary>
                I1_23_16 = 0x90, I1_15_8 = 0x91, I1_7_0 = 0x92,
                P1_23_16 = 0x93, P1_15_8 = 0x94, P1_7_0 = 0x95,
                I2_23_16 = 0x96, I2_15_8 = 0x97, I2_7_0 = 0x98,
                P2_23_16 = 0x99, P2_15_8 = 0x9A, P2_7_0 = 0x9B,
                IAVG1_23_16 = 0x9C, IAVG1_15_8 = 0x9D, IAVG1_7_0 = 0x9E,

                GCV = 0x9F,

                /// <summary>
                /// Two-byte values fill 0xA0 to 0xAB, then IAVG2 returns to three bytes at 0xAC.
                /// </summary>
                BAT_15_8 = 0xA0, BAT_7_0 = 0xA1,
                TEMP_15_8 = 0xA2, TEMP_7_0 = 0xA3,
                VCC_15_8 = 0xA4, VCC_7_0 = 0xA5,
                SLOT1_15_8 = 0xA6, SLOT1_7_0 = 0xA7,
                SLOT2_15_8 = 0xA8, SLOT2_7_0 = 0xA9,
                VREF_15_8 = 0xAA, VREF_7_0 = 0xAB,
                IAVG2_23_16 = 0xAC, IAVG2_15_8 = 0xAD, IAVG2_7_0 = 0xAE,

                GCI1 = 0xAF,

                /// <summary>
                /// The I1 block (0xB0 to 0xBE) and the I2 block (0xC0 to 0xCE) share one layout
                /// offset by 0x10, so I1H3 at 0xB9 pairs with I2H3 at 0xC9.
                /// </summary>
                I1AVG_23_16 = 0xB0, I1AVG_15_8 = 0xB1, I1AVG_7_0 = 0xB2,
                I1H1_23_16 = 0xB3, I1H1_15_8 = 0xB4, I1H1_7_0 = 0xB5, I1H2_23_16 = 0xB6, I1H2_15_8 = 0xB7, I1H2_7_0 = 0xB8,
                I1H3_23_16 = 0xB9, I1H3_15_8 = 0xBA, I1H3_7_0 = 0xBB, I1H4_23_16 = 0xBC, I1H4_15_8 = 0xBD, I1H4_7_0 = 0xBE,

                I2AVG_23_16 = 0xC0, I2AVG_15_8 = 0xC1, I2AVG_7_0 = 0xC2,
                I2H1_23_16 = 0xC3, I2H1_15_8 = 0xC4, I2H1_7_0 = 0xC5, I2H2_23_16 = 0xC6, I2H2_15_8 = 0xC7, I2H2_7_0 = 0xC8,
                I2H3_23_16 = 0xC9, I2H3_15_8 = 0xCA, I2H3_7_0 = 0xCB, I2H4_23_16 = 0xCC, I2H4_15_8 = 0xCD, I2H4_7_0 = 0xCE,

                /// <summary>
                /// Several of these single-byte registers share their name with a [Flags] enum
                /// further down. They are separate types: Regs.OCC1CTRL is the number 0xDE, while
                /// Mem2949.OCC1CTRL holds bit masks.
                /// </summary>
                DBGCNT = 0xD5, OCC1CTRLSHDW = 0xD9, OCC2CTRLSHDW = 0xDA, EXTFAULTS = 0xDC, FAULTS = 0xDD,
                OCC1CTRL = 0xDE, OCC2CTRL = 0xDF,

                GCI2 = 0xE0, ACCCTRL1 = 0xE1, ACCCTRL2 = 0xE2, ACCI1DB = 0xE4, ACCI2DB = 0xE5,
                F24GCVH = 0xE6, F24GCVM = 0xE7, GPIO4HBCTRL = 0xE8, TBCTRL = 0xE9, F24GCVL = 0xEA,
                SLOT1MUXN = 0xEB, SLOT1MUXP = 0xEC, SLOT2MUXN = 0xED, SLOT2MUXP = 0xEE, OPCTRL = 0xF0,
                FCURGPIOCTRL = 0xF1, FGPIOCTRL = 0xF2, FAMUXN = 0xF3, FAMUXP = 0xF4, FACTRL = 0xF5,

                FIFOI1 = 0xF7, FIFOI2 = 0xF8, FIFOBAT = 0xF9, FIFOAUX = 0xFA,
                RDCVIADDR = 0xFC, REGSCTRL = 0xFF,

                /// <summary>
                /// C1TH at 0x100 and TB1TH at 0x10C sit exactly 0x100 above C1 and TB1. E1TH,
                /// however, is at 0x110 rather than 0x106, so that offset does not hold for every
                /// group. C1TL fills the six bytes between.
                /// </summary>
                C1TH_47_40 = 0x100, C1TH_39_32 = 0x101, C1TH_31_24 = 0x102, C1TH_23_16 = 0x103, C1TH_15_8 = 0x104, C1TH_7_0 = 0x105,
                C1TL_47_40 = 0x106, C1TL_39_32 = 0x107, C1TL_31_24 = 0x108, C1TL_23_16 = 0x109, C1TL_15_8 = 0x10A, C1TL_7_0 = 0x10B,
                TB1TH_31_24 = 0x10C, TB1TH_23_16 = 0x10D, TB1TH_15_8 = 0x10E, TB1TH_7_0 = 0x10F,

                E1TH_47_40 = 0x110, E1TH_39_32 = 0x111, E1TH_31_24 = 0x112, E1TH_23_16 = 0x113, E1TH_15_8 = 0x114, E1TH_7_0 = 0x115,
                E1TL_47_40 = 0x116, E1TL_39_32 = 0x117, E1TL_31_24 = 0x118, E1TL_23_16 = 0x119, E1TL_15_8 = 0x11A, E1TL_7_0 = 0x11B,

                C2TH_47_40 = 0x120, C2TH_39_32 = 0x121, C2TH_31_24 = 0x122, C2TH_23_16 = 0x123, C2TH_15_8 = 0x124, C2TH_7_0 = 0x125,
                C2TL_47_40 = 0x126, C2TL_39_32 = 0x127, C2TL_31_24 = 0x128, C2TL_23_16 = 0x129, C2TL_15_8 = 0x12A, C2TL_7_0 = 0x12B,
                TB2TH_31_24 = 0x12C, TB2TH_23_16 = 0x12D, TB2TH_15_8 = 0x12E, TB2TH_7_0 = 0x12F,

                E2TH_47_40 = 0x130, E2TH_39_32 = 0x131, E2TH_31_24 = 0x132, E2TH_23_16 = 0x133, E2TH_15_8 = 0x134, E2TH_7_0 = 0x135,
                E2TL_47_40 = 0x136, E2TL_39_32 = 0x137, E2TL_31_24 = 0x138, E2TL_23_16 = 0x139, E2TL_15_8 = 0x13A, E2TL_7_0 = 0x13B,

                /// <summary>
                /// The C3 thresholds are eight bytes each, like C3 itself. TB3TH and the single
                /// EEPROM byte at 0x150 sit between C3TH and C3TL.
                /// </summary>
                C3TH_63_56 = 0x144, C3TH_55_48 = 0x145, C3TH_47_40 = 0x146, C3TH_39_32 = 0x147, C3TH_31_24 = 0x148, C3TH_23_16 = 0x149, C3TH_15_8 = 0x14A, C3TH_7_0 = 0x14B,
                TB3TH_31_24 = 0x14C, TB3TH_23_16 = 0x14D, TB3TH_15_8 = 0x14E, TB3TH_7_0 = 0x14F, EEPROM = 0x150,
                C3TL_63_56 = 0x154, C3TL_55_48 = 0x155, C3TL_47_40 = 0x156, C3TL_39_32 = 0x157, C3TL_31_24 = 0x158, C3TL_23_16 = 0x159, C3TL_15_8 = 0x15A, C3TL_7_0 = 0x15B,

                RS1TC2_23_16 = 0x15C, RS1TC2_15_8 = 0x15D, RS1TC2_7_0 = 0x15E,
                E4TH_63_56 = 0x164, E4TH_55_48 = 0x165, E4TH_47_40 = 0x166, E4TH_39_32 = 0x167, E4TH_31_24 = 0x168, E4TH_23_16 = 0x169, E4TH_15_8 = 0x16A, E4TH_7_0 = 0x16B,
                TB4TH_31_24 = 0x16C, TB4TH_23_16 = 0x16D, TB4TH_15_8 = 0x16E, TB4TH_7_0 = 0x16F,

                /// <summary>
                /// The four ISO bytes at 0x170 to 0x173 sit between the E4TH/TB4TH block and E4TL.
                /// </summary>
                ISO0 = 0x170, ISO1 = 0x171, ISO2 = 0x172, ISORPT = 0x173,

                E4TL_63_56 = 0x174, E4TL_55_48 = 0x175, E4TL_47_40 = 0x176, E4TL_39_32 = 0x177, E4TL_31_24 = 0x178, E4TL_23_16 = 0x179, E4TL_15_8 = 0x17A, E4TL_7_0 = 0x17B,

                RS2TC2_23_16 = 0x17C, RS2TC2_15_8 = 0x17D, RS2TC2_7_0 = 0x17E,
                
                /// <summary>
                /// From I1TH through VCCTL, each two-byte threshold lies exactly 0x140 above the
                /// matching MAX or MIN value; for example, I1TH is at 0x180 and I1MAX at 0x40, and
                /// VCCTL is at 0x19A and VCCMIN at 0x5A.
                /// </summary>
                I1TH_15_8 = 0x180, I1TH_7_0 = 0x181, I1TL_15_8 = 0x182, I1TL_7_0 = 0x183,
                P1TH_15_8 = 0x184, P1TH_7_0 = 0x185, P1TL_15_8 = 0x186, P1TL_7_0 = 0x187,
                I2TH_15_8 = 0x188, I2TH_7_0 = 0x189, I2TL_15_8 = 0x18A, I2TL_7_0 = 0x18B,
                P2TH_15_8 = 0x18C, P2TH_7_0 = 0x18D, P2TL_15_8 = 0x18E, P2TL_7_0 = 0x18F,

                BATTH_15_8 = 0x190, BATTH_7_0 = 0x191, BATTL_15_8 = 0x192, BATTL_7_0 = 0x193,
                TEMPTH_15_8 = 0x194, TEMPTH_7_0 = 0x195, TEMPTL_15_8 = 0x196, TEMPTL_7_0 = 0x197,

                VCCTH_15_8 = 0x198, VCCTH_7_0 = 0x199, VCCTL_15_8 = 0x19A, VCCTL_7_0 = 0x19B,

                /// <summary>
                /// The SLOT thresholds break the 0x140 offset: SLOT1TH is at 0x1A0 while SLOT1MAX
                /// is at 0x5C, and 0x19C to 0x19F have no member.
                /// </summary>
                SLOT1TH_15_8 = 0x1A0, SLOT1TH_7_0 = 0x1A1, SLOT1TL_15_8 = 0x1A2, SLOT1TL_7_0 = 0x1A3,
                SLOT2TH_15_8 = 0x1A4, SLOT2TH_7_0 = 0x1A5, SLOT2TL_15_8 = 0x1A6, SLOT2TL_7_0 = 0x1A7,

                /// <summary>
                /// From 0x1AA to 0x1BB, three-byte groups follow one another without gaps; RSTUNLCK
                /// is a single byte just before them.
                /// </summary>
                RSTUNLCK = 0x1A9, RREF1_23_16 = 0x1AA, RREF1_15_8 = 0x1AB, RREF1_7_0 = 0x1AC,
                RREF2_23_16 = 0x1AD, RREF2_15_8 = 0x1AE, RREF2_7_0 = 0x1AF,
                RS1GC_23_16 = 0x1B0, RS1GC_15_8 = 0x1B1, RS1GC_7_0 = 0x1B2,
                RS2GC_23_16 = 0x1B3, RS2GC_15_8 = 0x1B4, RS2GC_7_0 = 0x1B5,
                RSRATIO_23_16 = 0x1B6, RSRATIO_15_8 = 0x1B7, RSRATIO_7_0 = 0x1B8,
                BATGC_23_16 = 0x1B9, BATGC_15_8 = 0x1BA, BATGC_7_0 = 0x1BB,

                /// <summary>
                /// These four single bytes at 0x1BC to 0x1BF, and the second set at 0x1CC to 0x1CF,
                /// surround the three-byte MUX1GC to MUX4GC block.
                /// </summary>
                MUXNSET1 = 0x1BC, MUXPSET1 = 0x1BD, MUXNSET2 = 0x1BE, MUXPSET2 = 0x1BF,

                MUX1GC_23_16 = 0x1C0, MUX1GC_15_8 = 0x1C1, MUX1GC_7_0 = 0x1C2,
                MUX2GC_23_16 = 0x1C3, MUX2GC_15_8 = 0x1C4, MUX2GC_7_0 = 0x1C5,
                MUX3GC_23_16 = 0x1C6, MUX3GC_15_8 = 0x1C7, MUX3GC_7_0 = 0x1C8,
                MUX4GC_23_16 = 0x1C9, MUX4GC_15_8 = 0x1CA, MUX4GC_7_0 = 0x1CB,

                MUXNSET3 = 0x1CC, MUXPSET3 = 0x1CD, MUXNSET4 = 0x1CE, MUXPSET4 = 0x1CF,

                /// <summary>
                /// The NTC1 block at 0x1D0 and the NTC2 block at 0x1E0 share one layout offset by
                /// 0x10. RS1T0/RS2T0 are two bytes; the rest are three.
                /// </summary>
                NTC1A_23_16 = 0x1D0, NTC1A_15_8 = 0x1D1, NTC1A_7_0 = 0x1D2,
                NTC1B_23_16 = 0x1D3, NTC1B_15_8 = 0x1D4, NTC1B_7_0 = 0x1D5,
                NTC1C_23_16 = 0x1D6, NTC1C_15_8 = 0x1D7, NTC1C_7_0 = 0x1D8,
                RS1TC_23_16 = 0x1D9, RS1TC_15_8 = 0x1DA, RS1TC_7_0 = 0x1DB,
                RS1T0_15_8 = 0x1DC, RS1T0_7_0 = 0x1DD,

                /// <summary>
                /// ADCCONF sits alone at 0x1DF between the two NTC blocks; its bit masks are the
                /// ADCCONF flags enum at the end.
                /// </summary>
                ADCCONF = 0x1DF,

                NTC2A_23_16 = 0x1E0, NTC2A_15_8 = 0x1E1, NTC2A_7_0 = 0x1E2,
                NTC2B_23_16 = 0x1E3, NTC2B_15_8 = 0x1E4, NTC2B_7_0 = 0x1E5,
                NTC2C_23_16 = 0x1E6, NTC2C_15_8 = 0x1E7, NTC2C_7_0 = 0x1E8,
                RS2TC_23_16 = 0x1E9, RS2TC_15_8 = 0x1EA, RS2TC_7_0 = 0x1EB,
                RS2T0_15_8 = 0x1EC, RS2T0_7_0 = 0x1ED,

                /// <summary>
                /// ANAINFO at 0x1EF is the highest value in Regs.
                /// </summary>
                DIGINFO = 0x1EE, ANAINFO = 0x1EF
            }

            /// <summary>
            /// One member per multi-byte quantity, equal to the Regs value of its first byte, so
            /// (int)AtomRegs.I1 == (int)Regs.I1_23_16 == 0x90. The width is not encoded; it is only
            /// visible in how many Regs entries share the prefix, such as four for TB1, from 0x0C
            /// to 0x0F.
            /// </summary>
            public enum AtomRegs
            {
                C1 = 0x00, E1 = 0x06, TB1 = 0x0C,
                C2 = 0x10, E2 = 0x16, TB2 = 0x1C,
                C3 = 0x24, TB3 = 0x2C,
                E4 = 0x34, TB4 = 0x3C,

                I1MAX = 0x40, I1MIN = 0x42, P1MAX = 0x44, P1MIN = 0x46,
                I2MAX = 0x48, I2MIN = 0x4A, P2MAX = 0x4C, P2MIN = 0x4E,
                BATMAX = 0x50, BATMIN = 0x52, TEMPMAX = 0x54, TEMPMIN = 0x56,
                VCCMAX = 0x58, VCCMIN = 0x5A,
                SLOT1MAX = 0x5C, SLOT1MIN = 0x5E, SLOT2MAX = 0x60, SLOT2MIN = 0x62,

                I1RAW = 0x79, I2RAW = 0x7C,

                I1 = 0x90, P1 = 0x93, I2 = 0x96, P2 = 0x99, IAVG1 = 0x9C,
                BAT = 0xA0, TEMP = 0xA2, VCC = 0xA4, SLOT1 = 0xA6, SLOT2 = 0xA8, VREF = 0xAA,
                IAVG2 =0xAC,
                I1AVG = 0xB0,
                I1H1 = 0xB3, I1H2 = 0xB6, I1H3 = 0xB9, I1H4 = 0xBC,
                I2AVG = 0xC0, I2H1 = 0xC3, I2H2 = 0xC6, I2H3 = 0xC9, I2H4 = 0xCC,

                C1TH = 0x100, C1TL = 0x106, TB1TH = 0x10C,
                E1TH = 0x110, E1TL = 0x116,
                C2TH = 0x120, C2TL = 0x126, TB2TH = 0x12C,
                E2TH = 0x130, E2TL = 0x136,
                C3TH = 0x144, TB3TH = 0x14C, C3TL = 0x154,
                RS1TC2 = 0x15C,
                E4TH = 0x164, TB4TH = 0x16C, E4TL = 0x174,
                RS2TC2 = 0x17C,

                I1TH = 0x180, I1TL = 0x182, P1TH = 0x184, P1TL = 0x186,
                I2TH = 0x188, I2TL = 0x18A, P2TH = 0x18C, P2TL = 0x18E,
                BATTH = 0x190, BATTL = 0x192, TEMPTH = 0x194, TEMPTL = 0x196,
                VCCTH = 0x198, VCCTL = 0x19A,
                SLOT1TH = 0x1A0, SLOT1TL = 0x1A2, SLOT2TH = 0x1A4, SLOT2TL = 0x1A6,

                RREF1 = 0x1AA, RREF2 = 0x1AD,
                RS1GC = 0x1B0, RS2GC = 0x1B3, RSRATIO = 0x1B6, BATGC = 0x1B9,
                
                MUX1GC = 0x1C0, MUX2GC = 0x1C3, MUX3GC = 0x1C6, MUX4GC = 0x1C9,

                NTC1A = 0x1D0, NTC1B = 0x1D3, NTC1C = 0x1D6, RS1TC = 0x1D9, RS1T0 = 0x1DC,

                NTC2A = 0x1E0, NTC2B = 0x1E3, NTC2C = 0x1E6, RS2TC = 0x1E9, RS2T0 = 0x1EC
            }
            /// <summary>
            /// Repeats AtomRegs member for member with a Phy suffix and the same numbers, so a cast
            /// through int maps one to the other; for example, (AtomValues)(int)AtomRegs.BAT is
            /// BATPhy at 0xA0. A member added to only one of the two breaks that match.
            /// </summary>
            public enum AtomValues
            {
                C1Phy = 0x00, E1Phy = 0x06, TB1Phy = 0x0C,
                C2Phy = 0x10, E2Phy = 0x16, TB2Phy = 0x1C,
                C3Phy = 0x24, TB3Phy = 0x2C,
                E4Phy = 0x34, TB4Phy = 0x3C,

                I1MAXPhy = 0x40, I1MINPhy = 0x42, P1MAXPhy = 0x44, P1MINPhy = 0x46,
                I2MAXPhy = 0x48, I2MINPhy = 0x4A, P2MAXPhy = 0x4C, P2MINPhy = 0x4E,
                BATMAXPhy = 0x50, BATMINPhy = 0x52, TEMPMAXPhy = 0x54, TEMPMINPhy = 0x56,
                VCCMAXPhy = 0x58, VCCMINPhy = 0x5A,
                SLOT1MAXPhy = 0x5C, SLOT1MINPhy = 0x5E, SLOT2MAXPhy = 0x60, SLOT2MINPhy = 0x62,

                I1RAWPhy = 0x79, I2RAWPhy = 0x7C,

                I1Phy = 0x90, P1Phy = 0x93, I2Phy = 0x96, P2Phy = 0x99, IAVG1Phy = 0x9C,
                BATPhy = 0xA0, TEMPPhy = 0xA2, VCCPhy = 0xA4, SLOT1Phy = 0xA6, SLOT2Phy = 0xA8, VREFPhy = 0xAA,
                IAVG2Phy = 0xAC,
                I1AVGPhy = 0xB0,
                I1H1Phy = 0xB3, I1H2Phy = 0xB6, I1H3Phy = 0xB9, I1H4Phy = 0xBC,
                I2AVGPhy = 0xC0, I2H1Phy = 0xC3, I2H2Phy = 0xC6, I2H3Phy = 0xC9, I2H4Phy = 0xCC,

                C1THPhy = 0x100, C1TLPhy = 0x106, TB1THPhy = 0x10C,
                E1THPhy = 0x110, E1TLPhy = 0x116,
                C2THPhy = 0x120, C2TLPhy = 0x126, TB2THPhy = 0x12C,
                E2THPhy = 0x130, E2TLPhy = 0x136,
                C3THPhy = 0x144, TB3THPhy = 0x14C, C3TLPhy = 0x154,
                RS1TC2Phy = 0x15C,
                E4THPhy = 0x164, TB4THPhy = 0x16C, E4TLPhy = 0x174,
                RS2TC2Phy = 0x17C,

                I1THPhy = 0x180, I1TLPhy = 0x182, P1THPhy = 0x184, P1TLPhy = 0x186,
                I2THPhy = 0x188, I2TLPhy = 0x18A, P2THPhy = 0x18C, P2TLPhy = 0x18E,
                BATTHPhy = 0x190, BATTLPhy = 0x192, TEMPTHPhy = 0x194, TEMPTLPhy = 0x196,
                VCCTHPhy = 0x198, VCCTLPhy = 0x19A,
                SLOT1THPhy = 0x1A0, SLOT1TLPhy = 0x1A2, SLOT2THPhy = 0x1A4, SLOT2TLPhy = 0x1A6,

                RREF1Phy = 0x1AA, RREF2Phy = 0x1AD,
                RS1GCPhy = 0x1B0, RS2GCPhy = 0x1B3, RSRATIOPhy = 0x1B6, BATGCPhy = 0x1B9,
                
                MUX1GCPhy = 0x1C0, MUX2GCPhy = 0x1C3, MUX3GCPhy = 0x1C6, MUX4GCPhy = 0x1C9,

                NTC1APhy = 0x1D0, NTC1BPhy = 0x1D3, NTC1CPhy = 0x1D6, RS1TCPhy = 0x1D9, RS1T0Phy = 0x1DC,

                NTC2APhy = 0x1E0, NTC2BPhy = 0x1E3, NTC2CPhy = 0x1E6, RS2TCPhy = 0x1E9, RS2T0Phy = 0x1EC
            }

            /// <summary>
            /// OCC1EN is bit 0. OCC1DAC0 to OCC1DAC2 form a three-bit field in bits 1-3, DGLT0/1
            /// form a field in bits 4-5, and POL0/1 form one in bits 6-7. A field value is built by
            /// OR-ing its bits; DAC value 5 is OCC1DAC0 | OCC1DAC2 = 0b0000_1010, and all three
            /// bits must be masked off before a new value is ORed in.
            /// </summary>
            [Flags]
            public enum OCC1CTRL : byte
            {
                OCC1EN = 0b0000_0001, OCC1DAC0 = 0b0000_0010, OCC1DAC1 = 0b0000_0100, OCC1DAC2 = 0b0000_1000,
                OCC1DGLT0 = 0b0001_0000, OCC1DGLT1 = 0b0010_0000,
                OCC1POL0 = 0b0100_0000, OCC1POL1 = 0b1000_0000
            }
            /// <summary>
            /// Same bit layout as OCC1CTRL, so a byte cast to either enum keeps its bits in place.
            /// </summary>
            [Flags]
            public enum OCC2CTRL : byte
            {
                OCC2EN = 0b0000_0001, OCC2DAC0 = 0b0000_0010, OCC2DAC1 = 0b0000_0100, OCC2DAC2 = 0b0000_1000,
                OCC2DGLT0 = 0b0001_0000, OCC2DGLT1 = 0b0010_0000,
                OCC2POL0 = 0b0100_0000, OCC2POL1 = 0b1000_0000
            }
            /// <summary>
            /// Two two-bit fields, in bits 0-1 and 2-3. The upper four bits have no member, so
            /// ToString of a value with any of them set prints only the number, as with
            /// (ACCCTRL1)0x11, which gives "17".
            /// </summary>
            [Flags]
            public enum ACCCTRL1 : byte
            {
                ACC1I10 = 0b0000_0001, ACC1I11 = 0b0000_0010, ACC2I20 = 0b0000_0100, ACC2I21 = 0b0000_1000
            }
            /// <summary>
            /// Repeats the ACCCTRL1 arrangement twice: the ACC3 bits are in the low nibble, and
            /// each ACC4 mask is the matching ACC3 mask shifted left by four.
            /// </summary>
            [Flags]
            public enum ACCCTRL2 : byte
            {
                ACC3I10 = 0b0000_0001, ACC3I11 = 0b0000_0010, ACC3I20 = 0b0000_0100, ACC3I21 = 0b0000_1000,
                ACC4I10 = 0b0001_0000, ACC4I11 = 0b0010_0000, ACC4I20 = 0b0100_0000, ACC4I21 = 0b1000_0000
            }

            [Flags]
            public enum GPIO4HBCTRL : byte
            {
                GPIO4HBEN = 0b0000_0001
            }
            /// <summary>
            /// Single-bit masks that combine with OR; for example, CLR | SSHOT is 0b0000_0110. Bits
            /// 4 and 6 have no member.
            /// </summary>
            [Flags]
            public enum OPCTRL : byte
            {
                SLEEP = 0b0000_0001, CLR = 0b0000_0010, SSHOT = 0b0000_0100, CONT = 0b0000_1000,
                ADJUPD = 0b0010_0000, RST = 0b1000_0000
            }
            /// <summary>
            /// GPIO5CTRL0/1 form a two-bit field in bits 0-1, and bits 2-3 are unnamed. Each MUX
            /// side uses a polarity bit with an enable bit directly above it.
            /// </summary>
            [Flags]
            public enum FCURGPIOCTRL : byte
            {
                GPIO5CTRL0 = 0b0000_0001, GPIO5CTRL1 = 0b0000_0010,
                MUXPCURPOL = 0b0001_0000, MUXPCUREN = 0b0010_0000,
                MUXNCURPOL = 0b0100_0000, MUXNCUREN = 0b1000_0000
            }
            /// <summary>
            /// Four two-bit fields, one per GPIO number n, in bits 2(n-1) and 2(n-1)+1. The GPIO3
            /// field, for example, is (value &gt;&gt; 4) &amp; 0b11.
            /// </summary>
            [Flags]
            public enum FGPIOCTRL : byte
            {
                GPIO1CTRL0 = 0b0000_0001, GPIO1CTRL1 = 0b0000_0010,
                GPIO2CTRL0 = 0b0000_0100, GPIO2CTRL1 = 0b0000_1000,
                GPIO3CTRL0 = 0b0001_0000, GPIO3CTRL1 = 0b0010_0000,
                GPIO4CTRL0 = 0b0100_0000, GPIO4CTRL1 = 0b1000_0000
            }
            /// <summary>
            /// Five bits give a field from 0 to 31, wide enough for every AuxMux number. The value
            /// 22 (AuxMux.VREF2's number) is FAMUXN1 | FAMUXN2 | FAMUXN4.
            /// </summary>
            [Flags]
            public enum FAMUXN : byte
            {
                FAMUXN0 = 0b0000_0001, FAMUXN1 = 0b0000_0010, FAMUXN2 = 0b0000_0100, FAMUXN3 = 0b0000_1000,
                FAMUXN4 = 0b0001_0000
            }
            /// <summary>
            /// Same five-bit layout as FAMUXN.
            /// </summary>
            [Flags]
            public enum FAMUXP : byte
            {
                FAMUXP0 = 0b0000_0001, FAMUXP1 = 0b0000_0010, FAMUXP2 = 0b0000_0100, FAMUXP3 = 0b0000_1000,
                FAMUXP4 = 0b0001_0000
            }

            /// <summary>
            /// Four independent single-bit masks in the low nibble; bits 4-7 have no member.
            /// </summary>
            [Flags]
            public enum FACTRL : byte
            {
                FACONV = 0b0000_0001, FACHA = 0b0000_0010, FACH1 = 0b0000_0100, FACH2 = 0b0000_1000
            }

            /// <summary>
            /// The MLK value is obtained by masking with MLK0 | MLK1 and shifting right by four,
            /// which gives 0 to 3.
            /// </summary>
            [Flags]
            public enum REGSCTRL : byte
            {
                /// <summary>
                /// MLK0 and MLK1 form a two-bit field in bits 4 and 5. RFU (bits 1 and 3) and RFU2
                /// (bit 6) are reserved.
                /// </summary>
                PAGE = 0b0000_0001, BCREN = 0b0000_0100, MLK0 = 0b0001_0000, MLK1 = 0b0010_0000, RDCVCONF = 0b1000_0000,
                /// <summary>
                /// RFU covers two bits, so HasFlag(REGSCTRL.RFU) is true only when both bit 1 and
                /// bit 3 are set.
                /// </summary>
                RFU = 0b0000_1010, RFU2 = 0b0100_0000
            }

            /// <summary>
            /// Each of the eight bits has its own member, with one bit per member from 1 up to
            /// 0x80.
            /// </summary>
            [Flags]
            public enum ISORPT : byte
            {
                ISORPT0 = 0b0000_00001, ISORPT1 = 0b0000_00010, ISORPT2 = 0b0000_00100, ISORPT3 = 0b0000_1000,
                ISORPT4 = 0b0001_0000, ISORPT5 = 0b0010_0000, ISORPT6 = 0b0100_0000, ISORPT7 = 0b1000_0000
            }

            /// <summary>
            /// All eight bits are named, but there is no zero member, so a fault-free byte prints
            /// as "0" in ToString. Several faults at once print as a comma-separated list of names.
            /// </summary>
            [Flags]
            public enum FAULTS : byte
            {
                PROMERR = 0b0000_0001, TSD = 0b0000_0010, INTCOMMERR = 0b0000_0100, EXTCOMMERR = 0b0000_1000,
                FAERR = 0b0001_0000, HWBIST = 0b0010_0000, CRCCFG = 0b0100_0000, CRCMEM = 0b1000_0000
            }

            /// <summary>
            /// Bit 6 has no member, so a byte with it set prints only as a number.
            /// </summary>
            [Flags]
            public enum EXTFAULTS : byte
            {
                HD1BITERR = 0b0000_0001, ROMERR = 0b0000_0010, MEMERR = 0b0000_0100, FCAERR = 0b0000_1000,
                XRAMERR = 0b0001_0000, IRAMERR = 0b0010_0000, HWMBISTEXEC = 0b1000_0000
            }

            /// <summary>
            /// Bit 1 has no member.
            /// </summary>
            [Flags]
            public enum ISO0 : byte
            {
                FERR = 0b0000_0001, ISERERRINJ = 0b0000_0100, ESERERRINJ = 0b0000_1000, FCAERRINJ = 0b0001_0000,
                HWBISTINJ = 0b0010_0000, CRCCFGINJ = 0b0100_0000, MEMERRINJ = 0b1000_0000
            }
            /// <summary>
            /// Each upper-nibble RSL mask is its lower-nibble partner shifted left by four; for
            /// example, AFSR2 is 0b0000_0100 and AFSR2RSL is 0b0100_0000.
            /// </summary>
            [Flags]
            public enum ISO1 : byte
            {
                AFSR1 = 0b0000_0001, AFSR1S = 0b0000_00010, AFSR2 = 0b0000_0100, VSANITY = 0b0000_1000,
                AFSR1RSL = 0b0001_0000, AFSR1SRSL = 0b0010_0000, AFSR2RSL = 0b0100_0000, VSANITYRSL = 0b1000_0000
            }
            /// <summary>
            /// RSLDATAPUMP is DATAPUMP shifted left by four. Bits 2 and 3 have no member.
            /// </summary>
            [Flags]
            public enum ISO2 : byte
            {
                DATAPUMP = 0b0000_0001, SHORTOCC = 0b0000_0010, RSLDATAPUMP = 0b0001_0000, AFSR1FT1 = 0b0010_0000,
                AFSR1FT2 = 0b0100_0000, AFSR1FT3 = 0b1000_0000
            }
            /// <summary>
            /// The four low bits pair with the four high bits: each RSL mask is its partner shifted
            /// left by four, so SAVE is 0b0000_0100 and SAVERSL is 0b0100_0000.
            /// </summary>
            [Flags]
            public enum EEPROM : byte
            {
                INIT = 0b0000_0001, CHECK = 0b0000_0010, SAVE = 0b0000_0100, RESTORE = 0b0000_1000,
                INITRSL = 0b0001_0000, CHECKRSL = 0b0010_0000, SAVERSL = 0b0100_0000, RESTORERSL = 0b1000_0000
            }

            /// <summary>
            /// Bits 2 and 7 have no member. The others are independent single-bit masks.
            /// </summary>
            [Flags]
            public enum ADCCONF : byte
            {
                P1ASV = 0b0000_0001, P2ASV = 0b0000_0010, NTC1 = 0b0000_1000, NTC2 = 0b0001_0000, RES = 0b0010_0000,
                NTCSLOT1 = 0b0100_0000
            }
        }
    }
}
