using System;
using System.Collections.Generic;
using System.Linq;
using OBDEREN.ComInterfaces;
using OBDEREN.Common.Utils;
using OBDEREN.MixedSignalBoards;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Messaging;
using OBDEREN.Testbench;
using static OBDEREN.MixedSignalDevices.OBDEREN2947_8_9;

namespace OBDEREN.Testbench.TbOBDEREN2947_8_9
{
    /// <summary>
    /// OBDEREN2947_8_9 testbench for evaluation via Munduino interface
    /// </summary>
    public class TbMunduinoOBDEREN2947_8_9 : Tba<OBDEREN2947_8_9, ComMunduino, BoardSw_OBDEREN2947_8_9>
    {     

        #region  -------- rand list ids -------

        /// <summary>
        /// RandListEserMode List ID
        /// </summary>
        public readonly string RandListEserMode = "ESER Mode";
        /// <summary>
        /// RandListA0A1 List ID
        /// </summary>
        public readonly string RandListA0A1 = "A0/A1 ESER Cfg";            
        /// <summary>
        /// RandListI2CSlaveAddr List ID
        /// </summary>
        public readonly string RandListI2CSlaveAddr = "I2C slave address";
        /// <summary>
        /// Randlist VPtoVM ID
        /// </summary>
        public readonly string RandListVPtoVM = "VPtoVM(V)";
        /// <summary>
        /// Randlist DVCC ID
        /// </summary>
        public readonly string RandListDVCC = "DVCC(V)";
        /// <summary>
        /// Randlist OVDD ID
        /// </summary>
        public readonly string RandListOVDD = "OVDD(V)";
        /// <summary>
        /// Randlist I ID
        /// </summary>
        public readonly string RandListI = "I(A)";
        /// <summary>
        /// Randlist TBC ID
        /// </summary>
        public readonly string RandListTBC = "TBC(s)";
        /// <summary>
        /// Randlist IntTimer ID
        /// </summary>
        public readonly string RandListIntTimer = "TimerInternal";
        /// <summary>
        /// Randlist I2CRate ID
        /// </summary>
        public readonly string RandListI2CRate = "I2C freq.";

        /// <summary>
        /// Randlist SPIRate ID
        /// </summary>
        public readonly string RandListSPIRate = "SPI freq.";

        /// <summary>
        /// RandList Mode ID
        /// </summary>
        public readonly string RandListMode = "Mode";
        #endregion  -------- rand list ids -------


        #region ----------- Allowed ----------
        /// <summary>
        /// Function defining the allowed VP to VM voltage range
        /// </summary>
        public Func<ContinuousRange[]> AllowedVPtoVM =
            ()=> ContinuousRange.InitRange(min: 4.5, max: 15.0, step: 0.0, count: 10);
        /// <summary>
        /// Allowed Values for DVCC range in Volt
        /// </summary>
        public Func<ContinuousRange[]> AllowedDVCC;
        /// <summary>
        /// Allowed Values for OVDD range in Volt
        /// </summary>
        public Func<ContinuousRange[]> AllowedOVDD;
        /// <summary>
        /// Allowed Values for TBC range in seconds
        /// </summary>
        public Func<ContinuousRange[]> AllowedTBC;
        /// <summary>
        /// Function defining the allowed sensor current range
        /// </summary>
        public Func<ContinuousRange[]> AllowedI;
        /// <summary>
        /// Function defining the allowed ESER Mode
        /// </summary>
        public Func<ComBase.SerMode[]> AllowedEserMode;
        /// <summary>
        /// Function defining the allowed I2C SDA/SCL Rates
        /// </summary>
        public Func<ComMunduino.I2CRate[]> AllowedI2CRate;

        /// <summary>
        /// Allowed SPI Rate
        /// </summary>
        public Func<ComMunduino.SPIRate[]> AllowedSPIRate;
        /// <summary>
        /// Function defining allowed mode
        /// </summary>
        public Func<Mem2947.OPCTL[]> AllowedMode;

        /// <summary>
        /// Allowed A0/A1 configurations
        /// </summary>
        private readonly Func<StructA0A1[]> _allowedA0A1 = () => new[]
        {
            new StructA0A1() {A0 = BoardSw_OBDEREN2947_8_9.A0A1.High, A1 = BoardSw_OBDEREN2947_8_9.A0A1.Float},
            new StructA0A1() {A0 = BoardSw_OBDEREN2947_8_9.A0A1.Low, A1 = BoardSw_OBDEREN2947_8_9.A0A1.Low},
            new StructA0A1() {A0 = BoardSw_OBDEREN2947_8_9.A0A1.Low, A1 = BoardSw_OBDEREN2947_8_9.A0A1.High},
            new StructA0A1() {A0 = BoardSw_OBDEREN2947_8_9.A0A1.Low, A1 = BoardSw_OBDEREN2947_8_9.A0A1.Float},
            new StructA0A1() {A0 = BoardSw_OBDEREN2947_8_9.A0A1.Float, A1 = BoardSw_OBDEREN2947_8_9.A0A1.Low},
            new StructA0A1() {A0 = BoardSw_OBDEREN2947_8_9.A0A1.Float, A1 = BoardSw_OBDEREN2947_8_9.A0A1.High},
            new StructA0A1() {A0 = BoardSw_OBDEREN2947_8_9.A0A1.Float, A1 = BoardSw_OBDEREN2947_8_9.A0A1.Float}
        };

        /// <summary>
        /// Struct containing A0 A1 configuration for I2C/SPI ESER Modes
        /// </summary>
        struct StructA0A1
        {
            /// <summary>
            /// A0 Pin
            /// </summary>
            public BoardSw_OBDEREN2947_8_9.A0A1 A0;

            /// <summary>
            /// A1 Pin
            /// </summary>
            public BoardSw_OBDEREN2947_8_9.A0A1 A1;
            /// <inheritdoc />
            public override string ToString()
            {
                return "A0:" + A0 + " A1:" + A1;
            }
        }
        /// <summary>
        /// These six addresses are the values RandSetI2CSlaveAddr hands to SetA0A1I2C.
        /// </summary>
        private readonly Func<int[]> _allowedSlaveAddr = () => new[] { 0x5C, 0x5D, 0x5E, 0x64, 0x65, 0x66};
        private readonly Func<bool[]> _allowedIntTimer = () => new[] { true, false};
        #endregion ----------- Allowed ----------

        #region ---------- ref factors ---------
        /// <summary>
        /// Transient Current test tolerance
        /// </summary>
        public double TolI { get; set; }
        /// <summary>
        /// Transient Voltage test tolerance
        /// </summary>
        public double TolV { get; set; }
        /// <summary>
        /// Transient Temperature tolerance
        /// </summary>
        public double TolT { get; set; }
        /// <summary>
        /// Transient DVCC tolerance
        /// </summary>
        public double TolDVCC { get; set; }
        /// <summary>
        /// TimeEstimatedTotalTime Tolerance
        /// </summary>
        public double TolTmr { get; set; }
        /// <summary>
        /// Power Tolerance
        /// </summary>
        public double TolP { get; set; }
        /// <summary>
        /// Time Tolerance during charge accumulation
        /// </summary>
        public double TolC { get; set; }
        /// <summary>
        /// Time Tolerance during discharge accumulation
        /// </summary>
        public double TolE { get; set; }
        /// <summary>
        /// Time Tolerance used in TBC tests
        /// </summary>
        public double TolTBC { get; set; }

        #endregion ---------- ref factors -------

        /// <summary>
        /// Constructor
        /// </summary>
        public TbMunduinoOBDEREN2947_8_9() : base(null, null, null)
        {           
        }

        /// <summary>
        /// Test consistency of Regs structure
        /// </summary>
        public bool RegsBitOffsetCheck()
        {
            return RegsBitOffsetCheck<Regs>();
        }


        #region -------------- init/cfg/cleanup --------------------
        /// <summary>
        /// Do Init
        /// </summary>
        public override bool InitDefault()
        {
            bool retVal = true;
            if (IsDefined("FPGA"))
            {
                Board.FPGAModeEnable = true;
                Board.FPGAForceReload = false;

                // The non-short-circuit & runs both FPGA steps even if the connect fails. Any
                // failure cleans up and aborts init.
                retVal = Board.FPGAConnect() & Board.FPGALoadRomFromFile();
                if (!retVal)
                {
                    CleanUp();
                    return false;
                }
            }
            else
            {
                Board.FPGAModeEnable = false;
                Board.FPGALoaded = false;
            }
            //--------- specific part ---------
            retVal = retVal
                     & InitSwitcherBoard();

            switch (Com.DefaultSerMode)
            {
                case ComBase.SerMode.I2C:
                    // A default slave address of 0 or 0xFF is treated as unset, and A0/A1 are then
                    // chosen by I2C mode alone.
                    if (Com.DefaultSlaveAddress != 0xFF && Com.DefaultSlaveAddress != 0)
                    {
                        retVal = retVal & Board.SetA0A1I2C(Com.DefaultSlaveAddress);
                    }
                    else
                        retVal = retVal & Board.SetA0A1(ComBase.SerMode.I2C);
                    break;
                case ComBase.SerMode.SPI:
                    retVal = retVal & Board.SetA0A1(ComBase.SerMode.SPI);
                        break;
                case ComBase.SerMode.None:
                    retVal = retVal & Board.SetA0A1();
                    break;
                default:
                    PublishMessage(MsgType.Failure, $"DefaultSerMode {Com.DefaultSerMode} isn't supported in this context!");
                    break;
            }
            // The supplies are set before the device init and before the serial link is enabled.
            // The serial mode follows the mode the board derived from A0/A1 above.
            retVal = retVal
                & Board.SetOvdd(3.3, 1E-3)
                & Board.SetAdvcc(5.0, 1E-3)
                & Board.InitOBDEREN2943()
                & Com.EnableDeviceSerial(Board.EserMode)
                & Board.SetCurrSign(true)
                & Board.SetVp(0.0, 1E-3)
                & Board.SetCurrent(0.0, 1E-3, 0.0, true);
            
            // This is copied after A0/A1 are set, because the board decides the slave address from
            // them.
            Com.SlaveAddress = Board.SlaveAddress;
            return retVal;
        }

        /// <summary>
        /// Init Switcher board
        /// </summary>
        public bool InitSwitcherBoard()
        {

            bool retVal = true;
            // Serials are disabled and the GPIO and ALERT lines are set to input before Vcc is
            // cycled, so the device is not back-driven while unpowered.
            retVal = retVal & Com.DisableAllSerials() & Com.SetAuxSerialDelay(30) ;
            Sleep(50);
            Board.GpioCtrl(true, false, false);
            Board.AlertBCtrl(true, false, false);
            retVal = retVal
                & Board.SetLevelShifter(false)
                & Board.SetVcc(false);
            // Vcc stays off for 200 ms, then gets 200 ms to settle before the ADC is configured.
            Sleep(200);
            retVal = retVal
                     & Board.SetVcc(true);
            Sleep(200);
            retVal = retVal
                     & Board.SetAdc();

            return retVal;
        }

        /// <summary>
        /// CleanUp Munduino Board
        /// </summary>
        public override bool CleanUp(bool tbResult)
        {
            PublishMessage(MsgType.Info, $"Will clean-up everything now...");
            try
            {
                // The board is cleaned first. Serials are disabled only while connected, then the
                // link and the FPGA are closed. Any exception makes the result false.
                Board?.CleanUp();
                if (Com != null)
                {
                    if (Com.IsConnected)
                        Com.DisableAllSerials();
                    Com.Close();
                }
                Board?.FPGAClose();
            }
            catch (Exception ex)
            {
                PublishMessage(MsgType.Failure, $"CleanUp: {ex.Message}");
                return false;
            }
            PublishMessage(MsgType.Info, $"Finished cleaning-up everything");
            return true;
        }
        #endregion -------------- init/cfg/cleanup --------------------

        #region ------------- Rand --------------
        /// <summary>
        /// Randomize Board config
        /// </summary>
        public void RandInitA0A1(bool rf)
        {
            RandInit(RandListA0A1, _allowedA0A1, rf);
        }
        /// <summary>
        /// Randomize Board config
        /// </summary>
        public void RandInitI2CSlaveAddr(bool rf)
        {
            RandInit(RandListI2CSlaveAddr, _allowedSlaveAddr, rf);
        }
        /// <summary>
        /// Randomize Device ESer Mode
        /// </summary>
        public void RandInitEserMode(bool rf)
        {
            RandInit(RandListEserMode, AllowedEserMode, rf);
        }
        /// <summary>
        /// Randomize Device Mode
        /// </summary>
        public void RandInitMode(bool rf)
        {
            RandInit(RandListMode, AllowedMode, rf);
        }
        /// <summary>
        /// Randomize Device VP to VM voltage drop
        /// </summary>
        public void RandInitVPtoVM(bool rf)
        {
            RandInit(RandListVPtoVM, AllowedVPtoVM, rf);
        }
        /// <summary>
        /// Randomize Device applied current
        /// </summary>
        public void RandInitI(bool rf)
        {
            RandInit(RandListI, AllowedI, rf);
        }
        /// <summary>
        /// Randomize Device DVCC voltage
        /// </summary>
        public void RandInitDVCC(bool rf)
        {
            RandInit(RandListDVCC, AllowedDVCC, rf);
        }
        /// <summary>
        /// Randomize Device OVDD voltage
        /// </summary>
        public void RandInitOVDD(bool rf)
        {
            RandInit(RandListOVDD, AllowedOVDD, rf);
        }
        /// <summary>
        /// Randomize Device TBC
        /// </summary>
        public void RandInitTBC(bool rf)
        {
            RandInit(RandListTBC, AllowedTBC, rf);
        }
        /// <summary>
        /// Randomize Device internal/external timer
        /// </summary>
        public void RandInitIntTimer (bool rf)
        {
            RandInit(RandListIntTimer, _allowedIntTimer, rf);
        }
        /// <summary>
        /// Randomize SPI/I2C Speed
        /// </summary>
        public void RandInitEserFreq(bool rf)
        {
            // Both lists are initialised, because the rate used later depends on the ESER mode
            // chosen afterwards.
            RandInit(RandListSPIRate, AllowedSPIRate, rf);
            RandInit(RandListI2CRate, AllowedI2CRate, rf);
        }
        /// <summary>
        /// Randomize I2C Speed
        /// </summary>
        public void RandInitI2CRate(bool rf)
        {
            RandInit(RandListI2CRate, AllowedI2CRate, rf);
        }
        /// <summary>
        /// Randomize custom string list
        /// </summary>
        /// <param name="name">Rand list ID</param>
        /// <param name="rf"></param>
        /// <param name="p">Allowed strings</param>
        public void RandInitCustStr(string name, bool rf, params string[] p )
        {
            RandInit(name, ()=> p, rf);
        }

        /// <summary>
        /// Randomly sets the Device A0 A1 Mode
        /// </summary>
        public bool RandSetA0A1()
        {
            // The result is null when the stored item is not a StructA0A1, and then the method
            // returns false without touching the board.
            var a = RandGet(RandListA0A1) as StructA0A1?;
            return a != null && Board.SetA0A1(a.Value.A0, a.Value.A1);
        }

        /// <summary>
        /// Randomly sets the Device I2C slave address
        /// </summary>
        public bool RandSetI2CSlaveAddr()
        {
            int? i2CSlaveAddr = RandGet(RandListI2CSlaveAddr) as int?;
            return i2CSlaveAddr != null && Board.SetA0A1I2C(i2CSlaveAddr.Value);
        }
        /// <summary>
        /// Randomly sets the Device ESER Mode
        /// </summary>
        public bool RandSetEserMode()
        {
            ComBase.SerMode? serMode = RandGet(RandListEserMode) as ComBase.SerMode?;
            return serMode != null && Board.SetA0A1(serMode.Value);
        }
        /// <summary>
        /// Randomly sets the Device ESER Frequency
        /// </summary>
        public bool RandSetEserFreq()
        {
            // Only SPI and I2C have a rate list. Any other mode, including None, fails here.
            switch (Board.EserMode)
            {
                case ComBase.SerMode.SPI:
                    ComMunduino.SPIRate? spiRate = RandGet(RandListSPIRate) as ComMunduino.SPIRate?;
                    if (spiRate == null)
                        return false;
                    Com.SPIFreq = spiRate.Value;
                    return true;
                case ComBase.SerMode.I2C:
                    ComMunduino.I2CRate? i2CRate = RandGet(RandListI2CRate) as ComMunduino.I2CRate?;
                    if (i2CRate == null)
                        return false;
                    Com.I2CFreq = i2CRate.Value;
                    return true;
            }
            PublishMessage(MsgType.Failure,
                "ESER mode must be configured before setting ESER frequency!");           
            return false;
        }

        /// <summary>
        /// Randomly sets the Device applied current
        /// </summary>
        public bool RandSetI()
        {
            // The parameterless overload always uses safeChange = true.
            return RandSetI(true);
        }
        /// <summary>
        /// Randomly sets the Device applied current
        /// </summary>
        public bool RandSetI(bool safeChange)
        {
            return Board.SetCurrent(RandGetDouble(RandListI), safeChange ) ;
        }
        /// <summary>
        /// Randomly sets the Device input voltage
        /// </summary>
        public bool RandSetVPtoVM()
        {
            return Board.SetVp(RandGetDouble(RandListVPtoVM));
        }
        /// <summary>
        /// Randomly sets the Device DVCC Voltage
        /// </summary>
        public bool RandSetDVCC()
        {
            return Board.SetAdvcc(RandGetDouble(RandListDVCC));
        }
        /// <summary>
        /// Randomly sets the Device OVDD Voltage
        /// </summary>
        public bool RandSetOVDD()
        {
            return Board.SetOvdd(RandGetDouble(RandListOVDD));
        }
        /// <summary>
        /// Randomly sets the Device Timer Bases
        /// </summary>
        public bool RandSetIntTimer()
        {
            bool? tb = RandGet(RandListIntTimer) as bool?;
            if (tb == null)
                return false;
            // True selects the internal time base. False sets an external time base using the
            // prescaler the device computes.
            if (tb.Value)
            {
                Device.SetTbcInternal();
                return true;
            }
            Device.SetTbc(Device.CalcPreDiv());
            return true;
        }
        /// <summary>
        /// Function to start and / or stop measurements
        /// </summary>
        public bool Measure(double seconds, bool start, bool stop)
        {
            return Device.Measure(seconds, start, stop);
        }
        /// <summary>
        /// Randomly chooses the TBC and starts and / or stops measurements
        /// </summary>
        public bool RandSetTBC(bool start, bool stop)
        {
            double d = RandGetDouble(RandListTBC);

            PublishMessage(MsgType.Info,$"TBC randomly chosen to be {d} seconds...");
            return Measure(d, start ,stop);
        }
        /// <summary>
        /// Randomly sets the Device applied mode
        /// </summary>
        public bool RandSetMode()
        {
            var mode = RandGet(RandListMode) as Mem2947.OPCTL?;
            // The mode's enum value is written unchanged as the OPCTL byte.
            return mode != null && Device.WriteReg((int)Regs.OPCTL, (byte) mode);
        }
        #endregion -------------- rand -------------
        /// <summary>
        /// Function to sleep either the defined period of idle cnt time or in case 
        /// of a valid counter assuming 1 tick /s which leads to a sleep of twice the 
        /// provided value
        /// </summary>
        public void SleepIdleCnt()
        {
            var idleSleep = GetVar("idleSleep");
            var cntSleep = GetVar("cntSleep");
            // When the device dictionary reports counter mode, cntSleep is used. Otherwise
            // idleSleep is used.
            if (Device.GetDictCNTMode)
            {
                Sleep((int)cntSleep);
            }
            else
                Sleep((int)idleSleep);
        }

        #region ----------------- gpio -----------------
        /// <summary>
        /// Test GPIO transitions
        /// </summary>
        /// <param name="strTestFlags">Comma separated flags, only applicable if transitions to be skipped</param>
        /// <param name="inclZero">Include gpio config 0, i.e. gpo on low</param>
        /// <param name="anaGpioRbCha">ADC chanel used to monitor gpio</param>
        public bool TestGPIOTransitions( string strTestFlags, bool inclZero, byte anaGpioRbCha = 255 )
        {            
            // An empty or whitespace flag string means no skipping, and the bitmask parse still
            // gets an empty string.
            bool skipTransitions = !string.IsNullOrWhiteSpace(strTestFlags);
                     
            if(!skipTransitions)
                strTestFlags = "";

            BitMaskInfo skipTransBitMask;
            bool enabledParsingBitMask = Device.TryParseBitMaskInfo("GPIOSTATCL", strTestFlags, out skipTransBitMask);
            // A parse failure only matters when flags were actually given.
            if(skipTransitions && !enabledParsingBitMask)
            {
                PublishMessage(MsgType.Failure, $"Wrong format for parameter strTestFlags {strTestFlags}, must be set to comma separated string of GPIOSTATCL bit flags." );
                return false;
            }

            Dictionary<int, List<int>> dctTransitions = InitGPIOTransitions();
            
            int lstCfg = -1;
            int skippedTransitionsCnt = 0;
            do
            {
                var nextCfg = GetNextGPIOCfg( dctTransitions, lstCfg);
                if ( nextCfg == null)
                    break;

                var currCfg = nextCfg.Value;
                // A configuration is skipped when it shares no bit with the parsed flags. An
                // all-zero configuration is skipped unless inclZero is set.
                var isZeroCfg = (byte)currCfg == 0;
                var maskCheck = ((byte)currCfg & skipTransBitMask.Value)==0;
                if (maskCheck && isZeroCfg)
                    maskCheck = !inclZero;
                    
                if ( skipTransitions & maskCheck )
                {
                    skippedTransitionsCnt++;
                    continue;
                }
                if (!IsDefined("GPIO_SIM_TRANSITIONS"))
                    GPIOTest(nextCfg.Value, anaGpioRbCha );
                // On the first pass lstCfg is -1, which becomes 255 in the default unchecked
                // context, so the first recorded LastCfg is 255.
                byte lstCfgTemp = (byte) lstCfg;
                // From here on, the GPIOSTATCL byte value is what is passed back as the lookup key
                // for the next draw.
                lstCfg = (byte)nextCfg;
                var transition = new { LastCfg = (Mem2947.GPIOSTATCL)lstCfgTemp, NextCfg = nextCfg };

                // The list is created on the first transition and appended to afterwards.
                // InitGPIOTransitions clears it at the start of each run.
                if ( ! IsVarDefined("GPIOTransitions"))
                {
                    var newGpioCfg = new[] {transition}.ToList();
                    SetVar("GPIOTransitions", newGpioCfg);        
                }
                else
                {
                    var gpioTransitions = GetVar("GPIOTransitions");
                    gpioTransitions.Add(transition);
                }
            } while (!BackgrWorker.IsCancellationPending);
            PublishMessage(MsgType.Info, $"Coverage report:");
            PublishMessage(MsgType.Info, $"{ReportList("GPIOTransitions")}");
            if (skipTransitions)
            {
                PublishMessage(MsgType.Warning,
                   $"Tested only configurations containing at least one of the following bits: {strTestFlags}, skipped {skippedTransitionsCnt} transitions/configurations");
            }
            // True only when the loop emptied the dictionary. A cancelled run or a skipped
            // configuration whose key is still present gives false.
            return dctTransitions.IsNullOrEmpty();
        }
        /// <summary>
        /// Initialize Predefined list which contains all possible GPIO transitions
        /// </summary>
        public Dictionary<int,List<int>> InitGPIOTransitions()
        {
            ClrVar("GPIOTransitions");
            // Each of the 128 configurations (7 bits) maps to every other configuration as a
            // possible successor. No configuration is its own successor.
            var dict_curr_prev = new Dictionary<int, List<int>>(128);
            var allConfig = NumericExtensions.GenArray<int>(0,1, 127);
            for (int i = 0; i < 128; i++)
            {
                var prevList = new List<int>(allConfig);
                prevList.Remove(i);
                dict_curr_prev[i] = prevList;
            }
            return dict_curr_prev;
        }

        /// <summary>
        /// Function which provides a new random combination
        /// </summary>
        public Mem2947.GPIOSTATCL? GetNextGPIOCfg(Dictionary<int, List<int>> dct, int lstCfg)
        {
            if ( dct.IsEmpty())
            {
                PublishMessage(MsgType.Info, $"Full coverage met on all possible transitions and combinations of GPIO");
                return null;
            }

            var nextListFromCfg = lstCfg;
            // When the last configuration has no remaining entry (the initial -1, or a key already
            // removed), a random remaining key becomes the source.
            if (!dct.ContainsKey(lstCfg) )
            {
                var keys = dct.Keys;
                nextListFromCfg = keys.ElementAt(RandIntIE(0, keys.Count ));
            }

            var nextList = dct[nextListFromCfg];
            var nextCfg= nextList.RandRemove();

            // Without GPIO_ALL_TRANSITIONS a key is dropped after its first draw, so each
            // configuration is a source only once. With it, a key stays until every successor has
            // been drawn.
            if (nextList.IsListEmpty() || ! IsDefined("GPIO_ALL_TRANSITIONS"))
                dct.Remove(nextListFromCfg);

            // Enum.GetValues returns the GPIOSTATCL members sorted by value. Bit i of nextCfg
            // selects the i-th member. For example, nextCfg 5 (bits 0 and 2) gives the first and
            // third members ORed together.
            var currGpiCfgValues = (Mem2947.GPIOSTATCL[])Enum.GetValues(typeof(Mem2947.GPIOSTATCL));
            Mem2947.GPIOSTATCL nextMask = 0;
            int currBit = 1;
            foreach (var gpio in currGpiCfgValues)
            {
                if ( (nextCfg &  currBit) == currBit )
                    nextMask |= gpio;
                currBit <<= 1;
            }
            return nextMask;
        }
        /// <summary>
        /// Configure gpio on munduino
        /// </summary>
        /// <param name="isIn">True=In/False=Out</param>
        /// <param name="isHigh">Level driven when configured as output</param>
        /// <param name="anaGpioRbCha">Analog channel which may be used to feedback the gpio signal</param>
        public bool GpioCtrl(bool isIn, bool isHigh, byte anaGpioRbCha = 255)
        {
            bool ret = Board.GpioCtrl(isIn, isHigh, false);
            // Without a valid ADC channel, adcV is set to ±99 following ret, so the level check
            // agrees with ret and the message is INFO.
            var adcV = anaGpioRbCha < Board.ADCCnt ? Board.GetMunduinoAdc(anaGpioRbCha) : ret ? 99 : -99;
            // A readback of 1 V or more on the ADC counts as high.
            bool vred = adcV >= 1;
            PublishMessage(vred==ret?MsgType.Info:MsgType.Failure, $"{(isIn?"Get":"Set")} munduino's GPIO, reported value: {ret} ({adcV:F2}V){(isIn?"":", set value was: "+isHigh)}");
            return ret;
        }
        /// <summary>
        /// Function implementing gpio transitions test with GPIOSTATCL
        /// </summary>
        /// <param name="bMask0">GPIOSTATCL test case configuration</param>
        /// <param name="anaGpioRbCha">Analog channel which may be used to feedback the gpio signal</param>
        public OBDEREN2947_8_9.Mem2947.GPIOSTATCL GPIOTest(Mem2947.GPIOSTATCL bMask0, byte anaGpioRbCha = 255)
        {
            //exclude bit 1 from read back comparisons

            Mem2947.GPIOSTATCL testCaseCfg = bMask0;
            // Bit 1 (0x02) is left out of every readback comparison: rwmask becomes 0xFD, and
            // ~rwmask cast to byte is 0x02.
            Mem2947.GPIOSTATCL rwmask = (Mem2947.GPIOSTATCL)(1 << 1);
            rwmask = (Mem2947.GPIOSTATCL)(byte)~rwmask;
            string s = "Start GPIOSTATCL test:" + testCaseCfg;
            if ( RandBool())
            {
                // Half the time bit 1 is also set in the value written, so both states of the bit
                // get written. Comparisons stay masked with rwmask, so this does not change pass
                // or fail.
                testCaseCfg |= (Mem2947.GPIOSTATCL)(byte)~rwmask;
                s += " rand add 0x" + ((Mem2947.GPIOSTATCL)(byte)~rwmask).ToString("X") +
                     " GPIOSTATCL=0x" + testCaseCfg.ToString("X");
            }
            PublishMessage(MsgType.Info, s);
            PublishMessage(MsgType.Info, "GetDictReg:");
            var gBefore = (Mem2947.GPIOSTATCL)Device.GetDictReg((int)Mem2947.Regs.GPIOSTATCL);
            bool gpiSet = testCaseCfg.HasFlag(Mem2947.GPIOSTATCL.GPI);
            bool gpoTest = testCaseCfg.HasFlag(Mem2947.GPIOSTATCL.GPOEN);
            bool fpolSet = testCaseCfg.HasFlag(Mem2947.GPIOSTATCL.GPO);
            bool gpSet = testCaseCfg.HasFlag(Mem2947.GPIOSTATCL.FANEN);
            bool fctSet = testCaseCfg.HasFlag(Mem2947.GPIOSTATCL.FANPOL);
            bool hasFlags = false;
            // When GPOEN is requested the DUT drives the pin, so the Munduino side is set to
            // input.
            if (gpoTest==true)
            {
                GpioCtrl(true, false, anaGpioRbCha);
            }
            else
            {
                bool prepare = false;
                if (gpiSet)
                    hasFlags = true;
                else 
                    prepare = true;

                // The DUT's output driver is switched off before the Munduino drives the pin, so
                // the two never drive it at the same time. Only the GPOEN bit is changed.
                if (gBefore.HasFlag(Mem2947.GPIOSTATCL.GPOEN))
                {
                    var gBeforeTemp = (Mem2947.GPIOSTATCL)((byte)gBefore & ~(byte)Mem2947.GPIOSTATCL.GPOEN);
                    PublishMessage(MsgType.Info, $"write GPIOSTATCL with {(gBeforeTemp & rwmask)} to disable DUT's gpio driver / EDGESNS-Mode before driving GPIO from munduino");
                    Device.WriteReg((int)Mem2947.Regs.GPIOSTATCL, (byte)gBeforeTemp);
                }
                // The pin is first driven to the opposite of the requested GPI level: prepare is
                // !gpiSet. The first read must then differ from gpiSet.
                GpioCtrl(false, prepare, anaGpioRbCha);
            } 
            
            SleepIdleCnt();
            PublishMessage(MsgType.Info, $"Write test case configuration to GPIOSTATCL: {(testCaseCfg & rwmask)}");
            Device.WriteReg((int)Mem2947.Regs.GPIOSTATCL, (byte)testCaseCfg);
            SleepIdleCnt();
            var gBefore2 = (Mem2947.GPIOSTATCL)(Device.ReadReg((int)Mem2947.Regs.GPIOSTATCL) & (byte)rwmask);
            PublishMessage(MsgType.Info, $"1st read GPIOSTATCL: {gBefore2}");
            bool gpiRb = gBefore2.HasFlag(Mem2947.GPIOSTATCL.GPI);
            if (gpoTest==false)
            {
                // The pin is now driven to the requested level, so the second read must equal
                // gpiSet.
                GpioCtrl(false, hasFlags, anaGpioRbCha);
                SleepIdleCnt();
                
                var gAfter = (Mem2947.GPIOSTATCL)(Device.ReadReg((int)Mem2947.Regs.GPIOSTATCL) & (byte)rwmask);
                PublishMessage(MsgType.Info, $"2nd read GPIOSTATCL: {gAfter}");
                bool gpiRbAfter = gAfter.HasFlag(Mem2947.GPIOSTATCL.GPI);
                // A failure is raised when the first read matches gpiSet, because at this point
                // the pin holds the inverse level.
                if (gpiRb == gpiSet)
                    PublishMessage(MsgType.Failure, "Initial GPI value wrong");
                
                if (gpiRbAfter != gpiSet)
                    PublishMessage(MsgType.Failure, "2nd GPI value wrong");
                
                return testCaseCfg;
            }
            // This runs two passes. The first checks the written levels, then flips FANPOL or GPO.
            // The second checks the flipped level.
            for (int i = 0; i < 2; i++)
            {
                // gpSet reflects FANEN and fctSet reflects FANPOL. In fan mode the pin is
                // expected to be the inverse of FANPOL. In GPO mode (fpolSet reflects GPO) it is
                // expected to equal GPO.
                if (gpSet && (gpiRb == fctSet))
                    PublishMessage(MsgType.Failure, $"FAN mode: fanpol={fctSet} gpiAfter={gpiRb}");
                if (!gpSet && (gpiRb != fpolSet))
                    PublishMessage(MsgType.Failure, $"GPO mode: gpo={fpolSet} gpiAfter={gpiRb}");
                var readAfterSet = GpioCtrl(true, false, anaGpioRbCha);
                PublishMessage(MsgType.Info, $"GPIO reported by Munduino: {readAfterSet}");
                if (!gpSet && (readAfterSet != fpolSet))
                    PublishMessage(MsgType.Failure, $"GPO mode: gpo={fpolSet} gpi_rb={readAfterSet}");
                if (gpSet && (readAfterSet == fctSet))
                    PublishMessage(MsgType.Failure, $"FAN mode: fanpol={fctSet} gpi_rb={readAfterSet}");

                if (i == 0)
                {
                    // Only the bit for the active mode is toggled, starting from the cached
                    // register value. The expected flags are updated before the write so that pass
                    // two checks the new level.
                    var gAltered= (Mem2947.GPIOSTATCL) Device.GetDictReg((int)Mem2947.Regs.GPIOSTATCL);
                    if (gpSet && fctSet)                        
                        gAltered &= ~Mem2947.GPIOSTATCL.FANPOL;                        
                    else if (gpSet)
                        gAltered |= Mem2947.GPIOSTATCL.FANPOL;                        
                    else if (fpolSet)
                        gAltered &= ~Mem2947.GPIOSTATCL.GPO;                        
                    else
                        gAltered |= Mem2947.GPIOSTATCL.GPO;
                    
                    fctSet = gAltered.HasFlag(Mem2947.GPIOSTATCL.FANPOL);
                    fpolSet = gAltered.HasFlag(Mem2947.GPIOSTATCL.GPO);
                    
                    Device.WriteReg((int)Mem2947.Regs.GPIOSTATCL, (byte)gAltered);
                    SleepIdleCnt();
                    var gAltered2 = (Mem2947.GPIOSTATCL)(Device.ReadReg((int)Mem2947.Regs.GPIOSTATCL) & (byte)rwmask);
                    PublishMessage(MsgType.Info, $"read GPIOSTATCL: {gAltered2} after changing driving level of DUT's GPIO");
                    gpiRb = gAltered2.HasFlag(Mem2947.GPIOSTATCL.GPI);
                }
            }
            return testCaseCfg;
        }
        #endregion ----------------- gpio -----------------
    }
}
