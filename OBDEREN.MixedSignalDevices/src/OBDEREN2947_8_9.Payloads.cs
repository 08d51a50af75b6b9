/*
 * Builds and decodes the SPI frames this device class exchanges, in two formats: 68xx commands,
 * whose read and write frames carry one 6-byte block plus a 2-byte PEC per device on the daisy
 * chain, and direct 2949 register frames, which carry a mode byte and blocks of a chosen size,
 * each with its own PEC. Decoding a 68xx read stores the chain part of the reply in Dict68xxRead
 * under the command code. The Dict68xx helpers then read and edit that image in place, and
 * GeneratePayload68xxWrCmd sends it back out. Frame generation also reads shared state: the PEC
 * mode, the test switches and a one-shot MOSI qualifier. The ADC helpers are split into a Cmd_
 * call that queues a frame and a Ret_ call that collects its reply, and the two must be paired in
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;
using static OBDEREN.MixedSignalDevices.OBDEREN2947_8_9;

namespace OBDEREN.MixedSignalDevices
{
    public partial class OBDEREN2947_8_9 : DeviceBase, IMemDerivate, IAsyncDeviceAccess, IDeviceAccess
    {
        #region General communication
        /// <summary>
        /// Builds a 68xx read frame: a 4-byte header (two command bytes and their PEC), then zero
        /// bytes to be clocked out while the reply comes back, with room for a 2-byte PEC after
        /// every 6 data bytes. Example: a chain of 2, rdBytes 8 and padding allowed gives 20 bytes
        /// to read, rounded up to 24 in 4 blocks, so the array has 4 + 24 + 8 = 36 bytes.
        /// </summary>
        private byte[] _generatePayload68xxRdCmd(byte devAddr, CmdCode68xx cmd, int rdBytes, bool allowRdBytesIncr, bool obderen68xxOnly, out int rdBytesIncr, out bool mosiAdjusted)
        {
            // Address 0 is broadcast: byte 0 then carries no address bits and no addressing flag.
            bool isBroadcast = devAddr == 0;

            int totalBytesToRead = -1;
            // The reply length starts with one 6-byte block per device on the chain. The 2949
            // chain length is used unless the read addresses only the 68xx devices.
            if (!obderen68xxOnly)
                totalBytesToRead = IsoDaisyChainLength2949 * 6;
            else
                totalBytesToRead = IsoDaisyChainLength68xx * 6;

            totalBytesToRead += rdBytes;

            // Integer division, so a remainder that is not a full block gets no PEC here unless
            // padding below adds a block.
            int noOfPECs = totalBytesToRead / 6;

            // Header corruption is a test mode that needs all three switches set, and it never
            // applies to 68xx-only reads.
            bool errorMode = InsertPECErrors && AllowCommandPECErrors && AllowReadPECErrors && !obderen68xxOnly;

            // With padding allowed, a partial last block is filled up to 6 bytes. rdBytesIncr
            // reports how many bytes were added, and the auto MOSI qualifier below relies on that
            // count.
            if (allowRdBytesIncr && noOfPECs * 6 != totalBytesToRead)
            {
                noOfPECs++;
                int tmp2 = noOfPECs * 6;
                rdBytesIncr = tmp2 - totalBytesToRead;
                totalBytesToRead = tmp2;
                PublishMessage(MsgType.Debug, "RDCV read {0} bytes is not a multiple of {2} bytes. Will read {1} bytes more!", rdBytes, rdBytesIncr, 6);
            }
            else
                rdBytesIncr = 0;

            // Besides the 4 header bytes, the frame holds the data bytes plus 2 PEC bytes per
            // block; a partial trailing block gets no PEC slot.
            byte[] tmp = new byte[4 + totalBytesToRead + (noOfPECs * 2)];

            if (isBroadcast)
            {
                tmp[0] = 0;
            }
            else
            {
                // Addressed command: the address is shifted left by 3 and bit 7 is set to mark the
                // frame as addressed.
                tmp[0] = (byte)((devAddr << 3) | (1 << 7));
            }

            int cmdInt = (ushort)cmd;
            // The high byte of the 16-bit command code is ORed into byte 0 next to the address
            // bits, and the low byte goes into byte 1.
            tmp[0] |= (byte)(cmdInt >> 8);
            tmp[1] = (byte)cmdInt;
            // The PEC covers the two command bytes only and is stored high byte first in bytes 2
            // and 3.
            ushort pec = CRCCalculators.CalcCANCRC15(tmp, 2, 0);

            tmp[2] = (byte)(pec >> 8);
            tmp[3] = (byte)pec;

            if (errorMode)
            {
                string oldHeader = tmp.Take(4).ByteArrayToHex();
                // The count of corrupted header bytes comes from CmdPecErrors. The header has only
                // 4 bytes, so any count above 4 falls back to 1.
                byte num_errors = CmdPecErrors;
                if (num_errors > 4)
                    num_errors = 1;

                // Candidate header byte indices. RandRemove takes each pick out of the list, so no
                // byte is corrupted twice.
                List<int> range = new List<int>() { 0, 1, 2, 3 };

                for (int ii = 0; ii < num_errors; ii++)
                {
                    // gets random value from given range
                    int n = range.RandRemove();
                    byte newval;
                    // The loop repeats until the random value differs from the current byte, so
                    // each chosen byte really changes.
                    do
                        newval = RandByteII(0x00, 0xFF);
                    while (newval == tmp[n]);
                    tmp[n] = newval;
                }

                bool PEC_matched_after_forbidden_error = false;

                // Recomputes the PEC over the possibly corrupted command bytes and compares it
                // with the possibly corrupted stored PEC, to see whether the device would still
                // accept the header.
                byte[] testbytes = new byte[] { tmp[0], tmp[1], 0, 0 };
                CRCCalculators.AddCANCRC15(testbytes, 2, 0);
                bool PEC_matched = (testbytes[2] == tmp[2]) && (testbytes[3] == tmp[3]);

                if (PEC_matched)
                {
                    // A header whose PEC still matches and whose command is a known AD or read
                    // command would run as a valid command. One random bit of a PEC byte is then
                    // flipped, so the frame fails its PEC instead.
                    CmdCode68xx testcmd = (CmdCode68xx)((tmp[0] << 8) | tmp[1]);
                    PEC_matched_after_forbidden_error = _validAdCmds.Contains(testcmd) || _validRdCmds.Contains(testcmd);
                    // If possible, avoid PEC/CMD match!
                    if (PEC_matched_after_forbidden_error)
                    {
                        tmp[RandByteII(2, 3)] ^= (byte)(1 << RandByteII(0, 7));
                    }
                }

                string eol = Environment.NewLine;
                if (PEC_matched)
                    eol += "PEC matched" + Environment.NewLine;
                if (PEC_matched_after_forbidden_error)
                    eol += "CMD matched, changed PEC for having PEC error!" + Environment.NewLine;

                PublishMessage(MsgType.Warning, "GeneratePayload68xxRdCmd: Inserted error into header:{0}old 0x{1}{0}new 0x{2}{3}", Environment.NewLine, oldHeader, tmp.Take(4).ByteArrayToHex(), eol);
            }
            // The qualifier reduces how many bytes the device actually clocks out. Example: 24
            // bytes to read with 4 of them padding gives an auto qualifier of 20.
            string adjustment = null;

            // An explicit qualifier is used only when it is smaller than the full read length. An
            // auto qualifier is set only when padding added bytes, and reads all but the padding.
            if (MosiReadNBytesQualifier > 0 && MosiReadNBytesQualifier < totalBytesToRead)
            {
                adjustment = "Adjust";
            }
            else if (AutoMosiAsReadQualifier && rdBytesIncr > 0)
            {
                adjustment = "Auto adjust";
                MosiReadNBytesQualifier = totalBytesToRead - rdBytesIncr;
            }

            // Only an adjusted frame gets its MOSI bytes marked; all other frames keep all-zero
            // MOSI after the header.
            mosiAdjusted = adjustment != null;

            if (mosiAdjusted)
            {
                PublishMessage(MsgType.Warning, "GeneratePayload68xxRdCmd: {0} MOSI to reduce actual number of read bytes from {1} to {2}", adjustment, totalBytesToRead, MosiReadNBytesQualifier);
                MosiReadNBytes(tmp, 4, 6, MosiReadNBytesQualifier);
            }
            // The qualifier is cleared after every frame, so a value set by a caller applies to
            // the next read frame only.
            MosiReadNBytesQualifier = 0;

            PublishMessage(MsgType.Debug, "GeneratePayload68xxRdCmd: Read {0} bytes from device 0x{1:X} (REGSCTRL:0x{2:X}, noOfPecs:{3}, payload:0x{4})", rdBytes, devAddr, RegDictionary[0xFF], noOfPECs, tmp.ByteArrayToHex());

            return tmp;
        }

        /// <summary>
        /// Builds a 68xx write frame. cmdData is ORed into the command code, and the header is
        /// built the same way as for reads. With hasData, one 6-byte block per 68xx device is taken
        /// from the cached image Dict68xxRead[cmd], which must hold at least the chain length times
        /// 6 bytes; without data, the frame is just the 4-byte header.
        /// </summary>
        private byte[] GeneratePayload68xxWrCmd(byte devAddr, CmdCode68xx cmd, ushort cmdData, bool hasData)
        {
            bool isBroadcast = devAddr == 0;
            int totalBytesToWrite = hasData ? IsoDaisyChainLength68xx * 6 : 0;
            int noOfPECs = totalBytesToWrite / 6;
            int tcntr = 0;

            byte[] tmp = new byte[4 + totalBytesToWrite + (noOfPECs * 2)];

            if (isBroadcast)
            {
                tmp[0] = 0;
            }
            else
            {
                tmp[0] = (byte)((devAddr << 3) | (1 << 7));
            }

            int cmdInt = (ushort)cmd | cmdData;
            tmp[0] |= (byte)(cmdInt >> 8);
            tmp[1] = (byte)cmdInt;
            ushort pec = CRCCalculators.CalcCANCRC15(tmp, 2, 0);

            tmp[2] = (byte)(pec >> 8);
            tmp[3] = (byte)pec;

            if (hasData)
            {
                // k starts at the end of the image and steps back by 6, so the blocks go out in
                // reverse device order. The image block of the last device on the chain is placed
                // first in the frame.
                for (int i = 0, n = 4, k = totalBytesToWrite; i < IsoDaisyChainLength68xx; i++)
                {
                    k -= 6; tcntr += 6;
                    Buffer.BlockCopy(Dict68xxRead[cmd], k, tmp, n, 6); n += 6;
                    // Each block's PEC uses whichever PEC format is current, 10-bit or
                    // CalcCANCRC15. DecodePayload68xxRdCmd can switch that format when it detects
                    // it in a reply.
                    pec = PEC68xx10Bit ? CRCCalculators.pec10_calc(Dict68xxRead[cmd], false, 6, k) : CRCCalculators.CalcCANCRC15(Dict68xxRead[cmd], 6, k);
                    tmp[n++] = (byte)(pec >> 8);
                    tmp[n++] = (byte)(pec);
                }
            }

            PublishMessage(MsgType.Debug, "GeneratePayload68xxWrCmd: Write {0} bytes to device 0x{1:X} (REGSCTRL:0x{2:X}, noOfPecs:{3}, payload:0x{4})", tcntr, devAddr, RegDictionary[0xFF], noOfPECs, tmp.ByteArrayToHex());

            return tmp;
        }

        /// <summary>
        /// Builds a 68xx ADC command frame: a 4-byte header followed by pollBytes zero bytes, which
        /// are clocked out to poll the conversion status. The mode bits, the address and the option
        /// bits are all set before the PEC, which therefore covers the final command bytes.
        /// </summary>
        private byte[] GeneratePayload68xxADCmd(byte devAddr, CmdCode68xx cmd, int pollBytes)
        {
            bool isBroadcast = devAddr == 0;
            // PLADC takes no mode bits. ADCmdCode keeps the last command so that the overloads
            // without a command parameter repeat it.
            ushort adcmd = cmd == CmdCode68xx.PLADC ? (ushort)0 : (ushort)ADCmdMode;
            ADCmdCode = cmd;

            byte[] tmp = new byte[4 + pollBytes];

            // The mode value is split across the two command bytes: bit 0 goes to bit 7 of byte 1
            // (the cast drops the rest), and the higher bits, shifted right by one, go into byte
            // 0. Example: mode 3 ORs 0x01 into byte 0 and 0x80 into byte 1.
            tmp[0] = (byte)(((ushort)cmd >> 8) | (adcmd >> 1));
            tmp[1] = (byte)(((ushort)cmd) | (adcmd << 7));

            if (!isBroadcast)
                tmp[0] |= (byte)((1 << 7) | (devAddr << 3));

            string adcmode = "";

            // The option bits depend on the command: the DCP flag sets 0x10, ADOW can add the PUP
            // flag 0x40, and ADCha68xx is ORed into the low bits as the channel. The debug text
            // shows the low 3 bits of byte 1 as the channel. Any other command throws.
            switch (cmd)
            {
                case CmdCode68xx.ADCV:
                    if (ADDcp68xx)
                    {
                        tmp[1] |= 0x10;
                        adcmode = adcmode + "DCP ";
                    }
                    tmp[1] |= ADCha68xx;
                    adcmode = adcmode + string.Format("CH{0} ", 0x07 & tmp[1]);
                    break;
                case CmdCode68xx.ADOW:
                    if (ADPup68xx)
                    {
                        tmp[1] |= 0x40;
                        adcmode = adcmode + "PUP ";
                    }

                    if (ADDcp68xx)
                    {
                        tmp[1] |= 0x10;
                        adcmode = adcmode + "DCP ";
                    }
                    tmp[1] |= ADCha68xx;
                    adcmode = adcmode + string.Format("CH{0} ", 0x07 & tmp[1]);
                    break;
                case CmdCode68xx.ADAXD:
                case CmdCode68xx.ADAX:
                    tmp[1] |= ADCha68xx;
                    adcmode = adcmode + string.Format("CH{0} ", 0x07 & tmp[1]);
                    break;
                case CmdCode68xx.ADOL:
                case CmdCode68xx.ADCVSC:
                case CmdCode68xx.ADCVAX:
                    if (ADDcp68xx)
                    {
                        tmp[1] |= 0x10;
                        adcmode = adcmode + "DCP ";
                    }
                    break;
                case CmdCode68xx.PLADC:
                    break;
                default:
                    throw new Exception(string.Format("GeneratePayload68xxADCmd: Command {0} not supported in this context", cmd));
            }

            // The PEC is computed last because every step above can change bytes 0 and 1.
            ushort pec = CRCCalculators.CalcCANCRC15(tmp, 2, 0);
            tmp[2] = (byte)(pec >> 8);
            tmp[3] = (byte)pec;

            PublishMessage(MsgType.Debug, "GeneratePayload68xxADCmd: Device 0x{0:X} ADCmd:{1} {2}(REGSCTRL:0x{3:X}, payload:0x{4})", devAddr, cmd, adcmode, RegDictionary[0xFF], tmp.ByteArrayToHex());

            return tmp;
        }

        /// <summary>
        /// Each of the ADCV overloads below queues the frame and then collects the reply. They
        /// return an empty array when Cmd_Adcv reports failure, and otherwise whatever Ret_Adcv
        /// returns.
        /// </summary>
        public byte[] SendAdcv(byte devAddr, CmdCode68xx aDCmdCode)
        {
            if (!Cmd_Adcv(devAddr, aDCmdCode))
                return new byte[0];
            return Ret_Adcv();
        }

        public byte[] Adcv(byte devAddr, CmdCode68xx aDCmdCode)
        {
            if (!Cmd_Adcv(devAddr, aDCmdCode))
                return new byte[0];
            return Ret_Adcv();
        }

        public byte[] SendAdcv(byte devAddr)
        {
            if (!Cmd_Adcv(devAddr, ADCmdCode))
                return new byte[0];
            return Ret_Adcv();
        }

        public byte[] Adcv(byte devAddr)
        {
            if (!Cmd_Adcv(devAddr, ADCmdCode))
                return new byte[0];
            return Ret_Adcv();
        }

        public byte[] Adcv()
        {
            if (!Cmd_Adcv(DeviceAddress, ADCmdCode))
                return new byte[0];
            return Ret_Adcv();
        }

        /// <summary>
        /// Split form for callers that queue the command now and collect the reply later. Each Cmd_
        /// call must be matched by exactly one Ret_ call, in the same order.
        /// </summary>
        public bool Cmd_SendAdcv()
        {
            return Cmd_Adcv(DeviceAddress, ADCmdCode);
        }

        public byte[] Ret_SendAdcv()
        {
            return Ret_Adcv();
        }

        public byte[] SendAdcv()
        {
            if (!Cmd_Adcv(DeviceAddress, ADCmdCode))
                return new byte[0];
            return Ret_Adcv();
        }

        public bool Cmd_Adcv()
        {
            return Cmd_Adcv(DeviceAddress, ADCmdCode);
        }

        public bool Cmd_Adcv(byte devAddr)
        {
            return Cmd_Adcv(devAddr, ADCmdCode);
        }

        /// <summary>
        /// Queues the ADC frame through _ICom and returns true whenever no exception is thrown. The
        /// payload and the poll byte count travel as the queue entry's tag, so the matching
        /// Ret_Adcv can find the request its reply belongs to.
        /// </summary>
        public bool Cmd_Adcv(byte devAddr, CmdCode68xx aDCmdCode)
        {
            // The poll count is read once, so the frame and the tag carry the same value even if
            // ADPollBytes changes afterwards.
            int pollBytes = ADPollBytes;
            byte[] payload = GeneratePayload68xxADCmd(devAddr, aDCmdCode, pollBytes);
            var container = _ICom.Cmd_WriteAndRead(payload);
            container.Tag = new ObjectContainer<byte[], int>(payload, pollBytes);
            PublishMessage(MsgType.Debug, "Cmd_Adcv: devAddr:{0}, adcMode:{1}, pollBytesAfter:{2}", devAddr, aDCmdCode, pollBytes);
            return true;
        }
        /// <summary>
        /// Takes the next queued reply. A 4-byte reply is a bare acknowledgement, and the result is
        /// then an empty array. A longer reply returns the poll bytes that follow the header. A
        /// shorter reply is logged as an error and also returns an empty array.
        /// </summary>
        public byte[] Ret_Adcv()
        {
            byte[] tmp = _ICom.Ret_WriteAndRead();
            // This has to be measured here and NOT within Cmd_WriteAndRead since we can't ensure who called us from outside, ToF might be wrong!
            LastAdcvTimestamp = DateTime.Now;
            // The tag cast assumes that the dequeued entry came from Cmd_Adcv, which is why Cmd_
            // and Ret_ calls have to pair up.
            var received = (ObjectContainer<byte[], int>)_ICom.LastDequeuedTag.Tag;
            byte[] reqPayload = received.Tag;
            int reqPolldBytes = received.Obj;

            if (tmp.Length == 4)
            {
                PublishMessage(MsgType.Debug, "Ret_Adcv: Received ack for ADCV");
                return new byte[0];
            }
            else if (tmp.Length > 4)
            {
                byte[] payload2 = tmp.Skip(4).ToArray();
                PublishMessage(MsgType.Debug, "Ret_Adcv: Received ack for ADCV. Polldata: 0x{0}", payload2.ByteArrayToHex());
                return payload2;
            }
            else
            {
                PublishMessage(MsgType.Error, "Ret_Adcv: Something went wrong with ack for ADCV");
                return new byte[0];
            }
        }

        /// <summary>
        /// Test switches: InsertPECErrors corrupts one data PEC of each write frame (and, with
        /// AllowCommandPECErrors and AllowReadPECErrors, the command PEC of read frames).
        /// </summary>
        public bool InsertPECErrors { get; set; }
        /// <summary>
        /// Needed for command PEC corruption in both the 68xx and the 2949 read frame generators,
        /// together with InsertPECErrors and AllowReadPECErrors.
        /// </summary>
        public bool AllowCommandPECErrors { get; set; }
        public bool AllowReadPECErrors { get; set; }

        /// <summary>
        /// Number of bytes the next 68xx read frame actually clocks out (0: all), see MosiReadNBytes.
        /// </summary>
        public int MosiReadNBytesQualifier { get { return _mosiReadNBytesQualifier; } set { _mosiReadNBytesQualifier = value; } }
        /// <summary>
        /// When this is set and a 68xx read frame was padded to whole blocks, the qualifier is set
        /// to the unpadded length, so the padding bytes are not clocked out.
        /// </summary>
        public bool AutoMosiAsReadQualifier { get; set; }

        /// <summary>
        /// Marks the first n data bytes of a read frame's MOSI (blocks of blockSize bytes plus a
        /// 2-byte PEC from offset on) with 0xFF; the bytes after them stay 0 and are not read.
        /// </summary>
        public void MosiReadNBytes(byte[] frame, int offset, int blockSize, int n)
        {
            // Data byte i is placed in block i / blockSize, and each block is blockSize + 2 bytes
            // long, so the PEC slots are skipped. Example: offset 4, blockSize 6, n 8 marks bytes
            // 4 to 9 and 12 to 13, leaving the PEC bytes 10 and 11 untouched.
            for (int i = 0; i < n; i++)
                frame[offset + i / blockSize * (blockSize + 2) + i % blockSize] = 0xFF;
        }

        /// <summary>
        /// Direct register access (DCMD frames) to the device at devAddr (0x0F: the single device
        /// of a board) with noOf68xx OBDEREN68xx on the isoSPI chain.
        /// </summary>
        public void ConfigurePayloadGeneratorDirect(byte devAddr, byte noOf68xx)
        {
            // These three fields are shared state: DeviceAddress and the chain length feed every
            // frame generator, and GeneratePayload2949Rd with a page setting refuses to run while
            // IndirectAddrMode is set.
            DeviceAddress = devAddr;
            IsoDaisyChainLength68xx = noOf68xx;
            IndirectAddrMode = false;
        }

        /// <summary>
        /// Data bytes between two PECs: the largest block of at most 16 bytes (at most force, if
        /// not 0) that divides length, so that every block ends with its own PEC.
        /// </summary>
        public byte CalcBytesPerPec(int length, byte force)
        {
            // Starts at the smallest of 16 (or force), and length, never below 1, then counts down
            // until it divides length. Examples: length 20 gives 10, length 7 gives 7, length 17
            // gives 1, and length 0 gives 1.
            int bytesPerPec = Math.Max(1, Math.Min(force != 0 ? force : 16, length));
            while (length % bytesPerPec != 0)
                bytesPerPec--;
            return (byte)bytesPerPec;
        }

        public byte[] GeneratePayload68xxRdCmd(byte devAddr, CmdCode68xx cmd, int length, bool only68xx)
        {
            // Padding to whole 6-byte blocks is controlled by _rdcvIaddrRoundUpToMulOf6Bytes. The
            // padding count and the MOSI flag are discarded.
            return _generatePayload68xxRdCmd(devAddr, cmd, length, _rdcvIaddrRoundUpToMulOf6Bytes, only68xx, out _, out _);
        }

        /// <summary>
        /// Direct command frame, the layout ProcessSPIData decodes: command byte with bits 1 and 2
        /// set and the address in bits 7..3 as for 68xx commands (0: broadcast), register address
        /// (the page comes from REGSCTRL), PEC of both, mode byte, then noOfPecs blocks of
        /// bytesPerPec bytes, each followed by its PEC. Mode byte: bits 7..6 01 write / 10 read,
        /// bytesPerPec-1 in bits 4..3 and 1..0, bit 2 = bit 0 ^ bit 1, bit 5 = bit 3 ^ bit 4.
        /// </summary>
        private byte[] GeneratePayload2949(byte devAddr, int addr, byte bytesPerPec, bool write, int noOfPecs)
        {
            // Only the header is filled in here. The data area stays zero, which is the MOSI a
            // read needs, and the write generator fills it afterwards.
            byte[] tmp = new byte[cmdRegAddrcPECIDBytes + noOfPecs * (bytesPerPec + 2)];
            tmp[0] = (byte)((devAddr == 0 ? 0 : (devAddr << 3) | (1 << 7)) | 0x06);
            tmp[1] = (byte)addr;
            // The PEC covers the command byte and the register address byte and goes into bytes 2
            // and 3.
            CRCCalculators.AddCANCRC15(tmp, 2);
            int size = bytesPerPec - 1;
            // Example: a write with bytesPerPec 6 gives size 5 (0b0101) and mode 0x40 | 0x08 |
            // 0x01 = 0x49. The parity term ((0x49 << 1) ^ (0x49 << 2)) & 0x24 is 0x24, so the mode
            // byte is 0x6D. Bit 2 equals bit 0 XOR bit 1, and bit 5 equals bit 3 XOR bit 4.
            int mode = (write ? 0x40 : 0x80) | ((size & 0x0C) << 1) | (size & 0x03);
            tmp[4] = (byte)(mode | (((mode << 1) ^ (mode << 2)) & 0x24));
            return tmp;
        }

        /// <summary>
        /// Read frame for length bytes; MOSI after the header stays zero while the reply is
        /// clocked back (see DecodePayload2949).
        /// </summary>
        public PayloadSet GeneratePayload2949Rd(byte devAddr, int addr, int length, byte bytesPerPec, bool insertPecErrors)
        {
            // Rounds up, so a short last block still gets its own PEC. Example: length 20 with
            // bytesPerPec 10 gives 2 PECs, and length 7 with bytesPerPec 6 also gives 2.
            int noOfPecs = (length + bytesPerPec - 1) / bytesPerPec;
            var set = new PayloadSet { rawData = GeneratePayload2949(devAddr, addr, bytesPerPec, false, noOfPecs), addr = addr, bytesPerPec = bytesPerPec, noOfPecs = noOfPecs };
            if (insertPecErrors)
            {
                // Flips one bit (1 to 7) in one of the two command PEC bytes, so the device gets a
                // read command whose PEC is wrong.
                set.rawData[RandByteII(2, 3)] ^= (byte)(1 << RandByteII(1, 7));
                PublishMessage(MsgType.Warning, "GeneratePayload2949Rd: Inserted error into command PEC: 0x{0}", set.rawData.Take(5).ByteArrayToHex());
            }
            PublishMessage(MsgType.Debug, "GeneratePayload2949Rd: Read {0} bytes from 0x{1:X} (bytesPerPec:{2}, payload:0x{3})", length, addr, bytesPerPec, set.rawData.ByteArrayToHex());
            return set;
        }

        /// <summary>
        /// Frames of one queued register read: a REGSCTRL write first if the page must change (the
        /// cached page follows at once, as in Cmd_WriteRegs), then the read frame.
        /// </summary>
        private PayloadSet[] GeneratePayload2949Rd(PayloadPageCfg cfg, int addr, int length, out byte bytesPerPec)
        {
            // Only direct addressing is supported. Call ConfigurePayloadGeneratorDirect first.
            if (IndirectAddrMode)
                throw new NotSupportedException("GeneratePayload2949Rd: reads through RDCVIADDR are not generated, use ConfigurePayloadGeneratorDirect");
            var sets = new List<PayloadSet>(2);
            if (cfg != PayloadPageCfg.NoChange)
            {
                // GetDictPage is assigned before REGS_CTRL is read from RegDictionary, so the page
                // write carries the register value present after that assignment. The order of
                // these two lines matters.
                GetDictPage = cfg == PayloadPageCfg.Page1;
                sets.Add(GeneratePayload2949Wr(DeviceAddress, (int)Regs.REGS_CTRL, 1, new[] { RegDictionary[(int)Regs.REGS_CTRL] }, false));
            }
            // bytesPerPec is returned to the caller, which needs it to decode the reply with
            // DecodePayload2949.
            bytesPerPec = CalcBytesPerPec(length, _forceBytesPerPec);
            sets.Add(GeneratePayload2949Rd(DeviceAddress, addr, length, bytesPerPec, InsertPECErrors && AllowCommandPECErrors && AllowReadPECErrors));
            return sets.ToArray();
        }

        /// <summary>
        /// Write frame. With insertPecErrors one data PEC is corrupted and its block index is
        /// listed in iWrongPecs, so SortIntoDictionary skips what the device discards.
        /// </summary>
        public PayloadSet GeneratePayload2949Wr(byte devAddr, int addr, byte bytesPerPec, byte[] data, bool insertPecErrors)
        {
            // Uses the same ceiling as for reads. Example: 7 data bytes with bytesPerPec 4 give 2
            // blocks. The second block copies 3 bytes, and its fourth byte stays zero but is still
            // covered by the block's PEC.
            int noOfPecs = (data.Length + bytesPerPec - 1) / bytesPerPec;
            var set = new PayloadSet { rawData = GeneratePayload2949(devAddr, addr, bytesPerPec, true, noOfPecs), data = data, addr = addr, bytesPerPec = bytesPerPec, noOfPecs = noOfPecs };
            for (int i = 0, n = cmdRegAddrcPECIDBytes; i < noOfPecs; i++, n += bytesPerPec + 2)
            {
                Buffer.BlockCopy(data, i * bytesPerPec, set.rawData, n, Math.Min(bytesPerPec, data.Length - i * bytesPerPec));
                // Each block's PEC is placed directly after its bytesPerPec data bytes, so the
                // frame matches the layout of blocks followed by PECs.
                CRCCalculators.AddCANCRC15(set.rawData, n + bytesPerPec, n);
            }
            if (insertPecErrors)
            {
                // Exactly one block is chosen, and bit 7 of its PEC high byte is flipped.
                // iWrongPecs records that block index.
                int wrongPec = RandIntIE(0, noOfPecs);
                set.rawData[cmdRegAddrcPECIDBytes + wrongPec * (bytesPerPec + 2) + bytesPerPec] ^= 0x80;
                set.iWrongPecs = new[] { wrongPec };
                PublishMessage(MsgType.Warning, "GeneratePayload2949Wr: Inserted error into PEC[{0}]", wrongPec);
            }
            PublishMessage(MsgType.Debug, "GeneratePayload2949Wr: Write {0} bytes to 0x{1:X} (bytesPerPec:{2}, payload:0x{3})", data.Length, addr, bytesPerPec, set.rawData.ByteArrayToHex());
            return set;
        }

        /// <summary>
        /// Decodes a 2949 reply: after a 5-byte header come blocks of bytesPerPec data bytes, each
        /// followed by a 2-byte PEC sent high byte first. Example: a 29-byte reply with bytesPerPec
        /// 10 has 24 bytes after the header, so 2 blocks and 20 data bytes. A reply without a whole
        /// block logs an error and returns an empty array.
        /// </summary>
        private byte[] DecodePayload2949(byte bytesPerPec, byte[] payload, out bool crcError)
        {
            int crcErrorCounter = 0;
            int restBytes = payload.Length - 5;
            int noOfPECs = restBytes / (bytesPerPec + 2);
            int noOfRestBytes = restBytes - (noOfPECs * 2);

            byte[] ret;
            if (noOfRestBytes <= 0)
            {
                PublishMessage(MsgType.Error, "Unable to decode data");
                ret = new byte[0];
            }
            else
            {
                // The result is sized from the byte count; only whole blocks are copied into it.
                ret = new byte[noOfRestBytes];
                int t = 0;
                for (int i = 0, n = 5; i < noOfPECs; i++)
                {
                    Buffer.BlockCopy(payload, n, ret, t, bytesPerPec);
                    // The PEC is computed over the received data bytes and compared with the PEC
                    // that follows them.
                    ushort calculated_pec = CRCCalculators.CalcCANCRC15(payload, bytesPerPec, n);
                    n += bytesPerPec;
                    t += bytesPerPec;
                    int reported_pec = (int)payload[n++] << 8;
                    reported_pec |= payload[n++] << 0;
                    if (calculated_pec != reported_pec)
                    {
                        // CRCErrorCounter is a running total on the instance, while the local
                        // counter only limits logging. At most the first 5 mismatches of each call
                        // are logged, but all of them are counted.
                        CRCErrorCounter++;
                        crcErrorCounter++;
                        if (crcErrorCounter <= 5)
                        {
                            PublishMessage(MsgType.Error, "CRC mismatch, got: 0x{0:X}, expected: 0x{1:X}", reported_pec, calculated_pec);
                            if (crcErrorCounter == 5)
                                PublishMessage(MsgType.Error, "Max. number of CRC errors reached, will stop reporting now!");
                        }
                    }
                }
            }

            // crcError is set if any block failed. The data is still returned.
            crcError = crcErrorCounter != 0;

            PublishMessage(MsgType.Debug, "DecodePayload2949: bytesPerPec:{0} payload: 0x{1} REGSCTRL:0x{2:X} noOfPecs:{3} decoded:0x{4})", bytesPerPec, payload.ByteArrayToHex(), RegDictionary[0xFF], noOfPECs, ret.ByteArrayToHex());

            return ret;
        }

        /// <summary>
        /// Decodes a 68xx reply: after a 4-byte header come 6-byte blocks, each with a 2-byte PEC.
        /// Any remaining bytes without a PEC are copied as they are. The first chain-length times 6
        /// bytes become the 68xx image stored in Dict68xxRead[cmd]. The rest is returned, as the
        /// 2949's own data that follows the 68xx chain.
        /// </summary>
        private byte[] DecodePayload68xxRdCmd(byte[] payload, CmdCode68xx cmd, bool answerExpected, bool obderen68xxOnly, out bool crcError)
        {
            int crcErrorCounter = 0;
            int restBytes = payload.Length - 4;
            // Example: a 30-byte unpadded reply has 26 bytes after the header, so 3 blocks and 20
            // data bytes. After the loop, t is 18, and 2 raw bytes are left to copy.
            int noOfPECs = restBytes / (6 + 2);
            int noOfRestBytes = restBytes - (noOfPECs * 2);
            // This string collects a trail of '15|' or '10|', one entry per accepted block,
            // showing which PEC format matched; it goes into the debug message.
            var pectypes_dbg = "";
            Dictionary<bool, string> pectypes_dbg_names = null;
            if (pectypes_dbg != null)
            {
                pectypes_dbg_names = new Dictionary<bool, string>(2)
                {
                    { false, "15|" },
                    { true,  "10|" }
                };
            }

            byte[] outByte;
            byte[] outByteComplete;
            if (noOfRestBytes <= 0)
            {
                PublishMessage(MsgType.Error, "Unable to decode data");
                outByte = new byte[0];
                outByteComplete = new byte[0];
            }
            else
            {
                byte[] ret = new byte[noOfRestBytes];
                int t = 0;
                int n = 4;

                for (int i = 0; i < noOfPECs; i++)
                {
                    Buffer.BlockCopy(payload, n, ret, t, 6);

                    ushort calculated_pec;
                    // The PEC is computed in the currently selected format, which is shared with
                    // the write frame generator.
                    if (PEC68xx10Bit)
                    {
                        calculated_pec = CRCCalculators.pec10_calc(payload, true, 6, n);
                    }
                    else
                    {
                        calculated_pec = CRCCalculators.CalcCANCRC15(payload, 6, n);
                    }

                    n += 6;
                    t += 6;

                    int reported_pec = (int)payload[n++] << 8;
                    reported_pec |= payload[n++] << 0;

                    // The unmasked PEC is kept for the 15-bit retry below. In 10-bit mode, only
                    // the low 10 bits of the received PEC are compared.
                    int reported_pec_one_byte_dbg = reported_pec;
                    if (PEC68xx10Bit)
                    {
                        reported_pec &= 0b0000001111111111;
                    }

                    // After last 68xx (may be 16 blocks, 8 blocks, ...), 2949 will start to fill self payload.
                    if ((obderen68xxOnly && Ignore68xxPECErrors) || (!answerExpected && t > (IsoDaisyChainLength68xx * 6)) || calculated_pec == reported_pec)
                    {
                        // A block is accepted without an error in three cases: the read is
                        // 68xx-only and Ignore68xxPECErrors is set; no answer is expected and the
                        // block lies beyond the 68xx chain; or the PEC matches. In the second
                        // case, the later blocks carry the 2949's own data and are not checked.
                        if (pectypes_dbg_names != null)
                        {
                            pectypes_dbg = pectypes_dbg + pectypes_dbg_names[PEC68xx10Bit];
                        }
                        continue;
                    }
                    else
                    {
                        // On a mismatch, the other PEC format is tried on the same block. n has
                        // already moved past 6 data bytes and 2 PEC bytes, so it is moved back by
                        // 8 and restored afterwards.
                        if (!PEC68xx10Bit)
                        {
                            n -= 8;
                            ushort pec_check2 = CRCCalculators.pec10_calc(payload, true, 6, n);
                            n += 8;

                            reported_pec &= 0b0000001111111111;
                            if (pec_check2 == reported_pec)
                            {
                                // A match in the other format switches PEC68xx10Bit for the
                                // remaining blocks and for later frames, both written and decoded.
                                // The block then counts as good.
                                PEC68xx10Bit = true;
                                if (pectypes_dbg_names != null)
                                {
                                    pectypes_dbg = pectypes_dbg + pectypes_dbg_names[PEC68xx10Bit];
                                }
                                continue;
                            }
                        }
                        else if (PEC68xx10Bit)
                        {
                            n -= 8;
                            ushort pec_check2 = CRCCalculators.CalcCANCRC15(payload, 6, n);
                            n += 8;
                            // The 15-bit retry compares against the full 16-bit PEC value, because
                            // the 10-bit mask was applied only to reported_pec.
                            if (pec_check2 == reported_pec_one_byte_dbg)
                            {
                                PEC68xx10Bit = false;
                                if (pectypes_dbg_names != null)
                                {
                                    pectypes_dbg = pectypes_dbg + pectypes_dbg_names[PEC68xx10Bit];
                                }
                                continue;
                            }

                        }
                    }

                    // This part will handle all CRC errors ...
                    CRCErrorCounter++;
                    // Only blocks that fail in both formats, and are not excused above, get this
                    // far.
                    crcErrorCounter++;

                    if (crcErrorCounter <= 5)
                    {
                        PublishMessage(MsgType.Error, "CRC mismatch, got: 0x{0:X}, expected: 0x{1:X}", reported_pec, calculated_pec);
                        if (crcErrorCounter == 5)
                            PublishMessage(MsgType.Error, "Max. number of CRC errors reached, will stop reporting now!");
                    }
                }

                // Data bytes beyond the last whole block have no PEC, so they are copied without a
                // check.
                int restByte = noOfRestBytes - t;
                if (restByte > 0)
                {
                    Buffer.BlockCopy(payload, n, ret, t, restByte);
                }

                outByte = ret.ToArray().Skip(IsoDaisyChainLength68xx * 6).ToArray();
                outByteComplete = ret.ToArray().Take(IsoDaisyChainLength68xx * 6).ToArray();
                // The image is replaced with the chain part of this reply before the RDCFGA check
                // below, because GetDict68xxReg reads from Dict68xxRead. If the reply was too
                // short, the image is left unchanged.
                Dict68xxRead[cmd] = outByteComplete;

                // We have to check if DIE is initialized, if so all reading of 68xx stopped
                if (cmd == CmdCode68xx.RDCFGA)
                {
                    bool vregup = true;

                    // The loop runs over IsoDaisyChainLength68xx entries and reads the image for
                    // the 68xx chain.
                    for (byte ii = 0; ii < IsoDaisyChainLength68xx; ii++)
                    {
                        var tmp = GetDict68xxReg(ii, 0, CmdCode68xx.RDCFGA);
                        // _vregup stays true only if bit 2 of register 0 in every device's RDCFGA
                        // block is set. The loop stops at the first device where it is clear.
                        vregup &= (tmp & 0x04) == 0x04;
                        if (!vregup)
                            break;
                    }
                    _vregup = vregup;
                }
            }

            crcError = crcErrorCounter != 0;

            // Reads that expect an answer log the returned part, and the others log the 68xx chain
            // image.
            if (answerExpected)
            {
                PublishMessage(MsgType.Debug, "DecodePayload68xxRdCmd: bytesPerPec:{0} payload: 0x{1} REGSCTRL:0x{2:X} noOfPecs:{3} decoded:0x{4}{5}", 6, payload.ByteArrayToHex(), RegDictionary[0xFF], noOfPECs, outByte.ByteArrayToHex(), pectypes_dbg != null ? String.Format(" pectypes:{0}", pectypes_dbg) : "");
            }
            else
            {
                PublishMessage(MsgType.Debug, "DecodePayload68xxRdCmd(68xx only): payload: 0x{0} noOfPecs:{1} decoded:0x{2})", payload.ByteArrayToHex(), noOfPECs, outByteComplete.ByteArrayToHex());
            }

            return outByte;
        }
        #endregion

        #region FLL
        /// <summary>
        /// Number of records in FastSSHTList.
        /// </summary>
        public int GetDictRdcvCount
        {
            get
            {
                return FastSSHTList.Count;
            }
        }

        public void ClrDictRdcv()
        {
            FastSSHTList.Clear();
        }

        /// <summary>
        /// A negative n counts from the end, so -1 gives the last record. An index out of range, or
        /// an empty list, gives null.
        /// </summary>
        public FastSSHTSet GetDictRdcv(int n)
        {
            if (FastSSHTList.Count > 0)
            {
                int idx = n < 0 ? FastSSHTList.Count + n : n;
                if (idx < FastSSHTList.Count && idx >= 0)
                {
                    return FastSSHTList[idx];
                }
                else
                {
                    return null;
                }
            }
            else
                return null;
        }

        /// <summary>
        /// Uses the same indexing from the end, but without a range check. I1, I2 and PasV pick
        /// their own physical values, and any other channel value returns AuxPhy.
        /// </summary>
        public double GetDictRdcv(int n, RdcvCha t)
        {
            FastSSHTSet s = n < 0 ? FastSSHTList[FastSSHTList.Count + n] : FastSSHTList[n];
            if (t == RdcvCha.I1)
                return s.I1Phy;
            else if (t == RdcvCha.I2)
                return s.I2Phy;
            else if (t == RdcvCha.PasV)
                return s.PasVPhy;
            else
                return s.AuxPhy;
        }
        #endregion

        #region Payload simulator, save and restore methods
        /// <summary>
        /// ToArray copies the array, so later edits to the destination image do not change the
        /// source.
        /// </summary>
        public void CopyDict68xxChain(CmdCode68xx cmdSrc, CmdCode68xx cmdDst)
        {
            Dict68xxRead[cmdDst] = Dict68xxRead[cmdSrc].ToArray();
        }

        public void CopyDict68xxRegs(byte devId, CmdCode68xx cmdSrc, CmdCode68xx cmdDst)
        {
            byte[] tmp = GetDict68xxRegs(devId, cmdSrc);
            SetDict68xxRegs(devId, cmdDst, tmp);
        }

        /// <summary>
        /// Stores the given array itself, so later in-place edits through SetDict68xxReg and
        /// similar calls also change the caller's array.
        /// </summary>
        public void SetDict68xxChain(CmdCode68xx cmd, byte[] bytes)
        {
            Dict68xxRead[cmd] = bytes;
        }

        public byte[] GetDict68xxChain(CmdCode68xx cmd)
        {
            return Dict68xxRead[cmd];
        }

        /// <summary>
        /// The image holds 6 bytes per device, with device devId starting at offset 6 * devId. The
        /// result is a new array of up to 6 bytes.
        /// </summary>
        public byte[] GetDict68xxRegs(byte devId, CmdCode68xx cmd)
        {
            byte[] c = Dict68xxRead[cmd];
            return c.Skip((6 * devId)).Take(6).ToArray();
        }

        /// <summary>
        /// Writes in place, starting at the device's offset. Bytes past the end of the image are
        /// dropped, and input longer than 6 bytes runs on into the next device's block.
        /// </summary>
        public void SetDict68xxRegs(byte devId, CmdCode68xx cmd, byte[] bytes)
        {
            byte[] dst = Dict68xxRead[cmd];
            int s = 6 * devId;
            int e = s + bytes.Length;

            int n = 0;
            for (int i = s; i < e; i++)
                if (i < dst.Length)
                    dst[i] = bytes[n++];
        }

        /// <summary>
        /// A register index here is a byte offset within the device's 6-byte block. An index beyond
        /// the image logs an error and returns 0.
        /// </summary>
        public byte GetDict68xxReg(byte devId, byte regId, CmdCode68xx cmd)
        {
            byte[] c = Dict68xxRead[cmd];
            int idx = devId * 6 + regId;

            if (idx < c.Length)
            {
                return c[idx];
            }
            else
            {
                PublishMessage(MsgType.Error, "GetDict68xxReg: Out of range!");
                return 0x00;
            }
        }

        /// <summary>
        /// regId counts 16-bit words, little-endian, so regId 1 of device 1 reads bytes 8 and 9.
        /// The check against Length - 1 makes sure both bytes exist.
        /// </summary>
        public ushort GetDict68xxReg16(byte devId, byte regId, CmdCode68xx cmd)
        {
            byte[] c = Dict68xxRead[cmd];
            int idx = devId * 6 + regId * 2;

            if (idx < c.Length - 1)
            {
                return (ushort)((c[idx++] << 0) | (c[idx] << 8));
            }
            else
            {
                PublishMessage(MsgType.Error, "GetDict68xxReg16: Out of range!");
                return 0x0000;
            }
        }

        /// <summary>
        /// Changes the cached image only; nothing is sent until a write frame is generated from it.
        /// </summary>
        public void SetDict68xxReg(byte devId, byte regId, CmdCode68xx cmd, byte value)
        {
            byte[] c = Dict68xxRead[cmd];
            int idx = devId * 6 + regId;

            if (idx < c.Length)
            {
                c[idx] = value;
            }
            else
            {
                PublishMessage(MsgType.Error, "SetDict68xxReg: Out of range!");
            }
        }

        /// <summary>
        /// Stores the low byte first, the same order that GetDict68xxReg16 reads.
        /// </summary>
        public void SetDict68xxReg16(byte devId, byte regId, CmdCode68xx cmd, ushort value)
        {
            byte[] c = Dict68xxRead[cmd];
            int idx = devId * 6 + regId * 2;

            if (idx < c.Length - 1)
            {
                c[idx++] = (byte)value;
                c[idx] = (byte)(value >> 8);
            }
            else
            {
                PublishMessage(MsgType.Error, "SetDict68xxReg16: Out of range!");
            }
        }

        /// <summary>
        /// Read-modify-write: Val replaces the value, Clr clears the given bits, and Set ORs them
        /// in. Any other mode writes the value back unchanged. Outside the image, both the read and
        /// the write log an error.
        /// </summary>
        public void SetClrDict68xxReg16(byte devId, byte regId, CmdCode68xx cmd, ushort bits, MessagePublisher.BitsComp seta)
        {
            ushort val = GetDict68xxReg16(devId, regId, cmd);
            switch (seta)
            {
                case MessagePublisher.BitsComp.Val:
                    val = bits;
                    break;
                case MessagePublisher.BitsComp.Clr:
                    val = (ushort)(val & (~bits));
                    break;
                case MessagePublisher.BitsComp.Set:
                    val |= bits;
                    break;
            }
            SetDict68xxReg16(devId, regId, cmd, val);
        }

        public void SetClrDict68xxReg(byte devId, byte regId, CmdCode68xx cmd, byte bits, MessagePublisher.BitsComp seta)
        {
            byte val = GetDict68xxReg(devId, regId, cmd);
            switch (seta)
            {
                case MessagePublisher.BitsComp.Val:
                    val = bits;
                    break;
                case MessagePublisher.BitsComp.Clr:
                    val = (byte)(val & (~bits));
                    break;
                case MessagePublisher.BitsComp.Set:
                    val |= bits;
                    break;
            }
            SetDict68xxReg(devId, regId, cmd, val);
        }

        /// <summary>
        /// Creates a zeroed image sized for the current chain length. Code that changes the chain
        /// length has to call this again, or the Dict68xx helpers and the write generator work on
        /// an image of the old size.
        /// </summary>
        public void InitDict68xxChain(CmdCode68xx cmd)
        {
            Dict68xxRead[cmd] = new byte[IsoDaisyChainLength68xx * 6];
        }

        /// <summary>
        /// Sets the same byte register in every device's block, one step of 6 bytes per device
        /// across the image.
        /// </summary>
        public void SetDict68xxChain(byte regId, CmdCode68xx cmd, byte value)
        {
            byte[] dst = Dict68xxRead[cmd];
            for (int ii = 0; ii < dst.Length; ii += 6)
                SetDict68xxReg((byte)(ii / 6), regId, cmd, value);
        }

        public void SetClrDict68xxChain(byte regId, CmdCode68xx cmd, byte bits, MessagePublisher.BitsComp seta)
        {
            byte[] dst = Dict68xxRead[cmd];
            for (int ii = 0; ii < dst.Length; ii += 6)
                SetClrDict68xxReg((byte)(ii / 6), regId, cmd, bits, seta);
        }

        public double GetDict68xxRdcvVolt(byte devId, byte regId, CmdCode68xx cmd)
        {
            // The raw 16-bit value is scaled by 0.0001, so a raw 36000 gives 3.6.
            return GetDict68xxReg16(devId, regId, cmd) * 0.0001;
        }

        public double GetDict68xxRdcvCell0Volt(byte devId, byte cell0)
        {
            // There are three cells per register group. Example: cell0 7 gives group 2 and word 1,
            // so bytes 2 and 3 of the device's block under CellMonitorsAllRdcvs[2].
            int regGrp = cell0 / 3;
            int regOfs = (cell0 % 3);
            CmdCode68xx regCmd = CellMonitorsAllRdcvs[regGrp];
            return GetDict68xxRdcvVolt(devId, (byte)regOfs, regCmd);
        }

        public double GetDict68xxRdcvCellVolt(byte devId, byte cell)
        {
            // Converts a 1-based cell number to the 0-based index.
            int cell0 = cell - 1;
            return GetDict68xxRdcvCell0Volt(devId, (byte)cell0);
        }

        /// <summary>
        /// cells[ii] is the number of cells counted on device ii. The first that many cells of each
        /// device are summed, and an empty array gives 0.
        /// </summary>
        public double GetDict68xxRdcvSumOfCells(byte[] cells)
        {
            double val = 0;

            for (int ii = 0; ii < cells.Length; ii++)
            {
                byte tmpNoOfCells = cells[ii];
                byte devId = (byte)ii;
                for (int jj = 0; jj < tmpNoOfCells; jj++)
                {
                    byte cellMonitor = (byte)jj;
                    double tmp = GetDict68xxRdcvCell0Volt(devId, cellMonitor);
                    val += tmp;
                }
            }
            return val;
        }
        #endregion

        #region IMemDerivate & MessagePublisher
        /// <summary>
        /// Each WriteReg overload ends in WriteRegs with a single-byte array.
        /// </summary>
        public bool WriteReg(Regs rName, byte value)
        {
            return WriteReg((int)rName, value);
        }

        public bool WriteReg(int addr, byte value)
        {
            return WriteRegs(addr, new byte[] { value });
        }

        /// <summary>
        /// The register is read back even if the write failed. Only the bits in rbChkMask are
        /// compared. Example: writing 0x35 with mask 0x0F accepts a read of 0xA5, since both give
        /// 0x05. The result is true only if the write and the compare both succeed.
        /// </summary>
        public bool WriteReg(int addr, byte value, byte rbChkMask)
        {
            bool wrOk = WriteReg(addr, value);
            byte rd = ReadReg(addr);
            bool rdOk = (rd & rbChkMask) == (value & rbChkMask);
            if (wrOk && rdOk)
            {
                return true;
            }
            else
            {
                PublishMessage(MsgType.Error, string.Format("WriteReg: wrOk:{0}, rdOk:{1}, wrote:0x{3:X}, read:0x{2:X}, rbChkMask:0x{5:X}, addr:0x{4:X}", wrOk, rdOk, rd, value, addr, rbChkMask));
                return false;
            }
        }

        /// <summary>
        /// The register name and a delegate that writes one address go to EnumNameToAddrDlgt, and
        /// its result is returned.
        /// </summary>
        public bool WriteReg(string name, byte value)
        {
            return EnumNameToAddrDlgt(name, (int addr) => { return WriteReg(addr, value); });
        }

        public bool SetRegDefaultsReplace(string name, byte value)
        {
            return EnumNameToAddrDlgt(name, (int addr) => { return SetRegDefaultsReplace(addr, value); });
        }

        /// <summary>
        /// Only stores the value in RegDefaultsReplace under addr and always returns true; no frame
        /// is sent.
        /// </summary>
        public bool SetRegDefaultsReplace(int addr, byte value)
        {
            RegDefaultsReplace[addr] = value;
            return true;
        }

        /// <summary>
        /// Resolves the register and bit name through TryParseBitMaskInfo and stores the parsed
        /// value, cut to a byte, as the replacement default. A failed parse returns false.
        /// </summary>
        public bool SetRegDefaultsReplace(string name, string bitName)
        {
            BitMaskInfo bmi;
            if (!TryParseBitMaskInfo(name, bitName, out bmi))
                return false;
            if (SetRegDefaultsReplace(bmi.Addr, (byte)(bmi.Value)))
                return true;
            PublishMessage(MsgType.Error, string.Format("Register {0} couldn't be set.", name));
            return false;
        }

        /// <summary>
        /// WritePhy passes a double and WriteRaw a long, so overload resolution picks the matching
        /// WritePhyOrRaw.
        /// </summary>
        public bool WritePhy(string name, double value)
        {
            return EnumNameToAddrDlgt(name, (int addr) => { return WritePhyOrRaw(addr, value); });
        }

        public bool WriteRaw(string name, long value)
        {
            return EnumNameToAddrDlgt(name, (int addr) => { return WritePhyOrRaw(addr, value); });
        }

        /// <summary>
        /// The Cmd_ variants only queue the write. The matching Ret_WritePhy or Ret_WriteRaw
        /// collects the result through Ret_WriteRegs.
        /// </summary>
        public bool Cmd_WritePhy(string name, double value)
        {
            return EnumNameToAddrDlgt(name, (int addr) => { return Cmd_WritePhyOrRaw(addr, value); });
        }

        public bool Cmd_WriteRaw(string name, long value)
        {
            return EnumNameToAddrDlgt(name, (int addr) => { return Cmd_WritePhyOrRaw(addr, value); });
        }

        public bool Ret_WritePhy()
        {
            return Ret_WriteRegs();
        }

        public bool Ret_WriteRaw()
        {
            return Ret_WriteRegs();
        }
        #endregion
    }
}
