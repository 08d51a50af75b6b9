using System;
using System.Collections.Generic;
using System.Linq;
using OBDEREN.Common.Utils;

namespace OBDEREN.MixedSignalDevices
{
	public partial class OBDEREN2947_8_9 : DeviceBase
	{
		#region Memory Maps

		public static partial class Mem2949
		{
			public enum SpecialRegs
			{
				OPCTRL = 0xF0, // operational mode control register
				FCURGPIOCTRL, // fault current register and gpio configuration register
				FGPIOCTRL, // fault gpio register
				FAMUXN, // fault analog network multiplexeri, negative input
				FAMUXP, // fault analog network multiplexeri,positive input
				FACTRL, // fault analog network adc conversion register

				/// <summary>
				/// Current 1 Fifo, 2Byte (most recent / latest result, Address 247)
				/// </summary>
				FIFOI1 = 0xF7,

				/// <summary>
				/// Current 2 Fifo, 2Byte (most recent / latest result, Address 248)
				/// </summary>
				FIFOI2 = 0xF8,

				/// <summary>
				/// Battery Fifo, 2Byte (most recent / latest result, Address 249)
				/// </summary>
				FIFOBAT = 0xF9,

				/// <summary>
				/// Auxiliary Fifo, 2Byte (FIFOAUX, most recent / latest result, Address 250)
				/// </summary>
				FIFOAUX = 0xFA,

				RDCVIADDR = 0xFC, // Provides direct read access to single byte of the ADC conversion result register by address. Maps directly into the requested register.

				REGSCTRL = 0xFF, // multicontroller registers access controls
			}

			public enum RegsCoR
			{
				STATUS = 0x80, STATVT = 0x81, STATIP = 0x82, STATC = 0x83, STATE = 0x84, STATCEOF = 0x85, STATTB = 0x86, STATVCC = 0x87
			}

			public enum RegsRW
			{
				// Energy & Charge Meters
				C1_47_40 = 0x00, // RW Coulomb counter 1  47...40
				C1_39_32, // Coulomb counter 1  39...32
				C1_31_24, // Coulomb counter  1 31...24
				C1_23_16, // Coulomb counter 1   23...16
				C1_15_8, // Coulomb counter 1  15...8
				C1_7_0, // Coulomb counter 1    7...0
				E1_47_40, // Energy  meter 1  47...40
				E1_39_32, // Energy  meter 1  39...32
				E1_31_24, // Energy  meter 1  31...24
				E1_23_16, // Energy  meter 1  23...16
				E1_15_8, // Energy meter   1 15...8
				E1_7_0, // Energy meter 1  7...0
				TB1_31_24, // Time base 1 31
				TB1_23_16, // Time base 1 23...16
				TB1_15_8, // Time base 1 15...8
				TB1_7_0, // Time base 1 7...0
				C2_47_40, // Coulomb counter 2 47...40
				C2_39_32, // Coulomb counter 2 39...32
				C2_31_24, // Coulomb counter 2 31...24
				C2_23_16, // Coulomb counter 2 23...16
				C2_15_8, // Coulomb counter 2 15...8
				C2_7_0, // Coulomb counter 2 7
				E2_47_40, // Energy meter 2 47...40
				E2_39_32, // Energy meter 2 39...32
				E2_31_24, // Energy meter 2 31...24
				E2_23_16, // Energy meter 2 23...16
				E2_15_8, // Energy meter 2 15...8
				E2_7_0, // Energy meter 2 7...0
				TB2_31_24, // Time base 2 31...24
				TB2_23_16, // Time base 2 23...16
				TB2_15_8, // Time base 2 15...8
				TB2_7_0, // Time base 2 7...0
				/// <summary>
				/// Counter 3 and energy meter 4 are 64 bits wide, 8 registers each; the address
				/// jump leaves the block aligned.
				/// </summary>
				C3_63_56 = 0x24, // Coulomb counter 3 63...56
				C3_55_48, // Coulomb counter 3 55...48
				C3_47_40, // Coulomb counter 3 47...40
				C3_39_32, // Coulomb counter 3 39...32
				C3_31_24, // Coulomb counter 3 31...24
				C3_23_16, // Coulomb counter 3 23...16
				C3_15_8, // Coulomb counter 3 15...8
				C3_7_0, // Coulomb counter 3 7...0
				TB3_31_24, // Time base 3 31...24
				TB3_23_16, // Time base 3 23...16
				TB3_15_8, // Time base 3 15...8
				TB3_7_0, // Time base 3 7...0
				E4_63_56 = 0x34, // Energy meter 4 63...56
				E4_55_48, // Energy meter 4 55...48
				E4_47_40, // Energy meter 4 47...40
				E4_39_32, // Energy meter 4 39...32
				E4_31_24, // Energy meter 4 31...24
				E4_23_16, // Energy meter 4 23...16
				E4_15_8, // Energy meter 4 15...8
				E4_7_0, // Energy meter 4 7...0
				TB4_31_24, // Time base 4 31...24
				TB4_23_16, // Time base 4 23...16
				TB4_15_8, // Time base 4 15...8
				TB4_7_0, // Time base 4 7...0

				// Auxiliary MIN / MAX Registers
				I1MAX_15_8 = 0x40, // Max current 1, 15...8
				I1MAX_7_0, // Max current 1, 7...0
				I1MIN_15_8, // Min current 1, 15...8
				I1MIN_7_0, // Min current 1, 7...0
				P1MAX_15_8, // Max power/sense1, 15...8
				P1MAX_7_0, // Max power/sense1, 7...0
				P1MIN_15_8, // Min power/sense1, 15...8
				P1MIN_7_0, // Min power/sense1, 7...0
				I2MAX_15_8, // Max current 2, 15...8
				I2MAX_7_0, // Max current 2, 7...0
				I2MIN_15_8, // Min current 2, 15...8
				I2MIN_7_0, // Min current 2, 7...0
				P2MAX_15_8 = 0x4C, // Max power/sense2, 15...8
				P2MAX_7_0, // Max power/sense2, 7...0
				P2MIN_15_8, // Min power/sense2, 15...8
				P2MIN_7_0, // Min power/sense2, 7...0
				BATMAX_15_8, // Max battery voltage, 15...8
				BATMAX_7_0, // Max battery voltage, 7...0
				BATMIN_15_8, // Min battery voltage, 15...8
				BATMIN_7_0, // Min battery voltage, 7...0
				TEMPMAX_15_8 = 0x54, // Max IC temperature, 15...8
				TEMPMAX_7_0, // Max IC temperature, 7...0
				TEMPMIN_15_8, // Min IC temperature, 15...8
				TEMPMIN_7_0, // Min IC temperature, 7...0
				VCCMAX_15_8, // Max VCC, 15...8
				VCCMAX_7_0, // Max VCC, 7...0
				VCCMIN_15_8, // Min VCC, 15...8
				VCCMIN_7_0, // Min VCC, 7...0
				SLOT1MAX_15_8, // Max SLOT1
				SLOT1MAX_7_0, // Max SLOT1
				SLOT1MIN_15_8, // Min SLOT1
				SLOT1MIN_7_0, // Min SLOT1
				SLOT2MAX_15_8, // Max SLOT2
				SLOT2MAX_7_0, // Max SLOT2
				SLOT2MIN_15_8, // Min SLOT2
				SLOT2MIN_7_0, // Min SLOT2

				// Multicontroller Synchronization
				WKUPACK = 0x70, // WakeUp Command and Multicontroller Synchronization Port Signal Register

				// Status Registers
				STATUS = 0x80,
				STATVT, // Voltage & Temp Alert Status Flags Register
				STATIP, // Current & Power Alert Status Flags Register
				STATC, // Coulomb Counter Alert Status Flags Register
				STATE, // Energy Meter Alert Status Flags Register
				STATCEOF, // Counter Overflow Status Flags
				STATTB, // Time-Base Alert/Overflow Status Flags
				STATVCC, // VCC & CORE Alert Status Flags Register
				STATUSM, // Status Alert MASK Register
				STATVTM, // T & V Alert Status MASK Flags Register
				STATIPM, // I, P, S Alert Status MASK Flags Register
				STATCM, // Coulomb Counter Alert MASK Flags Register
				STATEM, // Energy Meter Alert MASK Flags Register
				STATCEOFM, // Counter Overflow MASK Flags
				STATTBM, // Time-Base Alert/Overflow MASK Flags
				STATVCCM, // VCC & CORE Alert MASK Flags Register

				DBGCNT = 0xD5, // RESERVED

				// Misc & fault current register
				OCC1CTRLSHDW = 0xD9,
				OCC2CTRLSHDW,
				EXTFAULTS = 0xDC,
				FAULTS,
				OCC1CTRL,
				OCC2CTRL,
				ACCCTRL1 = 0xE1,
				ACCCTRL2,
				ACCI1DB = 0xE4,
				ACCI2DB,
				F24GCVH,
				F24GCVM,
				GPIO4HBCTRL,
				TBCTRL,
				F24GCVL,
				SLOT1MUXN,
				SLOT1MUXP,
				SLOT2MUXN,
				SLOT2MUXP,
				/// <summary>
				/// See OPCTRL
				/// </summary>
				OPCTRL = 0xF0, // operational mode control register
				/// <summary>
				/// See FCURGPIOCTRL
				/// </summary>
				FCURGPIOCTRL, // fault current register and gpio configuration register
				/// <summary>
				/// See FGPIOCTRL
				/// </summary>
				FGPIOCTRL, // fault gpio register
				/// <summary>
				/// See FAMUXN
				/// </summary>
				FAMUXN, // fault analog network multiplexeri, negative input
				/// <summary>
				/// See FAMUXP
				/// </summary>
				FAMUXP, // fault analog network multiplexeri,positive input
				/// <summary>
				/// See FACTRL
				/// </summary>
				FACTRL, // fault analog network adc conversion register
				RDCVIADDR = 0xFC, // Provides direct read access to single byte of the ADC conversion result register by address. Maps directly into the requested register.
				REGSCTRL = 0xFF, // multicontroller registers access controls
				// NV Register Block 1 - EEPROM
				C1TH_47_40 = 0x100, // R/W Coulomb counter 1 Threshold 47...40
				C1TH_39_32, // R/W Coulomb counter 1 Threshold 39...32
				C1TH_31_24, // Coulomb counter 1 Threshold 31...24
				C1TH_23_16, // R/W Coulomb counter 1 Threshold 23...16
				C1TH_15_8, // R/W Coulomb counter 1 Threshold 15...8
				C1TH_7_0, // R/W Coulomb counter 1 Threshold 7...0
				C1TL_47_40, // R/W Low Coulomb Accumulator 1 Threshold 47...40
				C1TL_39_32, // R/W Low Coulomb Accumulator 1 Threshold 39...32
				C1TL_31_24, // R/W Low Coulomb Accumulator 1 Threshold 31...24
				C1TL_23_16, // R/W Low Coulomb Accumulator 1 Threshold 23...16
				C1TL_15_8, // R/W Low Coulomb Accumulator 1 Threshold 15...8
				C1TL_7_0, // R/W Low Coulomb Accumulator 7...0
				TB1TH_31_24, // R/W Time base 1 threshold 31...24
				TB1TH_23_16, // R/W Time base 1 threshold 23...16
				TB1TH_15_8, // R/W Time base 1 threshold 15...8
				TB1TH_7_0, // R/W Time base 1 threshold 7...0
				E1TH_47_40, // R/W Energy meter 1 Threshold 47
				E1TH_39_32, // R/W Energy meter 1 Threshold 39...32
				E1TH_31_24, // R/W Energy meter 1 threshold 31...24
				E1TH_23_16, // R/W Energy meter 1 threshold 23...16
				E1TH_15_8, // R/W Energy meter 1 threshold 15...8
				E1TH_7_0, // R/W Energy meter 1 threshold 7...0
				E1TL_47_40, // R/W - Energy meter 1 Threshold 47
				E1TL_39_32, // R/W - Energy meter 1 Threshold 39...32
				E1TL_31_24, // R/W - Energy meter 1 threshold 31...24
				E1TL_23_16, // R/W - Energy meter 1 threshold 23...16
				E1TL_15_8, // R/W - Energy meter 1 threshold 15...8
				E1TL_7_0, // R/W - Energy meter 1 threshold 7...0
				C2TH_47_40 = 0x120, // R/W Coulomb counter - Threshold 47...40
				C2TH_39_32, // R/W Coulomb counter - Threshold 39...32
				C2TH_31_24, // R/W Coulomb counter - Threshold 31...24
				C2TH_23_16, // R/W Coulomb counter - Threshold 23...16
				C2TH_15_8, // R/W Coulomb counter - Threshold 15...8
				C2TH_7_0, // R/W Coulomb counter - Threshold 7...0
				C2TL_47_40, // R/W - Low Coulomb Accumulator Threshold 47...40
				C2TL_39_32, // R/W - Low Coulomb Accumulator Threshold 39...32
				C2TL_31_24, // R/W - Low Coulomb Accumulator Threshold 31...24
				C2TL_23_16, // R/W - Low Coulomb Accumulator Threshold 23...16
				C2TL_15_8, // R/W - Low Coulomb Accumulator Threshold 15...8
				C2TL_7_0, // R/W - Low Coulomb Accumulator 7...0
				TB2TH_31_24, // R/W Time base 2 threshold 31...24
				TB2TH_23_16, // R/W Time base 2 threshold 23...16
				TB2TH_15_8, // R/W Time base 2 threshold 15...8
				TB2TH_7_0, // R/W Time base 2 threshold 7...0
				E2TH_47_40, // R/W - Energy meter Threshold 47...40
				E2TH_39_32, // R/W - Energy meter Threshold 39...32
				E2TH_31_24, // R/W - Energy meter Threshold 31...24
				E2TH_23_16, // R/W - Energy meter Threshold 23...16
				E2TH_15_8, // R/W - Energy meter Threshold 15...8
				E2TH_7_0, // R/W - Energy meter Threshold 7...0
				E2TL_47_40, // R/W - Energy meter Threshold 47...40
				E2TL_39_32, // R/W - Energy meter Threshold 39...32
				E2TL_31_24, // R/W - Energy meter Threshold 31...24
				E2TL_23_16, // R/W - Energy meter Threshold 23...16
				E2TL_15_8, // R/W - Energy meter Threshold 15...8
				E2TL_7_0, // R/W - Energy meter Threshold 7...0
				C3TH_63_56 = 0x144, // R/W Coulomb counter 3 Threshold 63...56
				C3TH_55_48, // R/W Coulomb counter 3 Threshold 55...48
				C3TH_47_40, // R/W Coulomb counter 3 Threshold 47...40
				C3TH_39_32, // R/W Coulomb counter 3 Threshold 39...32
				C3TH_31_24, // R/W Coulomb counter 3 Threshold 31...24
				C3TH_23_16, // R/W Coulomb counter 3 Threshold 23...16
				C3TH_15_8, // R/W Coulomb counter 3 Threshold 15...8
				C3TH_7_0, // R/W Coulomb counter 3 Threshold 7...0
				TB3TH_31_24, // R/W Time base 3 threshold 31...24
				TB3TH_23_16, // R/W Time base 3 threshold 23...16
				TB3TH_15_8, // R/W Time base 3 threshold 15...8
				TB3TH_7_0, // R/W Time base 3 threshold 7...0
				EEPROM, // NONVOLATILE Register Recall CA
				C3TL_63_56 = 0x154, // R/W Low Coulomb Accumulator 3 Threshold 63...56
				C3TL_55_48, // R/W Low Coulomb Accumulator 3 Threshold 55...48
				C3TL_47_40, // R/W Low Coulomb Accumulator 3 Threshold 47...40
				C3TL_39_32, // R/W Low Coulomb Accumulator 3 Threshold 39...32
				C3TL_31_24, // R/W Low Coulomb Accumulator 3 Threshold 31...24
				C3TL_23_16, // R/W Low Coulomb Accumulator 3 Threshold 23...16
				C3TL_15_8, // R/W Low Coulomb Accumulator 3 Threshold 15...8
				C3TL_7_0, // R/W Low Coulomb Accumulator 3 Threshold 7...0
				RS1TC2_23_16, // R/W Sense Resistor 1 Temperature Coefficient 2 23...16
				RS1TC2_15_8, // R/W Sense Resistor 1 Temperature Coefficient 2 15...8
				RS1TC2_7_0, // R/W Sense Resistor 1 Temperature Coefficient 2 7...0
				E4TH_63_56 = 0x164, // R/W - Energy meter 4 Threshold 63...56
				E4TH_55_48, // R/W - Energy meter 4 Threshold 55...48
				E4TH_47_40, // R/W - Energy meter 4 Threshold 47...40
				E4TH_39_32, // R/W - Energy meter 4 Threshold 39...32
				E4TH_31_24, // R/W - Energy meter 4 Threshold 31...24
				E4TH_23_16, // R/W - Energy meter 4 Threshold 23...16
				E4TH_15_8, // R/W - Energy meter 4 Threshold 15...8
				E4TH_7_0, // R/W - Energy meter 4 Threshold 7...0
				TB4TH_31_24, // R/W - Time base 4 threshold 31...24
				TB4TH_23_16, // R/W - Time base 4 threshold 23...16
				TB4TH_15_8, // R/W - Time base 4 threshold 15...8
				TB4TH_7_0, // R/W - Time base 4 threshold 7...0
				ISO0, // NONVOLATILE ISOLATION PASSWORD Byte 0
				ISO1, // NONVOLATILE ISOLATION PASSWORD Byte 1
				ISO2, // NONVOLATILE ISOLATION PASSWORD Byte 2
				ISORPT, // NONVOLATILE ISOLATION PASSWORD REPEAT
				E4TL_63_56, // R/W Low Energy Accumulator 4 Threshold 63...56
				E4TL_55_48, // R/W Low Energy Accumulator 4 Threshold 55...48
				E4TL_47_40, // R/W Low Energy Accumulator 4 Threshold 47...40
				E4TL_39_32, // R/W Low Energy Accumulator 4 Threshold 39...32
				E4TL_31_24, // R/W Low Energy Accumulator 4 Threshold 31...24
				E4TL_23_16, // R/W Low Energy Accumulator 4 Threshold 23...16
				E4TL_15_8, // R/W Low Energy Accumulator 4 Threshold 15
				E4TL_7_0, // R/W Low Energy Accumulator 4 Threshold 7...0
				RS2TC2_23_16, // R/W Sense Resistor 2 Temperature Coefficient 2 23...16
				RS2TC2_15_8, // R/W Sense Resistor 2 Temperature Coefficient 2 15...8
				RS2TC2_7_0, // R/W Sense Resistor 2 Temperature Coefficient 2 7...0
				I1TH_15_8 = 0x180, // R/W - I1MAX threshold
				I1TH_7_0, // R/W - I1MAX threshold
				I1TL_15_8, // R/W - I1MIN threshold
				I1TL_7_0, // R/W - I1MIN threshold
				P1TH_15_8, // R/W - P1MAX threshold
				P1TH_7_0, // R/W - P1MAX threshold
				P1TL_15_8, // R/W - P1MIN threshold
				P1TL_7_0, // R/W - P1MIN threshold
				I2TH_15_8, // R/W - I2MAX threshold
				I2TH_7_0, // R/W - I2MAX threshold
				I2TL_15_8, // R/W - I2MIN threshold
				I2TL_7_0, // R/W - I2MIN threshold
				P2TH_15_8, // R/W - P2MAX threshold
				P2TH_7_0, // R/W - P2MAX threshold
				P2TL_15_8, // R/W - P2MIN threshold
				P2TL_7_0, // R/W - P2MIN threshold
				BATTH_15_8, // R/W - BATMAX threshold
				BATTH_7_0, // R/W - BATMAX threshold
				BATTL_15_8, // R/W - BATMIN threshold
				BATTL_7_0, // R/W - BATMIN threshold
				TEMPTH_15_8, // R/W - TEMPMAX threshold
				TEMPTH_7_0, // R/W - TEMPMAX threshold
				TEMPTL_15_8, // R/W - TEMPMIN threshold
				TEMPTL_7_0, // R/W - TEMPMIN threshold
				VCCTH_15_8, // R/W - VCC_FAST MAX threshold
				VCCTH_7_0, // R/W - VCC_FAST MAX threshold
				VCCTL_15_8, // R/W - VCC_FAST MIN threshold
				VCCTL_7_0, // R/W - VCC_FAST MIN threshold
				SLOT1TH_15_8 = 0x1A0, // R/W - SLOT_FAST1 MAX threshold
				SLOT1TH_7_0, // R/W - SLOT_FAST1 MAX threshold
				SLOT1TL_15_8, // R/W - SLOT_FAST1 MIN threshold
				SLOT1TL_7_0, // R/W - SLOT_FAST1 MIN threshold
				SLOT2TH_15_8, // R/W - SLOT_FAST2 MAX threshold
				SLOT2TH_7_0, // R/W - SLOT_FAST2 MAX threshold
				SLOT2TL_15_8, // R/W - SLOT_FAST2 MIN threshold
				SLOT2TL_7_0, // R/W - SLOT_FAST2 MIN threshold
				RSTUNLCK = 0x1A9, // NONVOLATILE RESET UNLOCK
				RREF1_23_16, // NONVOLATILE R/W Voltage Reference 1 23...16
				RREF1_15_8, // NONVOLATILE R/W Voltage Reference 1 15...8
				RREF1_7_0, // NONVOLATILE R/W Voltage Reference 1 7...0
				RREF2_23_16, // NONVOLATILE R/W Voltage Reference 2 23...16
				RREF2_15_8, // NONVOLATILE R/W Voltage Reference 2 15...8
				RREF2_7_0, // NONVOLATILE R/W Voltage Reference 2 7...0
				RS1GC_23_16, // NONVOLATILE R/W Sense Resistor 1 Gain Coefficient 23...16
				RS1GC_15_8, // NONVOLATILE R/W Sense Resistor 1 Gain Coefficient 15...8
				RS1GC_7_0, // NONVOLATILE R/W Sense Resistor 1 Gain Coefficient 7...0
				RS2GC_23_16, // NONVOLATILE R/W Sense Resistor 2 Gain Coefficient 23...16
				RS2GC_15_8, // NONVOLATILE R/W Sense Resistor 2 Gain Coefficient 15...8
				RS2GC_7_0, // NONVOLATILE R/W Sense Resistor 2 Gain Coefficient 7...0
				RSRATIO_23_16, // NONVOLATILE R/W Sense 2,1 Gain Ratio 23...16
				RSRATIO_15_8, // NONVOLATILE R/W Sense 2,1 Gain Ratio 15...8
				RSRATIO_7_0, // NONVOLATILE R/W Sense 2,1 Gain Ratio 7...0
				BATGC_23_16, // NONVOLATILE R/W Battery Gain Coefficient 23...16
				BATGC_15_8, // NONVOLATILE R/W Battery Gain Coefficient 15...8
				BATGC_7_0, // NONVOLATILE R/W Battery Gain Coefficient 7...0
				MUXNSET1, // NONVOLATILE SLOT1 Input Analog MUX Address for ADC conversion of Negative Signal
				MUXPSET1, // NONVOLATILE SLOT1 Input Analog MUX Address for ADC conversion of Positive Signal
				MUXNSET2, // NONVOLATILE SLOT2 Input Analog MUX Address for ADC conversion of Negative Signal
				MUXPSET2, // NONVOLATILE SLOT2 Input Analog MUX Address for ADC conversion of Positive Signal
				MUX1GC_23_16, // NONVOLATILE R/W Module 1 ADC Gain Error Compensation Word 23...16
				MUX1GC_15_8, // NONVOLATILE R/W Module 1 ADC Gain Error Compensation Word 15...8
				MUX1GC_7_0, // NONVOLATILE R/W Module 1 ADC Gain Error Compensation Word 7...0
				MUX2GC_23_16, // NONVOLATILE R/W Module 2 ADC Gain Error Compensation Word 23...16
				MUX2GC_15_8, // NONVOLATILE R/W Module 2 ADC Gain Error Compensation Word 15...8
				MUX2GC_7_0, // NONVOLATILE R/W Module 2 ADC Gain Error Compensation Word 7...0
				MUX3GC_23_16, // NONVOLATILE R/W Module 3 ADC Gain Error Compensation Word 23...16
				MUX3GC_15_8, // NONVOLATILE R/W Module 3 ADC Gain Error Compensation Word 15...8
				MUX3GC_7_0, // NONVOLATILE R/W Module 3 ADC Gain Error Compensation Word 7...0
				MUX4GC_23_16, // NONVOLATILE R/W Module 4 ADC Gain Error Compensation Word 23...16
				MUX4GC_15_8, // NONVOLATILE R/W Module 4 ADC Gain Error Compensation Word 15...8
				MUX4GC_7_0, // NONVOLATILE R/W Module 4 ADC Gain Error Compensation Word 7...0
				MUXNSET3, // NONVOLATILE GPIO2_IN1 Input Analog MUX Address for ADC conversion of Negative Signal
				MUXPSET3, // NONVOLATILE GPIO2_IN2 Input Analog MUX Address for ADC conversion of Positive Signal
				MUXNSET4, // NONVOLATILE GPIO3_IN1 Input Analog MUX Address for ADC conversion of Negative Signal
				MUXPSET4, // NONVOLATILE GPIO3_IN2 Input Analog MUX Address for ADC conversion of Positive Signal
				NTC1A_23_16, // NONVOLATILE R/W Resistor Temperature Characteristic Coefficient 1
				NTC1A_15_8, // NONVOLATILE R/W Resistor Temperature Characteristic Coefficient 1
				NTC1A_7_0, // NONVOLATILE R/W Resistor Temperature Characteristic Coefficient 1
				NTC1B_23_16, // NONVOLATILE R/W Resistor Temperature Characteristic Coefficient 2
				NTC1B_15_8, // NONVOLATILE R/W Resistor Temperature Characteristic Coefficient 2
				NTC1B_7_0, // NONVOLATILE R/W Resistor Temperature Characteristic Coefficient 2
				NTC1C_23_16, // NONVOLATILE R/W Resistor Temperature Characteristic Coefficient 3
				NTC1C_15_8, // NONVOLATILE R/W Resistor Temperature Characteristic Coefficient 3
				NTC1C_7_0, // NONVOLATILE R/W Resistor Temperature Characteristic Coefficient 3
				RS1TC_23_16, // NONVOLATILE R/W Sense Resistor 1 Temperature Coefficient 23...16
				RS1TC_15_8, // NONVOLATILE R/W Sense Resistor 1 Temperature Coefficient 15...8
				RS1TC_7_0, // NONVOLATILE R/W Sense Resistor 1 Temperature Coefficient 7...0
				RS1T0_15_8, // NONVOLATILE R/W Sense Resistor 1 Temperature 0 15...8  R/W
				RS1T0_7_0, // NONVOLATILE R/W Sense Resistor 1 Temperature 0 7...0  R/W
				ADCCONF = 0x1DF, // NONVOLATILE ADC Operation Configuration Control Register
				NTC2A_23_16, // NONVOLATILE R/W Resistor Temperature Characteristic Coefficient 1
				NTC2A_15_8, // NONVOLATILE R/W Resistor Temperature Characteristic Coefficient 1
				NTC2A_7_0, // NONVOLATILE R/W Resistor Temperature Characteristic Coefficient 1
				NTC2B_23_16, // NONVOLATILE R/W Resistor Temperature Characteristic Coefficient 2
				NTC2B_15_8, // NONVOLATILE R/W Resistor Temperature Characteristic Coefficient 2
				NTC2B_7_0, // NONVOLATILE R/W Resistor Temperature Characteristic Coefficient 2
				NTC2C_23_16, // NONVOLATILE R/W Resistor Temperature Characteristic Coefficient 3
				NTC2C_15_8, // NONVOLATILE R/W Resistor Temperature Characteristic Coefficient 3
				NTC2C_7_0, // NONVOLATILE R/W Resistor Temperature Characteristic Coefficient 3
				RS2TC_23_16, // NONVOLATILE R/W Sense Resistor 2 Temperature Coefficient 23...16
				RS2TC_15_8, // NONVOLATILE R/W Sense Resistor 2 Temperature Coefficient 15...8
				RS2TC_7_0, // NONVOLATILE R/W Sense Resistor 2 Temperature Coefficient 7...0
				RS2T0_15_8, // NONVOLATILE R/W Sense Resistor 2 Temperature 0 15...8
				RS2T0_7_0, // NONVOLATILE R/W Sense Resistor 2 Temperature 0 7...0
				DIGINFO, // NONVOLATILE Digital Information Register
				ANAINFO, // NONVOLATILE Analog Information Register
			}

			/// <summary>
			/// Bits 0 to 2 hold the prescaler and bits 3 to 7 the divider.
			/// </summary>
			[Flags]
			public enum TBCTRL : byte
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
			public enum SLOT1MUXN : byte
			{
				SLOT1MUXN0 = 1,
				SLOT1MUXN1 = 2,
				SLOT1MUXN2 = 4,
				SLOT1MUXN3 = 8,
				SLOT1MUXN4 = 16,
			}

			[Flags]
			public enum SLOT1MUXP : byte
			{
				SLOT1MUXP0 = 1,
				SLOT1MUXP1 = 2,
				SLOT1MUXP2 = 4,
				SLOT1MUXP3 = 8,
				SLOT1MUXP4 = 16,
			}

			[Flags]
			public enum SLOT2MUXN : byte
			{
				SLOT2MUXN0 = 1,
				SLOT2MUXN1 = 2,
				SLOT2MUXN2 = 4,
				SLOT2MUXN3 = 8,
				SLOT2MUXN4 = 16,
			}

			[Flags]
			public enum SLOT2MUXP : byte
			{
				SLOT2MUXP0 = 1,
				SLOT2MUXP1 = 2,
				SLOT2MUXP2 = 4,
				SLOT2MUXP3 = 8,
				SLOT2MUXP4 = 16,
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

			[Flags]
			public enum STATVT : byte
			{
				BATH = 1 << 0,
				BATL = 1 << 1,
				TEMPH = 1 << 2,
				TEMPL = 1 << 3,
				SLOT1H = 1 << 4,
				SLOT1L = 1 << 5,
				SLOT2H = 1 << 6,
				SLOT2L = 1 << 7,
			}

			[Flags]
			public enum STATVCC : byte
			{
				VCCH = 1 << 0,
				VCCL = 1 << 1,
				OCC1 = 1 << 2,
				OCC2 = 1 << 3,
			}

			[Flags]
			public enum STATIP : byte
			{
				I1H = 1 << 0,
				I1L = 1 << 1,
				P1H = 1 << 2,
				P1L = 1 << 3,
				I2H = 1 << 4,
				I2L = 1 << 5,
				P2H = 1 << 6,
				P2L = 1 << 7,
			}

			[Flags]
			public enum STATC : byte
			{
				C1H = 1 << 0,
				C1L = 1 << 1,
				C2H = 1 << 2,
				C2L = 1 << 3,
				C3H = 1 << 4,
				C3L = 1 << 5,
			}

			[Flags]
			public enum STATE : byte
			{
				E1H = 1 << 0,
				E1L = 1 << 1,
				E2H = 1 << 2,
				E2L = 1 << 3,
				/// <summary>
				/// Bits 4 and 5 are unused, so E4 flags sit at bits 6 and 7, in step with the E4
				/// bits of STATCEOF.
				/// </summary>
				E4H = 1 << 6,
				E4L = 1 << 7,
			}

			[Flags]
			public enum STATCEOF : byte
			{
				C1OF = 1 << 0,
				C2OF = 1 << 1,
				C3OF = 1 << 2,
				E1OF = 1 << 4,
				E2OF = 1 << 5,
				E4OF = 1 << 7,
			}

			[Flags]
			public enum STATTB : byte
			{
				TB1TH = 1 << 0,
				TB2TH = 1 << 1,
				TB3TH = 1 << 2,
				TB4TH = 1 << 3,
				TB1OF = 1 << 4,
				TB2OF = 1 << 5,
				TB3OF = 1 << 6,
				TB4OF = 1 << 7,
			}

			[Flags]
			public enum STATUSM : byte
			{
				/// <summary>
				/// Mask bits keep the positions of the flags in STATUS; bits 1 and 2 have no mask
				/// here.
				/// </summary>
				UVLOAM = 1 << 0,
				UVLODM = 1 << 3,
				UPDATEM = 1 << 4,
				ADCERRM = 1 << 5,
				TBERRM = 1 << 6,
			}

			[Flags]
			public enum STATVTM : byte
			{
				BATHM = 1 << 0,
				BATLM = 1 << 1,
				TEMPHM = 1 << 2,
				TEMPLM = 1 << 3,
				SLOT1HM = 1 << 4,
				SLOT1LM = 1 << 5,
				SLOT2HM = 1 << 6,
				SLOT2LM = 1 << 7,
			}

			[Flags]
			public enum STATVCCM : byte
			{
				VCCHM = 1 << 0,
				VCCLM = 1 << 1,
			}

			[Flags]
			public enum STATIPM : byte
			{
				I1HM = 1 << 0,
				I1LM = 1 << 1,
				P1HM = 1 << 2,
				P1LM = 1 << 3,
				I2HM = 1 << 4,
				I2LM = 1 << 5,
				P2HM = 1 << 6,
				P2LM = 1 << 7,
			}

			[Flags]
			public enum STATCM : byte
			{
				C1HM = 1 << 0,
				C1LM = 1 << 1,
				C2HM = 1 << 2,
				C2LM = 1 << 3,
				C3HM = 1 << 4,
				C3LM = 1 << 5,
			}

			[Flags]
			public enum STATEM : byte
			{
				E1HM = 1 << 0,
				E1LM = 1 << 1,
				E2HM = 1 << 2,
				E2LM = 1 << 3,
				E4HM = 1 << 6,
				E4LM = 1 << 7,
			}

			[Flags]
			public enum STATCEOFM : byte
			{
				C1OFM = 1 << 0,
				C2OFM = 1 << 1,
				C3OFM = 1 << 2,
				E1OFM = 1 << 4,
				E2OFM = 1 << 5,
				E4OFM = 1 << 7,
			}

			[Flags]
			public enum STATTBM : byte
			{
				TB1THM = 1 << 0,
				TB2THM = 1 << 1,
				TB3THM = 1 << 2,
				TB4THM = 1 << 3,
				TB1OFM = 1 << 4,
				TB2OFM = 1 << 5,
				TB3OFM = 1 << 6,
				TB4OFM = 1 << 7,
			}
		}

		#endregion

		/// <summary>
		/// Time-base prescaler and divider values, matching the PRE and DIV bit groups in TBCTRL.
		/// </summary>
		public struct StructTbc
		{
			public byte Pre;
			public byte Div;

			public override string ToString()
			{
				return string.Format("TBC configuration: Pre=0x{0:X}, Div=0x{1:X}", Pre, Div);
			}
		}

		/// <summary>
		/// Raw payload record: addr and bytesPerPec start at -1 until they are set.
		/// </summary>
		public class PayloadSet
		{
			public byte[] rawData;
			public byte[] data;
			public int addr = -1;
			public int bytesPerPec = -1;
			public int[] iWrongPecs;
			public int noOfPecs;

			public PayloadSet()
			{
			}
		}

		public partial class FastSSHTSet
		{
			public static Func<int, double> GetFastLSBs;
			public readonly int FirstNonZeroHSIndex;
			public readonly int FirstNonZeroIndex;
			public readonly HandShakeByte FirstNonZero = HandShakeByte.Undefined;
			public readonly bool HasAux;
			public readonly bool HasFirstNonZero;
			public readonly bool HasHS;
			public readonly bool HasI1;
			public readonly bool HasI2;
			public readonly bool HasPasV;

			public readonly HandShakeByte HS = HandShakeByte.Undefined;
			public readonly HandShakeByte[] HandShakeBytes;
			public readonly HandShakeByte LastHS = HandShakeByte.Undefined;
			public readonly HandShakeByte[] NonZeroHandShakeBytes;
			public readonly byte[] RawData;
			/// <summary>
			/// The order a complete readout's handshake bytes must follow, each step adding one
			/// finished value. ChkHandShake() walks through it and expects EocAuxPasVI2I1 last.
			/// </summary>
			private HandShakeByte[] _allowedHsBytesInclOrder = {HandShakeByte.I1, HandShakeByte.I1 | HandShakeByte.I2, HandShakeByte.I1 | HandShakeByte.I2 | HandShakeByte.PasV, HandShakeByte.EocAuxPasVI2I1};
			public readonly short Aux;
			/// <summary>
			/// In Counts
			/// </summary>
			public readonly short I1;
			/// <summary>
			/// In Counts
			/// </summary>
			public readonly short I2;
			public readonly short PasV;
			/// <summary>
			/// Time of start of conversion of first value: I1
			/// </summary>
			public DateTime StartOfConversion;

			public FastSSHTSet(byte[] rawData, Mem2949.FACTRL factrl, Mem2949.ADCCONF adcconf, DateTime adcvTimeStamp)
			{
				RawData = rawData;
				StartOfConversion = adcvTimeStamp;
				FaCtrl = factrl;
				AdcConf = adcconf;
				// Each value is taken only when both of its bytes are present, so a shorter
				// readout leaves the later values at zero with their Has flag false.
				HasI1 = rawData.Length > 1;
				if (HasI1)
				{
					// Each value is little-endian, low byte first, and the cast to short keeps it
					// signed. Bytes 0x34, 0x12 give 0x1234; bytes 0x00, 0x80 give -32768.
					I1 = (short) ((rawData[1] << 8) | rawData[0]);
				}
				HasI2 = rawData.Length > 3;
				if (HasI2)
				{
					I2 = (short) ((rawData[3] << 8) | rawData[2]);
				}
				HasPasV = rawData.Length > 5;
				if (HasPasV)
				{
					PasV = (short) ((rawData[5] << 8) | rawData[4]);
				}
				HasAux = rawData.Length > 7;
				if (HasAux)
				{
					Aux = (short) ((rawData[7] << 8) | rawData[6]);
				}
				HasHS = rawData.Length > 8;
				// Without handshake bytes, HandShakeBytes and NonZeroHandShakeBytes stay null and
				// the index fields stay 0, not -1; the ChkHandShake overloads that take arguments
				// return false in this case.
				if (!HasHS)
				{
					return;
				}
				FirstNonZeroIndex = -1;
				FirstNonZeroHSIndex = -1;
				FirstNonZero = HandShakeByte.Undefined;
				// Bytes 0 to 7 hold the four 16-bit values; every byte from index 8 on is treated
				// as a handshake byte. A 12-byte readout gives 4 handshake bytes.
				int hsLength = rawData.Length - 8;
				HandShakeBytes = new HandShakeByte[hsLength];
				var nonZeroBytes = new List<HandShakeByte>();
				bool hadFinalFlag = false;
				for (int i = 0; i < hsLength; i++)
				{
					var b = (HandShakeByte) rawData[i + 8];
					HandShakeBytes[i] = b;
					// Once the final flag has been seen, later non-zero bytes are still stored in
					// HandShakeBytes but are neither collected nor allowed to become FirstNonZero.
					if (!hadFinalFlag && b != 0)
					{
						// Undefined is used as the not-yet-found marker, so this relies on no
						// handshake byte read from the device ever equalling
						// HandShakeByte.Undefined.
						if (FirstNonZero == HandShakeByte.Undefined)
						{
							FirstNonZero = b;
							FirstNonZeroIndex = i;
							HasFirstNonZero = true;
						}
						nonZeroBytes.Add(b);
						if (b == HandShakeByte.EocAuxPasVI2I1)
						{
							hadFinalFlag = true;
						}
					}
				}
				// hsLength is at least 1 here because HasHS needs more than 8 bytes, so both the
				// first and the last element exist.
				HS = HandShakeBytes[0];
				LastHS = HandShakeBytes.Last();
				if (HasFirstNonZero)
				{
					FirstNonZeroHSIndex = FirstNonZeroIndex;
					// FirstNonZeroHSIndex stays relative to the handshake bytes, while
					// FirstNonZeroIndex is shifted by 8 so it indexes RawData. A first non-zero
					// handshake at position 2 gives 2 and 10.
					FirstNonZeroIndex += 8;
				}
				NonZeroHandShakeBytes = nonZeroBytes.ToArray();
			}

			public Mem2949.FACTRL FaCtrl { get; private set; }
			public Mem2949.ADCCONF AdcConf { get; private set; }

			public bool I1Converted
			{
				get
				{
					return FaCtrl.HasFlag(Mem2949.FACTRL.FACH1);
				}
			}

			public bool I2Converted
			{
				get
				{
					return FaCtrl.HasFlag(Mem2949.FACTRL.FACH2);
				}
			}

			public bool PasVConverted
			{
				get
				{
					// PasV holds a result only in the listed FACTRL and ADCCONF combinations. When
					// both P channels are set as voltage, both current channels must have been
					// converted. When both current channels were converted, either P channel set
					// as voltage is enough. Otherwise only channel 2 counts.
					bool r1 = I1Converted;
					bool r2 = I2Converted;
					if (P1AsVoltage && P2AsVoltage)
					{
						return r1 && r2;
					}
					if (r1 && r2)
					{
						return P1AsVoltage || P2AsVoltage;
					}
					return r2 && P2AsVoltage;
				}
			}

			public bool AuxConverted
			{
				get
				{
					return FaCtrl.HasFlag(Mem2949.FACTRL.FACHA);
				}
			}

			public bool P1AsVoltage
			{
				get
				{
					return AdcConf.HasFlag(Mem2949.ADCCONF.P1ASV);
				}
			}

			public bool P2AsVoltage
			{
				get
				{
					return AdcConf.HasFlag(Mem2949.ADCCONF.P2ASV);
				}
			}

			/// <summary>
			/// I1(A)
			/// </summary>
			public double I1Phy
			{
				get
				{
					if (!HasI1)
					{
						return double.NaN;
					}
					// GetFastLSBs is a static delegate shared by all instances and must be
					// assigned before any *Phy getter is read; the argument selects the LSB for
					// I1, I2, PasV and Aux as 0 to 3.
					return GetFastLSBs(0)*I1;
				}
			}

			/// <summary>
			/// I2(A)
			/// </summary>
			public double I2Phy
			{
				get
				{
					if (!HasI2)
					{
						return double.NaN;
					}
					return GetFastLSBs(1)*I2;
				}
			}

			/// <summary>
			/// S2(W) or V2(V) depending on<br/>
			/// OBDEREN2947_8_9.Mem2949.ADCCONF.P1ASV &amp;&amp; OBDEREN2947_8_9.Mem2949.ADCCONF.P2ASV
			/// </summary>
			public double PasVPhy
			{
				get
				{
					if (!HasPasV)
					{
						return double.NaN;
					}
					return GetFastLSBs(2)*PasV;
				}
			}

			/// <summary>
			/// Aux(V)
			/// </summary>
			public double AuxPhy
			{
				get
				{
					if (!HasAux)
					{
						return double.NaN;
					}
					return GetFastLSBs(3)*Aux;
				}
			}

			/// <summary>
			/// Checks the handshake bytes if they are equal to the bits in flagsByte, if a flag in 'which' is set.<br/>
			/// The following bit masks have be set:<br/>
			///  I1: 0x80<br />
			///  I2: 0x40<br />
			/// P/V: 0x20<br />
			/// EOC: 0x10<br />
			/// For example: To check the first and last HS, pass: '(byte)(HandShakeTest.First | HandShakeTest.Last)'<br />
			/// To check if first HS was bit 7 and last HS <br />
			/// was bit 6, issue the call as follows:<br />
			///  var ret = ChkHandShake(HandShakeTest.First | HandShakeTest.Last, (byte)(HandShakeByte.I1 | HandShakeByte.I2));
			/// </summary>
			/// <param name="which">A set of bits to test, see doc above</param>
			/// <param name="flagsByte">The bits to test.</param>
			/// <returns>Retruns true if all flags match, false otherwise.</returns>
			public bool ChkHandShake(byte which, byte flagsByte)
			{
				return ChkHandShake((HandShakeTest) which, flagsByte);
			}

			/// <summary>
			/// Checks the handshake bytes if they are equal to the bits in flagsByte, if a flag in 'which' is set.<br/>
			/// The following bit masks have be set:<br/>
			///  I1: 0x80<br />
			///  I2: 0x40<br />
			/// P/V: 0x20<br />
			/// EOC: 0x10<br />
			/// For example: To check the first and last HS, pass: '(byte)(HandShakeTest.First | HandShakeTest.Last)'<br />
			/// To check if first HS was bit 7 and last HS <br />
			/// was bit 6, issue the call as follows:<br />
			///  var ret = ChkHandShake(HandShakeTest.First | HandShakeTest.Last, (byte)(HandShakeByte.I1 | HandShakeByte.I2));
			/// </summary>
			/// <param name="which">A set of bits to test, see doc above</param>
			/// <param name="flags">The bits to test, e.g. <c>I1, I2 | I1</c></param>
			/// <returns>Retruns true if all flags match, false otherwise.</returns>
			public bool ChkHandShake(byte which, string flags)
			{
				return ChkHandShake((HandShakeTest) which, flags);
			}

			/// <summary>
			/// Checks the handshake bytes if they are equal to the bits in flagsByte, if a flag in 'whichHS' is set.<br/>
			/// The following bit masks have be set:<br/>
			///  I1: 0x80<br />
			///  I2: 0x40<br />
			/// P/V: 0x20<br />
			/// EOC: 0x10<br />
			/// For example: To check the first and last HS, pass: 'HandShakeTest.First | HandShakeTest.Last'<br />
			/// To check if first HS was bit 7 and last HS <br />
			/// was bit 6, issue the call as follows:<br />
			///  var ret = chkHandShake(HandShakeTest.First | HandShakeTest.Last, HandShakeByte.I1 | HandShakeByte.I2);
			/// </summary>
			/// <param name="whichHS">A set of bits to test, see doc above</param>
			/// <param name="flags">The bits to test, e.g. <c>I1, I2 | I1</c></param>
			/// <returns>Retruns true if all flags match, false otherwise.</returns>
			public bool ChkHandShake(HandShakeTest whichHS, string flags)
			{
				if (!HasHS)
				{
					return false;
				}
				// Turns "I1 | I2" or "I1, I2" into "I1,I2", the comma list Enum.Parse reads as a
				// flag combination. Matching ignores case; an unknown name makes Enum.Parse throw.
				string flagsNormalized = flags.Replace('|', ',').RemoveWhitespaces().Trim(',');
				byte flagsByte;
				// A blank or separator-only string is read as zero, which checks for an all-zero
				// handshake.
				if (string.IsNullOrWhiteSpace(flagsNormalized))
				{
					flagsByte = 0;
				}
				else
				{
					flagsByte = (byte) Convert.ChangeType(Enum.Parse(typeof (HandShakeByte), flagsNormalized, true), typeof (byte));
				}
				return ChkHandShake(whichHS, flagsByte);
			}

			public ChkHandShakeResultClass ChkHandShake()
			{
				var ret = new ChkHandShakeResultClass();
				// With no non-zero handshake byte there is nothing to check order against, so the
				// result returns early with only NoEOC set. The same applies when HasHS is false,
				// since NonZeroHandShakeBytes is null then.
				if (!HasHS || NonZeroHandShakeBytes.Length == 0)
				{
					ret.ErrMessage = string.Format("No end of conversion tag found! (HS bytes: {0})", (HandShakeBytes ?? new HandShakeByte[0]).EnumerableToString());
					ret.ResultFlags = ChkHandShakeResult.NoEOC;
					return ret;
				}
				// The readout is only complete when the very first handshake byte already shows
				// the final flag; an earlier non-zero but partial byte means the conversion was
				// still running at read time.
				if (HandShakeBytes[0] != HandShakeByte.EocAuxPasVI2I1)
				{
					ret.ErrMessage += string.Format("{0}Found non-zero handshake bytes, but the first HS was not yet 0xF. That means we have to issue another RDCV to get correct data", Environment.NewLine);
					ret.ResultFlags |= ChkHandShakeResult.FirstEOCNotFinal;
				}
				bool hadEOC = false;
				// A zero after any non-zero byte counts as cleared; the loop stops at the first
				// such case, so the message is added at most once.
				foreach (HandShakeByte handShakeByte in HandShakeBytes)
				{
					if (handShakeByte != 0)
					{
						hadEOC = true;
						continue;
					}
					if (hadEOC)
					{
						ret.ErrMessage += string.Format("{0}Looks like EOC was cleared after it was found being != 0 ({1})", Environment.NewLine, HandShakeBytes.EnumerableToString());
						ret.ResultFlags |= ChkHandShakeResult.EOCCleared;
						break;
					}
				}
				int i = 0;
				bool wrongOrder = false;
				foreach (var nonZeroHandShakeByte in NonZeroHandShakeBytes)
				{
					// Walks the allowed sequence forward only, so each non-zero handshake byte
					// must equal or follow the previous one in I1, I1|I2, I1|I2|PasV,
					// EocAuxPasVI2I1 order. Repeats are accepted because the index does not
					// advance on a match; any byte not in the list, or one that goes backwards,
					// runs the index off the end.
					while (_allowedHsBytesInclOrder[i] != nonZeroHandShakeByte)
					{
						i++;
						if (i >= _allowedHsBytesInclOrder.Length)
						{
							// Plain assignment here, not +=, so a wrong order replaces any message
							// and flags gathered above; only the final-EOC check below can add to
							// it.
							ret.ErrMessage = string.Format("Wrong order of HS bytes: {0}", NonZeroHandShakeBytes.EnumerableToString());
							ret.ResultFlags = ChkHandShakeResult.WrongEOCOrder;
							wrongOrder = true;
							break;
						}
					}
					if (wrongOrder)
					{
						break;
					}
				}
				// NonZeroHandShakeBytes stops collecting after the first EocAuxPasVI2I1, so its
				// last entry differs from that value only when the final flag never appeared.
				if (NonZeroHandShakeBytes.Last() != HandShakeByte.EocAuxPasVI2I1)
				{
					ret.ErrMessage += string.Format("{2}Wrong last HS byte: got {0}, expected {1}", NonZeroHandShakeBytes.Last(), HandShakeByte.EocAuxPasVI2I1, Environment.NewLine);
					ret.ResultFlags |= ChkHandShakeResult.NoFinalEOC;
				}
				return ret;
			}

			/// <summary>
			/// Checks the handshake bytes if they are equal to the bits in flagsByte, if a flag in 'whichHS' is set.<br/>
			/// The following bit masks have be set:<br/>
			///  I1: 0x80<br />
			///  I2: 0x40<br />
			/// P/V: 0x20<br />
			/// EOC: 0x10<br />
			/// For example: To check the first and last HS, pass: 'HandShakeTest.First | HandShakeTest.Last'<br />
			/// To check if first HS was bit 7 and last HS <br />
			/// was bit 6, issue the call as follows:<br />
			///  var ret = chkHandShake(HandShakeTest.First | HandShakeTest.Last, HandShakeByte.I1 | HandShakeByte.I2);
			/// </summary>
			/// <param name="whichHS">A set of bits to test, see doc above</param>
			/// <param name="flagsByte">The bits to test.</param>
			/// <returns>Retruns true if all flags match, false otherwise.</returns>
			public bool ChkHandShake(HandShakeTest whichHS, byte flagsByte)
			{
				if (!HasHS)
				{
					return false;
				}
				var flags = (HandShakeByte) flagsByte;
				// Every selected test must pass; with no test selected the result is true.
				bool res = true;
				if (whichHS.HasFlag(HandShakeTest.First))
				{
					res &= (HS == flags);
				}
				if (whichHS.HasFlag(HandShakeTest.Last))
				{
					res &= (LastHS == flags);
				}
				if (whichHS.HasFlag(HandShakeTest.FirstNonZero))
				{
					// For FirstNonZero, a flags value of 0 matches only when no non-zero handshake
					// byte was found.
					res &= (HasFirstNonZero && FirstNonZero == flags) || (!HasFirstNonZero && flags == 0);
				}
				return res;
			}
		}
	}
}
