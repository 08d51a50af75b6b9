/*
 * Defines result types for the OBDEREN2947_8_9 device class, plus a static DebugAdditions helper
 * that runs register-level sequences over an IDeviceAccess. Each helper operation wraps its
 * register traffic in go2debug and exit_debug. It stages data and a target address in the buffer
 * at 0x0140, writes a command code to register 0xD0, then polls 0xD0 until it reads zero. Built on
 * this, sw_byp_prom_read fetches eight 18-bit prom rows, and the patch methods repack bits of
 * those rows into register words or scaled 24-bit floats written back the same way. SetDeiveAccess
 * must run first, and byte statuses (0 means success) are ORed across steps.
 */
namespace OBDEREN.MixedSignalDevices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using OBDEREN.Common.Utils;
    using OBDEREN.MixedSignalDevices;
    /// <summary>
    /// This class iSbased on the 6Byte tranmssit mechanism of the original OBDEREN2947-1-LTM-DC2432A-A express demo.
    /// </summary>
    public partial class OBDEREN2947_8_9 : DeviceBase , IMemDerivate, IAsyncDeviceAccess, IDeviceAccess
    {
        #region TransferTypes

        /// <summary>
        /// Results of an analysis of terminal readback from a fast transfer
        /// </summary>
        public partial class FastSSHTSet
        {
            /// <summary>
            /// Each member is a distinct power of two, so a check can report several handshake
            /// problems at once as a combined value.
            /// </summary>
            [Flags]
            public enum ChkHandShakeResult
            {
                EOCCleared = 16,
                FirstEOCNotFinal = 8,
                NoEOC = 4,
                NoFinalEOC = 2,
                WrongEOCOrder = 1,
            }
            /// <summary>
            /// Pairs the combined ChkHandShakeResult flags with a text message; ToString prints the
            /// flags first, then the message.
            /// </summary>
            public class ChkHandShakeResultClass
            {
                public string ErrMessage;
                public OBDEREN2947_8_9.FastSSHTSet.ChkHandShakeResult ResultFlags;
                public override string ToString()
                {
                    return $"ChkHandShakeResult({ResultFlags}):{ErrMessage}";
                }
            }
            /// <summary>
            /// EocAuxPasVI2I1 (0xF) is exactly I1|I2|PasV|Aux, so it tests for all four low-nibble
            /// bits together; Undefined (0x100) lies outside that nibble and never overlaps them.
            /// </summary>
            [Flags]
            public enum HandShakeByte
            {
                EocAuxPasVI2I1 = 0xF, I1 = 0x8, I2 = 0x4, PasV = 0x2, Aux = 0x1, Undefined = 0x100
            }

            /// <summary>
            /// Based on byte, so at most eight such flags fit; the three defined ones can be
            /// combined.
            /// </summary>
            [Flags]
            public enum HandShakeTest : byte
            {
                First = 1, FirstNonZero = 2, Last = 4
            }
            /// <summary>
            /// Adds one line for each measurement whose Has flag is set, as the G6-formatted
            /// physical value followed by the raw value in hex. The handshake and first-nonzero
            /// lines are likewise conditional, while the FACTRL/ADCCONF line is always appended, so
            /// the result is never empty.
            /// </summary>
            public override string ToString()
            {
                return (HasI1 ? $"\nI1={I1Phy:G6}(0x{I1:X})" : "") + (HasI2 ? $"\nI2={I2Phy:G6}(0x{I2:X})" : "") + (HasPasV ? $"\nPV={PasVPhy:G6}(0x{PasV:X})" : "") + (HasAux ? $"\nAx={AuxPhy:G6}(0x{Aux:X})" : "")
                     + (HasHS ? $"\nHS={HS} LastHS={LastHS}" : "") + (HasFirstNonZero ? $"\nFirstNonZero={FirstNonZero} at pos {FirstNonZeroIndex} (HS index {FirstNonZeroHSIndex})" : "") + $"\nFACTRL:{FaCtrl}, ADCCONF:{AdcConf}";
            }
        } // class FastSSHTSet

        /// <summary>
        /// Holds a register address and value both as raw integers and as enum objects, so ToString
        /// can print the symbolic name next to the hex number.
        /// </summary>
        public class BitMaskInfo
        {
            public int Addr;
            public int Value;
            public object EnumAddr;
            public object EnumValue;
            public override string ToString()
            {
                return $"BMI: {EnumAddr}(0x{Addr:X}):{EnumValue} (0x{Value:X})";
            }
        }

        #endregion TransferTypes

        #region DebugAdditions


        private static class DebugAdditions
        {
            /// <summary>
            /// Shared by every register helper below; if SetDeiveAccess has not been called, the
            /// first helper that dereferences it throws a NullReferenceException.
            /// </summary>
            private static IDeviceAccess _deviceAccess;

            public static void SetDeiveAccess(IDeviceAccess deviceAccess)
            {
                _deviceAccess = deviceAccess;
            }

            private static void delay(int ms)
            {
                System.Threading.Thread.Sleep(ms);
            }

            private static bool OBDEREN2949_WRITE(int addr, byte data)
            {
                return _deviceAccess.WriteRegs(addr, new byte[] { data });
            }

            /// <summary>
            /// Returns 0 on success and 255 when the read yields null or a different length; on
            /// failure `data` keeps its previous contents, so callers must check the status.
            /// </summary>
            private static byte OBDEREN2949_READ(int addr, int len, byte[] data)
            {
                var result = _deviceAccess.ReadRegs(addr, len);
                if (result != null && result.Length == len)
                {
                    result.CopyTo(data, 0);
                    return 0;
                }

                return 255;
            }

            /// <summary>
            /// Only the first `len` bytes of `data` are sent, so a larger scratch buffer can be
            /// passed as is.
            /// </summary>
            private static bool OBDEREN2949_WRITE(int addr, int len, byte[] data)
            {
                return _deviceAccess.WriteRegs(addr, data.Take(len).ToArray());
            }

            /// <summary>
            /// Reads the register, sleeping 5 ms between attempts, until it equals `data`; returns
            /// 0 on a match. The timeout flag is set after a failed read, so one more read happens
            /// after `timeout` ms have passed before 255 is returned. With timeout 200, that means
            /// roughly forty attempts.
            /// </summary>
            private static byte OBDEREN2949_PollReg(int addr, byte data, ushort timeout)
            {
                DateTime start = DateTime.Now;
                bool timedOut = false;
                while (true)
                {
                    var result = _deviceAccess.ReadRegs(addr, 1);
                    if (result != null && result.Length == 1 && result[0] == data)
                    {
                        return 0;
                    }

                    if (timedOut)
                        return 255;
                    timedOut = (DateTime.Now - start).TotalMilliseconds > timeout;
                    System.Threading.Thread.Sleep(5);
                }
            }

            /// <summary>
            /// Converts with the f24def format and stores the low 24 bits most-significant byte
            /// first in result[0..2]; result needs at least three bytes.
            /// </summary>
            private static void OBDEREN2949_FloatToF24Bytes(double flVal, byte[] result)
            {
                long temp = NumericExtensions.IEEEDoubleToBin(flVal, f24def, 0);
                result[0] = (byte)(temp >> 16);
                result[1] = (byte)(temp >> 8);
                result[2] = (byte)temp;
            }
            #region CONSTANTS

            /// <summary>
            /// Each group gives _row, _srb, _msk, _pos, _stp and _ctr values. The _stp/_ctr pairs
            /// equal the weight and center literals later passed to convert_prom_int2float, and
            /// T0_pos, FAP_pos and FAT_pos equal the sxram addresses 0, 3 and 6 used in
            /// patch_comps.
            /// </summary>
            private const int T0_row = 0, T0_srb = 0, T0_msk = (1 << 0), T0_pos = 0;                                                         
            private const double T0_stp = 1.0, T0_ctr = 25.0;
            private const int FAP_row = 0, FAP_srb = 0, FAP_msk = (1 << 4), FAP_pos = 3;                                                     
            private const double FAP_stp = 0.00125, FAP_ctr = 1.0;
            private const int FAT_row = 0, FAT_srb = 0, FAT_msk = (1 << 5), FAT_pos = 6;                                                     
            private const double FAT_stp = 0.000016, FAT_ctr = 0.0;
            private const int TOC_row = 0, TOC_srb = 0, TOC_msk = (1 << 0), TOC_pos = 9;                                                     
            private const double TOC_stp = 0.1875, TOC_ctr = 0.0;
            private const int TGC_row = 0x09, TGC_srb = 1, TGC_msk = (1 << 8), TGC_pos = 12;                                                 
            private const double TGC_stp = 0.000391, TGC_ctr = 1.0;
            private const int GCP_row = 0x0d, GCP_srb = 0, GCP_msk = (1 << 7), GCP_pos = 15;                                                 
            private const double GCP_stp = 0.000977, GCP_ctr = 1.0;
            private const int GCV_row = 0x0f, GCV_srb = 8, GCV_msk = (1 << 7), GCV_pos = 18;             
            private const double GCV_stp = 0.000977, GCV_ctr = 1.0;
            private const int GCI1_row = 0x0d, GCI1_srb = 8, GCI1_msk = (1 << 7), GCI1_pos = 21;                                             
            private const double GCI1_stp = 0.000977, GCI1_ctr = 1.0;
            private const int GCI2_row = 0x0b, GCI2_srb = 8, GCI2_msk = (1 << 7), GCI2_pos = 24;                                             
            private const double GCI2_stp = 0.000977, GCI2_ctr = 1.0;
            private const int GCP2_row = 0x0b, GCP2_srb = 0, GCP2_msk = (1 << 7), GCP2_pos = 27;                                             
            private const double GCP2_stp = 0.000977, GCP2_ctr = 1.0;
            #endregion

            #region InternalPhysicalNodesSoftwareDebug

            /// <summary>
            /// Writes 0x03 into the staging buffer and 0x07 to the command register, then waits a
            /// fixed 100 ms instead of polling 0xD0.
            /// </summary>
            private static void en_eser_rst()
            {
                go2debug();
                OBDEREN2949_WRITE(0x0140, 0x03);
                OBDEREN2949_WRITE(0x00D0, 0x07);
                delay(100);
                exit_debug();
            }
            /// <summary>
            /// Three writes to 0xFE in a fixed order; exit_debug sends the same values in reverse
            /// order, so the two must stay paired around every operation.
            /// </summary>
            private static void go2debug()
            {
                OBDEREN2949_WRITE(0xFE, 100);
                OBDEREN2949_WRITE(0xFE, 101);
                OBDEREN2949_WRITE(0xFE, 66);
            }

            private static void exit_debug()
            {
                OBDEREN2949_WRITE(0xFE, 66);
                OBDEREN2949_WRITE(0xFE, 101);
                OBDEREN2949_WRITE(0xFE, 100);
            }
            /// <summary>
            /// Waits up to 200 ms for register 0xD0 to return to zero, meaning the command written
            /// there has completed.
            /// </summary>
            private static byte poll_sw_byp_action_over()
            {
                return OBDEREN2949_PollReg(0xD0, 0x00, 200);       // no bits set
            }

            /// <summary>
            /// data needs at least three bytes. They go to 0x0140..0x0142 and the target address
            /// follows them, all in one 4-byte write at 0x0140. Command 0x03 is then written to
            /// 0xD0, and the returned status is the poll result.
            /// </summary>
            private static byte sw_byp_write(byte address, byte[] data)
            {
                byte[] l_data = new byte[2 + 3];
                go2debug();
                l_data[0] = data[0];
                l_data[1] = data[1];
                l_data[2] = data[2];
                l_data[3] = address;
                OBDEREN2949_WRITE(0x0140, 4, l_data);
                l_data[0] = 0x03;
                OBDEREN2949_WRITE(0x00D0, 1, l_data);
                var result = poll_sw_byp_action_over();
                exit_debug();
                return result;
            }

            /// <summary>
            /// Writes the address at 0x0143, issues command 0x04, then reads the three result bytes
            /// from 0x0140 into data. Because `|` does not short-circuit, the read still runs after
            /// a poll timeout, and either failure makes the status nonzero.
            /// </summary>
            private static byte sw_byp_read(byte address, byte[] data)
            {
                byte[] l_data = new byte[1 + 3];
                go2debug();
                l_data[0] = address;
                OBDEREN2949_WRITE(0x0143, 1, l_data);
                l_data[0] = 0x04;
                OBDEREN2949_WRITE(0x00D0, 1, l_data);
                var result = (byte)(poll_sw_byp_action_over() | OBDEREN2949_READ(0x0140, 3, data));
                exit_debug();
                return result;
            }

            /// <summary>
            /// Uses one buffer for both directions: l_data[0] is the address in, and l_data[1..3]
            /// receive the three bytes out. This matches the sw_byp_write calls that pass l_data[0]
            /// as address and the bytes after it as data.
            /// </summary>
            private static byte sw_byp_read_into(byte[] l_data)
            {
                byte[] rd_data = new byte[3];
                var result = sw_byp_read(l_data[0], rd_data);
                Array.Copy(rd_data, 0, l_data, 1, 3);
                return result;
            }

            /// <summary>
            /// Same staging layout as sw_byp_write, but the three data bytes are the F24 encoding
            /// of `data`. It uses command 0x05 and targets sxram addresses.
            /// </summary>
            private static byte sxram_write(byte address, float data)
            {
                byte[] l_data = new byte[2 + 3];
                go2debug();
                OBDEREN2949_FloatToF24Bytes(data, l_data);
                l_data[1 + 2] = address;
                OBDEREN2949_WRITE(0x0140, 4, l_data);
                l_data[0] = 0x05;
                OBDEREN2949_WRITE(0x00D0, 1, l_data);
                var result = poll_sw_byp_action_over();
                exit_debug();
                return result;
            }

            /// <summary>
            /// Writes 00 00 01 to address 0x60; sw_byp_prom_rddis writes 00 00 00 there. Prom row
            /// reads are bracketed between the two.
            /// </summary>
            private static byte sw_byp_prom_rden()
            {
                byte[] wr_data = new byte[2 + 3];
                wr_data[0] = 0x60;
                wr_data[1] = 0x00;
                wr_data[2] = 0x00;
                wr_data[3] = 0x01;
                return sw_byp_write(wr_data[0], (wr_data.Skip(1)).ToArray());
            }

            private static byte sw_byp_prom_rddis()
            {
                byte[] l_data = new byte[2 + 3];
                l_data[0] = 0x60;
                l_data[1] = 0x00;
                l_data[2] = 0x00;
                l_data[3] = 0x00;
                return sw_byp_write(l_data[0], (l_data.Skip(1)).ToArray());
            }

            /// <summary>
            /// prom needs at least eight entries. Rows 0x50..0x57 are read, with each row's three
            /// bytes combined most-significant first and masked to 18 bits; for example, bytes 0x07
            /// 0x12 0x34 give 0x71234 &amp; 0x3FFFF = 0x31234. A failed read leaves the previous
            /// row's bytes in prom_field, but the status still turns nonzero.
            /// </summary>
            private static byte sw_byp_prom_read(uint[] prom)
            {
                byte[] prom_field = new byte[3];
                byte result = 0x00;


                result |= sw_byp_prom_rden();

                for (byte i = 0x00; i < 0x08; i++)
                {
                    result |= sw_byp_read((byte)(0x50 + i), prom_field);
                    prom[i] = (uint)0x3ffff & (((uint)prom_field[0x00] << 0x10) + ((uint)prom_field[0x01] << 0x08) + (uint)prom_field[0x02]);
                }

                result |= sw_byp_prom_rddis();
                return result;
            } // sw_byp_prom_read
            #endregion
            #region PatchesImplementation

            /// <summary>
            /// Reads prom rows 0x50..0x57 as 3-byte values (l_data[2] middle byte, l_data[3] low
            /// byte). It repacks selected bit fields into the low two bytes of 24-bit words and
            /// writes them to registers 0x7C, 0x7A, 0x7B, 0x77, 0x78, 0x21 and 0x20. prom_field[0]
            /// serves as scratch for the source byte and is zeroed before each write, so the high
            /// data byte sent is always 0.
            /// </summary>
            public static byte patch_trim_ana_regs()
            {
                byte[] prom_field = new byte[3];
                byte[] l_data = new byte[2 + 3];

                byte result = 0x00;

                result |= sw_byp_prom_rden();

                l_data[0] = 0x50;
                result |= sw_byp_read_into(l_data);


                // Register 0x7C gets bits 3..6 of row 0x50's low byte as a 4-bit value; for
                // example, low byte 0x5A gives (0x5A & 0x78) >> 3 = 0x0B, sent as 00 00 0B.
                prom_field[0] = l_data[0x03];

                prom_field[0x02] = (byte)((prom_field[0x00] & 0x78) >> 0x03);
                prom_field[0x00] = 0x00;
                prom_field[0x01] = 0x00;
                l_data[0x01] = prom_field[0];
                l_data[0x02] = prom_field[1];
                l_data[0x03] = prom_field[2];
                l_data[0x00] = 0x7C;
                result |= sw_byp_write(l_data[0], (l_data.Skip(1)).ToArray());


                // Register 0x7A low byte: bits 0..4 come from bits 3..7 of row 0x53's middle byte,
                // and bits 5..7 from bits 1..3 of row 0x57's middle byte. Its middle byte takes
                // bits 0..2 from bits 4..6 of row 0x57's middle byte.
                l_data[0] = 0x53;
                result |= sw_byp_read_into(l_data);
                prom_field[0] = l_data[0x02];
                prom_field[0x02] = (byte)((prom_field[0x00] & 0xF8) >> 0x03);

                l_data[0] = 0x57;
                result |= sw_byp_read_into(l_data);
                prom_field[0] = l_data[0x02];
                prom_field[0x02] = (byte)(prom_field[0x02] | ((prom_field[0x00] & 0x0E) << 0x04));
                prom_field[0x01] = (byte)((prom_field[0x00] & 0x70) >> 0x04);


                // Adds bits 5..7 of row 0x57's low byte as bits 3..5 of the 0x7A middle byte, next
                // to the three bits placed just before.
                prom_field[0] = l_data[0x03];
                prom_field[0x01] = (byte)(prom_field[0x01] | ((prom_field[0x00] & 0xE0) >> 0x02));

                prom_field[0x00] = 0x00;
                l_data[0x01] = prom_field[0];
                l_data[0x02] = prom_field[1];
                l_data[0x03] = prom_field[2];
                l_data[0x00] = 0x7A;
                result |= sw_byp_write(l_data[0], (l_data.Skip(1)).ToArray());


                // Register 0x7B takes the low nibble of row 0x54's middle byte as its middle byte
                // and row 0x54's whole low byte unchanged.
                l_data[0] = 0x54;
                result |= sw_byp_read_into(l_data);
                prom_field[0] = l_data[0x02];
                prom_field[0x01] = (byte)(prom_field[0x00] & 0x0F);

                prom_field[0] = l_data[0x03];
                prom_field[0x02] = prom_field[0];

                prom_field[0x00] = 0x00;
                l_data[0x01] = prom_field[0];
                l_data[0x02] = prom_field[1];
                l_data[0x03] = prom_field[2];
                l_data[0x00] = 0x7B;
                result |= sw_byp_write(l_data[0], (l_data.Skip(1)).ToArray());


                // Register 0x77 middle byte: bits 4..6 of row 0x54's middle byte stay in place,
                // row 0x55 middle bit 0 becomes bit 3, and row 0x55 low bits 5..7 become bits
                // 0..2. Row 0x55 low bits 1..4 form the low byte.
                l_data[0] = 0x54;
                result |= sw_byp_read_into(l_data);
                prom_field[0] = l_data[0x02];
                prom_field[0x01] = (byte)(prom_field[0x00] & 0x70);

                l_data[0] = 0x55;
                result |= sw_byp_read_into(l_data);
                prom_field[0] = l_data[0x02];
                prom_field[0x01] = (byte)(prom_field[0x01] | ((prom_field[0x00] & 0x01) << 0x03));

                prom_field[0] = l_data[0x03];
                prom_field[0x01] = (byte)(prom_field[0x01] | ((prom_field[0x00] & 0xE0) >> 0x05));
                prom_field[0x02] = (byte)((prom_field[0x00] & 0x1E) >> 0x01);

                prom_field[0x00] = 0x00;
                l_data[0x01] = prom_field[0];
                l_data[0x02] = prom_field[1];
                l_data[0x03] = prom_field[2];
                l_data[0x00] = 0x77;
                result |= sw_byp_write(l_data[0], (l_data.Skip(1)).ToArray());


                // Register 0x78 low byte: bits 2..7 of row 0x55's middle byte go to bits 0..5, and
                // bit 1 of row 0x56's low byte goes to bit 7. Bits 2..6 of that low byte form the
                // middle byte.
                l_data[0] = 0x55;
                result |= sw_byp_read_into(l_data);
                prom_field[0] = l_data[0x02];
                prom_field[0x02] = (byte)((prom_field[0x00] & 0xFC) >> 0x02);

                l_data[0] = 0x56;
                result |= sw_byp_read_into(l_data);
                prom_field[0] = l_data[0x03];
                prom_field[0x02] = (byte)(prom_field[0x02] | ((prom_field[0x00] & 0x02) << 0x06));
                prom_field[0x01] = (byte)((prom_field[0x00] & 0x7C) >> 0x02);



                prom_field[0x00] = 0x00;
                l_data[0x01] = prom_field[0];
                l_data[0x02] = prom_field[1];
                l_data[0x03] = prom_field[2];
                l_data[0x00] = 0x78;
                result |= sw_byp_write(l_data[0], (l_data.Skip(1)).ToArray());


                // Register 0x21 gets bits 3..6 of row 0x56's middle byte as its middle byte; low
                // and high bytes are cleared.
                l_data[0] = 0x56;
                result |= sw_byp_read_into(l_data);
                prom_field[0] = l_data[0x02];
                prom_field[0x01] = (byte)((prom_field[0x00] & 0x78) >> 0x03);

                prom_field[0x00] = 0x00;
                prom_field[0x02] = 0x00;
                l_data[0x01] = prom_field[0];
                l_data[0x02] = prom_field[1];
                l_data[0x03] = prom_field[2];
                l_data[0x00] = 0x21;
                result |= sw_byp_write(l_data[0], (l_data.Skip(1)).ToArray());


                // Register 0x20 middle byte: bits 0..2 of row 0x56's middle byte go to bits 1..3,
                // and bit 7 of row 0x56's low byte goes to bit 0.
                l_data[0] = 0x56;
                result |= sw_byp_read_into(l_data);
                prom_field[0] = l_data[0x02];
                prom_field[0x01] = (byte)((prom_field[0x00] & 0x07) << 0x01);

                prom_field[0] = l_data[0x03];
                prom_field[0x01] = (byte)(prom_field[0x01] | ((prom_field[0x00] & 0x80) >> 0x07));
                prom_field[0x00] = 0x00;
                prom_field[0x02] = 0x00;
                l_data[0x01] = prom_field[0];
                l_data[0x02] = prom_field[1];
                l_data[0x03] = prom_field[2];
                l_data[0x00] = 0x20;
                result |= sw_byp_write(l_data[0], (l_data.Skip(1)).ToArray());

                // Reading is disabled even when an earlier step failed; the ORed status still
                // reports the failure.
                result |= sw_byp_prom_rddis();

                return result;
            } // patch_trim_ana_regs

            /// <summary>
            /// Runs the full trim patch, then reads register 0x7A back and sets bit 1 of its most
            /// significant data byte (l_data[1], the first byte written).
            /// </summary>
            private static byte patch_trim_ana_regs_gerd()             // adds an additional bit
            {
                byte[] l_data = new byte[2 + 3];
                byte result = 0x00;

                result = patch_trim_ana_regs();
                l_data[0] = 0x7A;
                result |= sw_byp_read_into(l_data);
                l_data[0x01] |= 0x02;
                result |= sw_byp_write(l_data[0], (l_data.Skip(1)).ToArray());
                return result;
            }             // patch_trim_ana_regs_gerd

            /// <summary>
            /// Linear scaling: for example, -112 with weight 0.000977 and center 1.0 gives about
            /// 0.890576.
            /// </summary>
            private static float convert_prom_int2float(short data_input, float weight, float center)
            {
                return data_input * weight + center;
            } // convert_prom_int2float

            /// <summary>
            /// Takes the field above the shift, treats n_bits_mask as its sign bit, and returns it
            /// as a two's-complement value; bits above the mask are discarded. For example, row
            /// 0x0190 with shift 0 and mask 0x80 has the sign bit set, giving -128 + 0x10 = -112,
            /// while 0x1A3 with shift 1 and mask 0x100 gives 0xD1 = 209.
            /// </summary>
            private static short convert_prom_row2int(ushort row_input, byte sht_rght_bits, ushort n_bits_mask)
            {
                short zw_half = (short)(row_input >> sht_rght_bits);
                if (((n_bits_mask) & zw_half) == (n_bits_mask))
                {
                    zw_half = (short)(-n_bits_mask + (int)((zw_half) & (n_bits_mask - 1)));
                }
                else
                {
                    zw_half = (short)((zw_half) & (n_bits_mask - 1));
                }

                return zw_half;
            } // convert_prom_row2int

            /// <summary>
            /// comp_array needs at least six entries. The (ushort) casts keep only the low 16 of
            /// each row's 18 bits. Entry 0 is a 9-bit signed field (bits 1..9 of row 3); entries
            /// 1..5 are 8-bit signed fields from bits 0..7 or 8..15 of rows 0..2. Each is then
            /// scaled around 1.0.
            /// </summary>
            private static byte prom2comp_floats(float[] comp_array)
            {
                uint[] prom = new uint[8];
                var result = sw_byp_prom_read(prom);

                short zw_half = convert_prom_row2int((ushort)prom[3], 1, 1 << 8);
                comp_array[0] = convert_prom_int2float(zw_half, 0.000391f, 1.0f);

                zw_half = convert_prom_row2int((ushort)prom[1], 0, 1 << 7);
                comp_array[1] = convert_prom_int2float(zw_half, 0.000977f, 1.0f);

                zw_half = convert_prom_row2int((ushort)prom[0], 8, 1 << 7);
                comp_array[2] = convert_prom_int2float(zw_half, 0.000977f, 1.0f);

                zw_half = convert_prom_row2int((ushort)prom[1], 8, 1 << 7);
                comp_array[3] = convert_prom_int2float(zw_half, 0.000977f, 1.0f);

                zw_half = convert_prom_row2int((ushort)prom[2], 8, 1 << 7);
                comp_array[4] = convert_prom_int2float(zw_half, 0.000977f, 1.0f);

                zw_half = convert_prom_row2int((ushort)prom[2], 0, 1 << 7);
                comp_array[5] = convert_prom_int2float(zw_half, 0.000977f, 1.0f);
                return result;
            } // prom2comp_floats



            /// <summary>
            /// fapmax is a 5-bit signed value whose bits 4..0 come from bit 15 of row 4, bit 9 of
            /// row 5, bit 15 of row 6, bit 15 of row 7 and bit 3 of row 7. For example, bits 10010
            /// give -16 + 2 = -14, and 1.0 - 14*0.00125 = 0.9825.
            /// </summary>
            public static byte patch_comps()
            {
                float fapmax, fatmax;
                uint[] prom = new uint[8];
                byte[] packed_int = new byte[2 + 3];
                var result = sw_byp_prom_read(prom);
                packed_int[0x02] = 0x00;
                packed_int[0x00] = (byte)((prom[4] & 0xFF00) >> 0x08);
                packed_int[0x02] |= (byte)((packed_int[0x00] >> 0x03) & (1 << 4));
                packed_int[0x00] = (byte)((prom[5] & 0xFF00) >> 0x08);
                packed_int[0x02] |= (byte)((packed_int[0x00] << 0x02) & (1 << 3));
                packed_int[0x00] = (byte)((prom[6] & 0xFF00) >> 0x08);
                packed_int[0x02] |= (byte)((packed_int[0x00] >> 0x05) & (1 << 2));
                packed_int[0x00] = (byte)((prom[7] & 0xFF00) >> 0x08);
                packed_int[0x02] |= (byte)((packed_int[0x00] >> 0x06) & (1 << 1));
                packed_int[0x00] = (byte)((prom[7] & 0xFF));
                packed_int[0x02] |= (byte)((packed_int[0x00] >> 0x03) & (1 << 0));
                fapmax = convert_prom_int2float(convert_prom_row2int(packed_int[0x02], 0, 1 << 4), 0.001250f, 1.0f);
                // fatmax is a 6-bit signed value: bit 5 from row 3 bit 10, bit 4 from row 0 bit 7,
                // bits 3..1 from row 0 bits 2..0, and bit 0 from row 2 bit 16. Since & binds
                // tighter than |, only that one bit is ORed in. For example, 0x21 gives -31 *
                // 0.000016 = -0.000496.
                packed_int[0x03] = 0x00;
                packed_int[0x02] = 0x00;
                packed_int[0x00] = (byte)((prom[3] & 0xFF00) >> 0x08);
                packed_int[0x03] |= (byte)((packed_int[0x00] << 0x03) & (1 << 5));
                packed_int[0x00] = (byte)((prom[0] & 0xFF));
                packed_int[0x03] |= (byte)((packed_int[0x00] >> 0x03) & (1 << 4));
                packed_int[0x03] |= (byte)((packed_int[0x00] & 0x07) << 0x01);
                packed_int[0x00] = (byte)((prom[2] & 0xFF0000) >> 0x10);
                packed_int[0x02] = (byte)(packed_int[0x00] & (1 << 0x00) | packed_int[0x03]);
                fatmax = convert_prom_int2float(convert_prom_row2int(packed_int[0x02], 0, 1 << 5), 0.000016f, 0.0f);
                // Writes 25.0 and the two computed values to sxram addresses 0, 3 and 6. Each
                // write is a separate debug session, and all statuses are ORed.
                result |= sxram_write(0x00, 25.000000f);
                result |= sxram_write(0x03, fapmax);
                result |= sxram_write(0x06, fatmax);
                return result;
            } // patch_comps
            #endregion

        }

        #endregion DebugAdditions
    } // class OBDEREN2947_8_9
} // namespace
