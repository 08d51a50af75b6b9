/*
 * Drives a serial controller that speaks the DC590 text protocol: byte-level register reads and
 * writes, pin control, delays and ID queries are turned into ASCII command strings, and the
 * line-feed-terminated ASCII replies are parsed back. Most requests end in RequestLineFeed ('Z'),
 * and the reply line is then collected with ReadTo(DC590NewLine). Register reads and writes are
 * split into bursts of at most MaxBurstLength bytes and framed as SPI or as I2C with SlAddr,
 * depending on DeviceSerial. When no mode is set, DeviceSerial is set on first use through
 * EnableDeviceSerial(DefaultSerMode). Write-and-read transfers are split into Cmd_WriteAndRead,
 * which queues a record and sends the command, and Ret_WriteAndRead, which dequeues records in
 * FIFO order and decodes the reply, so each Cmd call must be paired with one later Ret call.
 */
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Linq.Enumerable;



namespace OBDEREN.ComInterfaces
{
    public class ComDC590 : VCPBase
    {
        /// <summary>
        /// Every ReadTo call that collects a reply stops at this single line-feed character, which
        /// pairs with the 'Z' appended to requests.
        /// </summary>
        private static readonly string DC590NewLine = new string(new[] { '\n' });

        /// <summary>
        /// Maps each serial mode to its mode-switch command. EnableDeviceSerial rejects None before
        /// the lookup, and a mode with no entry here would make the indexer throw
        /// KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<SerMode, string> _serModeDictionary = new Dictionary<SerMode, string>
            {
                {SerMode.I2C, DC590Commands.GoI2C},
                {SerMode.SPI, DC590Commands.GoSPI},
                {SerMode.SoftI2C, DC590Commands.GoAuxI2C},
                {SerMode.None, "XX"},
            };



        /// <summary>
        /// Holds commands sent by Cmd_WriteAndRead whose replies have not been read yet.
        /// Ret_WriteAndRead matches replies to commands purely by queue order. The 10 is only an
        /// initial capacity and the queue grows past it.
        /// </summary>
        private readonly Queue<CmdRetReadWrite> _cmdQueue = new Queue<CmdRetReadWrite>(10);

        /// <summary>
        /// Record of one write-and-read: Payload and Length describe the bytes sent, Command is the
        /// exact ASCII string written, and CmdOk (from TaggedObject) records whether Write
        /// succeeded.
        /// </summary>
        public class CmdRetReadWrite : TaggedObject
        {
            public byte[] Payload;
            public int Length;
            public object IntTag;
            public String Command = String.Empty;
        }

        /// <summary>
        /// Exposed through LastEnqueuedTag and LastDequeuedTag; both stay null until the first
        /// Cmd_WriteAndRead or Ret_WriteAndRead call.
        /// </summary>
        private CmdRetReadWrite _lastEnqueued = null;
        private CmdRetReadWrite _lastDequeued = null;

        /// <summary>
        /// Sets the defaults: 115200 baud, board ID checking on, command/return split support on,
        /// and bursts of at most 48 bytes for ReadBytes and WriteBytes.
        /// </summary>
        public ComDC590()
        {
            SerBaudrate = 115200;
            CheckBoardID = true;
            _hasCmdRetSupport = true;
            MaxBurstLength = 48;
        }

        /// <summary>
        /// Command characters of the controller protocol. Several strings below spell commands from
        /// literals instead, such as "sS", "p", 'K', 'k' and 'j'.
        /// </summary>
        public struct DC590Commands
        {
            public const char Delay = 'D';

            public const char RxByteI2CACK = 'Q';

            public const char RxByte = 'R';

            public const char BeginRecordingLoop = 't';

            public const char StopRecordingLoop = 'u';

            public const char EchoLoop = 'v';

            public const char RunLoop = 'w';

            public const char TxByte = 'S';

            public const char TxRxByteSPI = 'T';

            public const char CsHigh = 'X';

            public const char CsLow = 'x';

            public const char GpoHigh = 'G';

            public const char GpoLow = 'g';

            public const char Ping = 'P';

            public const char RequestLineFeed = 'Z';

            public const char RdDCInfo = 'I';

            public const char RdControllerInfo = 'i';

            public const string GoSPI = "MS";

            public const string GoI2C = "MI";

            public const string GoAuxI2C = "MX";
        }

        public bool SetPin(byte pin, bool set)
        {
            return BangPin(pin, set, 'K');
        }

        public bool SetPinOutputEnable(byte pin, bool set)
        {
            return BangPin(pin, set, 'j');
        }

        /// <summary>
        /// Builds command char, '1' or '0', the pin index (pin - 2) and 'Z'. For example, pin 4
        /// with set true and 'K' gives "K12Z". The result reflects only Write; a non-empty reply
        /// line is logged as a warning but does not make the call fail.
        /// </summary>
        private bool BangPin(byte pin, bool set, char command)
        {
            // Pins failing the IsBetweenII(2, 7) check are rejected before anything is written.
            if (!pin.IsBetweenII((byte)2, (byte)7))
            {
                PublishMessage(MsgType.Error, "BangPin: Only Arduino / Linduino pins 2 to 7 can be controlled");
                return false;
            }
            // Only 'K' and 'j' pass this guard, which are the two characters SetPin and
            // SetPinOutputEnable supply.
            if (!(command == 'K' || command == 'j'))
            {
                PublishMessage(MsgType.Error, "BangPin: command {0} not supported in this context", command);
                return false;
            }
            var success = true;
            var bang = String.Format("{0}{1}{2}{3}", command, set ? '1' : '0', (byte)(pin - 2), DC590Commands.RequestLineFeed);
            success &= Write(bang);
            // The reply is read even if Write failed; an empty line counts as the normal
            // acknowledgement.
            var ack = ReadTo(DC590NewLine);
            if (ack.Length > 0)
            {
                // The length is taken before NULs are replaced by the two visible characters "\0",
                // so the warning reports the raw length.
                var errorLength = ack.Length;
                ack = ack.Replace("\0", "\\0");
                PublishMessage(MsgType.Warning, "Received unexpected string of length {0} ({1})", errorLength, ack);
            }
            return success;
        }

        /// <summary>
        /// Sends 'k', the pin index (pin - 2) and 'Z'; for example, pin 7 sends "k5Z". Only a reply
        /// line of exactly "1" or "0" returns true. Any other reply, including an empty one,
        /// returns false with pinLevel left false.
        /// </summary>
        public bool GetPin(byte pin, out bool pinLevel)
        {
            pinLevel = false;
            if(!pin.IsBetweenII((byte)2, (byte)7))
            {
                PublishMessage(MsgType.Error, "BangPin: Only Arduino / Linduino pins 2 to 7 can be controlled");
                return false;
            }
            var bang = String.Format("{0}{1}{2}", 'k',  (byte)(pin - 2), DC590Commands.RequestLineFeed);
            if(!Write(bang)) return false;
            var ack = ReadTo(DC590NewLine);
            switch(ack)
            {
                    case "1":    
                        pinLevel = true;     
                        return true;
                    case "0":
                        return true;
            }
            return false;
        }

        /// <summary>
        /// Collapses a failed read into false, so a low pin and a failure are told apart only by
        /// the published error.
        /// </summary>
        public bool GetPinLevel(byte pin)
        {
            bool isHigh;
            if (GetPin(pin, out isHigh)) return isHigh;
            PublishMessage(MsgType.Error, "GetPinLevel: Something went wrong!");
            return false;
        }

        public String[] GetIDString()
        {
            return GetIDString(true);
        }

        /// <summary>
        /// Records a loop of five chip-select-low, send FF, chip-select-high sequences on the
        /// controller, then asks for it to be echoed. Success needs Write to succeed and the echoed
        /// line to appear inside the sent string (String.Contains, which is also true for an empty
        /// reply).
        /// </summary>
        public bool UpdateWakeupRecording()
        {
            if (!IsOpen) return false;
            const char stopRecordingLoop = 'u';
            // endlessly points to beginning of the updated recording loop
            var loopVal = String.Concat(Enumerable.Repeat(string.Concat(CsLowCmd, DC590Commands.TxByte, "FF", CsHighCmd), 5));
            // Order is begin recording ('t'), the loop body, stop ('u'), echo ('v') and 'Z', so
            // the echo reply ends in the line feed that ReadTo waits for.
            var record = string.Concat(DC590Commands.BeginRecordingLoop, loopVal, stopRecordingLoop, DC590Commands.EchoLoop, DC590Commands.RequestLineFeed);
            var success = Write(record);
            var ret = ReadTo(DC590NewLine);
            if (success && record.Contains(ret))
            {
                PublishMessage(MsgType.Warning, "Command {0} recorded", ret);
                return true;
            }
            PublishMessage(MsgType.Error, "Failed to record command {0}!", ret);
            return false;
        }

        /// <summary>
        /// Sends the mode-switch command plus 'Z' and reads its acknowledgement before re-recording
        /// the wakeup loop, so that line is not taken as the echo. DeviceSerial changes only if
        /// both the write and the recording succeed. A non-empty acknowledgement only produces a
        /// warning.
        /// </summary>
        public override bool EnableDeviceSerial(SerMode mode)
        {
            if (mode == SerMode.None)
            {
                PublishMessage(MsgType.Error, "Mode {0} can't be set!", mode);
                return false;
            }
            var success = true;
            success &= Write(_serModeDictionary[mode] + DC590Commands.RequestLineFeed);
            var ack = ReadTo(DC590NewLine);
            success &= UpdateWakeupRecording();
            if (ack.Length > 0)
            {
                var errorLength = ack.Length;
                ack = ack.Replace("\0", "\\0");
                PublishMessage(MsgType.Warning, "Received unexpected string of length {0} ({1})", errorLength, ack);
            }
            if (success) DeviceSerial = mode;
            return success;
        }

        /// <summary>
        /// Performs one read burst and returns an array of 2 * length characters, two hex
        /// characters per byte, or an empty array on failure. If no mode is set, it first tries
        /// DefaultSerMode; the second DeviceSerial test reads the value again after that attempt.
        /// </summary>
        private byte[] ReadASCIIBytes(byte addr, ushort length)
        {
            var success = true;
            if (DeviceSerial == ComBase.SerMode.None && !EnableDeviceSerial(DefaultSerMode) && DeviceSerial == ComBase.SerMode.None)
            {
                PublishMessage(MsgType.Error, "ComMode not set!");
                return new byte[0];
            }

            if (length == 0)
            {
                PublishMessage(MsgType.Error, "RdNullException();");
                return new byte[0];
            }

            const char rdAck = DC590Commands.RxByteI2CACK;
            const char rdWr = DC590Commands.RxByte;
            // Produces length - 1 acknowledged-read characters (plain 'R' for SPI), then one final
            // 'R'. For example, I2C with length 3 gives "QQR", SPI with length 3 gives "RRR", and
            // length 1 gives "R".
            var loop = length > 1 ? new string(DeviceSerial == SerMode.SPI ? rdWr : rdAck, length - 1) + rdWr : rdWr.ToString();

            string stream;
            if (DeviceSerial == SerMode.SPI)
            {
                // For addr 0x10 and length 2 this gives "xS01S10RRX", followed by 'Z' below.
                stream = "xS01S" + addr.ToString("X2") + loop + "X";
            }
            else
            {
                // readAddr is SlAddr shifted left with bit 0 clear and is sent first with the
                // register address; writeAddr sets bit 0 and follows the repeated start before the
                // reads. For SlAddr 0x48, addr 0x05 and length 2 the stream is "sS90S05sS91QRp".
                var readAddr = (byte)(SlAddr << 1);
                var writeAddr = (byte)(readAddr | 1);
                stream = "sS" + readAddr.ToString("X2") + "S" + addr.ToString("X2") + "sS" + writeAddr.ToString("X2") + loop + "p";
            }
            stream += DC590Commands.RequestLineFeed;

            success &= Write(stream);

            if (!success)
            {
                PublishMessage(MsgType.Error, "ReadASCIIBytes failed!");
                return new byte[0];
            }

            // A reply whose length differs from 2 * length only produces a warning; the loop below
            // decides whether the data is used.
            var ret = ReadTo(DC590NewLine);
            var ascii = new byte[length * 2];
            if (ascii.Length != ret.Length)
            {
                PublishMessage(MsgType.Warning, "Received more characters than expected. Got:{0}, expected:{1}", ret.Length, ascii.Length);
            }
            // 'N' or 'X' anywhere aborts with an empty array. NUL characters are skipped with a
            // warning and do not advance c. Other characters are stored in order, and more than 2
            // * length of them aborts. A shorter reply leaves trailing zero bytes in ascii.
            var c = 0;
            foreach (var x in ret)
            {
                const char noResponse = 'N';
                switch (x)
                {
                    // if address or data is not acknowledged by the slave device an "N" is returned
                    case noResponse:
                        PublishMessage(MsgType.Error, "No acknowledge (NAK) received, wrong device address?");
                        return new byte[0];
                    case 'X':
                        PublishMessage(MsgType.Error, "No daughter board connected!");
                        return new byte[0];
                    case '\0':
                        PublishMessage(MsgType.Warning, "Unexpected end of string!");
                        break;
                    default:
                        if (c >= ascii.Length)
                        {
                            PublishMessage(MsgType.Error, "Too many characters, can't proceed!");
                            return new byte[0];
                        }
                        ascii[c] = (byte)x;
                        c++;
                        break;
                }
            }
            return ascii;
        }

        /// <summary>
        /// Returns 'D' followed by millis as four uppercase hex digits when millis passes
        /// IsBetweenII(0, 255), for example 100 giving "D0064"; otherwise it returns null.
        /// </summary>
        private string GetDelayCommand(int millis)
        {
            if (millis.IsBetweenII(0, 255))
            {
                return String.Format("{0}{1:X4}", DC590Commands.Delay, millis);
            }
            return null;
        }

        /// <summary>
        /// Requires BufferedWrite, otherwise it throws. Seconds are converted to milliseconds by
        /// truncation, so 0.1 becomes 100 and writes "D0064". No 'Z' is appended and nothing is
        /// read back here. An out-of-range value throws instead of writing.
        /// </summary>
        public override void TSleep(double sec)
        {
            if (!BufferedWrite)
            {
                throw new Exception("TSleep: BufferedWrite must be true!!!!");
            }
            var millis = (int)(sec * 1000);

            var command = GetDelayCommand(millis);
            if (!String.IsNullOrWhiteSpace(command))
            {
                Write(command);
            }
            else
            {
                throw new Exception(string.Format("TSleep: Delay too long...{0} ms <> 0..255", millis));
            }
        }

        /// <summary>
        /// Reads length bytes in bursts of at most MaxBurstLength, moving addr forward by the bytes
        /// each burst decoded. For length 100 with the default 48, the bursts are 48, 48 and 4
        /// bytes. Any empty or odd-length burst result, or a conversion exception, makes the whole
        /// call return an empty array. Length 0 also returns an empty array, because the single
        /// pass asks ReadASCIIBytes for 0 bytes.
        /// </summary>
        public override byte[] ReadBytes(byte addr, ushort length)
        {
            var recvBytes = new byte[length];
            var intByteArray = new byte[2];
            var nBytesLeft = (int)length;
            uint recvIdx = 0;

            try
            {
                do
                {
                    var ascii = ReadASCIIBytes(addr, (ushort)Math.Min(MaxBurstLength, nBytesLeft));
                    var converted = ascii.Length / 2;
                    if (ascii.Length == 0 || ascii.Length != converted * 2)
                    {
                        return new byte[0];
                    }
                    // addr is a byte, so the increment wraps around past 0xFF.
                    addr += (byte)converted;
                    nBytesLeft -= converted;

                    for (var i = 0; i < ascii.Length; i++)
                    {
                        // Even indices fill the first character of the pair and odd indices the
                        // second; each completed pair is parsed as base-16, so "A5" becomes 0xA5.
                        var mod2 = i % 2;
                        intByteArray[mod2] = ascii[i];
                        if (mod2 == 0) continue;
                        recvBytes[recvIdx] = Convert.ToByte(Encoding.GetString(intByteArray), 16);
                        recvIdx++;
                    }
                }
                while (nBytesLeft > 0);
            }
            catch (Exception e)
            {
                PublishMessage(MsgType.Error, "Couldn't convert ASCII string: " + e.Message);
                return new byte[0];
            }

            return recvBytes;
        }

        /// <summary>
        /// Writes data in bursts of at most MaxBurstLength bytes. Each burst is framed separately:
        /// a begin marker and address byte, 'S' plus the register address, 'S' plus two hex digits
        /// per data byte, and an end marker. Only the last burst gets 'Z', so a single reply line
        /// is read after all bursts are sent. For I2C with SlAddr 0x48, addr 0x10 and data {0xAB},
        /// the request is "sS90S10SABpZ".
        /// </summary>
        public override bool WriteBytes(byte addr, byte[] data)
        {
            if (DeviceSerial == SerMode.None && !EnableDeviceSerial(DefaultSerMode) && DeviceSerial == SerMode.None)
            {
                PublishMessage(MsgType.Error, "ComMode not set!");
                return false;
            }

            if (data.Length == 0)
            {
                PublishMessage(MsgType.Error, "WrNullException();");
                return false;
            }
            // For SPI the address byte is always 00, giving the prefix "xS00".
            var readAddr = (byte)((DeviceSerial == SerMode.SPI ? 0 : SlAddr) << 1);
            var idx = 0;
            var nBytesLeft = data.Length;
            var autoStop = true;
            do
            {
                var stream = string.Empty;
                var bs = Math.Min(MaxBurstLength, nBytesLeft);
                for (var j = 0; j < bs; j++)
                {
                    stream += 'S' + data[idx].ToString("X2");
                    idx++;
                }

                string beginTransmissionCmd = (DeviceSerial == SerMode.SPI ? "xS" : "sS") + readAddr.ToString("X2");

                string finishTransmissionCmd = (DeviceSerial == SerMode.SPI ? "X" : "p");

                var request = beginTransmissionCmd + 'S' + addr.ToString("X2") + stream + finishTransmissionCmd;
                nBytesLeft -= bs;
                // Advances the register address by the burst size so the next burst continues
                // where this one stopped; it wraps as a byte.
                addr += (byte)bs;
                if (nBytesLeft == 0)
                {
                    request += "Z";
                    autoStop = false;
                }
                if (!Write(request))
                {
                    return false;
                }
                // Each burst is flushed before the next one is built, so bursts go out one at a
                // time rather than as one combined request.
                FlushWriteQueue();
            }
            while (autoStop);

            // Only 'N' and 'X' in the reply count as failure; any other content, including an
            // empty line, is treated as success.
            var ret = ReadTo(DC590NewLine);
            if (ret == null)
            {
                PublishMessage(MsgType.Error, "null received!");
                return false;
            }
            foreach (var x in ret)
            {
                const char noResponse = 'N';
                switch (x)
                {
                    // if address or data is not acknowledged by the slave device an "N" is returned
                    case noResponse:
                        PublishMessage(MsgType.Error, "No acknowledge (NAK) received, wrong device address?");
                        return false;
                    case 'X':
                        PublishMessage(MsgType.Error, "No daughter board connected!");
                        return false;

                }
            }
            return true;
        }

        public override TaggedObject LastDequeuedTag
        {
            get
            {
                return _lastDequeued;
            }
        }

        public override TaggedObject LastEnqueuedTag
        {
            get { return _lastEnqueued;  }
        }

        /// <summary>
        /// With CsLine 0 these use the chip-select commands 'X' and 'x'; any other CsLine uses the
        /// general-purpose output commands 'G' and 'g'.
        /// </summary>
        public char CsHighCmd { get { return CsLine != 0 ? DC590Commands.GpoHigh : DC590Commands.CsHigh; } }

        public char CsLowCmd { get { return CsLine != 0 ? DC590Commands.GpoLow : DC590Commands.CsLow; } }

        /// <summary>
        /// The record is queued before Write is called, so a failed write still leaves an entry for
        /// Ret_WriteAndRead to consume. When the port is closed, nothing is queued and a record
        /// with CmdOk false is returned.
        /// </summary>
        public override TaggedObject Cmd_WriteAndRead(Byte[] data)
        {
            if (!IsOpen) return new CmdRetReadWrite { CmdOk = false };
            var cmd = new CmdRetReadWrite { Payload = data, Length = data.Length };

            _cmdQueue.Enqueue(cmd);
            _lastEnqueued = cmd;

            // WakeupBurstCount from 1 to 255 prepends that many 'w' characters, 0 prepends one
            // 'w', and any other value adds no prefix. Both prefix cases need BufferedWrite. For
            // example, a count of 3 with CsLine 0 and data {0x12, 0x34} gives "wwwxT12T34XZ".
            if (WakeupBurstCount > 0 && WakeupBurstCount < 256)
            {
                if (!BufferedWrite)
                {
                    throw new Exception("CSWakeupPulseWidth/TSleep: BufferedWrite must be true!!!!");
                }
                cmd.Command = new String(DC590Commands.RunLoop, WakeupBurstCount);
            }
            else if (WakeupBurstCount == 0)
            {
                if (!BufferedWrite)
                {
                    throw new Exception("CSWakeupPulseWidth/TSleep: BufferedWrite must be true!!!!");
                }
                cmd.Command = DC590Commands.RunLoop.ToString();
            }
            
            cmd.Command += CsLowCmd.ToString();
            for (var i = 0; i < data.Length; i++)
            {
                cmd.Command += DC590Commands.TxRxByteSPI + data[i].ToString("X2");
            }
            cmd.Command += CsHighCmd.ToString();
            cmd.Command += DC590Commands.RequestLineFeed;

            cmd.CmdOk = Write(cmd.Command);

            return cmd;
        }

        /// <summary>
        /// Takes the oldest queued record, so it must follow a Cmd_WriteAndRead call; Queue.Dequeue
        /// throws InvalidOperationException when the queue is empty. A failed earlier write is only
        /// logged, and the reply is still read.
        /// </summary>
        public override Byte[] Ret_WriteAndRead()
        {
            if (!IsOpen) return new Byte[0];

            var cmd = _cmdQueue.Dequeue();

            _lastDequeued = cmd;

            if (!cmd.CmdOk)
            {
                PublishMessage(MsgType.Error, "Ret_WriteAndRead: prev. write command failed!");
            }
            var numBytes = cmd.Length;

            var ret = ReadTo(DC590NewLine);

            // Two hex characters are expected per byte sent. If the length differs and the line
            // starts with 'P', everything up to and including the last 'P' is dropped. For
            // example, "PP1234" for 2 bytes becomes "1234".
            if (!(numBytes*2 == ret.Length))
            {
                if (ret.Length > 0 && ret[0] == 'P')
                {
                    // skip response from last Ping
                    var lastP = ret.LastIndexOf('P');
                    ret = ret.Substring(lastP+1);
                }

                if (!(numBytes * 2 == ret.Length))
                {
                    PublishMessage(MsgType.Warning, "Received more characters than expected. Got:{0}, expected:{1}", ret.Length, (numBytes * 2));
                }
            }

            const char noResponse = 'N';
            // 'N' or 'X' aborts with an empty array. NUL only warns and stays in the string passed
            // to HexToByteArray.
            foreach (char chr in ret)
            {
                switch (chr)
                {
                    // if address or data is not acknowledged by the slave device an "N" is returned
                    case noResponse:
                        PublishMessage(MsgType.Error, "No acknowledge (NAK) received, wrong device address?");
                        return new Byte[0];
                    case 'X':
                        PublishMessage(MsgType.Error, "No daughter board connected!");
                        return new Byte[0];
                    case '\0':
                        PublishMessage(MsgType.Warning, "Unexpected end of string!");
                        break;
                }
            }
            return ret.HexToByteArray();
        }

        /// <summary>
        /// Runs the two halves back to back. If the port is closed, Ret_WriteAndRead returns an
        /// empty array without dequeuing, matching the record Cmd_WriteAndRead did not queue.
        /// </summary>
        public override byte[] WriteAndRead(byte[] data)
        {
            Cmd_WriteAndRead(data);
            return Ret_WriteAndRead();
        }

        /// <summary>
        /// Writes a fixed command string, decodes each pair of reply characters as hex, and keeps
        /// the last pair in aa. The result is aa shifted right by one, and a warning is published
        /// if bit 0 was set. For example, reply "90" returns 0x48. Failures return 255. With an
        /// empty reply, aa stays 0xFF, so the warning is published and 0x7F is returned.
        /// </summary>
        protected override byte GetAlertResponseAddress()
        {
            var aa = (byte)0xFF;
            var success = true;
            if (DeviceSerial == ComBase.SerMode.None && !EnableDeviceSerial(DefaultSerMode) && DeviceSerial == ComBase.SerMode.None)
            {
                PublishMessage(MsgType.Error, "ComMode not set!");
                return 255;
            }
            success &= Write("sS19RpZ"); // S, addr, (A), P, S, (A), D, (N)
            if (!success)
            {
                PublishMessage(MsgType.Error, "GetAlertResponseAddress failed!");
                return 255;
            }
            var ret = ReadTo(DC590NewLine);
            var ascii = new byte[2];
            for (var i = 0; i < ret.Length; i++)
            {
                var c = ret[i];
                // if address or data is not acknowledged by the slave device an "N" is returned
                if (c == 'N')
                {
                    PublishMessage(MsgType.Error, "GetAlertResponseAddress: No acknowledge (NAK) received, no alert?");
                    return 255;
                }
                if (c == 'X')
                {
                    PublishMessage(MsgType.Error, "GetAlertResponseAddress: No daughter board connected!");
                    return 255;
                }
                var mod2 = i % 2;
                ascii[mod2] = (byte)c;
                if (mod2 == 0) continue;
                aa = Convert.ToByte(Encoding.GetString(ascii), 16);
            }
            if ((aa&1) == 1) PublishMessage(MsgType.Warning, "GetAlertResponseAddress: Got read address response, expect write address!");
            return (byte)(aa >> 1);
        }

        /// <summary>
        /// Clears both buffers so stale data does not mix into the reply. It then sends 'i' without
        /// 'Z', flushes, waits through Sleep(30, true), reads one line with ReadLine and splits it
        /// on commas. A failed write or a null line gives an empty array.
        /// </summary>
        public String[] GetIDString(bool bConChk)
        {
            DiscardInBuffer();
            DiscardOutBuffer();
            const char command = DC590Commands.RdControllerInfo;
            if (!Write(command.ToString()))
            {
                return new string[0];
            }
            FlushWriteQueue();

            Sleep(30, true);
            var responseString = ReadLine();
            if (responseString == null)
            {
                PublishMessage(MsgType.Error, "Failed to get DC590 ID string");
                return new string[0];
            }
            PublishMessage(MsgType.Info, "i-command answer: " + responseString);
            return responseString.Split(new[] { ',' });
        }

        public String[] GetBoardIDString()
        {
            return GetBoardIDString(true);
        }

        /// <summary>
        /// Same sequence as GetIDString but with 'I'. LastBoardIDString is replaced when it is
        /// null, has a different length or differs in any element, so afterwards it holds the same
        /// values as the returned array.
        /// </summary>
        public String[] GetBoardIDString(bool bConChk)
        {
            DiscardInBuffer();
            DiscardOutBuffer();
            const char command = DC590Commands.RdDCInfo;
            if (!Write(command.ToString()))
            {
                return new string[0];
            }
            FlushWriteQueue();
            Sleep(30, true);
            var responseString = ReadLine();
            if (responseString == null)
            {
                PublishMessage(MsgType.Error, "Failed to get Demo Board ID string");
                return new string[0];
            }
            PublishMessage(MsgType.Info, "I-command answer: " + responseString);
            var responseSplit = responseString.Split(new[] { ',' });
            if (responseSplit?.Length > 0)
            {
                if(LastBoardIDString == null)
                {
                    LastBoardIDString = responseSplit;
                }
                else if (LastBoardIDString.Length != responseSplit.Length)
                {
                    LastBoardIDString = responseSplit;
                }
                else if (LastBoardIDString.Zip(responseSplit, (first, second) => first != second).Any(a => a))
                {
                    LastBoardIDString = responseSplit;
                }
            }
            return responseSplit;
        }

        /// <summary>
        /// The greeting line is read first with error messages blocked, because it may not arrive.
        /// The chip-select and output lines are then driven high and an empty reply is required.
        /// The controller ID must have at least six elements, with "DC" at index 4 and "DC590" at
        /// index 5. Finally, if CheckBoardID is set, the board ID must match one of the
        /// BoardIDString entries.
        /// </summary>
        protected override bool IdentifyDevice()
        {
            PublishMessage(MsgType.Info, "Try to get Hello string from DC590");
            BlockAllErrorMsg = true;
            var hello = ReadTo("\n");

            BlockAllErrorMsg = false;
            Write(DC590Commands.CsHigh.ToString() + DC590Commands.GpoHigh + DC590Commands.RequestLineFeed);

            // the first command may produce an error response from the previous session?
            if (ReadTo(DC590NewLine).Length != 0)
            {
                PublishMessage(MsgType.Error, "failed to de-asserted CS lines");
                return false;
            }
            PublishMessage(MsgType.Info, "de-asserted CS lines");

            if (hello != null && hello.Contains("hello"))
            {
                PublishMessage(MsgType.Info, "Got Hello string");
            }
            else
            {
                PublishMessage(MsgType.Warning, "No Hello string received (this is normal if this wasn't the first connection to DC590)");
            }

            var controllerId = GetIDString(false);
            if (controllerId.Length <= 5)
            {
                PublishMessage(MsgType.Error, "Unexpected length of DC590 ID string, got:{0}, expected:{1}", controllerId.Length, (6));
                return false;
            }
            if (controllerId[5] != "DC590" || controllerId[4] != "DC")
            {
                PublishMessage(MsgType.Error, "Unexpected elements within DC590 ID string, got:{0}, expected:{1}, got:{2}, expected:{3}", 
                    controllerId[5], "DC590", controllerId[4], "DC");
                return false;
            }
            if (!CheckBoardID)
            {
                PublishMessage(MsgType.Warning, "Skip check of Demo Board ID string");
            }
            else
            { 
                var idBoard = GetBoardIDString(false);

                var matchFound = false;
                // find id strings with matching size
                foreach (string[] idString in BoardIDString.Where(s => s.Length == idBoard.Length))
                {
                    matchFound = true;
                    for (var i = 0; i < idBoard.Length; i++)
                    {
                        if (idString[i] != null)
                        {
                            if (BoardIDStringExactMatch == null || BoardIDStringExactMatch[i])
                            {
                                if (idString[i] != idBoard[i])
                                {
                                    PublishMessage(MsgType.Warning, "Unexpected element within Demo Board ID string, got:{0}, expected:{1} at position:{2}", 
                                        idBoard[i], idString[i], i);
                                    matchFound = false;
                                    break;
                                }
                            }
                            else if (!idBoard[i].Contains(idString[i]))
                            {
                                PublishMessage(MsgType.Warning, "Missing string within element of Demo Board ID string, got:{0}, expected:{1} at position:{2}", 
                                    idBoard[i], idString[i], i);
                                matchFound = false;
                                break;
                            }
                        }
                    }
                    if(matchFound)
                    {
                        break;
                    }
                }
                if (!matchFound)
                {
                    PublishMessage(MsgType.Error, "Did not find expected demoboard ID string (got: {0}, expected: {1}", idBoard.EnumerableToString(), BoardIDString.EnumerableToString());
                    return false;
                }
            }
            return true;
        }
    }
}
