/*
 * Static lookup tables for one register map, all keyed by integer address. They hold a reset value
 * for each byte, a readable description, the flags enum that decodes each single-byte control or
 * status register, and, for multi-byte quantities, a format code, a scale value and a unit.
 * Casting a member of AtomRegs or AtomValues to int gives the start address used as the key into
 * AtomFormatSize, AtomLSB, AtomUnit and Description. Decoding a bit register takes two lookups:
 * BitMasks turns an address into an enum type, and BitMasksDescriptions turns that type into eight
 * per-bit texts.
 */
using System.Collections.Generic;

namespace OBDEREN.MixedSignalDevices
{
	public partial class OBDEREN2947_8_9
	{
		public static partial class Mem2948
		{
			/// <summary>
			/// Maps an address to the flags enum that names its bits. Its 23 types are the same 23
			/// keys as BitMasksDescriptions, so a type found here always has per-bit texts. An
			/// address with no entry here, such as 228, makes the indexer throw
			/// KeyNotFoundException. Callers that probe arbitrary addresses therefore need
			/// TryGetValue.
			/// </summary>
			public static readonly Dictionary<int, System.Type> BitMasks = new Dictionary<int, System.Type>() { {103,typeof(GPIOSTATCL)},{128,typeof(STATUS)},{129,typeof(STATVT)},{130,typeof(STATIP)},{131,typeof(STATC)},{132,typeof(STATE)},{133,typeof(STATCEOF)},{134,typeof(STATTB)},{135,typeof(STATVDVCC)},{136,typeof(STATUSM)},{137,typeof(STATVTM)},{138,typeof(STATIPM)},{139,typeof(STATCM)},{140,typeof(STATEM)},{141,typeof(STATCEOFM)},{142,typeof(STATTBM)},{143,typeof(STATVDVCCM)},{225,typeof(ACCICTL)},{227,typeof(ACCGPCTL)},{232,typeof(ALERTBCTL)},{233,typeof(TBCTL)},{240,typeof(OPCTL)},{255,typeof(PGCTL)} };
			/// <summary>
			/// Reset value for each byte address, including every byte inside a multi-byte
			/// quantity. A quantity's span follows from the gap to the next atom key. For example,
			/// C1TH starts at 256 and C1TL at 262, so 256 through 261 each appear here. Address 136
			/// defaults to 121, binary 01111001, which sets bits 0, 3, 4, 5 and 6. By
			/// BitMasksDescriptions these are the UVLOA, UVLOD, UPDATE, ADCERR and TBERR masks.
			/// Unlisted addresses, such as 32, throw on indexer lookup.
			/// </summary>
			public static readonly Dictionary<int, byte> Defaults = new Dictionary<int, byte>(){{0,0},{1,0},{2,0},{3,0},{4,0},{5,0},{6,0},{7,0},{8,0},{9,0},{10,0},{11,0},{12,0},{13,0},{14,0},{15,0},{16,0},{17,0},{18,0},{19,0},{20,0},{21,0},{22,0},{23,0},{24,0},{25,0},{26,0},{27,0},{28,0},{29,0},{30,0},{31,0},{64,128},{65,0},{66,127},{67,255},{68,128},{69,0},{70,127},{71,255},{80,0},{81,0},{82,255},{83,255},{84,0},{85,0},{86,0},{87,0},{88,0},{89,0},{90,255},{91,255},{103,0},{128,15},{129,0},{130,0},{131,0},{132,0},{133,0},{134,0},{135,0},{136,121},{137,63},{138,15},{139,63},{140,63},{141,51},{142,51},{143,3},{144,0},{145,0},{146,0},{147,0},{148,0},{149,0},{160,0},{161,0},{162,0},{163,0},{164,0},{165,0},{176,0},{177,0},{178,0},{179,0},{180,0},{181,0},{182,0},{183,0},{184,0},{185,0},{186,0},{187,0},{188,0},{189,0},{190,0},{225,0},{227,0},{228,0},{232,1},{233,7},{240,0},{255,0},{256,127},{257,255},{258,255},{259,255},{260,255},{261,255},{262,128},{263,0},{264,0},{265,0},{266,0},{267,0},{268,255},{269,255},{270,255},{271,255},{272,127},{273,255},{274,255},{275,255},{276,255},{277,255},{278,128},{279,0},{280,0},{281,0},{282,0},{283,0},{288,127},{289,255},{290,255},{291,255},{292,255},{293,255},{294,128},{295,0},{296,0},{297,0},{298,0},{299,0},{300,255},{301,255},{302,255},{303,255},{304,127},{305,255},{306,255},{307,255},{308,255},{309,255},{310,128},{311,0},{312,0},{313,0},{314,0},{315,0},{384,127},{385,255},{386,128},{387,0},{388,127},{389,255},{390,128},{391,0},{400,127},{401,255},{402,128},{403,0},{404,0},{405,0},{406,128},{407,0},{412,255},{413,255},{414,0},{415,0} };
			/// <summary>
			/// Only the start address of a multi-byte quantity has an entry: 0 maps to "Charge1"
			/// while 1 through 5 have none. A byte address must therefore be resolved to its atom
			/// start before lookup. Several texts contain "\r\n" line breaks.
			/// </summary>
			public static readonly Dictionary<int, string> Description = new Dictionary<int, string>(){{0,"Charge1"},{6,"Energy1"},{12,"Time1"},{16,"Charge2"},{22,"Energy2"},{28,"Time2"},{64,"Maximum current tracking"},{66,"Minimum Current tracking"},{68,"Maximum Power tracking"},{70,"Minimum Power tracking"},{80,"Maximum Voltage (VD = VP - VM) tracking"},{82,"Minimum Voltage (VD = VP - VM) tracking"},{84,"Maximum Temperature tracking"},{86,"Minimum Temperature tracking"},{88,"Maximum Voltage at DVCC tracking"},{90,"Minimum Voltage at DVCC tracking"},{103,"GPIO status and control"},{128,"Status register (active high)"},{129,"Voltage, Temperature Threshold Alerts"},{130,"Current Power Threshold Alerts"},{131,"Charge Threshold Alerts"},{132,"Energy Threshold Alerts"},{133,"Charge, Energy Overflow Alerts"},{134,"Time Base Alerts"},{135,"DVCC threshold alerts"},{136,"STATUS mask register (1: alert from STATUS is disabled)"},{137,"STATVT mask register (1: alert from STATVT is disabled)"},{138,"STATIP mask register (1: alert from STATIP is disabled)"},{139,"STATC mask register (1: alert from STATC is disabled)"},{140,"STATE mask register (1: alert from STATE is disabled)"},{141,"STATCEOF mask register (1: alert from STATCEOF is disabled)"},{142,"STATTB mask register (1: alert from STATTB is disabled)"},{143,"STATVDVCC mask register (1: alert from STATVDVCC is disabled)"},{144,"Current"},{147,"Power"},{160,"Voltage (VD = VP - VM)"},{162,"Temperature"},{164,"Voltage at DVCC"},{176,"Current History 1 (prev. result)"},{179,"Current History 2 (prev. result '-1')"},{182,"Current History 3 (prev. result '-2')"},{185,"Current History 4 (prev. result '-3')"},{188,"Current History 5 (prev. result '-4')"},{225,"Accumulation control of Charge1/2 and Energy1/2 by current polarity.\r\n00: Accumulation takes place always, \r\n01: only if the current is positive, \r\n10: only if the current is negative, \r\n11: No accumulation takes place."},{227,"Accumulation control of Charge1/2, Energy1/2 and TB1/2 by pin GPIO.\r\n00: Accumulation takes place always, \r\n01: only if pin GPIO is 1, \r\n10: only if pin GPIO is 0, \r\n11: RESERVED"},{228,"Deadband current for accumulation\r\nIf the absolute current value is higher than or equal this value, accumulation of Charge1/Charge2 and Energy1/Energy2 and comparison to their respective threshold takes place. If lower, Charge1/Charge2 and Energy1/Energy2 values are not accumulated and there is no comparison against thresholds."},{232,"Alert Master Control Enable"},{233,"Time Base Control"},{240,"Operation Control"},{256,"Charge 1 threshold high"},{262,"Charge 1 threshold low"},{268,"Time Base 1 threshold high"},{272,"Energy 1 threshold high"},{278,"Energy 1 threshold low"},{288,"Charge 2 threshold high"},{294,"Charge 2 threshold low"},{300,"Time Base 2 threshold high"},{304,"Energy 2 threshold high"},{310,"Energy 2 threshold low"},{384,"Current threshold high"},{386,"Current threshold low"},{388,"Power threshold high"},{390,"Power threshold low"},{400,"Voltage (VD = VP - VM) threshold high"},{402,"Voltage (VD = VP - VM) threshold low"},{404,"Temperature threshold high"},{406,"Temperature threshold low"},{412,"Fan temperature threshold high (if this temperature is exceeded the fan is enabled, see GPIOSTATCL)"},{414,"Fan temperature threshold low (if temperature falls below this value the fan is disabled, see GPIOSTATCL)"} };
			/// <summary>
			/// Format code per atom, keyed by the same 46 start addresses as AtomLSB and AtomUnit
			/// and matching the members of AtomRegs. The code is 198 for the charge and energy
			/// accumulators and their thresholds, and 68 for the time bases and their thresholds.
			/// It is 131 for current, power and the current histories, and 130 for the rest.
			/// </summary>
			public static readonly Dictionary<int, byte> AtomFormatSize = new Dictionary<int, byte>(){{0,198},{6,198},{12,68},{16,198},{22,198},{28,68},{64,130},{66,130},{68,130},{70,130},{80,130},{82,130},{84,130},{86,130},{88,130},{90,130},{144,131},{147,131},{160,130},{162,130},{164,130},{176,131},{179,131},{182,131},{185,131},{188,131},{256,198},{262,198},{268,68},{272,198},{278,198},{288,198},{294,198},{300,68},{304,198},{310,198},{384,130},{386,130},{388,130},{390,130},{400,130},{402,130},{404,130},{406,130},{412,130},{414,130}};
			public static readonly Dictionary<int, double> AtomLSB = new Dictionary<int, double>(){{0,0.0384945679422409},{6,0.641576138744168},{12,12.8315227748834},{16,0.0384945679422409},{22,0.641576138744168},{28,12.8315227748834},{64,12},{66,12},{68,200},{70,200},{80,2},{82,2},{84,0.204},{86,0.204},{88,145},{90,145},{144,3},{147,50},{160,2},{162,0.204},{164,145},{176,3},{179,3},{182,3},{185,3},{188,3},{256,0.0384945679422409},{262,0.0384945679422409},{268,12.8315134058585},{272,0.641576138744168},{278,0.641576138744168},{288,0.0384945679422409},{294,0.0384945679422409},{300,12.8315134058585},{304,0.641576138744168},{310,0.641576138744168},{384,12},{386,12},{388,200},{390,200},{400,2},{402,2},{404,0.204},{406,0.204},{412,0.204},{414,0.204}};
			/// <summary>
			/// The unit "As" goes with the charge addresses, "Ws" with energy and "s" with the time
			/// bases; the remaining keys carry milli-units or degrees. The degree sign is
			/// non-ASCII, so the source file's encoding must keep it intact.
			/// </summary>
			public static readonly Dictionary<int, string> AtomUnit = new Dictionary<int, string>(){{0,"As"},{6,"Ws"},{12,"s"},{16,"As"},{22,"Ws"},{28,"s"},{64,"mA"},{66,"mA"},{68,"mW"},{70,"mW"},{80,"mV"},{82,"mV"},{84,"°C"},{86,"°C"},{88,"mV"},{90,"mV"},{144,"mA"},{147,"mW"},{160,"mV"},{162,"°C"},{164,"mV"},{176,"mA"},{179,"mA"},{182,"mA"},{185,"mA"},{188,"mA"},{256,"As"},{262,"As"},{268,"s"},{272,"Ws"},{278,"Ws"},{288,"As"},{294,"As"},{300,"s"},{304,"Ws"},{310,"Ws"},{384,"mA"},{386,"mA"},{388,"mW"},{390,"mW"},{400,"mV"},{402,"mV"},{404,"°C"},{406,"°C"},{412,"°C"},{414,"°C"}};
			/// <summary>
			/// Every member shares its value with the AtomRegs member of the same stem: C1Phy and
			/// C1 are both 0. Either enum cast to int therefore reaches the same dictionary
			/// entries. Converting between the two enums has to go through int.
			/// </summary>
			public enum AtomValues : int
			{
				/// <summary>
				/// The next member starts at 6, and Defaults lists addresses 0 through 5 for this
				/// quantity.
				/// </summary>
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
				/// <summary>
				/// IPhy and PPhy are three addresses apart. Defaults lists 144 through 146 and 147
				/// through 149, so each spans three bytes.
				/// </summary>
				IPhy = 144,
				PPhy = 147,
				VPhy = 160,
				TEMPPhy = 162,
				VDVCCPhy = 164,
				/// <summary>
				/// The five history entries run from 176 to 188 in steps of three, each with the
				/// same scale value, 3, as IPhy.
				/// </summary>
				IH1Phy = 176,
				IH2Phy = 179,
				IH3Phy = 182,
				IH4Phy = 185,
				IH5Phy = 188,
				/// <summary>
				/// Threshold keys begin at 256, which no longer fits in one byte.
				/// </summary>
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
				TEMPTFANHPhy = 412,
				TEMPTFANLPhy = 414
			}
			/// <summary>
			/// Each value equals the key used by the dictionaries. For example, (int)AtomRegs.VDVCC
			/// is 164, giving AtomLSB 145 and AtomUnit "mV".
			/// </summary>
			public enum AtomRegs : int
			{
				C1 = 0,
				E1 = 6,
				TB1 = 12,
				C2 = 16,
				E2 = 22,
				TB2 = 28,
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
				/// <summary>
				/// V, TEMP and VDVCC sit two addresses apart, and Defaults lists two bytes for
				/// each.
				/// </summary>
				V = 160,
				TEMP = 162,
				VDVCC = 164,
				IH1 = 176,
				IH2 = 179,
				IH3 = 182,
				IH4 = 185,
				IH5 = 188,
				/// <summary>
				/// The thresholds from here on lie above PGCTL at 255, whose bit 0 is described as
				/// a memory-map page select.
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
				/// <summary>
				/// Both fan-threshold descriptions refer to GPIOSTATCL, where FANEN and FANPOL act
				/// on them.
				/// </summary>
				TEMPTFANH = 412,
				TEMPTFANL = 414
			}
			/// <summary>
			/// Per-bit texts indexed by bit position: entry i describes the bit with value 1
			/// &lt;&lt; i. So GPIOSTATCL entry 5 matches GPO = 32, and OPCTL entry 7 matches RST =
			/// 128. Bits without an enum member carry placeholders "BIT1" to "BIT7". Every array
			/// has eight entries, so index 0 to 7 is always in range. TBCTL's texts put a prescaler
			/// in bits 0 to 2 and a divider in bits 3 to 7. Its default of 7 at 233 thus gives
			/// prescaler 7 and divider 0.
			/// </summary>
			public static readonly Dictionary<System.Type, string[]> BitMasksDescriptions = new Dictionary<System.Type, string[]>() { { typeof(GPIOSTATCL), new string[] { "GPIO output enable (0: input, 1: output)", "BIT1", "BIT2", "BIT3", "This register shows the applied level at pin GPIO\r\n0: Logical level 0 at pin GPIO\r\n1: Logical level 1 at pin GPIO", "This register sets the level at GPIO if set as output provided there is a pull-up resistor at GPIO\r\n0: Pin GPIO is set to 0 if set as output\r\n1: Pin GPIO is set to 1 if set as output", "GPIO fan control enable\r\n0:GPIO controlled by GPO\r\n1: GPIO controlled by temperature measurement against thresholds", "Polarity of GPIO if FANEN = 1\r\n0: low active\r\n1: high active" } }, { typeof(STATUS), new string[] { "1: Undervoltage in the analog domain including ADCs during a conversion", "1: Power On Reset has occurred due to undervoltage in the analog domain.", "1: Undervoltage in the standby domain", "1: Undervoltage in the digital domain", "1: Result registers have been updated\r\n", "1: The ADC conversion is not valid due to undervoltage during a conversion", "1: External clock provided does not fit to TBC settings. Also LSB values of accumulated registers are wrong.", "BIT7" } }, { typeof(STATVT), new string[] { "1: Voltage (VD = VP - VM) high threshold exceeded", "1: Voltage (VD = VP - VM) low threshold exceeded", "1: Temperature high threshold exceeded", "1: Temperature low threshold exceeded", "1: Fan high temperature threshold exceeded", "1: Fan low temperature threshold exceeded", "BIT6", "BIT7" } }, { typeof(STATIP), new string[] { "1: Current high threshold exceeded", "1: Current low threshold exceeded", "1: Power high threshold exceeded", "1: Power low threshold exceeded", "BIT4", "BIT5", "BIT6", "BIT7" } }, { typeof(STATC), new string[] { "1: Charge1 high threshold exceeded", "1: Charge1 low threshold exceeded", "1: Charge2 high threshold exceeded", "1: Charge2 low threshold exceeded", "BIT4", "BIT5", "BIT6", "BIT7" } }, { typeof(STATE), new string[] { "1: Energy1 high threshold exceeded", "1: Energy1 low threshold exceeded", "1: Energy2 high threshold exceeded", "1: Energy2 low threshold exceeded", "BIT4", "BIT5", "BIT6", "BIT7" } }, { typeof(STATCEOF), new string[] { "1: Charge1 overflow alert", "1: Charge2 overflow alert", "BIT2", "BIT3", "1: Energy1 overflow alert", "1: Energy2 overflow alert", "BIT6", "BIT7" } }, { typeof(STATTB), new string[] { "1: Time1 threshold exceeded", "1: Time2 threshold exceeded", "BIT2", "BIT3", "1: Time1 overflow", "1: Time 2 overflow", "BIT6", "BIT7" } }, { typeof(STATVDVCC), new string[] { "1: DVCC high threshold exceeded", "1: DVCC low threshold exceeded", "BIT2", "BIT3", "BIT4", "BIT5", "BIT6", "BIT7" } }, { typeof(STATUSM), new string[] { "UVLOA mask", "BIT1", "BIT2", "UVLOD mask", "UPDATE mask", "ADCERR mask", "TBERR mask", "BIT7" } }, { typeof(STATVTM), new string[] { "VH mask", "VL mask", "TEMPH mask", "TEMPL mask", "FANH mask", "FANL mask", "BIT6", "BIT7" } }, { typeof(STATIPM), new string[] { "IH mask", "IL mask", "PH mask", "PL mask", "BIT4", "BIT5", "BIT6", "BIT7" } }, { typeof(STATCM), new string[] { "C1H mask", "C1L mask", "C2H mask", "C2L mask", "BIT4", "BIT5", "BIT6", "BIT7" } }, { typeof(STATEM), new string[] { "E1H mask", "E1L mask", "E2H mask", "E2L mask", "BIT4", "BIT5", "BIT6", "BIT7" } }, { typeof(STATCEOFM), new string[] { "C1OF mask", "C2OF mask", "BIT2", "BIT3", "E1OF mask", "E2OF mask", "BIT6", "BIT7" } }, { typeof(STATTBM), new string[] { "TB1TH mask", "TB2TH mask", "BIT2", "BIT3", "TB1OF mask", "TB2OF mask", "BIT6", "BIT7" } }, { typeof(STATVDVCCM), new string[] { "VDVCCH mask", "VDVCCL mask", "BIT2", "BIT3", "BIT4", "BIT5", "BIT6", "BIT7" } }, { typeof(ACCICTL), new string[] { "accumulator 1 current control (bit 0)", "accumulator 1 current control (bit 1)", "accumulator 2 current control (bit 0)", "accumulator 2 current control (bit 1)", "BIT4", "BIT5", "BIT6", "BIT7" } }, { typeof(ACCGPCTL), new string[] { "accumulator 1 GPIO control (bit 0)", "accumulator 1 GPIO control (bit 1)", "accumulator 2 GPIO control (bit 0)", "accumulator 2 GPIO control (bit 1)", "BIT4", "BIT5", "BIT6", "BIT7" } }, { typeof(ALERTBCTL), new string[] { "0: Unmasked alerts (see MASK registers) are not forwarded to ALERT pin  \r\n1: Unmasked alerts (see MASK registers) are forwarded to ALERT pin", "BIT1", "BIT2", "BIT3", "BIT4", "BIT5", "BIT6", "BIT7" } }, { typeof(TBCTL), new string[] { "Prescaler value bit 0, binary coded.", "Prescaler value bit 1, binary coded.", "Prescaler value bit 2, binary coded.", "Divider value bit 0, binary coded.", "Divider value bit 1, binary coded.", "Divider value bit 2, binary coded.", "Divider value bit 3, binary coded.", "Divider value bit 4, binary coded." } }, { typeof(OPCTL), new string[] { "0: Normal operation\r\n1: Shutdown. The OBDEREN2947 will exit shutdown in SPI mode if the pin AD1/CS is pulled lowand in I2C mode if it receives the correct I2C address (programmed at the ADx pins).", "1: Clear. The accumulation and tracking (max/min) registers are cleared: C1, E1, TB1, C2, E2, TB2, IMAX, IMIN, PMAX, PMIN, VMAX, VMIN, TEMPMAX, TEMPMIN, VDVCCMAX,VDVCCMIN.", "1: Single Shot Measurement. A single set of measurements of current, voltage, power, temperature and VDVCC are performed and the result registers updated. If CONT is set, it is cleared after completion of any conversion cycle in progress and the single shot measurement is executed. SSHOT is cleared after the single measurement cycle is complete.", "0: Idle mode (no measurement)\r\n1: Continuous measurement is enabled. Measurement cycles run continuously. Charge and energy measurements are only active in continuous mode.", "BIT4", "BIT5", "BIT6", "Global Reset. When set, the 2947 is reset and all registers are set to their default values." } }, { typeof(PGCTL), new string[] { "Memory Map Page Select.\r\n0: PAGE 0 of memory map is selected. \r\n1: PAGE1 of memory map is selected.", "BIT1", "BIT2", "BIT3", "BIT4", "BIT5", "BIT6", "BIT7" } } };
			/// <summary>
			/// Two 2-bit fields: bits 0 and 1 for accumulator 1, bits 2 and 3 for accumulator 2.
			/// They are coded as description 227 lists: 00 always, 01 GPIO high, 10 GPIO low, 11
			/// reserved. Read a field by masking both of its bits, for example value &amp; (ACC1GP0
			/// | ACC1GP1), since a single HasFlag cannot tell 11 from 01.
			/// </summary>
			[System.Flags]
			public enum ACCGPCTL : byte
			{
				/// <summary>
				/// This is the low bit of accumulator 1's field; set alone (value 1) it selects
				/// code 01.
				/// </summary>
				ACC1GP0 = 1,
				ACC1GP1 = 2,
				ACC2GP0 = 4,
				ACC2GP1 = 8
			}
			[System.Flags]
			public enum ACCICTL : byte
			{
				ACC1I0 = 1,
				ACC1I1 = 2,
				ACC2I0 = 4,
				ACC2I1 = 8
			}
			/// <summary>
			/// Only bit 0 is named. Defaults holds 1 at 232, so ALERTBEN is set after reset.
			/// </summary>
			[System.Flags]
			public enum ALERTBCTL : byte
			{
				ALERTBEN = 1
			}
			[System.Flags]
			public enum GPIOSTATCL : byte
			{
				GPOEN = 1,
				/// <summary>
				/// GPI reports the level applied at the pin, per its text.
				/// </summary>
				GPI = 16,
				GPO = 32,
				FANEN = 64,
				FANPOL = 128
			}
			[System.Flags]
			public enum OPCTL : byte
			{
				/// <summary>
				/// Per its text, shutdown ends on chip select in SPI mode or on a matching I2C
				/// address.
				/// </summary>
				SHDN = 1,
				CLR = 2,
				/// <summary>
				/// Per its text, setting SSHOT while CONT is set clears CONT after the current
				/// cycle, and SSHOT itself clears when the single cycle ends.
				/// </summary>
				SSHOT = 4,
				CONT = 8,
				/// <summary>
				/// Bit 7; per its text, setting it resets the part and returns every register to
				/// its default value.
				/// </summary>
				RST = 128
			}
			[System.Flags]
			public enum PGCTL : byte
			{
				PAGE = 1
			}
		}
	}
}
