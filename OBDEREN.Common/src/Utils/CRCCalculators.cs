namespace OBDEREN.Common.Utils
{
    /// <summary>
    /// Packet error codes of the 68xx/2949 serial frames.
    /// </summary>
    public static class CRCCalculators
    {
        private const ushort Crc15Polynomial = 0x4599;
        private const ushort Pec10Polynomial = 0x08F;
        private const ushort PecSeed = 0x0010;

        /// <summary>
        /// 15-bit PEC (CAN CRC15 polynomial, seed 16) over len bytes from offset, returned shifted
        /// left by one as it is sent: high byte first, bit 0 always zero.
        /// </summary>
        public static ushort CalcCANCRC15(byte[] data, int len, int offset)
        {
            int remainder = PecSeed;
            for (int i = offset; i < offset + len; i++)
            {
                for (int bit = 7; bit >= 0; bit--)
                {
                    int din = ((data[i] >> bit) & 1) ^ ((remainder >> 14) & 1);
                    remainder = (remainder << 1) & 0x7FFF;
                    if (din != 0)
                        remainder ^= Crc15Polynomial;
                }
            }
            return (ushort)(remainder << 1);
        }

        /// <summary>
        /// Writes the PEC of the bytes from offset up to dataStart big-endian to
        /// data[dataStart] and data[dataStart + 1].
        /// </summary>
        public static void AddCANCRC15(byte[] data, int dataStart, int offset = 0)
        {
            ushort pec = CalcCANCRC15(data, dataStart - offset, offset);
            data[dataStart] = (byte)(pec >> 8);
            data[dataStart + 1] = (byte)pec;
        }

        /// <summary>
        /// 10-bit data PEC over len bytes from offset. On receive (rx) the 6-bit command counter
        /// in the upper bits of the byte after the data is included, as the device computes it.
        /// </summary>
        public static ushort pec10_calc(byte[] data, bool rx, int len, int offset)
        {
            int remainder = PecSeed;
            for (int i = offset; i < offset + len; i++)
            {
                remainder ^= data[i] << 2;
                remainder = Pec10Shift(remainder, 8);
            }
            if (rx)
            {
                remainder ^= (data[offset + len] & 0xFC) << 2;
                remainder = Pec10Shift(remainder, 6);
            }
            return (ushort)(remainder & 0x3FF);
        }

        private static int Pec10Shift(int remainder, int bits)
        {
            for (int bit = 0; bit < bits; bit++)
            {
                if ((remainder & 0x200) != 0)
                    remainder = (remainder << 1) ^ Pec10Polynomial;
                else
                    remainder <<= 1;
            }
            return remainder & 0x3FF;
        }
    }
}
