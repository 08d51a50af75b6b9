/*
 * Drives a serial-attached bridge that relays reads, writes and ADC commands to a device over SPI,
 * using a small binary request/echo protocol. Each request starts with a header byte whose upper
 * four bits hold a Command code and whose lower four bits hold the top bits of a payload length,
 * followed by the length's low byte, an optional address and the payload. The bridge replies by
 * echoing the command byte, and any data then follows. Cmd_WriteAndRead and Ret_WriteAndRead split
 * a raw transfer in two and share a FIFO queue, so each Ret call must follow its own Cmd call in
 * order. Device identification echoes a fixed ten-byte pattern and compares the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.ComInterfaces
{
    public class ComMunduinoBinIF : VCPBase
    {
        // buffer size of munduino + a little
        public const int MunBinIf2949BufferSize = 1024;

        /// <summary>
        /// Records one queued raw transfer. Ret_WriteAndRead uses Command to check the reply's echo
        /// and Payload.Length to decide how many reply bytes to read.
        /// </summary>
        public class CmdRetReadWrite : TaggedObject
        {
            public Command Command;
            public byte[] Payload;
            public int Length;
            public object IntTag;

        }

        /// <summary>
        /// The high nibble selects the command. The low nibble carries either length bits in
        /// requests or argument flags in replies, which is why the mask values and flag bits share
        /// one enum.
        /// </summary>
        [Flags]
        public enum Command : byte
        {
            CmdRawReadWrite = 0b0000_0000,  // raw r/w

            CmdWrite = 0b0001_0000,  // sw w
            CmdRead = 0b0010_0000,  // sw r
            CmdWkup = 0b0011_0000,  // wakeup

            CmdEnPec = 0b0100_0000,  // enable pec
            CmdSpiCfg = 0b0101_0000,  // enable spi

            CmdEcho = 0b1110_0000,  // echo
            CmdError = 0b1111_0000,  // error

            MaskCmd = 0b1111_0000,
            MaskCmdArg = 0b0000_1111,
            /// <summary>
            /// Tested with HasFlag on a mismatched echo. For example, a reply of 0x21 differs from
            /// CmdRead (0x20) but has this bit set, so a PEC error is also reported.
            /// </summary>
            CmdArgFlagErr = 0b0000_0001,  // command issued with error condition - pec bit checksum error
            CmdArgFlagSpiMsbFirst = 0b0000_0100,


            CmdRdFifo = 0b1010_0000,  // burst read fifo
            CmdAdcv = 0b1001_0000,  // start single adc read and wait cnv complete
            CmdRdFast = 0b1000_0000,  // start single adc rd & return data
        }



        /// <summary>
        /// Pairs each request written by Cmd_WriteAndRead with the matching Ret_WriteAndRead call,
        /// in FIFO order.
        /// </summary>
        private readonly Queue<CmdRetReadWrite> _cmdQueue = new Queue<CmdRetReadWrite>(10);

        public byte[] Echo(byte[] data)
        {
            if (!IsOpen)
                return new byte[0];

            if (data.Length > MunBinIf2949BufferSize)
            {
                PublishMessage(MsgType.Error, "Echo: Length ({0}) can not be > {1}", data.Length, MunBinIf2949BufferSize);
                return null;
            }

            // The header is the echo code ORed with length bits 8 and above, then the length's low
            // byte, then the data. For 10 bytes this gives 0xE0, 0x0A.
            var buffer = new byte[2 + data.Length];
            buffer[0] = (byte)(data.Length >> 8 | (byte)Command.CmdEcho);
            buffer[1] = (byte)data.Length;
            data.CopyTo(buffer, 2);

            Write(buffer, 0, buffer.Length);

            // The reply must start with the echo code, followed by the same number of bytes that
            // were sent.
            var cmd = (Command)(byte)ReadByte();
            if (cmd != Command.CmdEcho)
            {
                PublishMessage(MsgType.Error, "ReadBytes: Wrong command echo. Expected:{0}, received:{1}",
                    Command.CmdEcho, cmd);
                return null;
            }

            return ReadBlocking(data.Length);
        }

        public override void TSleep(double sec)
        {
            throw new NotSupportedException();
        }

        public override byte[] ReadBytes(byte addr, ushort length)
        {
            if (!IsOpen)
                return new byte[0];

            // The length has 12 bits: four in the header's low nibble and eight in the next byte.
            if (length > 0xfff)
            {
                PublishMessage(MsgType.Error, "ReadBytes: Length can't be > 0x0FFF");
                return null;
            }


            var buffer = new byte[3];
            // For length 0x123 at address 0x12, this gives 0x21, 0x23, 0x12.
            buffer[0] = (byte)((length >> 8) | (byte)Command.CmdRead);
            buffer[1] = (byte)length;
            buffer[2] = addr;

            Write(buffer, 0, 3);

            // Response is whatever the device send over SPI
            var cmd = (Command)(byte)ReadByte();

            // A wrong echo is only reported. The method still goes on to read length bytes and
            // returns them.
            if (cmd != Command.CmdRead)
            {
                PublishMessage(MsgType.Error, "ReadBytes: Wrong command echo. Expected:{0}, received:{1}",
                    Command.CmdRead, cmd);
                if (cmd.HasFlag(Command.CmdArgFlagErr))
                    PublishMessage(MsgType.Error, "ReadBytes: PEC error!");

            }

            var result = ReadBlocking(length);
            if (result.Length != length)
            {
                PublishMessage(MsgType.Error, "ReadBytes: got only {0} bytes", result.Length);
            }
            return result;
        }

        /// <summary>
        /// The bridge streams samples in chunks. Each chunk is a command byte, a big-endian 16-bit
        /// sample count and then two bytes per sample. Chunks are gathered until length samples
        /// arrive, the background worker is cancelled, or a chunk fails its checks.
        /// </summary>
        public short[] ReadFifo(byte addr, ushort length)
        {
            if (!IsOpen)
                return new short[0];

            if (length > 0xfff)
            {
                PublishMessage(MsgType.Error, "ReadFifo: Length can no be > 0x0FFF");
                return null;
            }


            var buffer = new byte[3];
            buffer[0] = (byte)((length >> 8) | (byte)Command.CmdRdFifo);
            buffer[1] = (byte)length;
            buffer[2] = addr;

            Write(buffer, 0, 3);

            var result = new short[length];
            var idx = 0;

            while (idx < length && !BackgrWorker.IsCancellationPending)
            {


                // Response is whatever the device send over SPI
                var cmd = (Command)(byte)ReadByte();
                // The sample count is sent high byte first, so 0x00 0x05 announces 5 samples,
                // which is 10 bytes.
                ushort num = (ushort)ReadByte();
                num = (ushort)((num << 8) | ((ushort)ReadByte()));
                var tempbytes = ReadBlocking(num * 2);
                // Even-indexed bytes are the low halves and odd-indexed bytes are the high halves,
                // so the pair 0x34, 0x12 becomes 0x1234.
                Func<byte, int, bool> evenFilter = (element, i) => i % 2 == 0;
                var temp1 = tempbytes.Where(evenFilter);
                Func<byte, int, bool> oddFilter = (element, i) => i % 2 != 0;
                var temp = tempbytes.Where(oddFilter).Zip(temp1, (msb, lsb) =>
                {
                    short t = (short)(lsb | (msb << 8));
                    return t;
                }).ToArray();

                temp.CopyTo(result, idx);

                bool error = false;

                // If ReadBlocking returned fewer bytes than announced, the loop only advances by
                // the samples actually decoded and then stops.
                if (temp.Length != num)
                {
                    PublishMessage(MsgType.Error, "ReadFifo: Wrong number of samples received. Expected:{0}, received:{1}",
                        num, temp.Length);
                    num = (ushort)temp.Length;
                    error = true;
                }

                idx += num;


                if (cmd != Command.CmdRdFifo)
                {
                    PublishMessage(MsgType.Error, "ReadFifo: Wrong command echo. Expected:{0}, received:{1}",
                        Command.CmdRdFifo, cmd);
                    error = true;

                }

                if (error)
                    break;

            }
            // On a short read, only the samples actually filled in are returned, so the array
            // length tells the caller how many arrived.
            if (idx == length)
                return result;

            PublishMessage(MsgType.Error, "ReadFifo: Could not read all requested samples. Expected:{0}, received:{1}",
                length, idx);
            return result.Take(idx).ToArray();
        }

        /// <summary>
        /// Sends the single-byte ADC start command and succeeds only if the bridge echoes that same
        /// byte back.
        /// </summary>
        public bool SendADCV()
        {
            if (!IsOpen)
                return false;



            var buffer = new byte[1];
            buffer[0] = (byte)(Command.CmdAdcv);

            Write(buffer, 0, buffer.Length);

            // Response is whatever the device send over SPI
            var cmd = (Command)(byte)ReadByte();
            if (cmd == Command.CmdAdcv)
                return true;

            PublishMessage(MsgType.Error, "SendADCV: Wrong command echo. Expected:{0}, received:{1}",
                Command.CmdAdcv, cmd);
            return false;
        }


        /// <summary>
        /// The reply is 10 bytes, read as five little-endian 16-bit values; a short read from
        /// ReadBlocking is reported as an error and null is returned.
        /// </summary>
        public short[] ReadFastSSHT()
        {
            if (!IsOpen)
                return new short[0];

            var buffer = new byte[1];
            buffer[0] = (byte)(Command.CmdRdFast);

            Write(buffer, 0, buffer.Length);

            // Response is whatever the device send over SPI
            var cmd = (Command)(byte)ReadByte();

            // A mismatched echo is only reported. The ten data bytes are still read and decoded.
            if (cmd != Command.CmdRdFast)
            {



                PublishMessage(MsgType.Error, "ReadFastSSHT: Wrong command echo. Expected:{0}, received:{1}",
                    Command.CmdRdFast, cmd);
            }

            var result = ReadBlocking(10);
            if (result.Length < 10)
            {
                PublishMessage(MsgType.Error, "ReadFastSSHT: got only {0} bytes", result.Length);
                return null;
            }

            return new[]
            {
                (short) ((result[0]) | (result[1] << 8)),
                (short) ((result[2]) | (result[3] << 8)),
                (short) ((result[4]) | (result[5] << 8)),
                (short) ((result[6]) | (result[7] << 8)),
                (short) ((result[8]) | (result[9] << 8)),
            };
        }

        /// <summary>
        /// Sends the header, the address and the data. The reply carries no data, so success
        /// depends only on the echo byte.
        /// </summary>
        public override bool WriteBytes(byte addr, byte[] data)
        {
            if (!IsOpen)
                return false;

            if (data.Length > 0xfff)
            {
                PublishMessage(MsgType.Error, "WriteBytes: Length can no be > 0x0FFF");
                return false;
            }


            var buffer = new byte[3 + data.Length];
            buffer[0] = (byte)((data.Length >> 8) | (byte)Command.CmdWrite);
            buffer[1] = (byte)data.Length;
            buffer[2] = addr;
            data.CopyTo(buffer, 3);

            Write(buffer, 0, buffer.Length);

            var cmd = (Command)(byte)ReadByte();

            if (cmd == Command.CmdWrite)
                return true;

            PublishMessage(MsgType.Error, "WriteBytes: Wrong command echo. Expected:{0}, received:{1}",
                Command.CmdWrite, cmd);
            return false;
        }

        /// <summary>
        /// Throws on every call, so SPI settings cannot be changed through this class.
        /// </summary>
        public bool ConfigSpi(uint frequ, bool msbFirst, byte mode)
        {
            throw new NotSupportedException("See \\MunduinoBinIF\\MunBinIF2949\\MunBinIF2949.ino, reverted to old spi transfer style, OBDEREN2949_SPISettings removed!!!");
        }

        /// <summary>
        /// Sends one wake-up byte and publishes an Info message when the echo matches.
        /// </summary>
        public bool WakeUp()
        {
            if (!IsOpen)
                return false;

            var buffer = new byte[1];
            buffer[0] = (byte)(Command.CmdWkup);
            Write(buffer, 0, buffer.Length);

            var cmd = (Command)(byte)ReadByte();
            if (cmd == Command.CmdWkup)
            {
                PublishMessage(MsgType.Info, "WakeUp: OK!");
                return true;
            }
            PublishMessage(MsgType.Error, "WakeUp: Wrong command echo. Expected:{0}, received:{1}",
                Command.CmdWkup, cmd);
            return false;
        }

        private CmdRetReadWrite _lastEnqueued;
        private CmdRetReadWrite _lastDequeued;

        public override TaggedObject LastDequeuedTag
        {
            get { return _lastDequeued; }
        }


        public override TaggedObject LastEnqueuedTag
        {
            get { return _lastEnqueued; }
        }


        /// <summary>
        /// Writes the raw request without reading the reply. If the port is closed, it returns a
        /// CmdOk=false record without queuing it. If the data is too long, it returns null and
        /// nothing is queued.
        /// </summary>
        public override TaggedObject Cmd_WriteAndRead(byte[] data)
        {
            if (!IsOpen)
                return new CmdRetReadWrite { CmdOk = false };

            if (data.Length > MunBinIf2949BufferSize)
            {
                PublishMessage(MsgType.Error, "Echo: Length ({0}) can not be > {1}", data.Length, MunBinIf2949BufferSize);
                return null;
            }


            CmdRetReadWrite result = new CmdRetReadWrite { Command = Command.CmdRawReadWrite, Payload = data, Length = data.Length, CmdOk = true };
            _cmdQueue.Enqueue(result);
            _lastEnqueued = result;

            var buffer = new byte[2 + data.Length];
            buffer[0] = (byte)(data.Length >> 8 | (byte)Command.CmdRawReadWrite);
            buffer[1] = (byte)data.Length;
            data.CopyTo(buffer, 2);

            Write(buffer, 0, buffer.Length);

            return result;
        }

        /// <summary>
        /// When the port is open, it dequeues the oldest pending request, so a matching
        /// Cmd_WriteAndRead must have queued one, because Queue.Dequeue throws on an empty queue.
        /// On a matching echo it reads as many bytes as that request sent.
        /// </summary>
        public override byte[] Ret_WriteAndRead()
        {
            if (!IsOpen)
                return new byte[0];

            // This is recorded before the echo is checked, so LastDequeuedTag reflects this
            // request even when the reply is rejected.
            var previous = _cmdQueue.Dequeue();
            _lastDequeued = previous;

            if (!previous.CmdOk)
            {
                PublishMessage(MsgType.Error, "Ret_WriteAndRead: prev. write command failed!");
            }

            var tBytes = previous.Payload;
            var tCommand = previous.Command;

            var cmd = (Command)(byte)ReadByte();

            if (cmd == tCommand)
                return ReadBlocking(tBytes.Length);

            PublishMessage(MsgType.Error, "Ret_WriteAndRead: Wrong command echo. Expected:{0}, received:{1}",
                tCommand, cmd);
            return null;
        }

        /// <summary>
        /// Runs both halves back to back, so the queue holds at most this one request in between,
        /// unless other Cmd calls are still pending.
        /// </summary>
        public override byte[] WriteAndRead(byte[] data)
        {
            Cmd_WriteAndRead(data);
            return Ret_WriteAndRead();
        }

        protected override byte GetAlertResponseAddress()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Accepts only SPI mode, and any other mode throws.
        /// </summary>
        public override bool EnableDeviceSerial(SerMode mode)
        {
            if (mode != SerMode.SPI)
                throw new NotSupportedException();

            return true;
        }



        protected override bool IdentifyDevice()
        {
            return Reset(true);
        }

        /// <summary>
        /// First reads and discards one byte, ignoring any exception such as a read timeout, so a
        /// leftover byte cannot be taken for the echo header. It then echoes bytes 0 to 9 and
        /// reports success when the hex text of the reply equals that of the pattern.
        /// </summary>
        private bool Reset(bool noErrorReporting)
        {
            if (!IsOpen)
                return false;

            int mixOutCnt = 0;

            try
            {
                ReadByte();
                mixOutCnt++;
            }
            catch { }


            var testBuffer = new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };
            var testEchoBuffer = Echo(testBuffer);

            var tS = testBuffer.ByteArrayToHex();
            var tSr = testEchoBuffer.ByteArrayToHex();
            return tS == tSr;
        }


        /// <summary>
        /// Sets the defaults this protocol relies on: SPI mode, 115200 baud, the command/return
        /// support flag cleared, and unbuffered writes, so each request goes out before its reply
        /// is read.
        /// </summary>
        public ComMunduinoBinIF()
        {
            DeviceSerial = SerMode.SPI;
            SerBaudrate = 115200;
            _hasCmdRetSupport = false;

            BufferedWrite = false;
        }
    }
}
