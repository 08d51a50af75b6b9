using System;
using System.Collections.Generic;
using OBDEREN.Observables;

namespace OBDEREN.MixedSignalDevices
{
    public partial class OBDEREN2947_8_9 : DeviceBase, IMemDerivate, IAsyncDeviceAccess, IDeviceAccess
    {
        /// <summary>
        /// Register addresses of the device. Multi-byte quantities are split into one entry per
        /// byte, named by the bit range they hold, and the most significant byte always sits at the
        /// lowest address, so a 48-bit accumulator such as ACCC1 spans 0x00 to 0x05 with bits
        /// 47..40 first.
        /// </summary>
        public enum Regs
        {
            ACCC1_47_40 = 0x00,
            ACCC1_39_32 = 0x01,
            ACCC1_31_24 = 0x02,
            ACCC1_23_16 = 0x03,
            ACCC1_15_8 = 0x04,
            ACCC1_7_0 = 0x05,
            ACCE1_47_40 = 0x06,
            ACCE1_39_32 = 0x07,
            ACCE1_31_24 = 0x08,
            ACCE1_23_16 = 0x09,
            ACCE1_15_8 = 0x0A,
            ACCE1_7_0 = 0x0B,
            TBACC1_31_24 = 0x0C,
            TBACC1_23_16 = 0x0D,
            TBACC1_15_8 = 0x0E,
            TBACC1_7_0 = 0x0F,
            ACCC2_47_40 = 0x10,
            ACCC2_39_32 = 0x11,
            ACCC2_31_24 = 0x12,
            ACCC2_23_16 = 0x13,
            ACCC2_15_8 = 0x14,
            ACCC2_7_0 = 0x15,
            ACCE2_47_40 = 0x16,
            ACCE2_39_32 = 0x17,
            ACCE2_31_24 = 0x18,
            ACCE2_23_16 = 0x19,
            ACCE2_15_8 = 0x1A,
            ACCE2_7_0 = 0x1B,
            TBACC2_31_24 = 0x1C,
            TBACC2_23_16 = 0x1D,
            TBACC2_15_8 = 0x1E,
            TBACC2_7_0 = 0x1F,
            /// <summary>
            /// ACCC3 and ACCE4 are 64-bit and start four addresses later than the 48-bit blocks, so
            /// each block still ends at 0x2B or 0x3B and its 32-bit time-base counter keeps the
            /// same 0x?C to 0x?F slot as channels 1 and 2.
            /// </summary>
            ACCC3_63_56 = 0x24,
            ACCC3_55_48 = 0x25,
            ACCC3_47_40 = 0x26,
            ACCC3_39_32 = 0x27,
            ACCC3_31_24 = 0x28,
            ACCC3_23_16 = 0x29,
            ACCC3_15_8 = 0x2A,
            ACCC3_7_0 = 0x2B,
            TBACC3_31_24 = 0x2C,
            TBACC3_23_16 = 0x2D,
            TBACC3_15_8 = 0x2E,
            TBACC3_7_0 = 0x2F,
            ACCE4_63_56 = 0x34,
            ACCE4_55_48 = 0x35,
            ACCE4_47_40 = 0x36,
            ACCE4_39_32 = 0x37,
            ACCE4_31_24 = 0x38,
            ACCE4_23_16 = 0x39,
            ACCE4_15_8 = 0x3A,
            ACCE4_7_0 = 0x3B,
            TBACC4_31_24 = 0x3C,
            TBACC4_23_16 = 0x3D,
            TBACC4_15_8 = 0x3E,
            TBACC4_7_0 = 0x3F,
            IMAX_15_8 = 0x40,
            IMAX_7_0 = 0x41,
            IMIN_15_8 = 0x42,
            IMIN_7_0 = 0x43,
            PMAX_15_8 = 0x44,
            PMAX_7_0 = 0x45,
            PMIN_15_8 = 0x46,
            PMIN_7_0 = 0x47,
            I_MAX_15_8 = 0x48,
            I_MAX_7_0 = 0x49,
            I_MIN_15_8 = 0x4A,
            I_MIN_7_0 = 0x4B,
            P_MAX_15_8 = 0x4C,
            P_MAX_7_0 = 0x4D,
            P_MIN_15_8 = 0x4E,
            P_MIN_7_0 = 0x4F,
            VMAX_15_8 = 0x50,
            VMAX_7_0 = 0x51,
            VMIN_15_8 = 0x52,
            VMIN_7_0 = 0x53,
            TMAX_15_8 = 0x54,
            TMAX_7_0 = 0x55,
            TMIN_15_8 = 0x56,
            TMIN_7_0 = 0x57,
            AUX_MAX_15_8 = 0x58,
            AUX_MAX_7_0 = 0x59,
            AUX_MIN_15_8 = 0x5A,
            AUX_MIN_7_0 = 0x5B,
            SLOT1_MAX_15_8 = 0x5C,
            SLOT1_MAX_7_0 = 0x5D,
            SLOT1_MIN_15_8 = 0x5E,
            SLOT1_MIN_7_0 = 0x5F,
            SLOT2_MAX_15_8 = 0x60,
            SLOT2_MAX_7_0 = 0x61,
            SLOT2_MIN_15_8 = 0x62,
            SLOT2_MIN_7_0 = 0x63,
            GPIOCTL = 0x67,
            WAKEUP_ACK = 0x70,
            I1RAW_23_16 = 0x79,
            I1RAW_15_8 = 0x7A,
            I1RAW_7_0 = 0x7B,
            /// <summary>
            /// These two names do not follow the bit-range pattern of I1RAW; by address they are
            /// the high, middle and low bytes of I2RAW, so go by the address when pairing them with
            /// I1RAW.
            /// </summary>
            I2RAW_23_26 = 0x7C,
            I2RAW_25_8 = 0x7D,
            I2RAW_7_0 = 0x7E,
            /// <summary>
            /// Status registers 0x80 to 0x87 pair one-to-one with the mask registers 0x88 to 0x8F,
            /// each mask at its status address plus 8.
            /// </summary>
            STATS = 0x80,
            STATVT = 0x81,
            STATIP = 0x82,
            STATACC_C = 0x83,
            STATACC_E = 0x84,
            STATACC_OVF = 0x85,
            STATTBACC = 0x86,
            STATAUX = 0x87,
            STATS_MASK = 0x88,
            STATVT_MASK = 0x89,
            STATIP_MASK = 0x8A,
            STATACC_C_MASK = 0x8B,
            STATACC_E_MASK = 0x8C,
            STATACC_OVF_MASK = 0x8D,
            STATTBACC_MASK = 0x8E,
            STATAUX_MASK = 0x8F,
            I_23_16 = 0x90,
            I_15_8 = 0x91,
            I_7_0 = 0x92,
            P_23_16 = 0x93,
            P_15_8 = 0x94,
            P_7_0 = 0x95,
            /// <summary>
            /// The double underscore keeps these apart from I_23_16 and P_23_16 above; they are
            /// different addresses, so a rename that merges the names would also merge two distinct
            /// registers.
            /// </summary>
            I__23_16 = 0x96,
            I__15_8 = 0x97,
            I__7_0 = 0x98,
            P__23_16 = 0x99,
            P__15_8 = 0x9A,
            P__7_0 = 0x9B,
            IAVG_23_16 = 0x9C,
            IAVG_15_8 = 0x9D,
            IAVG_7_0 = 0x9E,
            GCV = 0x9F,
            V_15_8 = 0xA0,
            V_7_0 = 0xA1,
            T_15_8 = 0xA2,
            T_7_0 = 0xA3,
            AUX_15_8 = 0xA4,
            AUX_7_0 = 0xA5,
            SLOT1_15_8 = 0xA6,
            SLOT1_7_0 = 0xA7,
            SLOT2_15_8 = 0xA8,
            SLOT2_7_0 = 0xA9,
            VREF_15_8 = 0xAA,
            VREF_7_0 = 0xAB,
            I_AVG_23_16 = 0xAC,
            I_AVG_15_8 = 0xAD,
            I_AVG_7_0 = 0xAE,
            GCI1 = 0xAF,
            IHM1_23_16 = 0xB0,
            IHM1_15_8 = 0xB1,
            IHM1_7_0 = 0xB2,
            IHM2_23_16 = 0xB3,
            IHM2_15_8 = 0xB4,
            IHM2_7_0 = 0xB5,
            IHM3_23_16 = 0xB6,
            IHM3_15_8 = 0xB7,
            IHM3_7_0 = 0xB8,
            IHM4_23_16 = 0xB9,
            IHM4_15_8 = 0xBA,
            IHM4_7_0 = 0xBB,
            IHM5_23_16 = 0xBC,
            IHM5_15_8 = 0xBD,
            IHM5_7_0 = 0xBE,
            I_HM1_23_16 = 0xC0,
            I_HM1_15_8 = 0xC1,
            I_HM1_7_0 = 0xC2,
            I_HM2_23_16 = 0xC3,
            I_HM2_15_8 = 0xC4,
            I_HM2_7_0 = 0xC5,
            I_HM3_23_16 = 0xC6,
            I_HM3_15_8 = 0xC7,
            I_HM3_7_0 = 0xC8,
            I_HM4_23_16 = 0xC9,
            I_HM4_15_8 = 0xCA,
            I_HM4_7_0 = 0xCB,
            I_HM5_23_16 = 0xCC,
            I_HM5_15_8 = 0xCD,
            I_HM5_7_0 = 0xCE,
            DEBUG_COMMAND = 0xD0,
            DBG_CNT = 0xD5,
            OCC_1_CTL_SHDW = 0xD9,
            OCC_2_CTL_SHDW = 0xDA,
            HIDDEN_FAULTS = 0xDC,
            MISC_FAULTS = 0xDD,
            OCC_1_CTL = 0xDE,
            OCC_2_CTL = 0xDF,
            GCI2 = 0xE0,
            ACC12_ICTL = 0xE1,
            ACC34_ICTL = 0xE2,
            ACC12_GPCTL = 0xE3,
            IMIN4A = 0xE4,
            I_MIN4A = 0xE5,
            F24GCVH = 0xE6,
            F24GCVM = 0xE7,
            GINTCTL = 0xE8,
            TBCTL = 0xE9,
            F24GCVL = 0xEA,
            SLOW_MUXN1 = 0xEB,
            SLOW_MUXP1 = 0xEC,
            SLOW_MUXN2 = 0xED,
            SLOW_MUXP2 = 0xEE,
            /// <summary>
            /// Addresses 0xF0 to 0xFF are repeated in SpecialRegs below; any change here must be
            /// made there too, or the two enums will name different registers at the same address.
            /// </summary>
            OPCTL = 0xF0,
            CURR_AGPIO_CTRL = 0xF1,
            AGPIO_CTRL = 0xF2,
            MUXN = 0xF3,
            MUXP = 0xF4,
            FCA = 0xF5,
            FIFOI1 = 0xF7,
            FIFOI2 = 0xF8,
            FIFOPASV = 0xF9,
            FIFOA = 0xFA,
            FIFO = 0xFB,
            RDCV_IADDR = 0xFC,
            TEST = 0xFE,
            REGS_CTRL = 0xFF,
     
            /// <summary>
            /// From here on, addresses run past 0xFF and no longer fit in one byte, so they have to
            /// travel as int, as the interfaces take them, and cannot go through the byte-addressed
            /// WriteBytes delegate.
            /// </summary>
            ACCC1_ALTH_47_40 = 0x100,
            ACCC1_ALTH_39_32 = 0x101,
            ACCC1_ALTH_31_24 = 0x102,
            ACCC1_ALTH_23_16 = 0x103,
            ACCC1_ALTH_15_8 = 0x104,
            ACCC1_ALTH_7_0 = 0x105,
            ACCC1_ALTL_47_40 = 0x106,
            ACCC1_ALTL_39_32 = 0x107,
            ACCC1_ALTL_31_24 = 0x108,
            ACCC1_ALTL_23_16 = 0x109,
            ACCC1_ALTL_15_8 = 0x10A,
            ACCC1_ALTL_7_0 = 0x10B,
            TBACC1_ALT_31_24 = 0x10C,
            TBACC1_ALT_23_16 = 0x10D,
            TBACC1_ALT_15_8 = 0x10E,
            TBACC1_ALT_7_0 = 0x10F,
            ACCE1_ALTH_47_40 = 0x110,
            ACCE1_ALTH_39_32 = 0x111,
            ACCE1_ALTH_31_24 = 0x112,
            ACCE1_ALTH_23_16 = 0x113,
            ACCE1_ALTH_15_8 = 0x114,
            ACCE1_ALTH_7_0 = 0x115,
            ACCE1_ALTL_47_40 = 0x116,
            ACCE1_ALTL_39_32 = 0x117,
            ACCE1_ALTL_31_24 = 0x118,
            ACCE1_ALTL_23_16 = 0x119,
            ACCE1_ALTL_15_8 = 0x11A,
            ACCE1_ALTL_7_0 = 0x11B,
            ACCC2_ALTH_47_40 = 0x120,
            ACCC2_ALTH_39_32 = 0x121,
            ACCC2_ALTH_31_24 = 0x122,
            ACCC2_ALTH_23_16 = 0x123,
            ACCC2_ALTH_15_8 = 0x124,
            ACCC2_ALTH_7_0 = 0x125,
            ACCC2_ALTL_47_40 = 0x126,
            ACCC2_ALTL_39_32 = 0x127,
            ACCC2_ALTL_31_24 = 0x128,
            ACCC2_ALTL_23_16 = 0x129,
            ACCC2_ALTL_15_8 = 0x12A,
            ACCC2_ALTL_7_0 = 0x12B,
            TBACC2_ALT_31_24 = 0x12C,
            TBACC2_ALT_23_16 = 0x12D,
            TBACC2_ALT_15_8 = 0x12E,
            TBACC2_ALT_7_0 = 0x12F,
            ACCE2_ALTH_47_40 = 0x130,
            ACCE2_ALTH_39_32 = 0x131,
            ACCE2_ALTH_31_24 = 0x132,
            ACCE2_ALTH_23_16 = 0x133,
            ACCE2_ALTH_15_8 = 0x134,
            ACCE2_ALTH_7_0 = 0x135,
            ACCE2_ALTL_47_40 = 0x136,
            ACCE2_ALTL_39_32 = 0x137,
            ACCE2_ALTL_31_24 = 0x138,
            ACCE2_ALTL_23_16 = 0x139,
            ACCE2_ALTL_15_8 = 0x13A,
            ACCE2_ALTL_7_0 = 0x13B,
            DEBUG_PAYLOADH = 0x140,
            DEBUG_PAYLOADM = 0x141,
            DEBUG_PAYLOADL = 0x142,
            DEBUG_PAYLOADA = 0x143,
            /// <summary>
            /// The 64-bit threshold blocks mirror the 64-bit accumulator layout, with 0x10 between
            /// the upper and lower limits; a 48-bit copy of this pattern would leave the top two
            /// bytes of each limit unwritten.
            /// </summary>
            ACCC3_ALTH_63_56 = 0x144,
            ACCC3_ALTH_55_48 = 0x145,
            ACCC3_ALTH_47_40 = 0x146,
            ACCC3_ALTH_39_32 = 0x147,
            ACCC3_ALTH_31_24 = 0x148,
            ACCC3_ALTH_23_16 = 0x149,
            ACCC3_ALTH_15_8 = 0x14A,
            ACCC3_ALTH_7_0 = 0x14B,
            TBACC3_TH_31_24 = 0x14C,
            TBACC3_TH_23_16 = 0x14D,
            TBACC3_TH_15_8 = 0x14E,
            TBACC3_TH_7_0 = 0x14F,
            EEPROM = 0x150,
            ACCC3_ALTL_63_56 = 0x154,
            ACCC3_ALTL_55_48 = 0x155,
            ACCC3_ALTL_47_40 = 0x156,
            ACCC3_ALTL_39_32 = 0x157,
            ACCC3_ALTL_31_24 = 0x158,
            ACCC3_ALTL_23_16 = 0x159,
            ACCC3_ALTL_15_8 = 0x15A,
            ACCC3_ALTL_7_0 = 0x15B,
            NTC1_TMPCO2_23_16 = 0x15C,
            NTC1_TMPCO2_15_8 = 0x15D,
            NTC1_TMPCO2_7_0 = 0x15E,
            ACCE4_ALTH_63_56 = 0x164,
            ACCE4_ALTH_55_48 = 0x165,
            ACCE4_ALTH_47_40 = 0x166,
            ACCE4_ALTH_39_32 = 0x167,
            ACCE4_ALTH_31_24 = 0x168,
            ACCE4_ALTH_23_16 = 0x169,
            ACCE4_ALTH_15_8 = 0x16A,
            ACCE4_ALTH_7_0 = 0x16B,
            TBACC4_TH_31_24 = 0x16C,
            TBACC4_TH_23_16 = 0x16D,
            TBACC4_TH_15_8 = 0x16E,
            TBACC4_TH_7_0 = 0x16F,
            ISO0 = 0x170,
            ISO1 = 0x171,
            ISO2 = 0x172,
            ISORPT = 0x173,
            ACCE4_ALTL_63_56 = 0x174,
            ACCE4_ALTL_55_48 = 0x175,
            ACCE4_ALTL_47_40 = 0x176,
            ACCE4_ALTL_39_32 = 0x177,
            ACCE4_ALTL_31_24 = 0x178,
            ACCE4_ALTL_23_16 = 0x179,
            ACCE4_ALTL_15_8 = 0x17A,
            ACCE4_ALTL_7_0 = 0x17B,
            NTC2_TMPCO2_23_16 = 0x17C,
            NTC2_TMPCO2_15_8 = 0x17D,
            NTC2_TMPCO2_7_0 = 0x17E,
            IALTH_15_8 = 0x180,
            IALTH_7_0 = 0x181,
            IALTL_15_8 = 0x182,
            IALTL_7_0 = 0x183,
            PALTH_15_8 = 0x184,
            PALTH_7_0 = 0x185,
            PALTL_15_8 = 0x186,
            PALTL_7_0 = 0x187,
            I_ALTH_15_8 = 0x188,
            I_ALTH_7_0 = 0x189,
            I_ALTL_15_8 = 0x18A,
            I_ALTL_7_0 = 0x18B,
            P_ALTH_15_8 = 0x18C,
            P_ALTH_7_0 = 0x18D,
            P_ALTL_15_8 = 0x18E,
            P_ALTL_7_0 = 0x18F,
            VALTH_15_8 = 0x190,
            VALTH_7_0 = 0x191,
            VALTL_15_8 = 0x192,
            VALTL_7_0 = 0x193,
            TALTH_15_8 = 0x194,
            TALTH_7_0 = 0x195,
            TALTL_15_8 = 0x196,
            TALTL_7_0 = 0x197,
            AUX_ALTH_15_8 = 0x198,
            AUX_ALTH_7_0 = 0x199,
            AUX_ALTL_15_8 = 0x19A,
            AUX_ALTL_7_0 = 0x19B,
            TFANON_15_8 = 0x19C,
            TFANON_7_0 = 0x19D,
            TFANOFF_15_8 = 0x19E,
            TFANOFF_7_0 = 0x19F,
            SLOT1_ALTH_15_8 = 0x1A0,
            SLOT1_ALTH_7_0 = 0x1A1,
            SLOT1_ALTL_15_8 = 0x1A2,
            SLOT1_ALTL_7_0 = 0x1A3,
            SLOT2_ALTH_15_8 = 0x1A4,
            SLOT2_ALTH_7_0 = 0x1A5,
            SLOT2_ALTL_15_8 = 0x1A6,
            SLOT2_ALTL_7_0 = 0x1A7,
            RST_UNLCK = 0x1A9,
            RREF1_23_16 = 0x1AA,
            RREF1_15_8 = 0x1AB,
            RREF1_7_0 = 0x1AC,
            RREF2_23_16 = 0x1AD,
            RREF2_15_8 = 0x1AE,
            RREF2_7_0 = 0x1AF,
            RS1_CORR_23_16 = 0x1B0,
            RS1_CORR_15_8 = 0x1B1,
            RS1_CORR_7_0 = 0x1B2,
            RS2_CORR_23_16 = 0x1B3,
            RS2_CORR_15_8 = 0x1B4,
            RS2_CORR_7_0 = 0x1B5,
            R2R_FACT_23_16 = 0x1B6,
            R2R_FACT_15_8 = 0x1B7,
            R2R_FACT_7_0 = 0x1B8,
            RVDIV_CORR_23_16 = 0x1B9,
            RVDIV_CORR_15_8 = 0x1BA,
            RVDIV_CORR_7_0 = 0x1BB,
            AUX1_C_MUXN = 0x1BC,
            AUX1_C_MUXP = 0x1BD,
            AUX2_C_MUXN = 0x1BE,
            AUX2_C_MUXP = 0x1BF,
            AUX_CORR_1_23_16 = 0x1C0,
            AUX_CORR_1_15_8 = 0x1C1,
            AUX_CORR_1_7_0 = 0x1C2,
            AUX_CORR_2_23_16 = 0x1C3,
            AUX_CORR_2_15_8 = 0x1C4,
            AUX_CORR_2_7_0 = 0x1C5,
            AUX_CORR_3_23_16 = 0x1C6,
            AUX_CORR_3_15_8 = 0x1C7,
            AUX_CORR_3_7_0 = 0x1C8,
            AUX_CORR_4_23_16 = 0x1C9,
            AUX_CORR_4_15_8 = 0x1CA,
            AUX_CORR_4_7_0 = 0x1CB,
            AUX3_C_MUXN = 0x1CC,
            AUX3_C_MUXP = 0x1CD,
            AUX4_C_MUXN = 0x1CE,
            AUX4_C_MUXP = 0x1CF,
            NTC1_A_23_16 = 0x1D0,
            NTC1_A_15_8 = 0x1D1,
            NTC1_A_7_0 = 0x1D2,
            NTC1_B_23_16 = 0x1D3,
            NTC1_B_15_8 = 0x1D4,
            NTC1_B_7_0 = 0x1D5,
            NTC1_C_23_16 = 0x1D6,
            NTC1_C_15_8 = 0x1D7,
            NTC1_C_7_0 = 0x1D8,
            NTC1_TMPCO_23_16 = 0x1D9,
            NTC1_TMPCO_15_8 = 0x1DA,
            NTC1_TMPCO_7_0 = 0x1DB,
            T01_15_8 = 0x1DC,
            T01_7_0 = 0x1DD,
            PASV_BOOST_NTC = 0x1DF,
            NTC2_A_23_16 = 0x1E0,
            NTC2_A_15_8 = 0x1E1,
            NTC2_A_7_0 = 0x1E2,
            NTC2_B_23_16 = 0x1E3,
            NTC2_B_15_8 = 0x1E4,
            NTC2_B_7_0 = 0x1E5,
            NTC2_C_23_16 = 0x1E6,
            NTC2_C_15_8 = 0x1E7,
            NTC2_C_7_0 = 0x1E8,
            NTC2_TMPCO_23_16 = 0x1E9,
            NTC2_TMPCO_15_8 = 0x1EA,
            NTC2_TMPCO_7_0 = 0x1EB,
            T02_15_8 = 0x1EC,
            T02_7_0 = 0x1ED,
            DIGINFO = 0x1EE,
            ANAINFO = 0x1EF
        }

        /// <summary>
        /// Selects how LSB scaling is reported. The numeric values are kept explicit so that
        /// anything stored as a number still maps to the same mode.
        /// </summary>
        public enum ReportLSBsType
        {
            FixedMacros = 0,
            GenericMacros = 1,
            Variable = 2
        }

        /// <summary>
        /// Subset of Regs covering 0xF0 to 0xFF, kept as a separate type so that tSpecialRegs can
        /// point to it; every value must match the Regs entry of the same name.
        /// </summary>
        public enum SpecialRegs
        {
            OPCTL = 0xF0,
            CURR_AGPIO_CTRL = 0xF1,
            AGPIO_CTRL = 0xF2,
            MUXN = 0xF3,
            MUXP = 0xF4,
            FCA = 0xF5,
            FIFOI1 = 0xF7,
            FIFOI2 = 0xF8,
            FIFOPASV = 0xF9,
            FIFOA = 0xFA,
            FIFO = 0xFB,
            RDCV_IADDR = 0xFC,
            TEST = 0xFE,
            REGS_CTRL = 0xFF
        }

        /// <summary>
        /// Takes a single-byte address, so it can reach only addresses 0x00 to 0xFF.
        /// </summary>
        private delegate bool WriteBytes(byte addr, byte[] data);
    }

#if AUTOGEN_TEMPLATE // code-generator template with placeholder names, not compiled
    public partial class AUTOGEN_TMPL_CLASS_NAME
    {
        /// <summary>
        /// Template tables, one entry per register address, with the placeholder entry at 0x00;
        /// generated code replaces the entries, and all tables must use the same set of address
        /// keys.
        /// </summary>
        public static class AUTOGEN_TMPL_MEMCLASS_NAME
        {
            public static readonly Dictionary<int, Type> BitMasks = new Dictionary<int, Type>()
                {
                    {0x00, typeof (AUTOGEN_TMPL_ENUM_BITMASK)}
                };



            /// <summary>
            /// Defaults, AtomFormatSize and AtomLSB read the static fields in the helper file,
            /// which are still zero when these initializers run, so every placeholder entry holds
            /// 0.
            /// </summary>
            public static readonly Dictionary<int, byte> Defaults = new Dictionary<int, byte>()
                {
                    {0x00, AUTOGEN_TMPL_REGINFO_DEFAULT}
                };

            public static readonly Dictionary<int, string> Description = new Dictionary<int, string>()
                {
                    {0x00, "AUTOGEN_TMPL_REGINFO_DSDESCR"}
                };

            /// <summary>
            /// Each byte here is read together with the NumberFormat flags: the high bits mark
            /// signed, clock-factored and Float24 values.
            /// </summary>
            public static readonly Dictionary<int, byte> AtomFormatSize = new Dictionary<int, byte>()
                {
                    {0x00, AUTOGEN_TMPL_REGINFO_ATOMSIZE}
                };

            public static readonly Dictionary<int, double> AtomLSB = new Dictionary<int, double>()
                {
                    {0x00, AUTOGEN_TMPL_REGINFO_ATOMLSB}
                };

            public static readonly Dictionary<int, string> AtomUnit = new Dictionary<int, string>()
                {
                    {0x00, "AUTOGEN_TMPL_REGINFO_ATOMUNIT"}
                };
        
            /// <summary>
            /// Exactly eight names are given, one per bit, with index 0 for BIT0, so the array
            /// length must stay at 8 for an 8-bit register.
            /// </summary>
            public static readonly Dictionary<Type, string[]> BitMasksDescriptions = new Dictionary<Type, string[]>
                {
                    {typeof (AUTOGEN_TMPL_BITMASK_DESCR), new[] { "BIT0", "BIT1", "BIT2", "BIT3", "BIT4", "BIT5", "BIT6", "BIT7"}}
                };

            /// <summary>
            /// Byte-backed so that a flag value maps directly onto one register byte.
            /// </summary>
            [Flags]
            public enum AUTOGEN_TMPL_ENUM_BITMASK : byte
            {
                AUTOGEN_TMPL_ENUM_NAME_BITMASK = 0x00
            }

            public enum AtomRegs
            {
                AUTOGEN_TMPL_ENUM_ATOMREGS_NAME = 0x00
            }

            public enum AtomValues
            {
                AUTOGEN_TMPL_ENUM_ATOMVALUES_NAME = 0x00
            }

            public enum Regs
            {
                AUTOGEN_TMPL_ENUM_REGS_NAME = 0x00
            }

            public enum RegsCoR
            {
                AUTOGEN_TMPL_REGINFO_COR = 0x00
            }

            public enum RegsRW
            {
                AUTOGEN_TMPL_REGINFO_RW = 0x00
            }

            public enum SpecialRegs
            {
                AUTOGEN_TMPL_ENUM_SPECIALREGS_NAME = 0x00
            }
        }

        /// <summary>
        /// These flags occupy bits 7 to 5 of a format byte, so they combine with a size held in the
        /// lower bits; for example, 0x80 | 3 reads as a signed 3-byte value.
        /// </summary>
        [Flags]
        public enum NumberFormat
        {
            Signed = 0x80,
            ClockFactored = 0x40,
            Float24 = 0x20
        }

        public enum Regs
        {
            AUTOGEN_TMPL_ENUM_REGS_FWNAME = 0x00
        }

        public enum SpecialRegs
        {
            AUTOGEN_TMPL_ENUM_SPECIALREGS_FWNAME = 0x00
        }

    }
#endif
}
