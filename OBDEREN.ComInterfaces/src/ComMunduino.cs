/*
 * Drives a Munduino board over a virtual serial port with a text protocol. Each request is an
 * optional hex-ASCII payload followed by one command character, and the reply is read up to that
 * character plus 'x', with '@' marking an error. SendCommand does that exchange, and Reset sends
 * the reset command that nearly every operation issues first. RW_ASCII and GeneratePayload wrap
 * bus reads and writes for hardware I2C, SPI and a software I2C bus. Mode setters keep
 * DeviceSerial and IsAuxSerialEnabled in step with the last enable or disable, and ReadBytes and
 * WriteBytes pick their command and slave address from DeviceSerial.
 */
using System;
using System.IO.Ports;
using System.Linq;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.ComInterfaces
{
    // ReSharper disable once InconsistentNaming
    public class ComMunduino : VCPBase
    {
        /// <summary>
        /// Each value is sent as four hex digits with the I2C enable command; for example kHz100
        /// becomes the argument 1201.
        /// </summary>
        public enum I2CRate : short { kHz10 = 0xc03, kHz50 = 0xA02, kHz100 = 0x1201, kHz400 = 0xc00 }
        public enum SPIRate : byte { kHz125 = 0x03, kHz250 = 0x02, kHz500 = 0x06, kHz1000 = 0x01, kHz2000 = 0x05, kHz4000 = 0x00, kHz8000 = 0x04 };
        /// <summary>
        /// CSHighActive is bit 0 and CSWakeUp is bit 1, and CSWakeUpLowActive has the same value as
        /// CSWakeUp. On SPI enable this byte is added to the chip-select-to-clock delay shifted
        /// left by two, so the two low bits stay free for these flags.
        /// </summary>
        [Flags]public enum SpiCSPol : byte { CSLowActive = 0x00, CSHighActive = 0x01, CSWakeUp = 0x02, CSWakeUpHighActive = 0x03, CSWakeUpLowActive = 0x02 }
        /// <summary>
        /// Values occupy bits 2 and 3 and are sent as their own hex byte in the SPI enable
        /// argument.
        /// </summary>
        public enum SpiCpolCphaEnum : byte { Cpol0Cpha0 = 0x00, Cpol0Cpha1 = 0x04,Cpol1Cpha0 = 0x08, Cpol1Cpha1 = 0x0C }
        
        /// <summary>
        /// Each member's value is the ASCII character written after the payload, and the reply to a
        /// command is read up to the same character followed by 'x'.
        /// </summary>
        public enum Command : byte
        {
            TimeStamp = (byte)'t', Reset = (byte)'R', Ara = (byte)'v', 
            I2C_Enable = (byte)'I', I2C_Disable = (byte)'i',
            SPI_Enable=(byte)'S', SPI_Disable=(byte)'s',
            SerDelay=(byte)'l', //Argument: 2 byte HEX-ASCII representation of additional delays n after send and receive if transfer ist longer than 10 bytes (in ms, 0-1000).
            Write=(byte)'w', Read=(byte)'r',
            ForceDig=(byte)'m', GetDig=(byte)'n', ForceAna=(byte)'o', GetAna=(byte)'p', DigInPullUp=(byte)'q',
            SoftI2C_Enable=(byte)'Z', SoftI2C_Disable=(byte)'z',Write_SoftI2C=(byte)'j', Read_SoftI2C=(byte)'k',ReadS_SoftI2C=(byte)'K',
            Delay_SoftI2C=(byte)'y', Ack=(byte)'x'
        }

        private SpiCpolCphaEnum _spiCpolCpha;
        private SpiCSPol _spiCSPolarity;
        /// <summary>
        /// Last soft-I2C delay accepted by the board; it changes only when SetAuxSerialDelay
        /// succeeds.
        /// </summary>
        private byte _auxSerialDelay;
        /// <summary>
        /// Shifted left by two into the chip-select byte on SPI enable, so only values up to 63 fit
        /// in that byte without losing high bits.
        /// </summary>
        private byte _cStoClkDelayUs;

        /// <summary>
        /// Resets the board, clears the port buffers and sends the alert response command. A reply
        /// of exactly one hex byte is shifted right by one, so A0 yields 0x50. Any failure, empty
        /// reply or reply of another length publishes an error and returns 0xff.
        /// </summary>
        protected override byte GetAlertResponseAddress()
        {
            if (Reset(noErrorReporting: false))
            {
                string answer;
                if (SendCommand(Command.Ara, null, out answer, discardBuffers: true) &&
                    !string.IsNullOrWhiteSpace(answer))
                {
                    var answBytes = answer.HexToByteArray();
                    if (answBytes.Length == 1) return (byte)(answBytes[0]>>1);
                }
            }
            PublishMessage(MsgType.Error,"Ara command failed");
            return 0xff;
        }
        public byte GetAuxSerialDelay()
        {
            return _auxSerialDelay;
        }

        public I2CRate I2CFreq = I2CRate.kHz100;
        public SPIRate SPIFreq = SPIRate.kHz500;
        /// <summary>
        /// These SPI settings are only stored here; the board receives them with the next
        /// EnableDeviceSerial(SPI).
        /// </summary>
        public SpiCpolCphaEnum SpiCpolCpha { get => _spiCpolCpha; set => _spiCpolCpha = value; }
        public SpiCSPol SpiCSPolarity { get => _spiCSPolarity; set => _spiCSPolarity = value; }
        /// <summary>
        /// Sets or clears only the CSWakeUp bit and leaves CSHighActive as it was.
        /// </summary>
        public bool SpiCSWakeUpPulse
        {
            get => _spiCSPolarity.HasFlag(SpiCSPol.CSWakeUp);
            set
            {
                if (value)
                    _spiCSPolarity |= SpiCSPol.CSWakeUp;
                else
                    _spiCSPolarity &= ~SpiCSPol.CSWakeUp;
                PublishMessage(MsgType.Warning, "Changes will take effect after you execute EnableDeviceSerial(mode: SPI)");
            }
        }
        public byte SpiCStoClkDelayUs
        {
            get {return _cStoClkDelayUs;}
            set
            {
                _cStoClkDelayUs = value;
                PublishMessage(MsgType.Warning, "Changes will take effect after you execute EnableDeviceSerial(mode: SPI)");
            }
        } 

        /// <summary>
        /// Resets the board, then sends the delay as two hex digits, so 20 is sent as 14. The delay
        /// command is sent even if the reset failed, and the cached value changes only when both
        /// steps succeed.
        /// </summary>
        public bool SetAuxSerialDelay(byte usDelay)
        {
            const string sExcSetDelay = "Error on setting SoftI2C delay";
            string answer;
            var r = Reset(noErrorReporting: false);
            r &= SendCommand(Command.Delay_SoftI2C, usDelay.ToString("X2"), out answer);
            if (r) _auxSerialDelay = usDelay;
            else
            {
                PublishMessage(MsgType.Error,sExcSetDelay);
            }
            return r;
        }

        /// <summary>
        /// Marks no device bus and no aux bus as active before talking to the board, so the local
        /// state reads disabled even if a command fails.
        /// </summary>
        public new bool DisableAllSerials()
        {
            DeviceSerial = SerMode.None;
            IsAuxSerialEnabled = false;
            string answer;
            const string sExtDisable = "_Disable";
            var ret = true;
            ret &= Reset(noErrorReporting: false);
            // Sends every command whose name contains _Disable, which is I2C_Disable, SPI_Disable
            // and SoftI2C_Disable. All three are tried even after a failure, and their results are
            // ANDed.
            foreach (var command in Enum.GetNames(typeof(Command))
                .Where(c => c.Contains(sExtDisable)).Select(c => (Command)Enum.Parse(typeof(Command), c)))
                ret &= SendCommand(command, null, out answer);
            if(!ret) PublishMessage(MsgType.Error, sExcModeChange);
            return ret;
        }

        private const string sExcModeChange = "Change of Mode not successful";
        /// <summary>
        /// Each step is ANDed into ret, so later steps still run after an earlier failure, and any
        /// single failure makes the whole call fail. A mode with no case only resets the board and
        /// is then recorded as DeviceSerial on success.
        /// </summary>
        public override bool EnableDeviceSerial(SerMode mode)
        {
            var ret = true;
            ret &= Reset(noErrorReporting: false);
            string answer;
            switch (mode)
            {
                case SerMode.SoftI2C:
                    ret &= SendCommand(Command.SoftI2C_Enable, null, out answer);
                    IsAuxSerialEnabled = ret;
                    break;
                // The other hardware bus is disabled and the board is reset before this bus is
                // enabled; SPI below follows the same order.
                case SerMode.I2C:
                    ret &= SendCommand(Command.SPI_Disable, null, out answer);
                    var sI2CFreq = ((short)I2CFreq).ToString("X4");
                    ret &= Reset(noErrorReporting: false);
                    ret &= SendCommand(Command.I2C_Enable, sI2CFreq, out answer);
                    break;
                case SerMode.SPI:
                    ret &= SendCommand(Command.I2C_Disable, null, out answer);
                    // The argument is three hex bytes: clock rate, then clock polarity and phase,
                    // then the CS flags plus the delay times four. For kHz500, Cpol0Cpha1,
                    // CSHighActive and a delay of 3 this gives 06, 04 and 0D, so the argument is
                    // 06040D.
                    var sSPIFreq = ((byte)SPIFreq).ToString("X2") + ((byte) _spiCpolCpha).ToString("X2") + ((byte)((byte)_spiCSPolarity + (_cStoClkDelayUs << 2))).ToString("X2");
                    ret &= Reset(noErrorReporting: false);
                    ret &= SendCommand(Command.SPI_Enable, sSPIFreq, out answer);
                    break;
            }

            // On failure DeviceSerial becomes None rather than the previous mode, so ReadBytes and
            // WriteBytes then use the plain read and write commands with SlAddr.
            if (!ret)
            {
                DeviceSerial = SerMode.None;
                PublishMessage(MsgType.Error, sExcModeChange);
            }
            else
            {
                PublishMessage(MsgType.Info, "Munduino ESER mode set to " + mode);
                DeviceSerial = mode;
            }
            return ret;
        }

        private const string sExcAuxEn = "Enable of soft I2C not successful";
        /// <summary>
        /// Sends only the soft I2C enable and leaves DeviceSerial untouched; RW_ASCII calls this on
        /// demand before a soft-I2C transfer.
        /// </summary>
        public bool EnableAuxSerial()
        {
            var ret = true;
            ret &= Reset(noErrorReporting: false);
            string answer;
            ret &= SendCommand(Command.SoftI2C_Enable, null, out answer);
            IsAuxSerialEnabled = ret;
            if (!ret) PublishMessage(MsgType.Error,sExcAuxEn);
            return ret;

        }
        private const string sExcAuxDis = "Disable of soft I2C not successful";

        /// <summary>
        /// The flag is cleared before the command is sent, so it reads false even if the disable
        /// fails, and the next soft-I2C transfer enables the bus again.
        /// </summary>
        public bool DisableAuxSerial()
        {
            IsAuxSerialEnabled = false;
            var ret = true;
            ret &= Reset(noErrorReporting: false);
            string answer;
            ret &= SendCommand(Command.SoftI2C_Disable, null, out answer);
            if (!ret) PublishMessage(MsgType.Error,sExcAuxDis);
            return ret;
        }

        public bool IsAuxSerialEnabled { get; private set; }
        public override void TSleep(double sec)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// SPI transfers use address byte 0x01 here and 0x00 in WriteBytes, while soft-I2C mode
        /// switches to Read_SoftI2C. The payload holds length zero bytes, so it carries one hex
        /// pair per requested byte.
        /// </summary>
        public override byte[] ReadBytes(byte addr, ushort length)
        {
            var slAddr = SlAddr;
            var commandRead = Command.Read;
            if (DeviceSerial == SerMode.SPI)
                slAddr = 0x01;
            if(DeviceSerial == SerMode.SoftI2C)
                commandRead = Command.Read_SoftI2C;
            const byte payloadChars = 3;
            var payload = GeneratePayload(slAddr, addr, length,payloadChars);
            string answer;
            var oldRdTimeout = ReadTimeout;
            // When a per-transfer delay is set, the read timeout grows by length times that delay
            // and is restored afterwards. With 20 bytes, a 5 ms delay and a 1000 ms timeout, the
            // timeout becomes 1100 ms.
            if (serReadWriteDelay > 0)
            {
                if (length > 10)
                    PublishMessage(MsgType.Warning,"ReadBytes: serReadWriteDelay={0}ms, will increase serial port read timeout", serReadWriteDelay);
                ReadTimeout = length * serReadWriteDelay + oldRdTimeout;
            }
            RW_ASCII(payload, out answer, commandRead);
            if (serReadWriteDelay > 0)
                ReadTimeout = oldRdTimeout;
            byte[] bytes;
            // A failed or empty exchange yields an empty array rather than null.
            if(string.IsNullOrEmpty(answer)) bytes = new byte[0];
            else
            {
                // SPI replies carry two leading bytes (four hex characters), which are dropped. At
                // least six characters, meaning one data byte, are needed, or the result is empty.
                if (DeviceSerial == SerMode.SPI)
                {
                    if (answer.Length >= 6)
                        bytes = answer.Substring(4).HexToByteArray();
                    else bytes = new byte[0]; 

                }
                else
                    bytes = answer.HexToByteArray();
            }
            return bytes;
        }

        /// <summary>
        /// Always uses the soft I2C register read with a two-character length field, whatever
        /// DeviceSerial is; RW_ASCII enables the bus on demand.
        /// </summary>
        public byte[] ReadBytesAux(byte sl_addr, byte addr, ushort length)
        {
            var payload = GeneratePayload(sl_addr, addr, length,2);
            string answer;
            RW_ASCII(payload, out answer, Command.Read_SoftI2C);
            var bytes = answer.HexToByteArray();
            return bytes;
        }

        /// <summary>
        /// Sends the slave address without a register and uses ReadS_SoftI2C. GeneratePayload fills
        /// in register byte 00 and length minus one zero bytes, so length must be at least 1.
        /// </summary>
        public byte[] ReadBytesAux(byte sl_addr, ushort length)
        {
            var payload = GeneratePayload(sl_addr, length, 2);
            string answer;
            RW_ASCII(payload, out answer, Command.ReadS_SoftI2C);
            var bytes = answer.HexToByteArray();
            return bytes;
        }

        /// <summary>
        /// Uses the same address and timeout handling as ReadBytes, scaled by the data length. The
        /// result is RW_ASCII's success flag, and the reply content is not checked.
        /// </summary>
        public override bool WriteBytes(byte addr, byte[] data)
        {
            var slAddr = SlAddr;
            var commandWrite = Command.Write;
            switch (DeviceSerial)
            {
                case SerMode.SPI:
                    slAddr = 0x00;
                    break;
                case SerMode.SoftI2C:
                    commandWrite = Command.Write_SoftI2C;
                    break;
            }
            const byte payloadChars = 3;
            var payload = GeneratePayload(slAddr, addr, data, payloadChars);
            string answer;
            var oldRdTimeout = ReadTimeout;
            if (serReadWriteDelay > 0)
            {
                if (data.Length > 10)
                    PublishMessage(MsgType.Warning,"WriteBytes: serReadWriteDelay={0}ms, will increase serial port read timeout", serReadWriteDelay);
                ReadTimeout = data.Length * serReadWriteDelay + oldRdTimeout;
            }
            var ret = RW_ASCII(payload, out answer, commandWrite);
            if (serReadWriteDelay > 0)
                ReadTimeout = oldRdTimeout;
            return ret;
        }

        public override TaggedObject LastDequeuedTag => throw new NotImplementedException();

        public override TaggedObject LastEnqueuedTag => throw new NotImplementedException();

        public override TaggedObject Cmd_WriteAndRead(byte[] data)
        {
            throw new NotImplementedException();
        }

        public override byte[] Ret_WriteAndRead()
        {
            throw new NotImplementedException();
        }

        public override byte[] WriteAndRead(byte[] data)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A null data array becomes empty, so only the slave and register addresses are written.
        /// </summary>
        public bool WriteBytesAux(byte sl_addr, byte addr, byte[] data = null)
        {
            if (data == null) data = new byte[0];
            var payload = GeneratePayload(sl_addr, addr, data, 2);
            string answer;
            var ret = RW_ASCII(payload, out answer, Command.Write_SoftI2C);
            return ret;
        }

        public double ReadAINV(byte apin)
        {
            var res = ReadAIN(apin);
            // Scales a 10-bit reading to a 5 V range, so a reading of 512 gives 2.5 V.
            return res * 5.0 / 1024.0;
        }

        /// <summary>
        /// Returns 0 for a pin outside 0..6 and for every failure, so only the published message
        /// tells an error apart from a zero reading.
        /// </summary>
        public int ReadAIN(byte apin)
        {
            if (!apin.IsBetweenII((byte)0, (byte)6))
            {
                PublishMessage(MsgType.Error, "Analog input pin (apin) must be in the range 0..6");
                return 0;
            }
            string answer;
            // The non-short-circuit & sends the read even when the reset failed.
            if (!(Reset(noErrorReporting: false) &
                  SendCommand(Command.GetAna, apin.ToString("X2"), out answer)))
                PublishMessage(MsgType.Error,"Error reading AIN value on pin " + apin);
            else if (answer.Length < 4)
                PublishMessage(MsgType.Error,"Couldn't read complete conversion value AIN on pin " + apin);
            else
            {
                var arr = answer.HexToByteArray();
                // The two bytes are combined big-endian, so reply 0200 gives 512.
                if(arr.Length == 2) return arr[0] << 8 | arr[1];
                PublishMessage(MsgType.Error,"Unknown result AIN on pin " + apin);
            }
            return 0;
        }

        public bool SetDigOutGetPin(byte pin, bool on)
        {
            bool rb;
            SetDigOut(pin, on, out rb);
            return rb;
        }

        private int serReadWriteDelay;
        /// <summary>
        /// The stored value only scales the read timeouts in ReadBytes and WriteBytes. The delay is
        /// sent with buffers discarded and is stored only when the board accepts it.
        /// </summary>
        public bool SetSerReadWriteDelay(int ms)
        {
            if (ms > 0xFFFF)
                PublishMessage(MsgType.Error, "SetSerReadWriteDelay: ms:{0} exceeds max. value (1000 ms)", ms);
            Reset();
            var sms = StringExtension.ToHexString(ms,2);
            string answer;
            if (!SendCommand(Command.SerDelay, sms, out answer, true))
            {
                PublishMessage(MsgType.Error, "SetSerReadWriteDelay (ms:{0}) failed! Payload: {1}, Answer: {2}", ms,sms,answer);
                return false;
            }
            PublishMessage(MsgType.Info, "SetSerReadWriteDelay (ms:{0}) succeeded", ms);
            serReadWriteDelay = ms;
            return true;
        }

        /// <summary>
        /// Sends the pin number followed by 01 or 00. rb is true only for reply 01, and any reply
        /// other than 01 or 00 counts as a failure. Returns true only when the read-back level
        /// equals the requested one; otherwise an error is published.
        /// </summary>
        public bool SetDigOut(byte pin, bool on, out bool rb)
        {
            Reset();
            string ansStr;
            var payload = pin.ToString("X2") + (on ? "01" : "00");
            var ret = SendCommand(Command.ForceDig, payload, out ansStr, true);
            rb = (ansStr == "01");
            if (!rb) ret = (ansStr == "00");
            if (!ret)
            {
                PublishMessage(MsgType.Error, sExcForceDig);
                return false;
            }
            var strTmpl = "Munduino ForceDigit, set:{0}, readback:{1}";
            var sMsg = string.Format(strTmpl, on, rb);
            if (rb == on)
            {
                PublishMessage(MsgType.Info, sMsg);
                return true;
            }
            PublishMessage(MsgType.Error, sMsg);
            return false;
        }

        /// <summary>
        /// Returns true only for reply 01; a failed exchange also returns false after publishing
        /// the ForceDigit error text.
        /// </summary>
        public bool GetDigInPullUp(byte pin)
        {
            Reset();
            string ansStr;
            var payload = pin.ToString("X2");
            var ret = SendCommand(Command.DigInPullUp, payload, out ansStr, true);
            if (!ret)
            {
                PublishMessage(MsgType.Error, sExcForceDig);
            }
            else return ansStr == "01";
            return false;
        }

        /// <summary>
        /// Only pins 2..14 are accepted. As with the pull-up read, false means either a low input
        /// or an error.
        /// </summary>
        public bool GetDigIn(byte pin)
        {
            if (!((int)pin).IsBetweenII(2,14)) 
            {
                PublishMessage(MsgType.Error, $"Error: digital input pin number {pin} outside allowed range (2..14)");
                return false;
            }
            Reset();
            string ansStr;
            var payload = pin.ToString("X2");
            var ret = SendCommand(Command.GetDig, payload, out ansStr, true);
            if (!ret)
            {
                PublishMessage(MsgType.Error, "Error: could not read digital input " + pin);
            }
            else
                return ansStr == "01";
            return false;
        }

        /// <summary>
        /// A reset with error reporting turned off serves as the presence check.
        /// </summary>
        protected override bool IdentifyDevice()
        {
            return Reset(true);
        }

        /// <summary>
        /// Reads the board's counter as a decimal number. It returns NaN on a failed exchange or an
        /// unparsable reply; otherwise it caches the value in _timeMillis for TimeMillisStart.
        /// </summary>
        public double TimeMillis
        {
            get
            {
                string answer;
                if (!SendCommand(Command.TimeStamp, null, out answer, true))
                    return double.NaN;
                if (!uint.TryParse(answer, out UInt32 t)) 
                    return double.NaN;
                return _timeMillis = t;
            }
        }

        private double _timeMillis;
        public double TimeMillisOffset { get; private set; }

        /// <summary>
        /// Handles one wrap of the 32-bit counter. With offset 4294967000 and a new reading of 200,
        /// the result is 200 + 4294967295 - 4294967000 = 495. Each access queries the board.
        /// </summary>
        public double TimeMillisElapsed
        {
            get
            {
                var t = TimeMillis;
                var d = t - TimeMillisOffset;
                return d >= 0 ? d : t + UInt32.MaxValue - TimeMillisOffset;
            }
        }

        /// <summary>
        /// Returns the time since the previous start, then makes the reading just taken the new
        /// offset. If that reading failed, the returned value is NaN and the previously cached
        /// value becomes the offset.
        /// </summary>
        public double TimeMillisStart()
        {
            var el = TimeMillisElapsed;
            TimeMillisOffset = _timeMillis;
            return el;
        }

        /// <summary>
        /// Does not move the offset, so repeated calls measure from the same start.
        /// </summary>
        public double TimeMillisStop()
        {
            return TimeMillisElapsed;
        }

        /// <summary>
        /// Sets 57600 baud and marks the port as having no command/return queue support.
        /// </summary>
        public ComMunduino()
        {
            IsAuxSerialEnabled = false;
            SerBaudrate = 57600;
            _hasCmdRetSupport = false;
        }

        #region convenience_wrappers
        private const string sExcPayloadCount = "maximum payload size exceeded";
        private const string sExcError = "Error received: ";
        private const string sExcSendCmd = "Send command error: ";
        private const string sExcSerBuffLim = "Buffer limit of serial interface exceeded";
        private const string sExcReset = "Error on Munduino reset";
        private const string sExcForceDig = "Error on Munduino ForceDigit";

        /// <summary>
        /// Resets the board before every transfer and accepts only the five read and write
        /// commands. Soft-I2C commands first enable the aux bus if IsAuxSerialEnabled is false; a
        /// failed enable still lets the command be sent, but the result is false.
        /// </summary>
        private bool RW_ASCII(string payload, out string answer, Command cmd)
        {
            answer = "";
            bool ret = true;
            if (!Reset()) //set devices sync and wait for new comm
                return false;
            bool digitalInterface = false;
            switch (cmd)
            {
                case Command.Read_SoftI2C:
                case Command.Write_SoftI2C:
                case Command.ReadS_SoftI2C:
                case Command.Read:
                case Command.Write:
                    digitalInterface = cmd != Command.Read && cmd != Command.Write;
                    if (digitalInterface && !IsAuxSerialEnabled)
                        ret &= EnableAuxSerial();
                    ret &= SendCommand(cmd, payload, out answer);
                    if (!ret)
                        PublishMessage(MsgType.Error, sExcError + "cmd:" + cmd + " payload:" + payload + " answer:" + answer);
                    break;
                default:
                    PublishMessage(MsgType.Error, "Command not supported in this context:" + cmd);
                    return false;
            }
            return ret;
        }

        /// <summary>
        /// The register byte is 0 and length-1 zero bytes follow, so the number of hex pairs after
        /// the slave address equals length.
        /// </summary>
        private string GeneratePayload(byte sl_addr, ushort length, byte payload_chars = 3)
        {
            var data = new byte[length - 1];
            return GeneratePayload(sl_addr,0,data,payload_chars);
        }

        private string GeneratePayload(byte sl_addr, byte reg_addr, ushort length,  byte payload_chars = 3)
        {
            var data = new byte[length]; 
            return GeneratePayload(sl_addr, reg_addr, data, payload_chars);
        }


        /// <summary>
        /// Writes the slave address, register address and data as hex pairs, then prepends the
        /// total length, including the length field, in payload_chars hex digits. For slave 0x50,
        /// register 0x10, data AB and three digits, 5010AB is 6 characters, the total is 9, and the
        /// result is 0095010AB. Throws when the body exceeds 1024 minus payload_chars characters.
        /// </summary>
        private string GeneratePayload(byte sl_addr, byte reg_addr, byte[] data, byte payload_chars = 3)
        {
            var payload = sl_addr.ToString("X2");
            payload += reg_addr.ToString("X2");
            foreach (var b in data)
            {
                payload += b.ToString("X2"); //attention: if write, alocate data length in advance and use for(int i = 0 instead of foreach
            }
            if (payload.Length > 1024 - payload_chars)
                throw new Exception(sExcPayloadCount);
            short length = (short)(payload.Length + payload_chars);
            payload = length.ToString("X" + payload_chars.ToString("D1")) + payload; //total length
            return payload;
        }

        /// <summary>
        /// Buffers are discarded before the reset is sent. Reporting is set back to true
        /// afterwards, not to its earlier value.
        /// </summary>
        private bool Reset(bool noErrorReporting = false)
        {
            ComErrorReporting = !noErrorReporting;
            string answer;
            var ret = SendCommand(Command.Reset, null, out answer,true);
            ComErrorReporting = true;
            return ret;
        }


        /// <summary>
        /// Writes the payload followed by the command character, flushes, then reads up to that
        /// character plus 'x'; GetAna with pin 3 sends 03p and reads up to px. A reply containing
        /// '@' is cut before the '@' and returns false. A failed write returns false with an empty
        /// answer, and a null read returns false with a null answer.
        /// </summary>
        private bool SendCommand(Command cmd, string payload, out string answer, bool discardBuffers = false)
        {
            var commStr = ((char)cmd).ToString() ?? "";
            if (payload == null)
                payload = "";
            if (discardBuffers)
            {
                DiscardInBuffer();
                DiscardOutBuffer();
            }
            var cmdStr = payload + commStr;
            PublishMessage(MsgType.Verbose, "SendCommand:"+cmdStr);
            if (!Write(cmdStr))
            {
                answer = "";
                return false;
            }
            FlushWriteQueue();
            commStr += 'x';
            answer = ReadTo(commStr);
            if (answer == null)
                return false;
            PublishMessage(MsgType.Verbose, "SendCommand:received:"+answer+commStr);
            int beginCommAnsw = answer.IndexOf('@');
            if (beginCommAnsw == -1) return true;
            PublishMessage(MsgType.Error, sExcError + "send:" + cmdStr + " answer:" + answer);
            answer = answer.Substring(0,beginCommAnsw);
            return false;
        }
        #endregion convenience_wrappers
    }
}
