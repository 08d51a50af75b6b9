using System;
using System.Collections.Generic;
using System.Linq;

using OBDEREN.ComInterfaces;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.MixedSignalDevices
{
    /// <summary>
    /// Gas-gauge driver that keeps two caches of register contents: RegDir, indexed by address, and
    /// the shared RegDict.
    /// </summary>
    public class OBDEREN2943 : DeviceBase
    {
        // Fix Part Description
        public const ushort RegCnt = 0x18;

        //Device addresses
        // ====================================================
        public enum Regs : byte
        {
            Status                = 0x00
            , Control               = 0x01
            , AccuChargeMSB         = 0x02
            , AccuChargeLSB         = 0x03
            , ChargeThreshHighMSB   = 0x04
            , ChargeThreshHighLSB   = 0x05
            , ChargeThreshLowMSB    = 0x06
            , ChargeThreshLowLSB    = 0x07
            , VoltageMSB            = 0x08
            , VoltageLSB            = 0x09
            , VoltageThreshHighMSB  = 0x0A
            , VoltageThreshHighLSB  = 0x0B
            , VoltageThreshLowMSB   = 0x0C
            , VoltageThreshLowLSB   = 0x0D
            , CurrentMSB            = 0x0E
            , CurrentLSB            = 0x0F
            , CurrentThreshHighMSB  = 0x10
            , CurrentThreshHighLSB  = 0x11
            , CurrentThreshLowMSB   = 0x12
            , CurrentThreshLowLSB   = 0x13
            , TemperatureMSB        = 0x14
            , TemperatureLSB        = 0x15
            , TemperatureThreshHigh = 0x16
            , TemperatureThreshLow  = 0x17
        }

        /// <summary>
        /// Message keys used to publish scaled values. Atoms uses the same numbers for the raw
        /// register words.
        /// </summary>
        public enum Values
        {
            Voltage = 0,
            VoltageCnt = 1,
            Current = 2,
            Error = 3
        }


        public enum Atoms
        {
            Voltage = 0,
            VoltageCnt = 1,
            Current = 2,
            Error = 3
        }

        // Register Mask
        private const byte ADCModeMask = 0xC0;
        private const byte PrescalerMask = 0x38;
        private const byte ALCCModeMask = 0x06;
        private const byte ShutdownMask = 0x01;

        public byte[] RegDir; // Directory for Register caching

        public double rsns = 0.0003; //Calibration value, depends on resistance of sense resistor

        #region Control_Register_Bits
        public enum CtrlReg : byte
        {
            ADCMode_1 = 0x80
            , ADCMode_0 = 0x40
            , Prescaler_2 = 0x20
            , Prescaler_1 = 0x10
            , Prescaler_0 = 0x08
            , ALCC_N_1 = 0x04
            , ALCC_N_0 = 0x02
            , SHDN = 0x01
        }

        // Control Register
        // ====================================================
        // No. of ADC conversions requested now.
        public enum ADCMode : byte
        {
            /// <summary>
            /// The ADC mode occupies bits 7 and 6, so these values are pre-shifted and can be ORed
            /// directly into the control byte.
            /// </summary>
            Auto     /*: [Requested conversions/sec]*/ = 0xC0//: [dT(mS)]
            , Scan   /*: [1 time every 8 seconds]        */ = 0x80//: [250ms]
            , Manual /*: [ADCMode written to register]  */ = 0x40//: [15.6ms]
            , Sleep  /*: [Do no conversions     ]        */ = 0x00
        }

        // Prescaler is distinct from itgr_count register values !!!
        public enum Prescaler : byte
        {
            /// <summary>
            /// Values are already shifted into bits 5 to 3 to match PrescalerMask. SetPrescaler
            /// instead takes an unshifted index from 0 to 7.
            /// </summary>
            M1 = 0x00/* : [1024*SenseResistor/R_SNS]*/
            , M2 = 0x08/* : [2048*SenseResistor/R_SNS]*/
            , M16 = 0x10/* : [16384*SenseResistor/R_SNS]*/
            , M64 = 0x18/* : [65536*SenseResistor/R_SNS]*/
            , M256 = 0x20/* : [262144*SenseResistor/R_SNS]*/
            , M1024 = 0x28/* : [1048576*SenseResistor/R_SNS]*/
            , M4096_ = 0x30 /* : [4194304*SenseResistor/R_SNS]*/
            , M4096 = 0x38
        }

        public enum ALCCMode : byte
        {
            Allert = 0x04 // : [This mode also causes ALERT/CC pin to pull low when fully CHARGED. ALERT/CC = low when charge alert flag (bit 1 of status register) is set (charge high). ALERT/CC = high when charge alert flag (bit 1 of status register) is clear (charge low).]
            , ChargeCompl = 0x02 // : [ALERT/CC pin mode = output charge complete.ALERT/CC = low when charge alert flag (bit 2 of status register) is clear and charge complete flag(bit 0 of status register) is clear. ALERT / CC = high at end of charge.ALERT / CC pin low and charge complete flag set when charge alert high flag set.]
            , Disabled = 0x00 //: ALERT/CC pin mode = disabled (always high)
        }

        #endregion
        #region Struct
        //Set Register
        public struct ControlReg
        {
            public ADCMode adcmode;
            public Prescaler CCPrescaler;
            public ALCCMode alccmode;
            public bool shutdown;
            /// <summary>
            /// Declared without override, so it hides object.ToString. It is reached only when
            /// called on the struct type itself.
            /// </summary>
            public String ToString()
            {
                return String.Format("OBDEREN2943 ControlReg: adcmode:{0}, CCPrescaler:{1}, alccmode:{2}, shutdown:{3}", adcmode, CCPrescaler, alccmode, shutdown);
            }

        }
        #endregion //Struct
        public OBDEREN2943(ComBase communicator)
            : base(communicator)
        {
            InitDict();
        }

        public OBDEREN2943()
        {
            InitDict();
        }

        void InitDict()
        {
            // One slot per register, addresses 0 to 0x17. Reads of out-of-range addresses through
            // ReadByte throw.
            RegDir = new byte[RegCnt];
        }

        /// <summary>
        /// Initialize the device. Synchronous call is OK.
        /// </summary>
        /// <param name="enableAuto">[default:true] Initialize the device</param>
        /// <returns>true if OK</returns>
        public bool Init(bool enableAuto = true)
        {

            // check device id -----------------------------------------------
            byte cnt = 10;
            // Polls until the status register reads exactly 0x01, for up to 10 tries about 50 ms
            // apart. A failed read also yields 0 here, so it counts as a miss.
            while (ReadReg(Regs.Status) != 0x01)
            {
                cnt--;
                Sleep(50);
                if (cnt == 0)
                {
                    PublishMessage(MsgType.Error, "Error, could not initialize OBDEREN2943");
                    return false;
                }
            }

            var ctrlReg = GetControlReg();
            var isConfigOk = true;

            // These checks expect the power-on configuration: Sleep, M4096, Allert and not shut
            // down.
            if (ctrlReg.adcmode != ADCMode.Sleep) isConfigOk = false;
            if (ctrlReg.CCPrescaler != Prescaler.M4096) isConfigOk = false;
            if (ctrlReg.alccmode != ALCCMode.Allert) isConfigOk = false;
            if (ctrlReg.shutdown == true) isConfigOk = false;

            if (enableAuto)
            {
                // The configuration written differs from the state checked above (ALCC disabled,
                // ADC in Auto). Readback ANDs its result into the earlier checks, so both must
                // pass.
                isConfigOk &= SetControlReg(ADCMode.Auto, Prescaler.M4096, ALCCMode.Disabled, false, true);
                Sleep(50);
            }
            if (isConfigOk)
            {
                PublishMessage(MsgType.Info, "Init of OBDEREN2943 succeeded!");
            }
            else
            {
                PublishMessage(MsgType.Error, "Init of OBDEREN2943 failed!");
            }
            return isConfigOk;
        }

        public void StartMeas()
        {
            // Auto is 0xC0, so setting both mode bits selects Auto; clearing them in StopMeas
            // leaves Sleep.
            _ICom.SetBits((byte)Regs.Control, (byte)ADCMode.Auto);
        }

        public void StopMeas()
        {
            _ICom.ClrBits((byte)Regs.Control, (byte)ADCMode.Auto);
        }

        /// <summary>
        /// Read only one register and return the value, synchronous call.
        /// </summary>
        /// <param name="addr"></param>
        /// <returns></returns>
        public byte ReadByte(byte addr)
        {
            // An empty reply is treated as a read of 0 and is still cached.
            byte[] resDir = _ICom.ReadBytes(addr, 1);
            if (resDir.Length == 0)
            {
                resDir = new byte[1];
            }
            // addr must be below RegCnt, or RegDir throws.
            RegDir[addr] = resDir[0];
            RegDict[addr] = resDir[0];
            return resDir[0];
        }
        /// <summary>
        /// Update register bank. This function refreshes all voltage and current measurement registers.
        /// </summary>
        /// <returns></returns>
        public void RegUpdateAll()
        {
            // Burst-reads all 0x18 registers from address 0. A short reply updates only the bytes
            // received.
            byte[] resDir = _ICom.ReadBytes((byte)Regs.Status, RegCnt);
            for (int i = 0; i < resDir.Length; i++)
            {
                RegDict[i] = resDir[i];
                RegDir[i] = resDir[i];
            }
        }
        /// <summary>
        /// Calculate the voltage based on register values. Doesn't access the device, synchronous call is ok.
        /// </summary>
        /// <returns></returns>
        public double CalcVoltage()
        {
            const byte msbAddr = (byte)Regs.VoltageMSB;
            const byte lsbAddr = (byte)Regs.VoltageLSB;
            double val = 0.0;
            if (msbAddr < RegDir.Length && lsbAddr < RegDir.Length)
            {
                // Unsigned 16-bit full scale mapped to 23.6 V: 0x8000 gives 32768 / 65535 × 23.6 ≈
                // 11.8 V.
                val = (uint)((RegDir[msbAddr] << 8) | (RegDir[lsbAddr])) / 65535.0 * 23.6;
            }
            return val;
        }

        /// <summary>
        /// Read voltage via communication, synchronous call (default) inside of the 2 ms communication time.
        /// </summary>
        /// <returns>Voltage read, in Volt.</returns>
        public double GetVoltage()
        {
            byte[] resDir = _ICom.ReadBytes((byte)Regs.VoltageMSB, 2);
            // Both caches change only when two bytes arrive; otherwise the caches are left
            // unchanged and 0 is returned.
            if (resDir.Length > 1)
            {
                RegDir[0x08] = resDir[0];
                RegDir[0x09] = resDir[1];
                RegDict[0x08] = resDir[0];
                RegDict[0x09] = resDir[1];
                return CalcVoltage();
            }
            PublishMessage(Values.Error, "Couldn't read voltage");
            return 0;
        }
        /// <summary>
        /// Calculates the current based on register content, doesn't access device, synchronous call ok.
        /// </summary>
        /// <returns></returns>
        public double CalcCurrent()
        {
            double val = 0.0;
            if (!(0x0E < RegDir.Length && 0x0F < RegDir.Length))
                return val;
            // Offset binary centred at 0x7FFF and scaled to ±0.06 V across the sense resistor.
            // With rsns 0.0003, 0xFFFE gives 0x7FFF / 0x7FFF × 0.06 / 0.0003 = 200 A, and 0x7FFF
            // gives 0.
            val = (((RegDir[0x0E] << 8) | (RegDir[0x0F])) - 0x7FFF) / (double)0x7fff * 0.06 / rsns;
            return val;
        }
        /// <summary>
        /// Reads current via communication, synchronous call(default, use async call if possible!), typ. communication time is 2ms.
        /// </summary>
        /// <param name="publish">Announce to observer</param>
        /// <returns>Registers content, the current, in Ampere</returns>
        public double GetCurrent(bool publish = true)
        {
            byte[] resDir = _ICom.ReadBytes((byte)Regs.CurrentMSB, 2);
            if (resDir.Length == 2)
            {
                RegDir[0x0E] = resDir[0];
                RegDir[0x0F] = resDir[1];
                RegDict[0x0E] = resDir[0];
                RegDict[0x0F] = resDir[1];

                double val = CalcCurrent();

                if (publish)
                {
                    PublishMessage(Values.Current, val);
                    // Publishes the raw register word alongside the scaled current so observers
                    // can recompute it.
                    PublishMessage(Atoms.Current, (ushort)((resDir[0] << 8) | (resDir[1])));

                }
                return val;
            }
            PublishMessage(MsgType.Error, "Could not read current registers");
            return 0;
        }
        /// <summary>
        /// Set prescaling value in control register. This function uses read-modify-write, therefore the control register has to be read at first.
        /// </summary>
        /// <param name="prescaler">Prescaler value (285Hz to 70mHz sample rate) as given in Prescaler enum </param>
        /// <returns></returns>
        public bool SetPrescaler(byte prescaler)
        {
            // Takes an unshifted 3-bit index; the shift by 3 places it under PrescalerMask.
            // Example: 7 becomes 0x38, which is M4096.
            if (prescaler > 7)
            {
                PublishMessage(MsgType.Error, "Prescaler can't be creater that 7");
                return false;
            }
            byte mask = (byte)(CtrlReg.Prescaler_0 | CtrlReg.Prescaler_1 | CtrlReg.Prescaler_2);
            mask = (byte)~mask;
            // Read-modify-write keeps the ADC mode, ALCC and shutdown bits intact.
            var cmd = ReadReg(Regs.Control);
            cmd &= mask;
            cmd |= (byte)(prescaler << 3);
            WriteReg(Regs.Control, cmd);
            return true;
        }

        /// <summary>
        /// Set control register of OBDEREN2943 device. This function uses read-modify-write, therefore the control register has to be read at first.
        /// </summary>
        /// <param name="adcmode">Sets ADC mode, can be: Auto, Scan, Manual or Sleep.</param>
        /// <param name="prescaler">Prescaler value (285Hz to 70mHz sample rate)</param>
        /// <param name="alccmode">Charge balancing complete, interrupt or disable charge balancing</param>
        /// <param name="shutdown">Shutdown or wake up device</param>
        public bool SetControlReg(ADCMode adcmode, Prescaler prescaler, ALCCMode alccmode, bool shutdown, bool readback = false)
        {
            bool isConfigOk = true;

            // Enum values are pre-positioned in their bit fields, so a plain OR forms the whole
            // control byte.
            byte cmd = (byte)((byte)adcmode | (byte)prescaler | (byte)alccmode | (shutdown ? (byte)1 : (byte)0));

            var ctrlReg = new ControlReg()
            {
                adcmode = adcmode
                ,
                alccmode = alccmode
                ,
                CCPrescaler = prescaler
                ,
                shutdown = shutdown
            };

            if (!WriteReg(Regs.Control, cmd))
            {
                PublishMessage(MsgType.Error, "SetControlReg: Write failed!");
                return false;
            }
            PublishMessage(MsgType.Info, ctrlReg.ToString());

            // Without readback, success means only that the write call reported success.
            if (!readback) return true;

            ControlReg ctrlRegRd = GetControlReg();

            if (ctrlRegRd.adcmode != adcmode) isConfigOk = false;
            if (ctrlRegRd.CCPrescaler != prescaler) isConfigOk = false;
            if (ctrlRegRd.alccmode != alccmode) isConfigOk = false;
            if (ctrlRegRd.shutdown != shutdown) isConfigOk = false;

            if (!isConfigOk)
            {

                PublishMessage(MsgType.Error, "Setting of control register failed.");
            }

            return isConfigOk;
        }

        public ControlReg GetControlReg()
        {
            ControlReg ctrlReg = new ControlReg();
            byte ctrlRegVal = ReadReg(Regs.Control);

            ctrlReg.adcmode = (ADCMode)(ctrlRegVal & ADCModeMask); // 0b11000000;
            ctrlReg.CCPrescaler = (Prescaler)(ctrlRegVal & PrescalerMask); //0b00111000;
            ctrlReg.alccmode = (ALCCMode)(ctrlRegVal & ALCCModeMask); // = 0b00000110;
            // A set bit 0 means the device is in shutdown.
            ctrlReg.shutdown = ((ctrlRegVal & ShutdownMask) == ShutdownMask); //0b00000001;

            PublishMessage(MsgType.Info, ctrlReg.ToString());

            return ctrlReg;
        }

        /// <summary>
        /// Read voltage, synchronous call, usually within 2ms. Also sends the "Voltage" message to observers.
        /// </summary>
        /// <returns>returns voltage value</returns>
        public double GetVoltageSync()
        {
            _dummy_GetVoltageAsync_CNT++;
            var voltage = GetVoltage();
            PublishMessage(Values.Voltage, voltage);
            // Uses the cached voltage bytes. After a failed read these are the previous values, or
            // 0 if never read.
            PublishMessage(Atoms.Voltage, (ushort)((RegDict[0x08] << 8) | (RegDict[0x09])));
            PublishMessage(Values.VoltageCnt, "Result of GetVoltageAsync: " + voltage + " (was now executed " + _dummy_GetVoltageAsync_CNT + " times.");
            return voltage;
        }

        uint _dummy_GetVoltageAsync_CNT;

        /// <summary>
        /// Sets register bits from RegData dictionary and returns value of written value via communication.
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="bits"></param>
        public void SetBitSync(byte addr, byte bits)
        {
            _ICom.SetBits(addr, bits);
            // Reads the register back after setting bits so the caches and observers see the
            // device's actual value.
            PublishMessage((Regs)addr, ReadByte(addr)); ;
        }

        /// <summary>
        /// Read one register.
        /// </summary>
        /// <param name="addr"></param>
        /// <returns></returns>
        public byte ReadReg(Regs addr)
        {
            byte[] value = _ICom.ReadBytes((byte)addr, 1);
            if (value.Length == 0)
            {
                value = new byte[1];
                PublishMessage(Values.Error, "Could not read reg " + addr);
            }
            else
            {
                PublishMessage(addr, value[0]);
            }
            return value[0];
        }

        public bool WriteReg(Regs addr, byte data)
        {
            return _ICom.WriteBytes((byte)addr, new byte[] { data });
        }

        /// <summary>
        /// Clears register bits from RegData dictionary and returns value of written value via communication.
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="bits"></param>
        public void ClrBitSync(byte addr, byte bits)
        {
            _ICom.ClrBits(addr, bits);
            PublishMessage((Regs)addr, ReadByte(addr));
        }

        public void RegUpdateAllSync()
        {
            RegUpdateAll();
            // Skips publishing when nobody observes, but the caches are refreshed either way.
            if (!IsObserved) return;
            PublishMessage(Values.Voltage, CalcVoltage());
            PublishMessage(Values.Current, CalcCurrent());
            PublishMessage(Atoms.Current, (UInt16)((RegDict[0x0E] << 8) | (RegDict[0x0F])));
            PublishMessage(Atoms.Voltage, (UInt16)((RegDict[0x08] << 8) | (RegDict[0x09])));
            foreach (KeyValuePair<int, byte> regEntry in RegDict)
            {
                PublishMessage(regEntry.Key, regEntry.Value);
            }
        }

        public override void ObjectInit()
        {
        }
    }
}
