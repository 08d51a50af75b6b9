/*
 * Provides the shared base for serial-style device links: derived classes supply the raw byte
 * transport (ReadBytes, WriteBytes, Open, ClosePort, IsOpen), and this class builds register
 * helpers on top of it. Multi-byte reads and writes are big-endian, and the bit helpers read a
 * register, change it and write it back. Connection state combines the derived IsOpen with a local
 * flag, and reading IsConnected raises ConnectedChangedEvent whenever that combined state has
 * changed since the last read. Alert polling and errors are reported as messages through the
 * inherited publisher.
 */
using System;
using System.Collections.Generic;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.ComInterfaces {
    class NamespaceDoc {}

    /// <summary>
    /// Base class for devices with serial interface
    /// </summary>
    /// <remarks>
    /// Implements methods for bitwise and bytewise access to registers (i.e. SetBits(), ReadBytes(), WriteBytes())
    /// target specific I/o routines (i.e. I2C, SPI, Gspi, Rs232, Uart, Usb) should inherit from this base class
    /// 
    /// This device is regarded as a master, the peripheral is the slave.
    /// </remarks>
    public abstract class ComBase : MessagePublisher {
        /// <summary>
        /// Classification published by PollAlertResponse; NoResponse shares the value 0xff that
        /// PollAlertResponse returns when no slave answered.
        /// </summary>
        public enum AlertSlaveResponse:byte { NotInI2CMode=0, OwnAddress=1, OtherAddress=2, NoResponse=0xff }

        public int MaxBurstLength { get; protected set; } = int.MaxValue;
        /// <summary>
        /// Backing store for SlaveAddress; its setter accepts only 7-bit values, so bit 0x80 is
        /// never set through it.
        /// </summary>
        protected byte SlAddr = 100;

        protected bool _verbose;
        protected bool _connected;
        private int _findDeviceSleepTime = 300;

        protected bool _hasCmdRetSupport;

        /// <summary>
        /// Cleared by Close, which also sets checkComErrorLatch back to true.
        /// </summary>
        protected readonly List<DateTime> _errorTimeStamps = new List<DateTime>();
        protected readonly string errDevCon;

        public int MaxComErrors = 3;
        /// <summary>
        /// Measured in seconds.
        /// </summary>
        public double MaxComErrorsTimeSpan = 5.0; // 5 sec
        protected bool checkComErrorLatch = true;
        public bool closePortOnError = true;
        
        private SerMode _deviceSerial;

        /// <summary>
        /// Error tracking is reset first, then IsConnected = false closes the port and publishes
        /// whether the disconnect took effect.
        /// </summary>
        public void Close() {
            checkComErrorLatch = true;
            _errorTimeStamps.Clear();
            IsConnected = false;
        }

        public delegate void ConnectedChangedEventHandler(object sender, bool connected, string errorMessage);

        public event ConnectedChangedEventHandler ConnectedChangedEvent;

        protected virtual void RaiseConnectedChangedEvent(bool connected, string errorMessage) {
            if (ConnectedChangedEvent != null)
                ConnectedChangedEvent(this, connected, errorMessage);
        }

        public enum SerMode {None, SPI, I2C, SoftI2C}

        protected abstract bool IdentifyDevice();

        /// <summary>
        /// Waits FindDeviceSleepTime before probing. The result is true only when IdentifyDevice
        /// succeeds and TalkToDevice is either unset or returns true. Both buffers are discarded
        /// whatever the outcome, so leftover probe bytes do not reach the next exchange.
        /// </summary>
        protected bool FindDevice() {
            var res = false;
            Sleep(FindDeviceSleepTime);
            if (IdentifyDevice()) {
                res = (TalkToDevice == null || TalkToDevice());
            }

            DiscardInBuffer();
            DiscardOutBuffer();

            return res;
        }

        /// <summary>
        /// Optional extra handshake that FindDevice runs after IdentifyDevice succeeds; when it is
        /// null, identification alone counts as success.
        /// </summary>
        public Func<bool> TalkToDevice { get; set; }
    
        /// <summary>
        /// sleep time between port open and talk ro device
        /// </summary>
        public int FindDeviceSleepTime { get => _findDeviceSleepTime;
            set => _findDeviceSleepTime = value;
        }

        public abstract int SerReadTimeout { get; }

        public abstract void TSleep(double sec);
        /// <summary>
        /// Simple I2C Protocol:  [Addr] ([addr]) [Length] [byte_1] .. [byte_length]
        /// Data is always big endian! So lsByte has the greatest addr.
        /// </summary>
        public abstract byte[] ReadBytes(byte addr, ushort length);
        public abstract bool WriteBytes(byte addr, byte[] data);
        public abstract TaggedObject LastDequeuedTag { get; }
        public abstract TaggedObject LastEnqueuedTag { get; }
        public abstract TaggedObject    Cmd_WriteAndRead(byte[] data);
        public abstract byte[]          Ret_WriteAndRead();
        public abstract byte[]          WriteAndRead(byte[] data);

        public bool HasCmdRetSupport {
            get => _hasCmdRetSupport;
            set => _hasCmdRetSupport = value;
        }


        public bool Verbose {
            get => _verbose;
            set => _verbose = value;
        }

        public bool WriteByte(byte addr, byte data) {
            return WriteBytes(addr, new[] {data});
        }

        /// <summary>
        /// Sends the high byte first, and bits above 16 are dropped: 0x12345 goes out as 0x23,
        /// 0x45.
        /// </summary>
        public bool Write2Byte(byte addr, int data) {
            return WriteBytes(addr, new[] {(byte)(data >> 8),
                                           (byte) data});
        }

        public bool Write3Byte(byte addr, int data) {
            return WriteBytes(addr, new[] {(byte) (data >> 16),
                                           (byte) (data >> 8),
                                           (byte) data});
        }

        /// <summary>
        /// Example: 0x12345678 is sent as 0x12, 0x34, 0x56, 0x78.
        /// </summary>
        public bool Write4Byte(byte addr, int data) {
            return WriteBytes(addr, new[] {(byte) (data >> 24),
                                           (byte) (data >> 16),
                                           (byte) (data >> 8),
                                           (byte) data});
        }

        public byte ReadByte(byte addr) {
            // Takes element 0 without checking the length, so an empty result throws
            // IndexOutOfRangeException.
            return ReadBytes(addr, 1)[0];
        }

        public int Read2Byte(byte addr) {
            var b = ReadBytes(addr, 2);
            return (b[0] << 8) | b[1];
        }

        public int Read3Byte(byte addr) {
            var b = ReadBytes(addr, 3);
            // Rebuilds a big-endian value, e.g. bytes 0x01, 0x02, 0x03 give 0x010203. Like the
            // other ReadNByte methods, it throws if fewer bytes come back than requested.
            return (b[0] << 16) | (b[1] << 8) | b[2];
        }

        public int Read4Byte(byte addr) {
            var b = ReadBytes(addr, 4);
            // When b[0] is 0x80 or higher, the shift sets the sign bit, so the int is negative.
            return (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
        }


        protected abstract byte GetAlertResponseAddress();

        /// <summary>
        /// Alert Response
        /// Attempts to read from slaves whose bit 8 is set in the address have no effect
        /// this function must be called manually if the master detects a low output signal at the arc line
        /// </summary>
        /// <returns></returns>
        public byte PollAlertResponse() {
            // Alert polling is meaningful only in the I2C modes. Otherwise NotInI2CMode is
            // published and 0xff is returned, the same value as "no response".
            if (!(DeviceSerial == SerMode.I2C || DeviceSerial == SerMode.SoftI2C)) {
                var res = AlertSlaveResponse.NotInI2CMode;
                PublishMessage(res, (byte)0xff);
                return 0xff;
            }

            var arb = GetAlertResponseAddress();

            var araa = AlertSlaveResponse.OtherAddress;
            // 0xff means nobody answered; a match with SlaveAddress means this device raised the
            // alert; any other value is some other slave.
            if (arb == 0xff) araa = AlertSlaveResponse.NoResponse;
            else if (arb == SlaveAddress) araa = AlertSlaveResponse.OwnAddress;
            PublishMessage(araa, arb);
            return arb;
        }

        public bool RespondsToAlert() {
            return PollAlertResponse() == SlaveAddress;
        }

        public bool AraAny() {
            var a = PollAlertResponse();
            // Both 0 and 0xff are treated as "no responder", so this is true only when some
            // address other than those two answered.
            return a != 0xff && a != 0;
        }


        public string DefaultComPort { get; set; }

        public abstract bool Open(string port);

        public bool Open() {
            return Open(DefaultComPort);
        }

        public abstract string ComPort { get; }
        public abstract int BytesToRead { get; }
        public abstract bool DiscardInBuffer();
        public abstract bool DiscardOutBuffer();

        public string[] LastBoardIDString { get; protected set; }

        public int ConnectRetries { get; set; }

        /// <summary>
        /// Read-modify-write that is not atomic: a register reading 0x05 with bits 0x0A becomes
        /// 0x0F. If the read does not return exactly one byte, nothing is written and an error is
        /// published.
        /// </summary>
        public bool SetBits(byte addr, byte bits) {
            var d = ReadBytes(addr, 1);
            if(d.Length == 1) {
                d[0] |= bits;
                return WriteBytes(addr, d);
            }
            PublishMessage(MsgType.Error, SExcSetBitsRd);
            return false;
        }
        private const string SExcSetBitsRd = "Error on read within SetBits function: Didn't receive any byte.";

        public bool ClrBits(byte addr, byte bits) {
            var d = ReadBytes(addr, 1);
            // This check is looser than the one in SetBits: any non-empty read is accepted.
            // Example: 0x0F with bits 0x0A becomes 0x05.
            if (d.Length != 0) {
                d[0] &= (byte) ~bits;
                return WriteBytes(addr, d);
            }
            PublishMessage(MsgType.Error, SExcClrBitsRd);
            return false;
        }
        private const string SExcClrBitsRd = "ClrBits was not successful, could not read from register.";

        public bool ChkBits(byte addr, byte bits) {
            var b = ReadBytes(addr, 1);
            if (b.Length != 1) {
                PublishMessage(MsgType.Error, SExcChkBits);
                return false;
            }
            // True only when every bit in the mask is set; a mask of 0 is always true.
            return (byte)(b[0] & bits) == bits;
        }
        private const string SExcChkBits = "Error checking bits";

        public bool ChkBitsCleared(byte addr, byte bits) {
            // The register is inverted so the same mask test checks for cleared bits: register
            // 0x05 with mask 0x0A gives 0xFA & 0x0A = 0x0A, which is true. Unlike ChkBits, there
            // is no length check, so an empty read throws.
            var b = (byte)~ReadBytes(addr, 1)[0];
            return (byte) (b & bits) == bits;
        }

        public byte SlaveAddress {
            get => SlAddr;
            set {
                // A value with bit 0x80 set is rejected: the old address stays and an error is
                // published.
                if ((value&128)!=0) { PublishMessage(MsgType.Error, SExcSlaveAddress);
                } else {
                    SlAddr = value;
                }
            } 
        }

        private const string SExcSlaveAddress = "Wrong format of slave address (must be a 7-bit value. The given value had the bit 8 set to 1)";

        public bool ComErrorReporting {
            get => _comErrorReporting;
            set => _comErrorReporting = value;
        }

        /// <summary>
        /// Use this when IsOpen == false if you want the driver 
        /// try to reconnect by IsConnected polling (optional!)
        /// can then cause the ConnectedChangeEvent
        /// </summary>
        public bool ForceReconnect { get => _forceReconnect;
            set => _forceReconnect = value;
        }

        private bool _comErrorReporting = true;
        private bool _forceReconnect = true;

        public bool IsConnected {
            get {
                // Connected means the derived port reports open and the local flag is set; either
                // one alone is not enough.
                var curConnectState = IsOpen && _connected;
                // The event fires on any getter call that observes a change, so polling
                // IsConnected is how a dropped port gets reported; _oldConnectState is updated
                // before raising, so a handler that reads IsConnected does not raise it again.
                if (curConnectState != _oldConnectState)
                {
                    _oldConnectState = curConnectState;
                    RaiseConnectedChangedEvent(curConnectState, null);
                }
                return curConnectState;
            }
            protected set {
                // false always closes the port and clears the flag. true sets the flag only if the
                // port is already open, so it cannot open a port by itself.
                if (value == false) {
                    ClosePort();
                    _connected = false;
                } else {
                    if (IsOpen) _connected = true;
                }
                // Reads through the getter, which can raise ConnectedChangedEvent, then reports
                // whether the requested state was actually reached.
                var expectedResult = IsConnected == value;
                PublishMessage(expectedResult ? MsgType.Diagnostic : MsgType.Error,
                               (value?"Connect ":"Disconnect ") + (expectedResult ? "successful.":"not successful!"));
            }
        }

        public abstract bool IsOpen { get; }
        protected bool _oldConnectState;
        protected abstract void ClosePort();

        protected ComBase() {
            // Uses the runtime type name, so each derived transport produces its own connection
            // error prefix.
            errDevCon = "Error connecting to device via " + GetType().Name + ", see details below:";
            ConnectRetries = 1;
            if (Verbose) PublishMessage(MsgType.Low, "SerialComGeneric() constructor");
        }

        /// <summary>
        /// Set only by derived classes; PollAlertResponse checks it to decide whether alert polling
        /// applies.
        /// </summary>
        public SerMode DeviceSerial {
            get => _deviceSerial;
            protected set => _deviceSerial = value;
        }

        public SerMode DefaultSerMode {
            get; set;
        }

        public byte DefaultSlaveAddress { get; set; }

        public abstract bool EnableDeviceSerial(SerMode mode);

        public byte CsLine;
    }
}
