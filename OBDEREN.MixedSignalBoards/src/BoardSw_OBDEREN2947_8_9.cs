/*
 * Drives a mixed-signal test board through a Munduino I2C bridge and, optionally, an FPGA serial
 * link. Voltages and currents are set by writing 16-bit codes to two DAC chips. They are read back
 * by selecting a multiplexer channel and sampling an external ADC, and the ADVCC current comes
 * from an OBDEREN2943 device reached over a soft I2C link that Init builds on the present Munduino
 * connection. SetVp and SetV2Ireal ramp from the last value they wrote, so SetAllZero,
 * SetVcc(false) and CleanUp reset those trackers to zero. The A0/A1 address pins are driven over
 * the Munduino or through an FPGA register as FPGAModeEnable selects, and the last pins set decide
 * SlaveAddress and EserMode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using OBDEREN.Common.Utils;
using OBDEREN.ComInterfaces;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.MixedSignalBoards
{
    public class BoardSw_OBDEREN2947_8_9 : BoardBase
    {
        #region Nested types
        /// <summary>
        /// SlAddrMux is the multiplexer's I2C address; the other members are channel bytes written
        /// to it. SetAdcMux tells them apart by the 'Mux' name prefix, so a new channel must keep
        /// that prefix and the address must not.
        /// </summary>
        public enum Mux : byte
        {
            SlAddrMux = 0x4A,

            MuxCurr = 0x09,
            MuxAdvcc = 0x0A,
            MuxVp = 0x0B,
            MuxOvdd = 0x0C,
            MuxTemp = 0x08,
        }

        /// <summary>
        /// SlAddrAdc is the ADC's I2C address; AdcExtInR55AutoCal is the single byte SetAdc writes
        /// to it with no payload.
        /// </summary>
        private enum Adc : byte
        {
            SlAddrAdc = 0x14,

            AdcExtInR55AutoCal = 0x00,
        }

        /// <summary>
        /// Channel command bytes for the two DAC chips at Dac0SlAddr and Dac1SlAddr; SetAllZero
        /// sends DacAll with two zero bytes to each chip.
        /// </summary>
        private enum Dac : byte
        {
            DacAll = 0x2F,

            DacA = 0x30,
            DacB = 0x31,
            DacC = 0x32,
            DacD = 0x33,
        }

        /// <summary>
        /// Munduino pin numbers: digital outputs for VccEn, LevelShiftEn and CurrSign, analog
        /// inputs for the Adc members, and button pins read or driven through PinCtrl.
        /// </summary>
        private enum PinDef : byte //used in enum for compiler-time checking
        {
            VccEn = 7,
            LevelShiftEn = 9,

            CurrSign = 6,

            AdcRef = 0,
            AdcVcc12V = 2,
            AdcByp = 1,

            AlertB = 5,
            Gpio = 3,
        }
        #endregion

        #region members
        /// <summary>
        /// I2C addresses written by SetA0A1(A0A1, A0A1), indexed in step with its byte array: index
        /// 0 carries the A1 state, index 1 the A0 state; the values match A1SlAddr and A0SlAddr.
        /// </summary>
        private readonly byte[] _a1A0SlAddr = new byte[] { 0x49, 0x48 }; //order is A1, A0
        private ComMunduinoSoftI2CByp _softI2CCom;
        /// <summary>
        /// Created on the first Init and re-pointed on later ones; GetAdvccCurrent,
        /// StableAdvccCurrent and InitOBDEREN2943 dereference it, so they need Init to have run
        /// with a Munduino attached.
        /// </summary>
        private OBDEREN2943 _obderen2943; //the commonly used version, not BigCap version

        /// <summary>
        /// On Dac0SlAddr, channel A carries Vp, B carries OVDD, C is shared by SetVPdrop and
        /// SetV2I, and D carries ADVCC; on Dac1SlAddr, channel A carries the current set by
        /// SetV2Ireal.
        /// </summary>
        private const byte Dac0SlAddr = 0x10;
        private const byte Dac1SlAddr = 0x12;

        /// <summary>
        /// Same address that UpdateSoftI2CCom assigns to the soft I2C link's SlaveAddress.
        /// </summary>
        private const byte GasGaugeSlAddr = 0x64;

        private const byte A0SlAddr = 0x48;
        private const byte A1SlAddr = 0x49;

        private int _fpgaMemSize = 0x4000; //16K

        /// <summary>
        /// One DAC code step is 0.0000625 V, so the 65536 codes of the 16-bit range span 4.096 V;
        /// CalcDacBytes divides by this.
        /// </summary>
        private const double Dac16Bit_4V096Lsb = 0.0625 * 0.001; //4.096 in 16 bit - round corrected

        /// <summary>
        /// Created lazily by FPGACheckCom and null until an FPGA property, FPGAConnect or
        /// FPGALoadRomFromFile touches it; FPGAIsConnected treats null as not connected.
        /// </summary>
        private ComFPGAVCP _comFpgavcp;

        public const double SafeSignChangeCurrent = 0.1;

        /// <summary>
        /// Largest change per DAC write when SetV2Ireal and SetVp ramp; CleanUp and SetVcc(false)
        /// restore 100.
        /// </summary>
        private double _maxAbsCurrentStep = 100;
        private double _maxAbsVoltageStep = 100;

        //alert and gpio are just button pins
        #endregion

        #region communication

        #region COMMunduino controller, abstracted

        private ComMunduino COMMunduino { get { return ComSer as ComMunduino; } }

        #endregion

        #region ADC'S & Analog monitor (read only) stuff

        /// <summary>
        /// Returns the bridge write result; this configures the ADC and is separate from the reads
        /// in GetAdc.
        /// </summary>
        public bool SetAdc()
        {
            if (!IsComMunduino)
                return false;
            return COMMunduino.WriteBytesAux((byte)Adc.SlAddrAdc, (byte)Adc.AdcExtInR55AutoCal, null);
        }

        /// <summary>
        /// Returns volts from -5.0 up to just under +5.0. It returns 0 when the Munduino is
        /// missing, and 0 with an error when a read does not return exactly four bytes. It samples
        /// whatever channel the multiplexer currently selects, so callers pick one with SetAdcMux
        /// first.
        /// </summary>
        public double GetAdc()
        {
            if (!IsComMunduino)
            {
                return 0;
            }

            var temp = COMMunduino.ReadBytesAux((byte)Adc.SlAddrAdc, 4); // Start the measurement
            Sleep(200);
            // Only this second read, taken after Sleep(200), is decoded.
            var b = COMMunduino.ReadBytesAux((byte)Adc.SlAddrAdc, 4);
            var bAsInt = 0;
            if (b.Length == 4)
            {
                // Bytes are packed most significant first: 0x12, 0x34, 0x56, 0x78 gives
                // 0x12345678, with the top byte landing in bits 24-31 of the int.
                bAsInt = b.Aggregate(bAsInt, (current, t) => (current << 8) | t);
            }
            else
            {
                PublishMessage(MsgType.Error, "ADC read failed");
                return 0;
            }
             // Flipping bit 31 maps raw midscale to zero. Raw 0x80000000 becomes 0 (0 V), raw
             // 0xC0000000 becomes 0x40000000 and scales to 2.5 V, and raw 0 becomes int.MinValue
             // and scales to -5.0 V.
             bAsInt ^= (0x01 << 31); //invert Msbit for signed/unsigned correction

            return bAsInt * 5.0 / 0x80000000;
        }

        /// <summary>
        /// Divides the ADC reading by 0.15254237288135594, the same factor SetAdvcc multiplies into
        /// its DAC code, and then divides by corr. A failed multiplexer select returns 0, and
        /// SetAdcMux has already published the error.
        /// </summary>
        public double GetAdvcc(double corr = 1.0)
        {
            if (!IsComMunduino)
            {
                return 0;
            }
            if (!SetAdcMux(Mux.MuxAdvcc))
                return 0;

            var adcVal = GetAdc();
            const double lsbFactor = 1.0 / 0.15254237288135594; //lsb/mV
            var advccMv = adcVal * lsbFactor;
            return advccMv / corr;
        }

        /// <summary>
        /// Multiplies the ADC reading by its scale factor and by corr, where the voltage getters
        /// divide by corr. Example: 2.0 V from the ADC with corr 1 gives about 0.01147.
        /// </summary>
        public double GetCurrent(double corr)
        {
            if (!IsComMunduino)
            {
                return 0;
            }
            if (!SetAdcMux(Mux.MuxCurr))
                return 0;

            var adcVal = GetAdc();
            const double lsbFactor = 0.005735294117647059;
            var currMa = adcVal * lsbFactor;
            return currMa * corr;
        }

        public double GetVp(double corr)
        {
            if (!IsComMunduino)
            {
                return 0;
            }
            if (!SetAdcMux(Mux.MuxVp))
                return 0;

            var adcVal = GetAdc();
            const double lsbFactor = 1.0 / 0.15254237288135594; //lsb/mV
            var vpMv = adcVal * lsbFactor;
            return vpMv / corr;
        }

        /// <summary>
        /// Uses 0.45054945054945056, the same factor SetOvdd applies when writing the OVDD DAC
        /// code.
        /// </summary>
        public double GetOvdd(double corr)
        {
            if (!IsComMunduino)
            {
                return 0;
            }
            if (!SetAdcMux(Mux.MuxOvdd))
                return 0;

            var adcVal = GetAdc();
            const double lsbFactor = 1.0/0.45054945054945056; //lsb/mV
            var vpMv = adcVal * lsbFactor;
            return vpMv / corr;
        }

        /// <summary>
        /// Accepts any Mux member whose name starts with 'Mux', the first three characters of
        /// MuxTemp's name. SlAddrMux, and any number cast to Mux that is not a named member, fail
        /// this test. COMMunduino is used without the IsComMunduino check, which the Get* callers
        /// run first.
        /// </summary>
        public bool SetAdcMux(Mux cha)
        {
            if (cha.ToString().StartsWith(Mux.MuxTemp.ToString().Substring(0,3))) //valid input
            {
                var ret = COMMunduino.WriteBytesAux((byte)Mux.SlAddrMux, (byte)cha, null);
                if (!ret)
                {
                    PublishMessage(MsgType.Error, "Couldn't set MUX channel " + cha);
                }
                // Settling pause after switching; it runs even when the write failed.
                Sleep(200);
                return ret;
            }
            PublishMessage(MsgType.Error, cha + " is not a MUX channel");
            return false;
        }

        public double GetTemp()
        {
            if (!IsComMunduino)
            {
                return 0;
            }
            if (!SetAdcMux(Mux.MuxTemp))
            {
                return 0;
            }
            var adcVal = GetAdc();

            // Linear conversion of the ADC volts: 1.2 V gives 1.2 * 250 - 273.15 = 26.85.
            return adcVal * 250 - 273.15;
        }

        /// <summary>
        /// Both AIN counts share the factor 4.8828125/1000, so it cancels and the result is 1.8016
        /// * bypass count / reference count; counts 369 and 512 give about 2.4998. A reference
        /// count of zero makes refInV zero, and the double division then yields infinity or NaN
        /// instead of throwing.
        /// </summary>
        public double GetByp()
        {
            if (!IsComMunduino)
            {
                return 0;
            }

            var ref018 = COMMunduino.ReadAIN((byte)PinDef.AdcRef);
            var refInV = 4.8828125 / 1000 * ref018 / 1.8016;

            var refTemp = COMMunduino.ReadAIN((byte)PinDef.AdcByp);
            return 4.8828125 / 1000 * refTemp / refInV;
        }

        /// <summary>
        /// Number of Munduino analog inputs that GetMunduinoAdc reads (ReadAIN takes pins 0 to 6).
        /// </summary>
        public byte ADCCnt => 7;

        /// <summary>
        /// Same ratio as GetByp, but on ReadAINV values: the channel reading divided by the
        /// reference reading over 1.8016. cha is passed through unchecked; ADCCnt gives the number
        /// of valid inputs.
        /// </summary>
        public double GetMunduinoAdc(byte cha)
        {
            if (!IsComMunduino)
            {
                return 0;
            }

            var ref018 = COMMunduino.ReadAINV((byte)PinDef.AdcRef);
            var refInV = ref018 / 1.8016;

            return COMMunduino.ReadAINV(cha) / refInV;
        }

        /// <summary>
        /// Converts the raw count with the fixed factor alone, without the reference correction
        /// used by GetByp and GetMunduinoAdc.
        /// </summary>
        public double Get_3_from_vcc_12v_powered_12V()
        {
            if (!IsComMunduino)
            {
                return 0;
            }

            var refTemp = COMMunduino.ReadAIN((byte)PinDef.AdcVcc12V);
            return 4.8828125 / 1000 * refTemp;
        }

        #endregion

        #region DAC stuff

        public bool CurrentSign { get; private set; }
        /// <summary>
        /// A false result also publishes 'No Munduino connected', so each guarded method reports a
        /// missing bridge by itself.
        /// </summary>
        private bool IsComMunduino
        {
            get
            {
                var ret = COMMunduino != null;
                if (!ret)
                {
                    PublishMessage(MsgType.Error, "No Munduino connected");
                }
                return ret;
            }
        }

        /// <summary>
        /// CurrentSign is stored before the pin write and even without a Munduino, and the Current
        /// getter takes its sign from it.
        /// </summary>
        public bool SetCurrSign(bool pos)
        {
            CurrentSign = pos;
            bool isPullUp;
            return IsComMunduino && COMMunduino.SetDigOut((byte)PinDef.CurrSign, pos, out isPullUp);
        }

        #endregion

        #region FGPA messaging communication
        /// <summary>
        /// As with each member that initiates 'communication' this also needs approaching the update of the com member
        /// because the pcb resources send (via ComBase) messages to the UI and here we need to set the background worker and
        /// the observable/observer handle
        /// </summary>
        private void UpdateSoftI2CCom()
        {
            // Without a Munduino it returns at once, leaving the soft I2C link and the OBDEREN2943
            // object as they were. Otherwise it reuses both objects and rebinds them to the
            // present Munduino, so a reconnect swaps the bridge underneath them.
            if (COMMunduino == null)
            {
                return;
            }
            if (_softI2CCom == null)
            {
                _softI2CCom = new ComMunduinoSoftI2CByp(COMMunduino);
            }
            else
            {
                _softI2CCom.SetMunduino(COMMunduino);
            }
            // The address equals GasGaugeSlAddr.
            _softI2CCom.SlaveAddress = 0x64;

            if (_obderen2943 == null)
            {
                // The OBDEREN2943 object is created once and its communicator is re-pointed
                // later, so Init can run again after the Munduino connection changes.
                _obderen2943 = new OBDEREN2943(_softI2CCom) { BackgrWorker = BackgrWorker };
            }
            else
            {
                _obderen2943.SetCommunicator(_softI2CCom);
            }
            // Observers are rebound on every call, not only when the object is new, so messages
            // follow the current Munduino.
            _obderen2943.SetObserv(COMMunduino.Observable, COMMunduino.Observer);
            // This is the sense resistor value used by the OBDEREN2943 object.
            _obderen2943.rsns = 2.2;
        }

        #endregion

        #region FPGA stuff

        /// <summary>
        /// Both accessors create the FPGA link on demand through FPGACheckCom, so the baud rate can
        /// be set before FPGAConnect opens the port.
        /// </summary>
        public int FPGABaudrate
        {
            get
            {
                FPGACheckCom();
                return _comFpgavcp.SerBaudrate;
            }
            set
            {
                FPGACheckCom();
                _comFpgavcp.SerBaudrate = value;
            }
        }

        /// <summary>
        /// As with each member that initiates 'communication' this also needs approaching the update of the com member
        /// because the pcb resources send (via ComBase) messages to the UI and here we need to set the background worker and
        /// the observable/observer handle
        /// </summary>
        private void FPGACheckCom()
        {
            // Creates the link once; later calls keep the existing object even if the board's
            // BackgrWorker or observers have changed since.
            if (_comFpgavcp != null)
            {
                return;
            }
            _comFpgavcp = new ComFPGAVCP() { BackgrWorker = BackgrWorker };
            _comFpgavcp.SetObserv(Observable, Observer);
        }

        public string FPGAComPort 
        { 
            get
            {
                FPGACheckCom();
                return _comFpgavcp.DefaultComPort;
            }
            set
            {
                FPGACheckCom();
                _comFpgavcp.DefaultComPort = value;
            }
        }

        /// <summary>
        /// Does not create the link, so it reports false before the first FPGA access.
        /// </summary>
        public bool FPGAIsConnected {  get { return _comFpgavcp != null && _comFpgavcp.IsConnected; } }

        /// <summary>
        /// Gate for the register accesses below; unlike FPGACheckCom it neither creates nor opens
        /// anything.
        /// </summary>
        private bool FPGACheckConnnect()
        {
            if (FPGAIsConnected)
            {
                return true;
            }
            PublishMessage(MsgType.Error, "FPGACheckConnnect: FPGA com-port not opened, can't do anything!");
            return false;
        }

        /// <summary>
        /// The outcome of Open is judged by IsConnected afterwards, not by a return value.
        /// </summary>
        public bool FPGAConnect()
        {
            FPGACheckCom();
            _comFpgavcp.Open();
            if (_comFpgavcp.IsConnected)
            {
                return true;
            }
            PublishMessage(MsgType.Error, "FPGAConnect: failed to connect");
            return false;
        }

        /// <summary>
        /// A successful load sets FPGALoaded, so later calls return true at once; a failed load
        /// clears it, and FPGAForceReload bypasses the shortcut. The load goes to the link object
        /// without the FPGACheckConnnect gate.
        /// </summary>
        public bool FPGALoadRomFromFile(string ihex, int memSize)
        {
            if (!FPGAForceReload && FPGALoaded)
            {
                return true;
            }
            FPGACheckCom();
            var ret = _comFpgavcp.LoadRomFromFile(ihex, memSize);
            FPGALoaded = ret;
            return ret;
        }

        /// <summary>
        /// Takes the FPGAHexFile and FPGAMemSize properties; FPGAMemSize starts at 0x4000.
        /// </summary>
        public bool FPGALoadRomFromFile()
        {
            return FPGALoadRomFromFile(FPGAHexFile, FPGAMemSize);
        }

        public bool FPGALoaded { get; set; }

        public bool FPGAForceReload { get; set; }

        public string FPGAHexFile { get; set; }

        public int FPGAMemSize { get { return _fpgaMemSize; } set { _fpgaMemSize = value; } }

        public bool FPGAWriteBytes(int addr, byte[] buffer)
        {
            if (!FPGACheckConnnect())
            {
                return false;
            }
            return _comFpgavcp.WriteBytes(addr, buffer);
        }

        public bool FPGAWriteWord(int addr, int dat16)
        {
            if (!FPGACheckConnnect())
            {
                return false;
            }
            return _comFpgavcp.WriteWord(addr, dat16);
        }

        public int FPGAReadWord(int addr)
        {
            if (!FPGACheckConnnect())
            {
                return 0;
            }
            return _comFpgavcp.ReadWord(addr);
        }

        public bool FPGASetClr(int addr, int mask, bool set)
        {
            if (!FPGACheckConnnect())
            {
                return false;
            }
            return _comFpgavcp.SetClrBit(addr, mask, set);
        }

        /// <summary>
        /// Returns an empty array, not null, when the port is closed.
        /// </summary>
        public byte[] FPGAReadBytes(int addr, ushort length)
        {
            if (!FPGACheckConnnect())
            {
                return new byte[0];
            }
            return _comFpgavcp.ReadBytes(addr, length);
        }

        /// <summary>
        /// Is like 'as if' the expacket ESER serial pin set to low and switches the hardware address select lines to the corresponding 
        /// SPI mode entry's values
        /// </summary>
        public bool FPGASetSPI()
        {
            return FPGASetA0A1(ComBase.SerMode.SPI);
        }

        /// <summary>
        /// Picks I2C or SPI at random through Rand.Next and logs the index and mode before applying
        /// it.
        /// </summary>
        public bool FPGASetA0A1()
        {
            ComBase.SerMode[] valueStore =
            {
                ComBase.SerMode.I2C,
                ComBase.SerMode.SPI
            };

            var index = Rand.Next(valueStore.Length);
            var randomVal = valueStore[index];
            PublishMessage(MsgType.Debug,"FPGASetA0A1: Random value: "+index+" eser: "+ randomVal);
            return FPGASetA0A1(randomVal);
        }

        /// <summary>
        /// For I2C both pin states come from NumericExtensions.GetEnumRandom: A0 with the names Low
        /// and Float passed in, A1 without a list. Modes other than SPI and I2C are refused.
        /// </summary>
        public bool FPGASetA0A1(ComBase.SerMode mode)
        {
            switch (mode)
            {
                case ComBase.SerMode.SPI:
                    return FPGASetA0A1(A0A1.High, A0A1.Float);
                case ComBase.SerMode.I2C:

                    var ax0 =
                        (A0A1) NumericExtensions.GetEnumRandom(typeof (A0A1), Rand, new[] {A0A1.Low.ToString(),
                            A0A1.Float.ToString()});

                    var ax1 =
                        (A0A1) NumericExtensions.GetEnumRandom(typeof (A0A1), Rand, null);
                    return FPGASetA0A1(ax0, ax1);
                default:
                    PublishMessage(MsgType.Error, "FPGASetA0A1: Use of serial mode " + mode + " is currently not supported!");
                    return false;
            }
        }

        /// <summary>
        /// Read-modify-write of FPGA word 0xFFF3: bits 0-1 carry A0 and bits 2-3 carry A1, each
        /// pair 11 for High, 00 for Low and 01 for Float; bit 4 is cleared for SPI and set
        /// otherwise. Example: A0 Float and A1 Low on a word of 0x0000 give 0x0001, then 0x0011.
        /// Other bits keep their read value.
        /// </summary>
        public bool FPGASetA0A1(A0A1 a0, A0A1 a1)
        {
            if (!FPGACheckConnnect())
            {
                return false;
            }

            // A0 High selects SPI, and then A1 must be Float.
            var spiMode = a0 == A0A1.High;

            if (spiMode && (a1 != A0A1.Float))
            {
                PublishMessage(MsgType.Error, "FPGASetA0A1: SPI mode selected (A0=High) but A1 (=CS in SPI mode) wasn't set to "+A0A1.Float);
                return false;
            }

            //first get actual address status
            var regVal = _comFpgavcp.ReadWord(0xFFF3);

            switch (a0)
            {
                case A0A1.High:
                    regVal|= 0x0003;
                    break;
                case A0A1.Low:
                    regVal &= ~0x0003;//clear bits
                    break;
                // Float, and any value outside the enum, lands here.
                default: //tri-state
                    regVal |= 0x0001;
                    regVal &= ~0x0002;
                    break;
            }
            switch (a1)
            {
                case A0A1.High:
                    regVal |= 0x000C;
                    break;
                case A0A1.Low:
                    regVal &= ~0x000C;//clear bits
                    break;
                default: //tri-state
                    regVal |= 0x0004;
                    regVal &= ~0x0008;
                    break;
            }
            if (spiMode)
            {
                regVal &= ~0x0010;//clear dac en
            }
            else
            {
                regVal |= 0x0010;//set dac en
            }

            // Short-circuit: a failed write skips the reset. _a0 and _a1 change only after both
            // succeed, so SlaveAddress and EserMode keep describing the last pins that took
            // effect.
            if (!_comFpgavcp.WriteWord(0xFFF3, regVal) || !FPGADebugReset())
            {
                PublishMessage(MsgType.Error, "FPGASetA0A1: desired value a0=" + a0 + " a1=" + a1 + " couldn't be set");
                return false;
            }

            _a0 = a0;
            _a1 = a1;
            PublishMessage(MsgType.Debug, string.Format("FPGASetA0A1: Device mode select set to A0:{0} A1:{1} (addr:0x{2:X2} mode:{3})",
                    _a0, _a1, SlaveAddress, EserMode));
            return true;
        }

        /// <summary>
        /// Closes an existing link and keeps the object, so FPGAConnect can reopen it with the same
        /// settings.
        /// </summary>
        public void FPGAClose()
        {
            if (_comFpgavcp == null)
            {
                return;
            }
            _comFpgavcp.Close();
        }

        public bool FPGADebugReset()
        {
            return FPGACheckConnnect() && _comFpgavcp.DebugReset();
        }
        #endregion

        #region Correction factors
        /// <summary>
        /// Correction factors default to zero. The overloads without a corr argument multiply by
        /// them (CorrSetV, CorrSetDVCC, CorrSetOVDD, CorrSetI), and the current path also subtracts
        /// OffsSetI.
        /// </summary>
        public double OffsSetI { get; set; }
        public double CorrSetI { get; set; }
        public double CorrSetV { get; set; }
        public double CorrSetDVCC { get; set; }
        public double CorrSetOVDD { get; set; }

        #endregion

        public bool IsFloat(A0A1 ax)
        {
            return ax == A0A1.Float;
        }

        #region set params & conditions
        /// <summary>
        /// The member values are the bytes SetA0A1(A0A1, A0A1) sends as the command byte to each
        /// pin's I2C address, so renumbering them changes what goes out; FPGASetA0A1 maps them to
        /// register bits instead.
        /// </summary>
        public enum A0A1 : byte
        {
            High = 8,
            Low = 9,
            Float = 10
        }

        /// <summary>
        /// Pair returned by EserModeConfig: SlaveAddress is 0 for SPI and 0xFF when the pins have
        /// no mapping.
        /// </summary>
        public struct EserModeAddr
        {
            public byte SlaveAddress;
            public ComBase.SerMode EserMode;

            public override string ToString()
            {
                return string.Format("Mode:{0}, SlaveAddress:0x{1:X2}", EserMode, SlaveAddress);
            }
        }

        /// <summary>
        /// Last pin states written successfully; they decide what EserModeConfig reports.
        /// </summary>
        private A0A1 _a0;
        private A0A1 _a1;

        /// <summary>
        /// Converts a voltage to a big-endian 16-bit code: x * target is divided by 0.0000625 V,
        /// truncated toward zero, and split into high and low bytes. Example: target 1.0 with x 1
        /// gives 16000 = 0x3E80, sent as 0x3E 0x80. Only the low 16 bits are kept, so a code of
        /// 65536 or more, or a negative one, is sent as its low two bytes.
        /// </summary>
        private static byte[] CalcDacBytes(double target, double x)
        {
            var step1 = x * target;
            var dMsb = (((int)(step1 / Dac16Bit_4V096Lsb)) & 0xFF00) >> 8;
            var dLsb = ((int)(step1 / Dac16Bit_4V096Lsb)) & 0xFF;
            return new[] { (byte)dMsb, (byte)dLsb };
        }

        /// <summary>
        /// CorrSetOVDD starts at zero, which zeroes the DAC code, so it has to be set before this
        /// overload gives a nonzero output.
        /// </summary>
        public bool SetOvdd(double target)
        {
            return SetOvdd(target, CorrSetOVDD);
        }

        public bool SetOvdd(double target, double corr)
        {
            return SetOvdd(target, corr, false);
        }

        /// <param name="ignoreLevelShifter">Should only used internally if initial de-/enabling function of this BOB</param>
        public bool SetOvdd(double target, double corr, bool ignoreLevelShifter)
        {
            // The 5.5 V limit and the 2.3 V check test the uncorrected target; corr enters only
            // the DAC code.
            if (!IsComMunduino)
                return false;
            if (!ignoreLevelShifter && target > 5.5)
            {
                PublishMessage(MsgType.Error, "LevelShifter's VCCB (=OVDD) supports only 2.3 to 5.5 V. No change will be made");
                return false;
            }
            // Ovdd is recorded as soon as the DAC write succeeds, even in the below-2.3 V branch
            // that then turns the level shifter off and returns false.
            if (
                COMMunduino.WriteBytesAux(Dac0SlAddr, (byte)Dac.DacB, CalcDacBytes(target * corr, 0.45054945054945056))) //raw DAC Scaling...
            {
                Ovdd = target;

                if (!ignoreLevelShifter && (target < 2.3))
                {
                    PublishMessage(MsgType.Warning, "LevelShifter's VCCB (=OVDD) supports only 2.3 to 5.5 V. LevelShifter will be disabled.");
                    SetLevelShifter(false);
                    return false;
                }
                // Initial enable and disable calls return here without touching the level shifter.
                if (ignoreLevelShifter)
                {
                    return true;
                }
                PublishMessage(MsgType.Debug, string.Format("SetOvdd: Set to target {0:G3}V successful", target));
                SetLevelShifter(true);
                return true;
            }
            if (ignoreLevelShifter)
            {
                PublishMessage(MsgType.Error, "Could not set desired OVDD voltage.");
                return false;
            }
            // A failed write also turns the level shifter off, unless ignoreLevelShifter is set.
            PublishMessage(MsgType.Error, "Could not set desired OVDD voltage, LevelShifter will be disabled.");
            SetLevelShifter(false);
            return false;
        }

        public double Ovdd { get; set; }

        /// <summary>
        /// Zeroing the ramp trackers makes the next SetVp and SetV2Ireal climb from zero, matching
        /// the outputs just cleared; the Voltage, Current and Ovdd properties keep their old
        /// values.
        /// </summary>
        public bool SetAllZero()
        {
            if (!IsComMunduino)
                return false;
            _lastV2IrealTarget = 0;
            _lastVpTarget = 0;
            // Non-short-circuit &: the second DAC chip is cleared even if the first write fails.
            return COMMunduino.WriteBytesAux(Dac0SlAddr, (byte)Dac.DacAll, new byte[2]) & COMMunduino.WriteBytesAux(Dac1SlAddr, (byte)Dac.DacAll, new byte[2]);
        }

        public double Advcc { get; private set; }

        public bool SetAdvcc(double target)
        {
            return SetAdvcc(target, CorrSetDVCC);
        }

        /// <summary>
        /// Writes DAC channel D in one step without ramping; Advcc is updated only on success and
        /// holds the uncorrected target.
        /// </summary>
        public bool SetAdvcc(double target, double corr)
        {
            if (!IsComMunduino)
                return false;
            var ret = COMMunduino.WriteBytesAux(Dac0SlAddr, (byte)Dac.DacD, CalcDacBytes(target * corr, 0.15254237288135594)); //raw DAC Scaling...
            if (ret)
                Advcc = target;
            return ret;
        }

        /// <summary>
        /// Corrected value (target times corr) last sent to DAC channel A of Dac0SlAddr; SetVp
        /// ramps from it.
        /// </summary>
        private double _lastVpTarget;
        public bool SetVp(double target)
        {
            return SetVp(target, CorrSetV);
        }

        /// <summary>
        /// Ramps the corrected target in equal steps no larger than MaxAbsVoltageStep, one DAC
        /// write per step. Example: from 0 to 250 with a limit of 100, the distance of 250 is split
        /// into ceil(2.5) = 3 steps of 83.33, written as 83.33, 166.67 and 250. A difference of
        /// 0.001 or less writes nothing and still counts as success.
        /// </summary>
        public bool SetVp(double target, double corr)
        {
            if (!IsComMunduino)
                return false;
            var b = true;
            target = target*corr;

            var originalSetPoint = _lastVpTarget;
            var newStep = Math.Abs(target - _lastVpTarget);
            if (newStep > MaxAbsVoltageStep)
                newStep /= Math.Ceiling(newStep / MaxAbsVoltageStep);
            if (target < _lastVpTarget)
                newStep = -newStep;

            var swTimes = new List<TimeSpan>();
            DateTime? pSw = null;
            // Each step is attempted even after a failed write, and the tracker advances on every
            // step whatever the write returns.
            while (Math.Abs(target - _lastVpTarget) > 0.001) //range tweaked for VP2 because of numerics!
            {
                // Records the time between consecutive writes; a single step leaves no entry and
                // so no timing message.
                if (pSw != null)
                {
                    var curDiff = DateTime.Now - pSw.Value;
                    swTimes.Add(curDiff);
                }
                pSw = DateTime.Now;
                _lastVpTarget += newStep;
                b &=
                    COMMunduino.WriteBytesAux(Dac0SlAddr, (byte)Dac.DacA, CalcDacBytes(_lastVpTarget, 0.15254237288135594));
            }
            int c = 0;
            // Starts a new line before entries 1, 6, 11 and so on, giving five timings per line,
            // each with its rate in volts per millisecond.
            var sS = swTimes.Aggregate("", (current, next) => current +((c++%5 == 0)? Environment.NewLine : " ")+
                                                              string.Format("{0:g4} ms ({1:g4}V/ms)",next.TotalMilliseconds,newStep/next.TotalMilliseconds));
            // Undoes the correction so Voltage and the messages show the caller's value.
            target = target/corr;

            if (!string.IsNullOrEmpty(sS))
            {
                PublishMessage(MsgType.Debug, "SetVp timing:" + sS + " step was " + Math.Abs(target - originalSetPoint).ToString() + " V, last set value: " + originalSetPoint.ToString() + " V");
            }

             if (b)
                Voltage = target;
            PublishMessage(MsgType.Debug, string.Format("SetVp: Set to target {0:G4}V {1}", target, b ? "successful" : "failed"));
            return b;
        }

        public double Voltage { get; set; }

        /// <summary>
        /// Shares DAC channel C of Dac0SlAddr with SetV2I, so whichever of the two runs last
        /// decides that output.
        /// </summary>
        public bool SetVPdrop(double target, double corr)
        {
            if (!IsComMunduino)
                return false;
            var ret = COMMunduino.WriteBytesAux(Dac0SlAddr, (byte)Dac.DacC, CalcDacBytes(target * corr, 317.94871794871796));
            PublishMessage(MsgType.Debug, string.Format("SetVPdrop: Set to target {0:G4}V {1}", target, ret ? "successful" : "failed"));
          return ret;
        }
        
        /// <summary>
        /// Subtracts offset and clamps a negative result to 0 before scaling by corr. Example:
        /// target 0.05 with offset 0.08 becomes 0 and logs a warning.
        /// </summary>
        public bool SetV2I(double target, double corr, double offset)
        {
            if (!IsComMunduino)
                return false;

            target = target - offset;
            if (target < 0)
            {
                PublishMessage(MsgType.Warning, "requested current in the offset area, set to min " +offset);
                target = 0;
            }
            else
            {
                PublishMessage(MsgType.Debug, "requested current provided");
            }

            var ret = COMMunduino.WriteBytesAux(Dac0SlAddr, (byte)Dac.DacC, CalcDacBytes(target * corr, 1));
            PublishMessage(MsgType.Debug, string.Format("SetV2I: Set to target {0:G4}V {1}", target, ret ? "successful" : "failed"));
            return ret;
        }

        /// <summary>
        /// Absolute, corrected value last sent to DAC channel A of Dac1SlAddr by the internal ramp;
        /// the external-load path leaves it unchanged.
        /// </summary>
        private double _lastV2IrealTarget;
        private double _current;

        /// <summary>
        /// Stores the magnitude and takes the sign from CurrentSign, so a sign change through
        /// SetCurrSign alone flips the value read here.
        /// </summary>
        public double Current
        {
            get
            {
                return  CurrentSign ? _current : -_current;
            }
            private set
            {
                _current = Math.Abs(value);
            }
        }

        /// <summary>
        /// Product of the signed Current and Voltage, so it turns negative when CurrentSign is
        /// false.
        /// </summary>
        public double Power { get { return this.Current * this.Voltage; } }

        /// <summary>
        /// Uses CorrSetI and OffsSetI, which start at zero.
        /// </summary>
        public bool SetCurrent(double target, bool safeChange)
        {
            return SetCurrent(target, CorrSetI, OffsSetI, safeChange);
        }

        public bool UseExternalCurrentLoad { get; set; }

        public string ExternalCurrentLoadPath { get; set; }
        public string ExternalCurrentLoadUrl { get; set; }
        public int ExternalCurrentLoadPort { get; set; }

        /// <summary>
        /// When the requested sign differs from the present one, the magnitude is first ramped to
        /// 0, then the sign pin is set, then the new magnitude is written, so polarity does not
        /// switch while current is set. Math.Sign of a zero present current is 0, so any nonzero
        /// target starting from zero also takes the ramp-to-zero step. Example: target -0.5, offset
        /// 0.01 and corr 1.02 send (0.5 - 0.01) * 1.02 = 0.4998.
        /// </summary>
        public bool SetCurrent(double target, double corr, double offset, bool safeChange)
        {
            var targetCorr = (Math.Abs(target) - offset) * corr; //no DAC scaling...
            var oldSign = (Math.Sign(this.Current) == Math.Sign(target)); // if we switch polarity, first go off...
            PublishMessage(MsgType.Debug, $"SetCurrent: {target:G4} A (corrected:{targetCorr:G4})");
            var b = true;
            if (!oldSign)
            {
                b &= SetV2Ireal(0);
            }
            // &= on bools evaluates both sides, so every step runs even after an earlier failure;
            // Current changes only if all of them succeeded.
            b &= SetCurrSign(target >= 0);
            b &= SetV2Ireal(targetCorr);

            if (b)
            {
                Current = target;
            }
            return b;
        }

        /// <summary>
        /// Wraps a command-line argument in double quotes and puts a backslash before each inner
        /// quote; null becomes an empty quoted string. Example: the text ab"c comes out as ab\"c
        /// inside outer quotes.
        /// </summary>
        private static string QuoteArg(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Takes the magnitude only; SetCurrent handles the sign.
        /// </summary>
        public bool SetV2Ireal(double target)
        {
            if (!IsComMunduino)
            {
                return false;
            }
            if (target < 0)
            {
                PublishMessage(MsgType.Error, "SetV2Ireal can only set the abs. value of the current, not the sign. Use SetCurrent instead!");
                return false;
            }
            var b = true;
            // External load path: the shield DAC is set to full scale 0xFFFF first. A Python
            // client is then run with the script path, -c with the target in G4, -i with the
            // quoted URL and -p with the port, formatted with the invariant culture so 1.5 prints
            // as 1.5 in any locale.
            if (UseExternalCurrentLoad)
            {
                PublishMessage(MsgType.Debug,"External current load: Set shield current to max.");
                //first set shield current to max
                if (!COMMunduino.WriteBytesAux(Dac1SlAddr, (byte)Dac.DacA, new byte[] { 0xFF, 0xFF }))
                    return false;

                var appPath = Path.Combine(ExternalCurrentLoadPath, "current_load_remote_client.py");

                b = RunPrcWait.Invoke(PythonCmd, string.Format(CultureInfo.InvariantCulture, "{3} -c {0:G4} -i {1} -p {2}", target, QuoteArg(ExternalCurrentLoadUrl), ExternalCurrentLoadPort, QuoteArg(appPath)));

                string errorMsg, output;
                RunPrcWaitGetOutputs(out output, out errorMsg);
                PublishMessage(MsgType.Debug, "External current load replied: " +output);

                // Any text on the error stream fails the call, even when the process reported
                // success.
                if (!b || !string.IsNullOrEmpty(errorMsg))
                {
                    PublishMessage(MsgType.Error, "External current load error message: "+ errorMsg);
                    return false;
                }
                // The reply must contain 'current set to <value>' followed by a newline, and the
                // value passes if it is within 0.002 of the target, so 0.499 for 0.5 succeeds. A
                // capture that is not a number makes double.Parse throw.
                var answer = output.ParseFromFormat( "current set to {0}\n");
                var retVal = double.NaN;
                if( answer.Count >= 1)   
                {
                    if (Math.Abs((retVal = double.Parse(answer[0], CultureInfo.InvariantCulture)) - target) <= 0.002)
                    {
                        return true;
                    }
                }
                PublishMessage(MsgType.Error, $"External current load, set: {target}, return value: {retVal}");
                return false;
            }

            // The internal path ramps like SetVp, with MaxAbsCurrentStep as the step limit and a
            // scale of 1.0 into CalcDacBytes, so a target of 1.0 becomes code 16000.
            var originalSetPoint = _lastV2IrealTarget;
            var newStep = Math.Abs(target - _lastV2IrealTarget);
            if (newStep > MaxAbsCurrentStep)
                newStep /= Math.Ceiling(newStep / MaxAbsCurrentStep);
            if(target < _lastV2IrealTarget)
                newStep = -newStep;

            var swTimes = new List<TimeSpan>();
            DateTime? pSw = null;
            // Writes continue after a failed one, and the tracker advances on every step.
            while (Math.Abs(target - _lastV2IrealTarget) > 0.001)
            {
                if (pSw != null)
                {
                    var curDiff = DateTime.Now - pSw.Value;
                    swTimes.Add(curDiff);
                }
                pSw = DateTime.Now;
                _lastV2IrealTarget += newStep;
                b &= COMMunduino.WriteBytesAux(Dac1SlAddr, (byte)Dac.DacA, CalcDacBytes(_lastV2IrealTarget, 1.0));
            }
            int c = 0;
            var sS = swTimes.Aggregate("", (current, next) => current + ((c++ % 5 == 0) ? Environment.NewLine : " ") +
                                                              string.Format("{0:g4} ms ({1:g4}A/ms)", next.TotalMilliseconds, newStep / next.TotalMilliseconds));
            if (!string.IsNullOrEmpty(sS))
            {
                PublishMessage(MsgType.Debug, "SetV2Ireal timing:" + sS + " step was " + Math.Abs(target - originalSetPoint).ToString() + " A, last set value: " + originalSetPoint.ToString() + " A");
            }
            return b;
        }

        public double MaxAbsCurrentStep
        {
            set
            {
                _maxAbsCurrentStep = value;
            }
            get { return _maxAbsCurrentStep; }
        }

        public double MaxAbsVoltageStep
        {
            set
            {
                _maxAbsVoltageStep = value;
            }
            get { return _maxAbsVoltageStep; }
        }
        #endregion

        #region button controls

        public bool AlertBCtrl(bool isIn , bool isHigh, bool isPullUp)
        {
            return PinCtrl((byte) PinDef.AlertB, isIn, isHigh,isPullUp);
        }

        public bool GpioCtrl(bool isIn , bool isHigh, bool isPullUp)
        {
            return PinCtrl((byte) PinDef.Gpio, isIn, isHigh, isPullUp);
        }

        /// <summary>
        /// For an input the level is read with or without pull-up and isHigh is ignored; for an
        /// output isHigh is driven and isPullUp is ignored. The result is the bridge call's bool.
        /// </summary>
        public bool PinCtrl(byte pin, bool isIn, bool isHigh, bool isPullUp)
        {
            if (!IsComMunduino)
            {
                return false;
            }
            var ret =isIn ? 
                (!isPullUp ? COMMunduino.GetDigIn(pin) : COMMunduino.GetDigInPullUp(pin) ) : 
                COMMunduino.SetDigOutGetPin(pin, isHigh);
            return ret;
        }
        #endregion

        #region OBDEREN2943/CurrentMeasure & stability check


        public double GetAdvccCurrent(double rsnsCorr)
        {
            return GetAdvccCurrent(rsnsCorr, true);
        }

        /// <summary>
        /// Switches the device to automatic ADC mode when it is not already there, keeping its
        /// prescaler and ALCC settings, and pauses before reading; the reading is multiplied by
        /// rsnsCorr. Returns 0 without a Munduino, and _obderen2943 must already exist, which Init
        /// arranges.
        /// </summary>
        public double GetAdvccCurrent(double rsnsCorr, bool publish)
        {
            if (!IsComMunduino)
                return 0;

            var cr = _obderen2943.GetControlReg();

            if (cr.adcmode != OBDEREN2943.ADCMode.Auto)
            {
                PublishMessage(MsgType.Debug, "GetAdvccCurrent: Set OBDEREN2943 to AUTO mode");
                var r = _obderen2943.SetControlReg(OBDEREN2943.ADCMode.Auto, cr.CCPrescaler, cr.alccmode, false, true);
                Sleep(10); //ADC needs some time
            }
            return _obderen2943.GetCurrent(publish)*rsnsCorr;
        }

        public double AdvccCurrMaxSlr { get; set; }

        public double AdvccCurrMaxP2P { get; set; }

        /// <summary>
        /// Takes the AdvccCurrMaxSlr and AdvccCurrMaxP2P properties as limits.
        /// </summary>
        public bool StableAdvccCurrent(double minMeasTime = 1)
        {
            return StableAdvccCurrent(AdvccCurrMaxSlr, AdvccCurrMaxP2P, minMeasTime);
        }

        /// <summary>
        /// Samples the ADVCC current until minMeasTime seconds separate the start timestamp from
        /// the latest sample, sleeping sleepTimeMeasMin between reads. The limits are in amperes
        /// per second and amperes and are taken as absolute values. The check passes when the
        /// largest slew rate between neighbouring samples and the max-minus-min span both stay
        /// within them.
        /// </summary>
        public bool StableAdvccCurrent(double slewrate, double peak2Peak, double minMeasTime = 1)
        {
            slewrate = Math.Abs(slewrate);
            peak2Peak = Math.Abs(peak2Peak);

            var sb = new StringBuilder();
            sb.AppendLine("StableAdvccCurrent:");

            //workaround: read value twice to clear value which gets updated internally
            GetAdvccCurrent(1, true); 

            var powerSupplyCurVals = new List<double>();
            const double sleepTimeMeasMin = 8.5;
            var sampleTimes = DateTime.Now;
            var qStart = sampleTimes;
            int i = 0;
            double maxSlewRate = 0, pSupVal = 0;
            double curSupVal;
            // do-while runs at least once; with minMeasTime at 0 or below, a single sample gives
            // slew rate 0 and span 0, which passes.
            do
            {
                // Raw reading without rsnsCorr and without the AUTO-mode check, which the warm-up
                // call above has already done.
                curSupVal = _obderen2943.GetCurrent(false);

                var n = DateTime.Now; //later used to calc slew-rate
                var deltaT = (n - sampleTimes).TotalSeconds;
                sampleTimes = n;
                if (powerSupplyCurVals.Count > 0)// calc slewrate
                {
                    // Example: 0.010 A then 0.012 A, 0.01 s apart, gives 0.2 A/s, logged as 200
                    // mA/s.
                    var slewRate = Math.Abs((curSupVal - pSupVal)/deltaT);
                    if (slewRate > maxSlewRate)
                    {
                        maxSlewRate = slewRate;
                    }
                    sb.AppendLine($"{i}:{curSupVal*1000:G3}mA, abs. slewrate:{(slewRate*1000.0):G3}mA/s, deltaT:{deltaT*1000:G3}ms");
                }
                powerSupplyCurVals.Add(curSupVal);
                pSupVal = curSupVal;
                i++;

                Sleep(sleepTimeMeasMin, true);
            } while ((sampleTimes - qStart).TotalSeconds < minMeasTime);
            var cVmin = powerSupplyCurVals.Min() * 1000;
            var cVmax = powerSupplyCurVals.Max() * 1000;
            var cVavg = powerSupplyCurVals.Average() * 1000;
            // Span in amperes: a minimum of 10 mA and a maximum of 12 mA give 0.002.
            var cVspn = Math.Abs(cVmin - cVmax) / 1000;
            
            var handShakePassed = (maxSlewRate <= slewrate) && cVspn <= peak2Peak;

            sb.AppendLine($"AdvccCurrent Result: Min:{cVmin:G3}mA, Max:{cVmax:G3}mA, Avg:{cVavg:G3}mA, max.slr:{(maxSlewRate*1000.0):G3}mA/s, pp:{(cVspn*1000.0):G3}mA, {(handShakePassed ? "PASSED":"FAILED")}");
            PublishMessage(MsgType.Debug,sb.ToString());
            
            if (handShakePassed)
            {
                return true;
            }
            PublishMessage(MsgType.Error, $"Slew rate ({(maxSlewRate*1000.0):G3}mA/s) / peak2peak ({(cVspn*1000.0):G3}mA) exceeded maximum allowed value: {slewrate*1000.0:G3}mA/s / {peak2Peak*1000.0:G3}mA");
            return false;
        }

        #endregion

        #region Device address condition setter

        /// <summary>
        /// Inverse of EserModeConfig: each supported I2C address maps to one A0/A1 pair, set
        /// through the FPGA or the Munduino as FPGAModeEnable selects. A readback mismatch is only
        /// reported, and the return value reflects the pin write alone. Any other address,
        /// including SPI's 0, is refused.
        /// </summary>
        public bool SetA0A1I2C(int slaveAddress)
        {
            A0A1 sA0;
            A0A1 sA1;

            switch (slaveAddress)
            {
                case 0x5C:
                    sA0 = A0A1.Low;
                    sA1 = A0A1.Low;
                    break;
                case 0x5D:
                    sA0 = A0A1.Low;
                    sA1 = A0A1.High;
                    break;
                case 0x5E:
                    sA0 = A0A1.Low;
                    sA1 = A0A1.Float;
                    break;
                case 0x64:
                    sA0 = A0A1.Float;
                    sA1 = A0A1.Low;
                    break;
                case 0x65:
                    sA0 = A0A1.Float;
                    sA1 = A0A1.High;
                    break;
                case 0x66:
                    sA0 = A0A1.Float;
                    sA1 = A0A1.Float;
                    break;
                default:
                    PublishMessage(MsgType.Error, "Unsupported slave address: "+ slaveAddress.ToString("X"));
                    return false;
            }
            if (!(FPGAModeEnable ? FPGASetA0A1(sA0, sA1) : SetA0A1(sA0, sA1)))
            {
                return false;
            }
            if (SlaveAddress != slaveAddress)
            {
                PublishMessage(MsgType.Error, "Failed setting slave address: 0x"+ slaveAddress.ToString("X")+" current slave address is 0x"+ SlaveAddress);
            }
            return true;
        }

        /// <summary>
        /// Decodes the last pins set successfully; every read walks the chain again and publishes
        /// an error when no branch matches.
        /// </summary>
        public EserModeAddr EserModeConfig
        {
            get
            {
                if (_a0 == A0A1.High && IsFloat(_a1))
                {
                    return new EserModeAddr {SlaveAddress = 0, EserMode = ComBase.SerMode.SPI};
                }

                if (_a0 == A0A1.Low && _a1 == A0A1.Low)
                {
                    return new EserModeAddr {SlaveAddress = 0x5C, EserMode = ComBase.SerMode.I2C};
                }

                if (_a0 == A0A1.Low && _a1 == A0A1.High)
                {
                    return new EserModeAddr {SlaveAddress = 0x5D, EserMode = ComBase.SerMode.I2C};
                }

                if (_a0 == A0A1.Low && IsFloat(_a1))
                {
                    return new EserModeAddr {SlaveAddress = 0x5E, EserMode = ComBase.SerMode.I2C};
                }

                if (IsFloat(_a0) && _a1 == A0A1.Low)
                {
                    return new EserModeAddr { SlaveAddress = 0x64, EserMode = ComBase.SerMode.I2C };
                }

                if (IsFloat(_a0) && _a1 == A0A1.High)
                {
                    return new EserModeAddr { SlaveAddress = 0x65, EserMode = ComBase.SerMode.I2C };
                }
                if (IsFloat(_a0) && IsFloat(_a1))
                {
                    return new EserModeAddr { SlaveAddress = 0x66, EserMode = ComBase.SerMode.I2C };
                }
                PublishMessage(MsgType.Error, "Unsupported slave address / ESER config");
                // 0xFF with None marks a pin pair that has no mapping, for example A0 High
                // with A1 Low, or both still at their default of zero before the first set.
                return new EserModeAddr { SlaveAddress = 0xFF, EserMode = ComBase.SerMode.None};
            }
        }

        /// <summary>
        /// Each access runs EserModeConfig, so it can publish an error message.
        /// </summary>
        public byte SlaveAddress => EserModeConfig.SlaveAddress;

        public ComBase.SerMode EserMode => EserModeConfig.EserMode;

        #endregion

        #region Overrides

        /// <summary>
        /// Needs a connected Munduino: without one, UpdateSoftI2CCom returns early and nothing is
        /// created or rebound.
        /// </summary>
        public override void Init()
        {
            UpdateSoftI2CCom();
        }

        /// <summary>
        /// Trackers and step limits are reset before any I/O, so they hold their defaults even if a
        /// hardware call throws. Outputs go down in order: DACs to zero, then the level shifter,
        /// then VCC. The FPGA port is closed whether or not a Munduino is present, and an exception
        /// is reported and makes the result false.
        /// </summary>
        public override bool CleanUp()
        {
            _lastV2IrealTarget = 0;
            _lastVpTarget = 0;
            MaxAbsCurrentStep = 100;
            MaxAbsVoltageStep = 100;
            try{
                if (IsComMunduino && COMMunduino.IsConnected)
                {
                    SetAllZero();
                    SetLevelShifter(false);
                    SetVcc(false);
                }
                FPGAClose();
            }
            catch (Exception e)
            {
                PublishMessage(MsgType.Error,"CleanUp: "+e.Message);
                return false;
            }
            return true;
        }
        #endregion

        #region OBDEREN2943

        /// <summary>
        /// Needs Init first, since it calls through _obderen2943.
        /// </summary>
        public bool InitOBDEREN2943()
        {
            return _obderen2943.Init(true);
        }
        #endregion

        public bool SetSPI()
        {
            //a0 needs to be high, a1 = float, address setting will be ignored
            return SetA0A1(ComBase.SerMode.SPI);
        }

        /// <summary>
        /// With FPGAModeEnable the FPGA variant runs; otherwise I2C or SPI is chosen at random
        /// through Rand.
        /// </summary>
        public bool SetA0A1()
        {
            if (FPGAModeEnable)
            {
                return FPGASetA0A1();
            }

            ComBase.SerMode[] valueStore =
            {
                ComBase.SerMode.I2C,
                ComBase.SerMode.SPI
            };

            var index = Rand.Next(valueStore.Length);
            var randomVal = valueStore[index];
            PublishMessage(MsgType.Debug,"Random value: "+index+ " eser:"+ randomVal);
            return SetA0A1(randomVal);
        }

        public bool FPGAModeEnable { get; set; }

        /// <summary>
        /// In I2C mode both pins are drawn from GetEnumRandom, A0 with the names Low and Float
        /// passed in and A1 without a list.
        /// </summary>
        public bool SetA0A1(ComBase.SerMode mode)
        {
            if (FPGAModeEnable)
            {
                return FPGASetA0A1(mode);
            }

            switch (mode)
            {
                case ComBase.SerMode.SPI:
                    SetA0A1(A0A1.High, A0A1.Float);
                    break;
                case ComBase.SerMode.I2C:

                    var ax0 =
                        (A0A1) NumericExtensions.GetEnumRandom(typeof (A0A1), Rand, new[] {A0A1.Low.ToString(),
                            A0A1.Float.ToString()});

                    var ax1 =
                        (A0A1) NumericExtensions.GetEnumRandom(typeof (A0A1), Rand, null);
                    SetA0A1(ax0, ax1);
                    break;
                default:
                    PublishMessage(MsgType.Error, "Use of serial mode "+mode+" is currently not supported!");
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Sends the A1 state as a command byte to address 0x49, then the A0 state to 0x48, each
        /// with an empty payload. Both writes are attempted, and _a0 and _a1 change only if both
        /// succeed. The debug message then shows the resulting address, which is still the previous
        /// one after a failure.
        /// </summary>
        public bool SetA0A1(A0A1 a0, A0A1 a1)
        {
            if (FPGAModeEnable)
            {
                return FPGASetA0A1(a0, a1);
            }

            if (!IsComMunduino)
            {
                return false;
            }

            // A0 High selects SPI, which requires A1 Float, as in the FPGA variant.
            if ((a0 == A0A1.High) && (a1 != A0A1.Float))
            {
                PublishMessage(MsgType.Error, "SPI mode selected (A0=High) but A1 (=CS in SPI mode) wasn't set to "+A0A1.Float);
                return false;
            }

            var bytes = new[] { (byte)a1, (byte)a0 };
            var b = true;
            for (byte i = 0; i < 2; i++) // first a1 then a0: order is important for setting address or even to enter serial mode
            {
                b &= COMMunduino.WriteBytesAux(_a1A0SlAddr[i], bytes[i], new byte[0]);
            }

            if (b)
            {
                _a0 = a0;
                _a1 = a1; //set members for output function...
            }
            PublishMessage(MsgType.Debug, string.Format("Device mode select set to A0:{0} A1:{1} (addr:{2} mode:{3})",
               a0, a1, SlaveAddress.ToString("X2"), EserMode));
            return b;
        }

        /// <summary>
        /// Turning VCC off resets the ramp trackers and step limits, so ramps after the next
        /// power-up start from zero; the DAC outputs themselves are not written here.
        /// </summary>
        public bool SetVcc(bool on)
        {
            if (!IsComMunduino)
            {
                return false;
            }
            PublishMessage(MsgType.Debug, on ? "Enable VCC" : "Disable VCC");
            if (!on)
            {
                //reset all variables that require a safe state
                _lastV2IrealTarget = 0;
                _lastVpTarget = 0;
                MaxAbsCurrentStep = 100;
                MaxAbsVoltageStep = 100;
            }
            bool isPullUp;
            return COMMunduino.SetDigOut((byte)PinDef.VccEn, on, out isPullUp);
        }

        /// <summary>
        /// Drives the enable pin; SetOvdd switches it depending on the OVDD value it sets.
        /// </summary>
        public bool SetLevelShifter(bool on)
        {
            if (!IsComMunduino)
            {
                return false;
            }
            PublishMessage(MsgType.Debug, on ? "Enable LevelShifter" : "Disable LevelShifter");
            bool isPullUp;
            return COMMunduino.SetDigOut((byte)PinDef.LevelShiftEn, on, out isPullUp);
        }
    }
}
#endregion
