/*
 * Declares named register addresses and bit flags for OBDEREN2947_8_9, so other code can use names
 * instead of raw numbers. Mem2947 has two kinds of enum. The int-based ones list addresses: whole
 * multi-byte quantities (AtomRegs, mirrored by AtomValues), every single byte (Regs), and subsets
 * of Regs (RegsCoR, RegsRW, SpecialRegs). The byte-based [Flags] enums name the bits inside single
 * registers. Mem2949 holds floating-point constants and static readonly lookup tables keyed by int
 * or Type. Nothing links the enums to each other, so changing an address means changing it in
 * every enum that lists it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using OBDEREN.ComInterfaces;
using OBDEREN.Common;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables;

namespace OBDEREN.MixedSignalDevices
{
    #region Register AccsessInterface class derivations

    public partial class OBDEREN2947_8_9 : DeviceBase, IMemDerivate, IAsyncDeviceAccess, IDeviceAccess
    {
        
        
        public static partial class Mem2947
        {
            /// <summary>
            /// Start address of each multi-byte quantity. An entry's width is the distance to the
            /// next entry, counting the Regs bytes in between. For example, C1 = 0 and E1 = 6
            /// enclose Regs C1_47_40 through C1_7_0 at addresses 0–5, which is six bytes or 48
            /// bits. IMAX = 64 and IMIN = 66 give a two-byte, 16-bit value. Values run past 255, so
            /// the enum keeps its default int base.
            /// </summary>
            public enum AtomRegs
            {
                /// <summary>
                /// Counterpart of Regs.C1_47_40, the first of the six bytes 0–5.
                /// </summary>
                C1 = 0,
                E1 = 6,
                /// <summary>
                /// Four bytes (12–15 in Regs) rather than six, so TB1 and TB2 are narrower than the
                /// C and E quantities. C2 follows at 16 with no gap.
                /// </summary>
                TB1 = 12,
                C2 = 16,
                E2 = 22,
                TB2 = 28,
                /// <summary>
                /// Addresses 32–63 are skipped; no enum in this file names a quantity or byte
                /// there.
                /// </summary>
                IMAX = 64,
                IMIN = 66,
                PMAX = 68,
                PMIN = 70,
                VMAX = 80,
                VMIN = 82,
                TEMPMAX = 84,
                TEMPMIN = 86,
                VDVCCMAX = 88,
                VDVCCMIN = 90,
                I = 144,
                P = 147,
                V = 160,
                TEMP = 162,
                VDVCC = 164,
                /// <summary>
                /// IH1 to IH5 are spaced three bytes apart, from 176 to 190. Each matches the
                /// _23_16, _15_8 and _7_0 bytes in Regs.
                /// </summary>
                IH1 = 176,
                IH2 = 179,
                IH3 = 182,
                IH4 = 185,
                IH5 = 188,
                /// <summary>
                /// From here on, addresses exceed 255 and cannot be stored in a byte. The threshold
                /// entries keep the six-byte and four-byte widths, e.g. C1TH at 256 and C1TL at
                /// 262.
                /// </summary>
                C1TH = 256,
                C1TL = 262,
                TB1TH = 268,
                E1TH = 272,
                E1TL = 278,
                C2TH = 288,
                C2TL = 294,
                TB2TH = 300,
                E2TH = 304,
                E2TL = 310,
                ITH = 384,
                ITL = 386,
                PTH = 388,
                PTL = 390,
                VTH = 400,
                VTL = 402,
                TEMPTH = 404,
                TEMPTL = 406,
                VDVCCTH = 408,
                VDVCCTL = 410,
                TEMPTFANH = 412,
                TEMPTFANL = 414
            }

            /// <summary>
            /// Has the same numeric values as AtomRegs, member for member, with a Phy suffix. Both
            /// are int-based, so casting through int yields the matching member:
            /// (AtomValues)(int)AtomRegs.PMAX is PMAXPhy, both 68.
            /// </summary>
            public enum AtomValues
            {
                C1Phy = 0,
                E1Phy = 6,
                TB1Phy = 12,
                C2Phy = 16,
                E2Phy = 22,
                TB2Phy = 28,
                IMAXPhy = 64,
                IMINPhy = 66,
                PMAXPhy = 68,
                PMINPhy = 70,
                VMAXPhy = 80,
                VMINPhy = 82,
                TEMPMAXPhy = 84,
                TEMPMINPhy = 86,
                VDVCCMAXPhy = 88,
                VDVCCMINPhy = 90,
                IPhy = 144,
                PPhy = 147,
                VPhy = 160,
                TEMPPhy = 162,
                VDVCCPhy = 164,
                IH1Phy = 176,
                IH2Phy = 179,
                IH3Phy = 182,
                IH4Phy = 185,
                IH5Phy = 188,
                C1THPhy = 256,
                C1TLPhy = 262,
                TB1THPhy = 268,
                E1THPhy = 272,
                E1TLPhy = 278,
                C2THPhy = 288,
                C2TLPhy = 294,
                TB2THPhy = 300,
                E2THPhy = 304,
                E2TLPhy = 310,
                ITHPhy = 384,
                ITLPhy = 386,
                PTHPhy = 388,
                PTLPhy = 390,
                VTHPhy = 400,
                VTLPhy = 402,
                TEMPTHPhy = 404,
                TEMPTLPhy = 406,
                VDVCCTHPhy = 408,
                VDVCCTLPhy = 410,
                TEMPTFANHPhy = 412,
                TEMPTFANLPhy = 414
            }

            /// <summary>
            /// Bit flags inside the single Regs.GPIOSTATCL byte at 103. Bits 2, 4 and 8 are
            /// unnamed, so Enum.ToString on a raw value with any of them set prints the number
            /// instead of flag names.
            /// </summary>
            [Flags()]
            public enum GPIOSTATCL : byte
            {
                GPOEN = 1,
                GPI = 16,
                GPO = 32,
                FANEN = 64,
                FANPOL = 128
            }

            /// <summary>
            /// Flags for the byte at Regs.OPCTL (240). Bits 16, 32 and 64 have no name.
            /// </summary>
            [Flags()]
            public enum OPCTL : byte
            {
                SHDN = 1,
                CLR = 2,
                SSHOT = 4,
                CONT = 8,
                RST = 128
            }

            /// <summary>
            /// Only the lowest bit of the Regs.PGCTL byte at 255 is named.
            /// </summary>
            [Flags()]
            public enum PGCTL : byte
            {
                PAGE = 1
            }

            /// <summary>
            /// Lists every individually addressed byte. Multi-byte quantities are split into one
            /// member per byte, with the bit range in the name. Single-byte registers reuse the
            /// name of their flag enum where one exists. Within a quantity, the member whose name
            /// has the highest bit range sits at the lowest address, e.g. I_23_16 = 144 and I_7_0 =
            /// 146.
            /// </summary>
            public enum Regs
            {
                C1_47_40 = 0,
                C1_39_32 = 1,
                C1_31_24 = 2,
                C1_23_16 = 3,
                C1_15_8 = 4,
                C1_7_0 = 5,
                E1_47_40 = 6,
                E1_39_32 = 7,
                E1_31_24 = 8,
                E1_23_16 = 9,
                E1_15_8 = 10,
                E1_7_0 = 11,
                TB1_31_24 = 12,
                TB1_23_16 = 13,
                TB1_15_8 = 14,
                TB1_7_0 = 15,
                C2_47_40 = 16,
                C2_39_32 = 17,
                C2_31_24 = 18,
                C2_23_16 = 19,
                C2_15_8 = 20,
                C2_7_0 = 21,
                E2_47_40 = 22,
                E2_39_32 = 23,
                E2_31_24 = 24,
                E2_23_16 = 25,
                E2_15_8 = 26,
                E2_7_0 = 27,
                TB2_31_24 = 28,
                TB2_23_16 = 29,
                TB2_15_8 = 30,
                TB2_7_0 = 31,
                IMAX_15_8 = 64,
                IMAX_7_0 = 65,
                IMIN_15_8 = 66,
                IMIN_7_0 = 67,
                PMAX_15_8 = 68,
                PMAX_7_0 = 69,
                PMIN_15_8 = 70,
                PMIN_7_0 = 71,
                VMAX_15_8 = 80,
                VMAX_7_0 = 81,
                VMIN_15_8 = 82,
                VMIN_7_0 = 83,
                TEMPMAX_15_8 = 84,
                TEMPMAX_7_0 = 85,
                TEMPMIN_15_8 = 86,
                TEMPMIN_7_0 = 87,
                VDVCCMAX_15_8 = 88,
                VDVCCMAX_7_0 = 89,
                VDVCCMIN_15_8 = 90,
                VDVCCMIN_7_0 = 91,
                /// <summary>
                /// A lone byte at 103, between VDVCCMIN_7_0 at 91 and STATUS at 128. The GPIOSTATCL
                /// flag enum of the same name describes its bits.
                /// </summary>
                GPIOSTATCL = 103,
                /// <summary>
                /// Bytes 128–135 are the eight status bytes also listed in RegsCoR. Bytes 136–143
                /// repeat them with an M suffix, each eight above its partner, e.g. STATC at 131
                /// and STATCM at 139.
                /// </summary>
                STATUS = 128,
                STATVT = 129,
                STATIP = 130,
                STATC = 131,
                STATE = 132,
                STATCEOF = 133,
                STATTB = 134,
                STATVDVCC = 135,
                STATUSM = 136,
                STATVTM = 137,
                STATIPM = 138,
                STATCM = 139,
                STATEM = 140,
                STATCEOFM = 141,
                STATTBM = 142,
                STATVDVCCM = 143,
                /// <summary>
                /// Measurement bytes 144–190 appear only in Regs, not in RegsCoR or RegsRW.
                /// </summary>
                I_23_16 = 144,
                I_15_8 = 145,
                I_7_0 = 146,
                P_23_16 = 147,
                P_15_8 = 148,
                P_7_0 = 149,
                V_15_8 = 160,
                V_7_0 = 161,
                TEMP_15_8 = 162,
                TEMP_7_0 = 163,
                VDVCC_15_8 = 164,
                VDVCC_7_0 = 165,
                IH1_23_16 = 176,
                IH1_15_8 = 177,
                IH1_7_0 = 178,
                IH2_23_16 = 179,
                IH2_15_8 = 180,
                IH2_7_0 = 181,
                IH3_23_16 = 182,
                IH3_15_8 = 183,
                IH3_7_0 = 184,
                IH4_23_16 = 185,
                IH4_15_8 = 186,
                IH4_7_0 = 187,
                IH5_23_16 = 188,
                IH5_15_8 = 189,
                IH5_7_0 = 190,
                /// <summary>
                /// Bytes 225, 227, 228 and 232 have names but no flag enum in this file, and 226 is
                /// skipped.
                /// </summary>
                ACCICTL = 225,
                ACCGPCTL = 227,
                ACCIDB = 228,
                ALERTBCTL = 232,
                TBCTL = 233,
                OPCTL = 240,
                PGCTL = 255,
                C1TH_47_40 = 256,
                C1TH_39_32 = 257,
                C1TH_31_24 = 258,
                C1TH_23_16 = 259,
                C1TH_15_8 = 260,
                C1TH_7_0 = 261,
                C1TL_47_40 = 262,
                C1TL_39_32 = 263,
                C1TL_31_24 = 264,
                C1TL_23_16 = 265,
                C1TL_15_8 = 266,
                C1TL_7_0 = 267,
                TB1TH_31_24 = 268,
                TB1TH_23_16 = 269,
                TB1TH_15_8 = 270,
                TB1TH_7_0 = 271,
                E1TH_47_40 = 272,
                E1TH_39_32 = 273,
                E1TH_31_24 = 274,
                E1TH_23_16 = 275,
                E1TH_15_8 = 276,
                E1TH_7_0 = 277,
                E1TL_47_40 = 278,
                E1TL_39_32 = 279,
                E1TL_31_24 = 280,
                E1TL_23_16 = 281,
                E1TL_15_8 = 282,
                E1TL_7_0 = 283,
                C2TH_47_40 = 288,
                C2TH_39_32 = 289,
                C2TH_31_24 = 290,
                C2TH_23_16 = 291,
                C2TH_15_8 = 292,
                C2TH_7_0 = 293,
                C2TL_47_40 = 294,
                C2TL_39_32 = 295,
                C2TL_31_24 = 296,
                C2TL_23_16 = 297,
                C2TL_15_8 = 298,
                C2TL_7_0 = 299,
                TB2TH_31_24 = 300,
                TB2TH_23_16 = 301,
                TB2TH_15_8 = 302,
                TB2TH_7_0 = 303,
                E2TH_47_40 = 304,
                E2TH_39_32 = 305,
                E2TH_31_24 = 306,
                E2TH_23_16 = 307,
                E2TH_15_8 = 308,
                E2TH_7_0 = 309,
                E2TL_47_40 = 310,
                E2TL_39_32 = 311,
                E2TL_31_24 = 312,
                E2TL_23_16 = 313,
                E2TL_15_8 = 314,
                E2TL_7_0 = 315,
                ITH_15_8 = 384,
                ITH_7_0 = 385,
                ITL_15_8 = 386,
                ITL_7_0 = 387,
                PTH_15_8 = 388,
                PTH_7_0 = 389,
                PTL_15_8 = 390,
                PTL_7_0 = 391,
                VTH_15_8 = 400,
                VTH_7_0 = 401,
                VTL_15_8 = 402,
                VTL_7_0 = 403,
                TEMPTH_15_8 = 404,
                TEMPTH_7_0 = 405,
                TEMPTL_15_8 = 406,
                TEMPTL_7_0 = 407,
                VDVCCTH_15_8 = 408,
                VDVCCTH_7_0 = 409,
                VDVCCTL_15_8 = 410,
                VDVCCTL_7_0 = 411,
                TEMPTFANH_15_8 = 412,
                TEMPTFANH_7_0 = 413,
                TEMPTFANL_15_8 = 414,
                TEMPTFANL_7_0 = 415
            }

            /// <summary>
            /// A subset of Regs holding exactly the eight status bytes at 128–135. Each member has
            /// a byte-based flag enum of the same name in this class.
            /// </summary>
            public enum RegsCoR
            {
                STATUS = 128,
                STATVT = 129,
                STATIP = 130,
                STATC = 131,
                STATE = 132,
                STATCEOF = 133,
                STATTB = 134,
                STATVDVCC = 135
            }

            /// <summary>
            /// Equals Regs minus two groups: the status bytes 128–135 listed in RegsCoR, and the
            /// measurement bytes 144–190. Every other byte keeps the same name and value, including
            /// the mask bytes 136–143 and the control bytes. RegsCoR, RegsRW and those measurement
            /// bytes together cover Regs exactly once; a byte added to Regs needs a place in one of
            /// them to keep that partition.
            /// </summary>
            public enum RegsRW
            {
                C1_47_40 = 0,
                C1_39_32 = 1,
                C1_31_24 = 2,
                C1_23_16 = 3,
                C1_15_8 = 4,
                C1_7_0 = 5,
                E1_47_40 = 6,
                E1_39_32 = 7,
                E1_31_24 = 8,
                E1_23_16 = 9,
                E1_15_8 = 10,
                E1_7_0 = 11,
                TB1_31_24 = 12,
                TB1_23_16 = 13,
                TB1_15_8 = 14,
                TB1_7_0 = 15,
                C2_47_40 = 16,
                C2_39_32 = 17,
                C2_31_24 = 18,
                C2_23_16 = 19,
                C2_15_8 = 20,
                C2_7_0 = 21,
                E2_47_40 = 22,
                E2_39_32 = 23,
                E2_31_24 = 24,
                E2_23_16 = 25,
                E2_15_8 = 26,
                E2_7_0 = 27,
                TB2_31_24 = 28,
                TB2_23_16 = 29,
                TB2_15_8 = 30,
                TB2_7_0 = 31,
                IMAX_15_8 = 64,
                IMAX_7_0 = 65,
                IMIN_15_8 = 66,
                IMIN_7_0 = 67,
                PMAX_15_8 = 68,
                PMAX_7_0 = 69,
                PMIN_15_8 = 70,
                PMIN_7_0 = 71,
                VMAX_15_8 = 80,
                VMAX_7_0 = 81,
                VMIN_15_8 = 82,
                VMIN_7_0 = 83,
                TEMPMAX_15_8 = 84,
                TEMPMAX_7_0 = 85,
                TEMPMIN_15_8 = 86,
                TEMPMIN_7_0 = 87,
                VDVCCMAX_15_8 = 88,
                VDVCCMAX_7_0 = 89,
                VDVCCMIN_15_8 = 90,
                VDVCCMIN_7_0 = 91,
                GPIOSTATCL = 103,
                /// <summary>
                /// The mask bytes are here while their status partners at 128–135 are not.
                /// </summary>
                STATUSM = 136,
                STATVTM = 137,
                STATIPM = 138,
                STATCM = 139,
                STATEM = 140,
                STATCEOFM = 141,
                STATTBM = 142,
                STATVDVCCM = 143,
                ACCICTL = 225,
                ACCGPCTL = 227,
                ACCIDB = 228,
                ALERTBCTL = 232,
                TBCTL = 233,
                OPCTL = 240,
                PGCTL = 255,
                C1TH_47_40 = 256,
                C1TH_39_32 = 257,
                C1TH_31_24 = 258,
                C1TH_23_16 = 259,
                C1TH_15_8 = 260,
                C1TH_7_0 = 261,
                C1TL_47_40 = 262,
                C1TL_39_32 = 263,
                C1TL_31_24 = 264,
                C1TL_23_16 = 265,
                C1TL_15_8 = 266,
                C1TL_7_0 = 267,
                TB1TH_31_24 = 268,
                TB1TH_23_16 = 269,
                TB1TH_15_8 = 270,
                TB1TH_7_0 = 271,
                E1TH_47_40 = 272,
                E1TH_39_32 = 273,
                E1TH_31_24 = 274,
                E1TH_23_16 = 275,
                E1TH_15_8 = 276,
                E1TH_7_0 = 277,
                E1TL_47_40 = 278,
                E1TL_39_32 = 279,
                E1TL_31_24 = 280,
                E1TL_23_16 = 281,
                E1TL_15_8 = 282,
                E1TL_7_0 = 283,
                C2TH_47_40 = 288,
                C2TH_39_32 = 289,
                C2TH_31_24 = 290,
                C2TH_23_16 = 291,
                C2TH_15_8 = 292,
                C2TH_7_0 = 293,
                C2TL_47_40 = 294,
                C2TL_39_32 = 295,
                C2TL_31_24 = 296,
                C2TL_23_16 = 297,
                C2TL_15_8 = 298,
                C2TL_7_0 = 299,
                TB2TH_31_24 = 300,
                TB2TH_23_16 = 301,
                TB2TH_15_8 = 302,
                TB2TH_7_0 = 303,
                E2TH_47_40 = 304,
                E2TH_39_32 = 305,
                E2TH_31_24 = 306,
                E2TH_23_16 = 307,
                E2TH_15_8 = 308,
                E2TH_7_0 = 309,
                E2TL_47_40 = 310,
                E2TL_39_32 = 311,
                E2TL_31_24 = 312,
                E2TL_23_16 = 313,
                E2TL_15_8 = 314,
                E2TL_7_0 = 315,
                ITH_15_8 = 384,
                ITH_7_0 = 385,
                ITL_15_8 = 386,
                ITL_7_0 = 387,
                PTH_15_8 = 388,
                PTH_7_0 = 389,
                PTL_15_8 = 390,
                PTL_7_0 = 391,
                VTH_15_8 = 400,
                VTH_7_0 = 401,
                VTL_15_8 = 402,
                VTL_7_0 = 403,
                TEMPTH_15_8 = 404,
                TEMPTH_7_0 = 405,
                TEMPTL_15_8 = 406,
                TEMPTL_7_0 = 407,
                VDVCCTH_15_8 = 408,
                VDVCCTH_7_0 = 409,
                VDVCCTL_15_8 = 410,
                VDVCCTL_7_0 = 411,
                TEMPTFANH_15_8 = 412,
                TEMPTFANH_7_0 = 413,
                TEMPTFANL_15_8 = 414,
                TEMPTFANL_7_0 = 415
            }

            /// <summary>
            /// Flags for Regs.STATC. STATCM below uses the same bit values with an M suffix, so a
            /// bit can be compared across the pair by casting: (byte)STATC.C2H and
            /// (byte)STATCM.C2HM are both 4.
            /// </summary>
            [Flags()]
            public enum STATC : byte
            {
                C1H = 1,
                C1L = 2,
                C2H = 4,
                C2L = 8
            }

            [Flags()]
            public enum STATCEOF : byte
            {
                /// <summary>
                /// STATCEOF leaves bits 4 and 8 unnamed, splitting the C flags (1, 2) from the E
                /// flags (16, 32).
                /// </summary>
                C1OF = 1,
                C2OF = 2,
                E1OF = 16,
                E2OF = 32
            }

            /// <summary>
            /// Mirrors STATCEOF bit for bit, with the same gap at 4 and 8.
            /// </summary>
            [Flags()]
            public enum STATCEOFM : byte
            {
                C1OFM = 1,
                C2OFM = 2,
                E1OFM = 16,
                E2OFM = 32
            }

            [Flags()]
            public enum STATCM : byte
            {
                C1HM = 1,
                C1LM = 2,
                C2HM = 4,
                C2LM = 8
            }

            [Flags()]
            public enum STATE : byte
            {
                /// <summary>
                /// Same bit layout as STATC, with E in place of C.
                /// </summary>
                E1H = 1,
                E1L = 2,
                E2H = 4,
                E2L = 8
            }

            [Flags()]
            public enum STATEM : byte
            {
                E1HM = 1,
                E1LM = 2,
                E2HM = 4,
                E2LM = 8
            }

            [Flags()]
            public enum STATIP : byte
            {
                /// <summary>
                /// IH and IL use bits 1 and 2, while PH and PL use 4 and 8, so the upper nibble is
                /// unnamed.
                /// </summary>
                IH = 1,
                IL = 2,
                PH = 4,
                PL = 8
            }

            [Flags()]
            public enum STATIPM : byte
            {
                IHM = 1,
                ILM = 2,
                PHM = 4,
                PLM = 8
            }

            [Flags()]
            public enum STATTB : byte
            {
                /// <summary>
                /// TB1TH and TB2TH sit in the low bits and TB1OF and TB2OF in 16 and 32, the same
                /// split as STATCEOF.
                /// </summary>
                TB1TH = 1,
                TB2TH = 2,
                TB1OF = 16,
                TB2OF = 32
            }

            [Flags()]
            public enum STATTBM : byte
            {
                TB1THM = 1,
                TB2THM = 2,
                TB1OFM = 16,
                TB2OFM = 32
            }

            /// <summary>
            /// Flags for the byte at Regs.STATUS (128). Bit 128 is unnamed.
            /// </summary>
            [Flags()]
            public enum STATUS : byte
            {
                UVLOA = 1,
                PORA = 2,
                UVLOSTBY = 4,
                UVLOD = 8,
                UPDATE = 16,
                ADCERR = 32,
                TBERR = 64
            }

            /// <summary>
            /// Unlike the other mask enums, STATUSM does not fully mirror its partner. It has no
            /// members for STATUS bits 2 (PORA) and 4 (UVLOSTBY), so a STATUS value cast to STATUSM
            /// with those bits set prints as a number.
            /// </summary>
            [Flags()]
            public enum STATUSM : byte
            {
                UVLOAM = 1,
                UVLODM = 8,
                UPDATEM = 16,
                ADCERRM = 32,
                TBERRM = 64
            }

            /// <summary>
            /// Only the two lowest bits are named here and in STATVDVCCM.
            /// </summary>
            [Flags()]
            public enum STATVDVCC : byte
            {
                VDVCCH = 1,
                VDVCCL = 2
            }

            [Flags()]
            public enum STATVDVCCM : byte
            {
                VDVCCHM = 1,
                VDVCCLM = 2
            }

            /// <summary>
            /// Packs six flags into bits 1–32. STATVTM repeats them for the mask byte at 137.
            /// </summary>
            [Flags()]
            public enum STATVT : byte
            {
                VH = 1,
                VL = 2,
                TEMPH = 4,
                TEMPL = 8,
                FANH = 16,
                FANL = 32
            }

            [Flags()]
            public enum STATVTM : byte
            {
                VHM = 1,
                VLM = 2,
                TEMPHM = 4,
                TEMPLM = 8,
                FANHM = 16,
                FANLM = 32
            }

            /// <summary>
            /// Lists only OPCTL (240) and PGCTL (255). Both also appear in Regs and RegsRW with the
            /// same values.
            /// </summary>
            public enum SpecialRegs
            {
                OPCTL = 240,
                PGCTL = 255
            }

            /// <summary>
            /// All eight bits are named, in two runs: PRE_0–PRE_2 fill the low three bits (mask
            /// 0x07) and DIV_0–DIV_4 the high five (mask 0xF8). For a raw byte 0x2B, the PRE bits
            /// are 0x2B &amp; 0x07 = 3 and the DIV bits are (0x2B &gt;&gt; 3) &amp; 0x1F = 5.
            /// ToString prints "PRE_0, PRE_1, DIV_0, DIV_2".
            /// </summary>
            [Flags()]
            public enum TBCTL : byte
            {
                PRE_0 = 1,
                PRE_1 = 2,
                PRE_2 = 4,
                DIV_0 = 8,
                DIV_1 = 16,
                DIV_2 = 32,
                DIV_3 = 64,
                DIV_4 = 128
            }
        }

        public static partial class Mem2949
        {
            /// <summary>
            /// Public const values are copied into each calling assembly at compile time, so a
            /// changed value reaches other assemblies only after they are rebuilt.
            /// </summary>
            public const double FifoK1 = 0.84395966672247;

            public const double FifoK2 = 1.00048828125;

            public const double FifoILsb = 6.4172253486665E-06;

            public const double FifoALsb = 0.0003166394086513076;

            /// <summary>
            /// Has the same value as FifoALsb, but the two are separate constants, so editing one
            /// leaves the other unchanged.
            /// </summary>
            public const double FifoPasvLsb = 0.0003166394086513076;

            /// <summary>
            /// None of the static readonly dictionaries gets an initializer in this declaration.
            /// Until one is assigned it is null, and indexing it throws NullReferenceException.
            /// Readonly only blocks reassigning the field after static initialization; entries can
            /// still be added, replaced or removed.
            /// </summary>
            public static readonly Dictionary<int, Type> BitMasks;

            public static readonly Dictionary<int, byte> Defaults;

            /// <summary>
            /// Keyed by int like BitMasks and Defaults, so enum members such as Regs values must be
            /// cast to int for lookup.
            /// </summary>
            public static readonly Dictionary<int, string> Description;

            /// <summary>
            /// AtomFormatSize, AtomLSB and AtomUnit share the int key type, so one key can fetch a
            /// size, an LSB and a unit. A missing key makes the indexer throw KeyNotFoundException,
            /// while TryGetValue returns false instead.
            /// </summary>
            public static readonly Dictionary<int, byte> AtomFormatSize;

            public static readonly Dictionary<int, double> AtomLSB;

            public static readonly Dictionary<int, string> AtomUnit;

            /// <summary>
            /// Keyed by Type rather than int. A Type value taken from BitMasks can be used directly
            /// as a key here, e.g. typeof(Mem2947.STATC), to reach its array of strings.
            /// </summary>
            public static readonly Dictionary<Type, string[]> BitMasksDescriptions;
        }
    }

    #endregion
}
