/*
 * Drives a word-addressed FPGA over a byte stream that derived classes supply through Write, Read
 * and PollBytesToRead. Each 16-bit word travels in its own request: a command character, two
 * address bytes and, for writes, two data bytes. The device echoes the request and appends an
 * acknowledge character, and each transfer is checked against that echo. ReadBytes and WriteBytes
 * share the AddressPointer property: they set it from the caller's address and advance it by one
 * per word. Control registers sit at the top of the address space, counting down from 0xFFFF.
 * ReadWord, WriteWord, SetClrBit, DebugReset and LoadRomFromFile build on these transfers, the
 * last one copying an Intel HEX image into the device.
 */
using System;
using System.Threading;
using OBDEREN.Common.IntelHex;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.ComInterfaces
{
    /// <summary>
    /// Communication wrapper class of the Lab-FPGA communication
    /// </summary>
    public abstract class ComFPGAAbstract: ComBase
    {
        /// <summary>16 bit word addresses range from 0x0000 up to 0xFFFF</summary>
        private const int c_addrPointerMax = 0xFFFF;

        /// <summary>
        /// Write bytes to serial connection
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        /// <returns>Success</returns>
        public abstract bool Write(byte[] buffer, int offset, int count);

        /// <summary>
        /// Read bytes from serial connection
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        /// <returns></returns>
        public abstract int Read(byte[] buffer, int offset, int count);

        /// <summary>
        /// Gets or sets the poll time out.
        /// </summary>
        /// <value>The poll time out.</value>
        protected abstract int PollTimeOut { get; set; }

        /// <summary>
        /// Polls the bytes to read.
        /// </summary>
        /// <param name="bytesToRead">The bytes.</param>
        /// <param name="timeout">The timeout.</param>
        /// <returns></returns>
        protected abstract bool PollBytesToRead(int bytesToRead, int timeout);


        /// <summary>
        /// Bits of register REG0.
        /// </summary>
        [Flags]
        public enum Reg0
        {
            /// <summary>
            /// DebugReset clears this bit and sets it again 100 ms later; both values written back
            /// keep every other REG0 bit as it was read.
            /// </summary>
            BKRSTN_BP = 0x0001,
            /// <summary>
            /// LoadRomFromFile sets this bit through SetClrBit before writing any HEX data and
            /// clears it after the last record, then resets again.
            /// </summary>
            IROMD_BP  = 0x0002
        }

        /// <summary>
        /// Reg1 through Reg8 each split their 16 bits into four 4-bit groups, one per TRCOnn name,
        /// so Reg1 holds TRCO00 to TRCO03 in bits 0-3, 4-7, 8-11 and 12-15, and Reg8 ends with
        /// TRCO31 in bits 12-15.
        /// </summary>
        [Flags]
        public enum Reg1
        {
            TRCO00MUX0_BP  = 0x0001,
            TRCO00MUX1_BP  = 0x0002,
            TRCO00MUX2_BP  = 0x0004,
            TRCO00MUX3_BP  = 0x0008,
            TRCO01MUX0_BP  = 0x0010,
            TRCO01MUX1_BP  = 0x0020,
            TRCO01MUX2_BP  = 0x0040,
            TRCO01MUX3_BP  = 0x0080,
            TRCO02MUX0_BP  = 0x0100,
            TRCO02MUX1_BP  = 0x0200,
            TRCO02MUX2_BP  = 0x0400,
            TRCO02MUX3_BP  = 0x0800,
            TRCO03MUX0_BP  = 0x1000,
            TRCO03MUX1_BP  = 0x2000,
            TRCO03MUX2_BP  = 0x4000,
            TRCO03MUX3_BP  = 0x8000,
        }

        [Flags]
        public enum Reg2
        {
                TRCO04MUX0_BP  = 0x0001,
                TRCO04MUX1_BP  = 0x0002,
                TRCO04MUX2_BP  = 0x0004,
                TRCO04MUX3_BP  = 0x0008,
                TRCO05MUX0_BP  = 0x0010,
                TRCO05MUX1_BP  = 0x0020,
                TRCO05MUX2_BP  = 0x0040,
                TRCO05MUX3_BP  = 0x0080,
                TRCO06MUX0_BP  = 0x0100,
                TRCO06MUX1_BP  = 0x0200,
                TRCO06MUX2_BP  = 0x0400,
                TRCO06MUX3_BP  = 0x0800,
                TRCO07MUX0_BP  = 0x1000,
                TRCO07MUX1_BP  = 0x2000,
                TRCO07MUX2_BP  = 0x4000,
                TRCO07MUX3_BP  = 0x8000,
        }

        [Flags]
        public enum Reg3
        {
            TRCO08MUX0_BP  = 0x0001,
            TRCO08MUX1_BP  = 0x0002,
            TRCO08MUX2_BP  = 0x0004,
            TRCO08MUX3_BP  = 0x0008,
            TRCO09MUX0_BP  = 0x0010,
            TRCO09MUX1_BP  = 0x0020,
            TRCO09MUX2_BP  = 0x0040,
            TRCO09MUX3_BP  = 0x0080,
            TRCO10MUX0_BP  = 0x0100,
            TRCO10MUX1_BP  = 0x0200,
            TRCO10MUX2_BP  = 0x0400,
            TRCO10MUX3_BP  = 0x0800,
            TRCO11MUX0_BP  = 0x1000,
            TRCO11MUX1_BP  = 0x2000,
            TRCO11MUX2_BP  = 0x4000,
            TRCO11MUX3_BP  = 0x8000,
        }

        [Flags]
        public enum Reg4
        {
            TRCO12MUX0_BP = 0x0001,
            TRCO12MUX1_BP = 0x0002,
            TRCO12MUX2_BP = 0x0004,
            TRCO12MUX3_BP = 0x0008,
            TRCO13MUX0_BP = 0x0010,
            TRCO13MUX1_BP = 0x0020,
            TRCO13MUX2_BP = 0x0040,
            TRCO13MUX3_BP = 0x0080,
            TRCO14MUX0_BP = 0x0100,
            TRCO14MUX1_BP = 0x0200,
            TRCO14MUX2_BP = 0x0400,
            TRCO14MUX3_BP = 0x0800,
            TRCO15MUX0_BP = 0x1000,
            TRCO15MUX1_BP = 0x2000,
            TRCO15MUX2_BP = 0x4000,
            TRCO15MUX3_BP = 0x8000,

        }

        [Flags]
        public enum Reg5
        {
            TRCO16MUX0_BP  = 0x0001,
            TRCO16MUX1_BP  = 0x0002,
            TRCO16MUX2_BP  = 0x0004,
            TRCO16MUX3_BP  = 0x0008,
            TRCO17MUX0_BP  = 0x0010,
            TRCO17MUX1_BP  = 0x0020,
            TRCO17MUX2_BP  = 0x0040,
            TRCO17MUX3_BP  = 0x0080,
            TRCO18MUX0_BP  = 0x0100,
            TRCO18MUX1_BP  = 0x0200,
            TRCO18MUX2_BP  = 0x0400,
            TRCO18MUX3_BP  = 0x0800,
            TRCO19MUX0_BP  = 0x1000,
            TRCO19MUX1_BP  = 0x2000,
            TRCO19MUX2_BP  = 0x4000,
            TRCO19MUX3_BP  = 0x8000,

        }

        [Flags]
        public enum Reg6
        {
            TRCO20MUX0_BP  = 0x0001,
            TRCO20MUX1_BP  = 0x0002,
            TRCO20MUX2_BP  = 0x0004,
            TRCO20MUX3_BP  = 0x0008,
            TRCO21MUX0_BP  = 0x0010,
            TRCO21MUX1_BP  = 0x0020,
            TRCO21MUX2_BP  = 0x0040,
            TRCO21MUX3_BP  = 0x0080,
            TRCO22MUX0_BP  = 0x0100,
            TRCO22MUX1_BP  = 0x0200,
            TRCO22MUX2_BP  = 0x0400,
            TRCO22MUX3_BP  = 0x0800,
            TRCO23MUX0_BP  = 0x1000,
            TRCO23MUX1_BP  = 0x2000,
            TRCO23MUX2_BP  = 0x4000,
            TRCO23MUX3_BP  = 0x8000,

        }

        [Flags]
        public enum Reg7
        {
            TRCO24MUX0_BP  = 0x0001,
            TRCO24MUX1_BP  = 0x0002,
            TRCO24MUX2_BP  = 0x0004,
            TRCO24MUX3_BP  = 0x0008,
            TRCO25MUX0_BP  = 0x0010,
            TRCO25MUX1_BP  = 0x0020,
            TRCO25MUX2_BP  = 0x0040,
            TRCO25MUX3_BP  = 0x0080,
            TRCO26MUX0_BP  = 0x0100,
            TRCO26MUX1_BP  = 0x0200,
            TRCO26MUX2_BP  = 0x0400,
            TRCO26MUX3_BP  = 0x0800,
            TRCO27MUX0_BP  = 0x1000,
            TRCO27MUX1_BP  = 0x2000,
            TRCO27MUX2_BP  = 0x4000,
            TRCO27MUX3_BP  = 0x8000,

        }

        [Flags]
        public enum Reg8
        {
            TRCO28MUX0_BP  = 0x0001,
            TRCO28MUX1_BP  = 0x0002,
            TRCO28MUX2_BP  = 0x0004,
            TRCO28MUX3_BP  = 0x0008,
            TRCO29MUX0_BP  = 0x0010,
            TRCO29MUX1_BP  = 0x0020,
            TRCO29MUX2_BP  = 0x0040,
            TRCO29MUX3_BP  = 0x0080,
            TRCO30MUX0_BP  = 0x0100,
            TRCO30MUX1_BP  = 0x0200,
            TRCO30MUX2_BP  = 0x0400,
            TRCO30MUX3_BP  = 0x0800,
            TRCO31MUX0_BP  = 0x1000,
            TRCO31MUX1_BP  = 0x2000,
            TRCO31MUX2_BP  = 0x4000,
            TRCO31MUX3_BP  = 0x8000,
        }

        /// <summary>
        /// Only the low four bits are defined, as a single TRCCLKMUX group.
        /// </summary>
        [Flags]
        public enum Reg9
        {
            TRCCLKMUX0_BP  = 0x0001,
            TRCCLKMUX1_BP  = 0x0002,
            TRCCLKMUX2_BP  = 0x0004,
            TRCCLKMUX3_BP  = 0x0008
        }
        /// <summary>
        /// Nothing in this class reads or writes these bits; the Flags attribute lets values be
        /// combined with |.
        /// </summary>
        [Flags]
        public enum EmulaReg0
        {
            A0_B0_BP      = 0x0001,
            A0_B1_BP      = 0x0002,
            A1_B0_BP      = 0x0004,
            A1_B1_BP      = 0x0008,
            I2C1_SPI0_BP  = 0x0010,
            OOPD_PORB_EMU = 0x0020,
            AOPD_PORB_EMU = 0x0040
        }

        /// <summary>
        /// Word addresses of the control registers, counted downward from c_addrPointerMax, so REG1
        /// is 0xFFFE, REGB is 0xFFF4 and EMULA_REG0 is 0xFFF3. They are cast to int before being
        /// passed to ReadWord or WriteWord.
        /// </summary>
        public enum Regs
        {
            REG0               = c_addrPointerMax,      // Reset-Control
            REG1               = c_addrPointerMax - 1,
            REG2               = c_addrPointerMax - 2,
            REG3               = c_addrPointerMax - 3,
            REG4               = c_addrPointerMax - 4,
            REG5               = c_addrPointerMax - 5,
            REG6               = c_addrPointerMax - 6,
            REG7               = c_addrPointerMax - 7,
            REG8               = c_addrPointerMax - 8,
            REG9               = c_addrPointerMax - 9,
            REGA               = c_addrPointerMax - 10,
            REGB               = c_addrPointerMax - 11,
            EMULA_REG0         = c_addrPointerMax - 12, // set emulator IO
            
        }

        /// <summary>
        /// Request and acknowledge characters; the sbyte values are cast to byte when placed in a
        /// frame or compared with the echo, so 'w' goes on the wire as 0x77 and 'r' as 0x72.
        /// </summary>
        public enum FPGACommands: sbyte
        {
             Write         = (sbyte)'w',
             WriteAck      = (sbyte)'W',
             Read          = (sbyte)'r',
             ReadAck       = (sbyte)'R'
        }

        /// <summary>
        /// Gets or sets the port baudrate.
        /// </summary>
        /// <value>The ser baudrate.</value>
        public int SerBaudrate { get; set; }

        /// <summary>
        /// Constructor setting default baudrate to 57600
        /// </summary>
        public ComFPGAAbstract()
        {
            // BigEndian only changes the byte order on the wire; callers of ReadBytes and
            // WriteBytes always see the low byte of each word first.
            BigEndian = false;
            SerBaudrate = 57600;
            _hasCmdRetSupport = false;
        }

        /// <summary>
        /// if set to true, the FPGA is assumed to use big-endian byte-ordering (default false)
        /// </summary>
        /// <value><c>true</c> if [big endian]; otherwise, <c>false</c>.</value>
        public bool BigEndian
        {
            get;
            set;
        }

        /// <summary>
        /// Checks the address count.
        /// </summary>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        private bool CheckAddrLength(int length)
        {
            // length is a byte count and must be even, because each transfer moves one whole
            // 16-bit word.
            if (length % 2 != 0)
            {
                this.PublishMessage(MsgType.Error, "CheckAddrLength: Can't read/write odd number of bytes!");
                return false;
            }

            // The start address is checked on its own, so an out-of-range start gets a warning
            // instead of the end-address error.
            if (this.AddressPointer > c_addrPointerMax)
            {
                this.PublishMessage(MsgType.Warning, "CheckAddrLength: Max Address is " + c_addrPointerMax);
                return false;
            }

            // The last word touched is AddressPointer + length/2 - 1; AddressPointer 0xFFFE with
            // length 4 ends at 0xFFFF and passes, while length 6 ends at 0x10000 and fails. A
            // length of 0 gives -1 here and passes.
            if ((((length / 2) - 1) + this.AddressPointer) > c_addrPointerMax)
            {
                this.PublishMessage(MsgType.Error, "CheckAddrLength: Last address " + (((length / 2) - 1) + this.AddressPointer) + " exceeds max address " + c_addrPointerMax);
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Device identification is a reset pulse. DebugReset(false) needs only an open port, and a
        /// failed REG0 read, write or echo counts as no device.
        /// </summary>
        protected override bool IdentifyDevice()
        {
            return this.DebugReset(false);
        }



        /// <summary>
        /// Shared cursor for ReadBytes and WriteBytes: both overwrite it with their start address.
        /// It ends one past the last word moved, or at the failing word when a transfer fails.
        /// </summary>
        public int AddressPointer { get; set; }


        /// <summary>
        /// Reads the bytes.
        /// </summary>
        /// <param name="addr">Internal device address</param>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        public override byte[] ReadBytes(byte addr, ushort length)
        {
            // The inherited byte-address overload cannot carry a 16-bit address, so it accepts
            // only 0 and then reads from whatever AddressPointer currently holds.
            if (addr != 0)
            {
                this.PublishMessage(MsgType.Error, "ReadBytes: Use AddressPointer to set address offset!");
                return new byte[0];
            }

            this.PublishMessage(MsgType.Warning, "ReadBytes: Will use AddressPointer, parameter address is ignored! Use ReadBytes(int addr16, ushort length) instead!");
            return this.ReadBytes(this.AddressPointer, length);
        }

        /// <summary>
        /// Reads the bytes.
        /// </summary>
        /// <param name="addr16">Internal FPGA address.</param>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        public byte[] ReadBytes(int addr16, ushort length)
        {
            // Set before CheckAddrLength, because that check reads the start address from
            // AddressPointer.
            this.AddressPointer = addr16; //set Register Pointer

            if (!this.CheckAddrLength(length))
                return new byte[0];

            // Each pass fills two bytes of buf and requests one word, so a length of 4 makes two
            // requests, at addr16 and at addr16+1.
            var buf = new byte[length]; // create buffer for return data
            int bufAdr = 0; //index in return data array
            while (bufAdr < length) 
            {   //calc lower and higher little-endian byte
                var d0 = (byte) (this.AddressPointer & 0xFF);
                var d1 = (byte) ((this.AddressPointer >> 8) & 0xFF);

                // The request frame is three bytes; for address 0x1234 without BigEndian it is 72
                // 34 12.
                var cmd = new byte[3] //build request
                          {
                              (byte) FPGACommands.Read,
                              this.BigEndian ? d1 : d0,
                              this.BigEndian ? d0 : d1
                          };

                if (!this.Write(cmd, 0, cmd.Length))
                    return new byte[0];
                
                if (this.Verbose)
                {
                    this.PublishMessage(MsgType.Debug, 
                                        $"ReadBytes: from:0x{this.AddressPointer:X}, payload:0x{cmd.ByteArrayToHex()} (CMD:{(char)cmd[0]})");
                }

                // The expected reply is six bytes: the three request bytes echoed, the two data
                // bytes, then the ReadAck character.
                var resp = new byte[cmd.Length + 2 + 1]; // 2 bytes echo + byte ACK

                int bytesRead = 0;

                // Waits until the whole reply is buffered before reading; a timeout or
                // cancellation ends the call with an empty array.
                if (!this.PollBytesToRead(resp.Length, this.PollTimeOut))
                    return new byte[0];

                do
                {
                    // A negative return from Read marks a port error and ends the call.
                    bytesRead = this.Read(resp, bytesRead, resp.Length - bytesRead);
                    if (bytesRead < 0)
                    {
                        return new byte[0];
                    }

                    // Checked after every Read, so a cancelled background worker stops the
                    // transfer with an empty array.
                    if (this.BackgrWorker.IsCancellationPending)
                    {
                        return new byte[0];
                    }

                } while (bytesRead < resp.Length);

                bool cmdEchoOk = true;

                // The comparison does not stop at the first mismatch; any difference in the three
                // echoed bytes marks the word as failed.
                for (int i = 0; i < cmd.Length; i++)
                {
                    if (cmd[i] != resp[i])
                        cmdEchoOk = false;
                }


                // With BigEndian the two data bytes of the reply are stored in reverse, so reply
                // bytes 12 34 become buf entries 34 12; without it they are copied in order.
                if (this.BigEndian)
                {
                    buf[bufAdr++] = resp[cmd.Length + 1];
                    buf[bufAdr++] = resp[cmd.Length];
                }
                else
                {
                    buf[bufAdr++] = resp[cmd.Length];
                    buf[bufAdr++] = resp[cmd.Length + 1];
                }

                if (this.Verbose)
                {
                    this.PublishMessage(MsgType.Debug, 
                                        $"ReadBytes: got:0x{(buf[bufAdr - 1] << 8 | buf[bufAdr - 2]):X} payload:0x{resp.ByteArrayToHex()} (ACK:{(char)resp[resp.Length - 1]})");
                }

                // The sixth byte must be ReadAck ('R', 0x52); otherwise the word is treated like a
                // bad echo.
                if (resp[resp.Length - 1] != (byte)(FPGACommands.ReadAck)) // check ACK
                    cmdEchoOk = false;

                // Any failure discards the words already read and returns an empty array, so
                // callers receive either all words or none.
                if (!cmdEchoOk)
                {
                    this.PublishMessage(MsgType.Error, 
                                        "ReadBytes: read back failed, got: 0x" + resp.ByteArrayToHex() + " expected: 0x" + cmd.ByteArrayToHex() + "<d1,d0>" + ((byte)FPGACommands.ReadAck).ToString("X"));
                    return new byte[0];
                }

                // Addresses count words, so the pointer advances by one for every two bytes.
                this.AddressPointer++; //auto increment
            }
            return buf;
        }


        public int ReadWord(int addr16)
        {
            // Joins the two bytes low byte first, so bytes {0x34, 0x12} give 0x1234.
            var res = this.ReadBytes(addr16, 2);
            if (res.Length == 2)
                return res[0] | res[1] << 8;

            // A failed read returns 0, which a caller can only tell apart from a stored zero by
            // the published error.
            this.PublishMessage(MsgType.Error, "ReadBytes: couldn't read 16-bit word at 0x" + addr16.ToString("X"));
            return 0;
        }

        /// <summary>
        /// Writes the bytes.
        /// </summary>
        /// <param name="addr">Internal device address</param>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public override bool WriteBytes(byte addr, byte[] data)
        {
            if (addr != 0)
            {
                this.PublishMessage(MsgType.Error, "WriteBytes: Use AddressPointer to set address offset!");
                return false;
            }

            this.PublishMessage(MsgType.Warning, "WriteBytes: Will use AddressPointer, parameter address is ignored! Use WriteBytes(int addr16, byte[] data) instead!");
            // Forwards to the 16-bit overload, using the current AddressPointer as the start.
            return this.WriteBytes(this.AddressPointer, data);

        }


        /// <summary>
        /// Writes the bytes.
        /// </summary>
        /// <param name="addr16">Internal device address</param>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public bool WriteBytes(int addr16, byte[] data) 
        {
            // As in ReadBytes, the pointer is set first because CheckAddrLength reads it. A null
            // data array fails at data.Length with a NullReferenceException.
            this.AddressPointer = addr16;
            
            if (!this.CheckAddrLength(data.Length))
                return false;

            int bufAdr = 0; //index in return data array
            // CheckAddrLength has ensured an even length, so the two data reads in each pass stay
            // inside the array.
            while (bufAdr < data.Length)
            {
                //calc lower and higher little-endian register address
                var d0 = (byte)(this.AddressPointer & 0xFF);
                var d1 = (byte)((this.AddressPointer >> 8) & 0xFF);

                // data[bufAdr] is the low byte and the next element is the high byte of the word,
                // whatever BigEndian is.
                var wordData0 = data[bufAdr++];
                var wordData1 = data[bufAdr++];
                
                // Five-byte frame; writing data {0xCD, 0xAB} to word 0x0010 without BigEndian
                // sends 77 10 00 CD AB.
                var cmd = new byte[5] //build request
                          {
                              (byte) FPGACommands.Write,
                              this.BigEndian ? d1 : d0, 
                              this.BigEndian ? d0 : d1, 
                              this.BigEndian ? wordData1 : wordData0,
                              this.BigEndian ? wordData0 : wordData1
                          };

            
               
                if (!this.Write(cmd, 0, cmd.Length))
                    return false;

                // The expected reply is the five request bytes echoed, plus WriteAck ('W', 0x57).
                var buf = new byte[cmd.Length + 1];
                int bytesRead = 0;

                if (this.Verbose)
                {
                    this.PublishMessage(MsgType.Debug, 
                                        $"WriteBytes: 0x{((wordData1 << 8) | wordData0):X} to 0x{this.AddressPointer:X}, payload:0x{cmd.ByteArrayToHex()} (CMD:{(char)cmd[0]})");
                }

                // Waits for all six reply bytes; a timeout or cancellation fails the write.
                if (!this.PollBytesToRead(buf.Length, PollTimeOut))
                    return false;


                do
                {
                    // Cancellation is checked before each Read, so a cancel while waiting for the
                    // echo ends the write with false.
                    if (this.BackgrWorker.IsCancellationPending) return false;
                    if (bytesRead < 0)
                    {
                        return false;
                    }
                    bytesRead = this.Read(buf, bytesRead, buf.Length - bytesRead);

                } while ((bytesRead < buf.Length));

                bool cmdEchoOk = true;
               
                if (this.Verbose)
                {
                    this.PublishMessage(MsgType.Debug, $"WriteBytes: echo:0x{buf.ByteArrayToHex()} (ACK:{(char)buf[buf.Length - 1]})");
                }
                
                // Compares the echo byte by byte and returns at the first mismatch; the last
                // position must hold WriteAck instead of an echo byte.
                for (int i = 0; i < buf.Length; i++)
                {
                    if (i < cmd.Length)
                    {
                        if (buf[i] != cmd[i])
                            cmdEchoOk = false;
                    }
                    else if (buf[i] != (byte)(FPGACommands.WriteAck)) // check if last byte is ack
                        cmdEchoOk = false;

                    if (!cmdEchoOk)
                    {
                        this.PublishMessage(MsgType.Error, 
                                            "WriteBytes: read back failed, got: 0x" + buf.ByteArrayToHex() + " expected: 0x" + cmd.ByteArrayToHex() + ((byte)FPGACommands.WriteAck).ToString("X")); 
                        return false;
                    }
                }


                // One word has been written, so the next request targets the following word
                // address.
                this.AddressPointer++; //auto increment
            }
            return true;
        }


        public bool WriteWord(int addr16, int dat16)
        {
            // Only the low 16 bits of dat16 are sent, low byte first: 0x1A2B becomes {0x2B, 0x1A},
            // and 0x12345 becomes {0x45, 0x23}.
            var dat0 = (byte)(dat16 & 0xFF);
            var dat1 = (byte)((dat16 >> 8) & 0xFF);
            var d    = new[] { dat0, dat1 };
            if (this.WriteBytes(addr16, d))
                return true;

            this.PublishMessage(MsgType.Error, "WriteBytes: couldn't write 16-bit word to 0x" + addr16.ToString("X"));
            return false;
        }

        public bool SetClrBit(int addr16, int mask, bool set)
        {
            // Read-modify-write of one word. For word 0x0005 with mask 0x0002, set gives 0x0007;
            // with mask 0x0001, clear gives 0x0004. If ReadWord fails, data is 0 and the write
            // still runs with mask or 0.
            var data = this.ReadWord(addr16);
            if (set)
                data |= mask;
            else
                data &= ~mask;

            if (this.WriteWord(addr16, data))
                return true;

            this.PublishMessage(MsgType.Error, "SetClrBit: couldn't write changed 16-bit word to 0x" + addr16.ToString("X"));
            return false;
        }


        public bool DebugReset(bool chkConnect)
        {
            // With chkConnect true an established connection is required; with false an open port
            // is enough, which is how IdentifyDevice calls it.
            if ((chkConnect && !IsConnected) || !chkConnect && !IsOpen)
            {
                PublishMessage(MsgType.Error, "DebugReset: Not connected to FPGA");
                return false;
            }
            // Both buffers are emptied first so that stale bytes cannot shift the echo comparison
            // of the requests that follow.
            this.DiscardInBuffer();
            this.DiscardOutBuffer();

            // deactivate BKRSTN_BP to hold the core in reset
            int reg0 = this.ReadWord((int) Regs.REG0) & ~(int)Reg0.BKRSTN_BP;
            // The first write clears only BKRSTN_BP and the second sets it again. If the ReadWord
            // fails, reg0 is 0 and both writes start from 0.
            if (this.WriteWord((int)Regs.REG0, reg0))
            {
                // wait some time to hold the core some time in reset
                Thread.Sleep(100);
                // activate BKRSTN_BP to release the core from reset
                if (this.WriteWord((int)Regs.REG0, reg0 | (int)Reg0.BKRSTN_BP))
                {
                    this.PublishMessage(MsgType.Fine, "DebugReset successful!");
                    // A further 500 ms pause follows the release before true is returned.
                    Thread.Sleep(500);
                    return true;
                }
            }

            this.PublishMessage(MsgType.Error, "DebugReset failed!");
            return false;
        }

        /// <summary>
        /// This public entry point requires a full connection, not just an open port.
        /// </summary>
        public bool DebugReset()
        {
            return this.DebugReset(true);
        }

        public bool LoadRomFromFile(string ihexFile, int memSize)
        {
            // Steps: reset, set IROMD_BP, write each data record as words, clear IROMD_BP and
            // reset again. Failed steps return false, while an unsupported record type or an odd
            // address throws.
            if (!this.DebugReset())
            {
                this.PublishMessage(MsgType.Error, "LoadRomFromFile: DebugReset failed! ({0})", ihexFile);
                return false;
            }
            var hexFile = new HexFile();
            hexFile.LoadFile(ihexFile);

            // This offset is added to the address of each later data record. Each
            // ExtendedSegmentAddressRecord replaces it with that record's Address as it stands.
            var seg = 0;  // current segment 
            if (!this.SetClrBit((int)Regs.REG0, (int)Reg0.IROMD_BP, true))
            {
                this.PublishMessage(MsgType.Error, "LoadRomFromFile: Couldn't set {0} ({1})", Reg0.IROMD_BP, ihexFile);
                return false;
            }

            var lineCntTotal = hexFile.HexFileLines.Count;
            var lineCnt      = 1;
            var prog         = 0;


            this.PublishMessage(MsgType.Fine, "LoadRomFromFile: Start FW upload... ({0})", ihexFile);

            foreach (var hexFileLine in hexFile.HexFileLines)
            {
                // A cancel returns false at once, leaving IROMD_BP set and skipping the final
                // reset.
                if (this.BackgrWorker.IsCancellationPending) return false;

                var  address = 0;
                byte[] data = null;

                switch (hexFileLine.RecordType)
                {
                    case HexFile.eRecordType.DataRecord:
                        address = hexFileLine.Address + seg;
                        data = hexFileLine.Data;
                        break;

                    case HexFile.eRecordType.ExtendedSegmentAddressRecord:
                        seg = hexFileLine.Address;
                        this.PublishMessage(MsgType.Warning, "LoadRomFromFile: Found ExtendedSegmentAddressRecord, address offset of all following records will be  0x" + seg.ToString("X"));
                        break;

                    // Any record type other than data, extended segment or end of file throws;
                    // placing the default label before the last case does not change matching.
                    default:
                        throw new Exception($"record type '0X{hexFileLine.RecordType:X2}' not supported");
                    case HexFile.eRecordType.EndOfFileRecord:
                        break;
                }
              
                var progress = lineCnt * 10 / lineCntTotal;
                if (prog != progress)
                    this.PublishMessage(MsgType.Fine, "Wrote " + progress * 10 + "% of total data to FPGA");
                prog = progress;
                ++lineCnt;

                // Non-data records leave data null and stop here, after the progress update.
                if (data == null || data.Length == 0)
                    continue;

                // HEX addresses are byte addresses and must start on a word boundary.
                if (address%2 != 0)
                {
                    throw new Exception("Odd address not allowed: " + address);
                }

                // Records whose end address, address + data.Length, fails IsBetweenII(0, memSize)
                // are skipped without a message.
                if ((address + data.Length).IsBetweenII(0, memSize))
                {
                    // WriteBytes auto increments word wise!
                    address >>= 1;

                    // address is now a word address, so byte 0x0100 becomes word 0x0080, and
                    // WriteBytes steps on word by word from there.
                    if (!this.WriteBytes(address, data))
                    {
                        this.PublishMessage(MsgType.Error, "Couldn't write address 0x" + address.ToString("X"));
                        return false;
                    }
                    
                }
                
            }

            // IROMD_BP is cleared only after every record has been handled, and the final
            // DebugReset result becomes the return value.
            if (this.SetClrBit((int)Regs.REG0, (int)Reg0.IROMD_BP, false))
                return this.DebugReset();
            
            this.PublishMessage(MsgType.Error, "Couldn't clear " + Reg0.IROMD_BP);
            return false;
        }
    }
}
