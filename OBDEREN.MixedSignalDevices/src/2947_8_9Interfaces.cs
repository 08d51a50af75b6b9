/*
 * Declares three contracts that the device class implements: asynchronous register and measurement
 * access, plain byte-level register reads and writes, and tables describing each register's
 * format, scale, unit and bit names. Every address parameter and table key is an int, so callers
 * can reach registers above 0xFF, which a byte address cannot.
 */
using System;
using System.Collections.Generic;

namespace OBDEREN.MixedSignalDevices
{
    public interface IAsyncDeviceAccess
    {
        bool AsyncDeviceWriteBytes(int addr, byte[] data);
    
        bool AsyncDeviceReader(int addr);
    
        bool AsyncDeviceWriter(int addr, object data);
    
        double GetDictPhyValue(int addr);
    
        object GetDictRawValue(int addr);
    
        bool AsyncUpdateAll();

        bool AsyncAra();

        bool AsyncAdcv();

        void AsyncReset();

        bool AsyncRdcv();

        bool AsyncAdcvRdcv();

        /// <summary>
        /// The two overloads differ only in whether the caller names a FIFO address or passes just
        /// the sample count.
        /// </summary>
        bool AsyncReadFifos(int addr, int samples);

        bool AsyncReadFifos(int samples);

        double GetPhyLsb(int addr);
    }

    public interface IDeviceAccess
    {
        byte[] ReadRegs(int addr, int length);

        bool WriteRegs(int addr, byte[] bytes);
    }
    
    public interface IMemDerivate
    {
        Dictionary<int, byte> AtomFormatSize { get; }
    
        Dictionary<int, Type> BitMasks { get; }
    
        Dictionary<Type, string[]> BitMasksDescriptions { get; }
    
        /// <summary>
        /// Typed as an enumerable of address/default pairs rather than a dictionary, so callers can
        /// iterate the defaults but not look them up or change them.
        /// </summary>
        IEnumerable<KeyValuePair<int, byte>> RegDefaultsEnumerable { get; }
    
        Dictionary<int, string> RegDescriptions { get; }
    
        Dictionary<int, double> AtomLsb { get; }
        
        Dictionary<int, string> AtomUnit { get; }
    
        Type tSpecialRegs { get; }
    
        Type tAtomValues { get; }
    
        Type tAtomRegs { get; }
    
        Type tRegDevice { get; }
    
        Type tRegRwDevice { get; }
    
        Type tRegCoRDevice { get; }

        byte GetAtomSize(int addr);
        
        bool GetAtomSigned(int addr);
        
        bool GetAtomClockFactored(int addr);

        void GetAtomFormatSize(int addr, out byte size, out bool signed, out bool clockFactored, out bool float24);
    }
}
