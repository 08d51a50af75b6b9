using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace OBDEREN.Common.IntelHex
{
    /// <summary>
    /// Reads an Intel-HEX file into its records, in file order.
    /// </summary>
    public class HexFile
    {
        public enum eRecordType
        {
            DataRecord = 0x00,
            EndOfFileRecord = 0x01,
            ExtendedSegmentAddressRecord = 0x02,
            StartSegmentAddressRecord = 0x03,
            ExtendedLinearAddressRecord = 0x04,
            StartLinearAddressRecord = 0x05
        }

        public class HexFileLine
        {
            public eRecordType RecordType { get; set; }

            /// <summary>
            /// Byte address of a data record; for an extended segment address record the segment
            /// base (segment * 16).
            /// </summary>
            public int Address { get; set; }

            public byte[] Data { get; set; }
        }

        public List<HexFileLine> HexFileLines { get; } = new List<HexFileLine>();

        public void LoadFile(string path)
        {
            HexFileLines.Clear();
            int lineNo = 0;
            foreach (var raw in File.ReadAllLines(path))
            {
                lineNo++;
                var line = raw.Trim();
                if (line.Length == 0)
                    continue;
                if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
                    throw new FormatException(string.Format("{0}({1}): not an Intel-HEX record", path, lineNo));

                var bytes = new byte[(line.Length - 1) / 2];
                byte sum = 0;
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = byte.Parse(line.Substring(1 + 2 * i, 2), NumberStyles.HexNumber);
                    sum += bytes[i];
                }
                int count = bytes[0];
                if (bytes.Length != count + 5 || sum != 0)
                    throw new FormatException(string.Format("{0}({1}): wrong length or checksum", path, lineNo));

                var record = new HexFileLine
                {
                    RecordType = (eRecordType)bytes[3],
                    Address = (bytes[1] << 8) | bytes[2],
                    Data = new byte[count]
                };
                Array.Copy(bytes, 4, record.Data, 0, count);
                if (record.RecordType == eRecordType.ExtendedSegmentAddressRecord)
                    record.Address = ((record.Data[0] << 8) | record.Data[1]) << 4;
                HexFileLines.Add(record);
            }
        }
    }
}
