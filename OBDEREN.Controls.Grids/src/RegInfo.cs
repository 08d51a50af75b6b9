/*
 * Describes one device register for display: address, writability, atom byte size, sign and
 * float24 flags, unit, optional bit-mask enum and the current CellFormat. It reads raw and
 * physical values from the device access object by address, and it converts in both directions
 * between device values and the hex, decimal, binary or physical form a cell shows.
 */
using System;
using OBDEREN.Common.Utils;
using OBDEREN.MixedSignalDevices;

namespace OBDEREN.Controls.Grids
{
    public class RegInfo
    {
        public RegInfo(IAsyncDeviceAccess deviceAccess, int addr, bool rw, bool physical, Type bitMaskEnumType = null, string[] bitMasksDescriptions = null, byte atomSize = 0, bool atomSigned = false, bool atomFloat24 = false, string atomUnit = null)
        {
            _physical = physical;
            _deviceAccess = deviceAccess;
            Addr = addr;
            RW = rw;
            AtomSize = atomSize;
            AtomSigned = atomSigned;
            AtomFloat24 = atomFloat24;
            AtomUnit = atomUnit;
            BitMaskEnumType = bitMaskEnumType;
            BitMasksDescriptions = bitMasksDescriptions;

            // RawType is picked from the atom shape. Float24 maps to uint; otherwise it is the
            // smallest integer type of at least atomSize bytes, so size 3 signed gives int and
            // size 0 (plain registers) gives byte or sbyte.
            if (atomFloat24)
            {
                RawType = typeof(uint);
            }
            else if (atomSize <= 1)
            {
                RawType = atomSigned ? typeof(sbyte) : typeof(byte);
            }
            else if (atomSize <= 2)
            {
                RawType = atomSigned ? typeof(short) : typeof(ushort);
            }
            else if (atomSize <= 4)
            {
                RawType = atomSigned ? typeof(int) : typeof(uint);
            }
            else
            {
                RawType = atomSigned ? typeof(long) : typeof(ulong);
            }
        }

        #region Cell Info
        /// <summary>
        /// Numbering starts at 1, so an unset Format (0) is not a member, and both conversions
        /// return false for it.
        /// </summary>
        public enum Format : byte
        {
            Hex = 1,
            Dec, Bin, Phy
        }

        public Type RawType { get; private set; }

        public Format CellFormat { get; set; }

        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        public Type BitMaskEnumType { get; private set; }
        // ReSharper disable once AutoPropertyCanBeMadeGetOnly.Global
        public String[] BitMasksDescriptions { get; private set; }

        public bool RW { get; private set; }

        public int Addr { get; private set; }

        public byte AtomSize { get; private set; }

        public bool AtomSigned { get; private set; }
        public bool AtomFloat24 { get; private set; }

        ////////////////phy stuff ///////////
        private readonly bool _physical;
        /// <summary>
        /// Physical registers show their unit and the device's LSB in engineering notation; other
        /// registers fall back to the plain raw-data text.
        /// </summary>
        public string PhysicalValueTooltip => IsPhysical ? $"Physical value in {AtomUnit} (LSB: {_deviceAccess.GetPhyLsb(Addr).ToEngineeringNotation(true, AtomUnit)})" : RawDataTooltip;
        public string RAWDataTooltip => IsPhysical ? $"{RawDataTooltip} (LSB: {_deviceAccess.GetPhyLsb(Addr).ToEngineeringNotation(true, AtomUnit)})" : RawDataTooltip;

        // ReSharper disable once ArrangeTypeMemberModifiers
        const string RawDataTooltip = "RAW data";

        readonly IAsyncDeviceAccess _deviceAccess;
        public double ReadPhy()
        {
            return _deviceAccess.GetDictPhyValue(Addr);
        }

        public object ReadRaw()
        {
            return _deviceAccess.GetDictRawValue(Addr);
        }

        public string AtomUnit { get; private set; }

        public bool IsPhysical
        {
            get { return _physical; }
        }
        #endregion

        /// <summary>
        /// Strings are accepted only in Hex and Bin format, and non-strings only in Dec and Phy;
        /// any other combination returns false with a null value. reformatedValue gets a prefixed
        /// copy only when the prefix was missing and stays null otherwise, while parsing uses the
        /// text as typed.
        /// </summary>
        public bool ConvertFromCellFormat(object formatedValue, out string reformatedValue, out object value)
        {
            reformatedValue = null;
            var str = formatedValue as string;
            if (str != null)
            {
                switch (CellFormat)
                {
                    case Format.Hex:
                        if (str.StartsWith("0x") == false)
                        {
                            reformatedValue = "0x" + str;
                        }
                        value = str.HexTo(RawType);
                        break;
                    case Format.Bin:
                        if (str.StartsWith("0b") == false)
                        {
                            reformatedValue = "0b" + str;
                        }
                        value = StringExtension.BinStringTo(RawType, str);
                        break;
                    default:
                        value = null;
                        return false;
                }
            }
            else
            {
                switch (CellFormat)
                {
                    case Format.Dec:
                        value = formatedValue.ChangeTypeLimit(RawType);
                        break;
                    case Format.Phy:
                        // This is an unboxing cast, so the input must be a boxed double, as the
                        // double-typed physical editor supplies.
                        value = (double)formatedValue;
                        break;
                    default:
                        value = null;
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Phy format requires a physical register and a double value. Hex and Bin produce prefixed
        /// strings whose width comes from AtomSize, and Dec passes the value through unchanged.
        /// </summary>
        public bool ConvertToCellFormat(object value, out object formatedValue)
        {
            formatedValue = null;
            switch (CellFormat)
            {
                case Format.Phy:
                    if (!IsPhysical || value is double == false)
                    {
                        return false;
                    }
                    formatedValue = value;
                    break;
                case Format.Hex:
                    formatedValue = "0x" + value.ToHexString(AtomSize);
                    break;
                case Format.Dec:
                    formatedValue = value;
                    break;
                case Format.Bin:
                    formatedValue = "0b" + value.ToBinString(AtomSize);
                    break;
                default:
                    return false;
            }
            return true;
        }
    }
}
