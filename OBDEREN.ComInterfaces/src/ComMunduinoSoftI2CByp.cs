/*
 * Presents a device on the Munduino's software I2C bus as a separate VCPBase port. ReadBytes and
 * WriteBytes forward to the wrapped ComMunduino's aux methods with this instance's SlAddr, and the
 * serial port object is taken from that board. SetMunduino must run before any transfer, either
 * directly or through the constructor. Opening is refused with an error message, while Close and
 * IsConnected act on the wrapped board.
 */
using System;
using System.Collections.Generic;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.ComInterfaces
{
    public class ComMunduinoSoftI2CByp : VCPBase
    {
        protected ComMunduino Munduino;
        public override bool EnableDeviceSerial(SerMode mode)
        {
            throw new NotImplementedException();
        }

        protected override byte GetAlertResponseAddress()
        {
            throw new NotImplementedException();
        }

        public void Open()
        {
            PublishMessage(MsgType.Error,"Open port is not supported for the bypass version of ComMunduino");
        }

        public new List<string> Open(string port)
        {
            PublishMessage(MsgType.Error, "Open port is not supported for the bypass version of ComMunduino");
            return new List<string>();
        }
        public ComMunduinoSoftI2CByp(ComMunduino munduino) : this()
        {
            SetMunduino(munduino);
        }

        public ComMunduinoSoftI2CByp() : base()
        {
            _hasCmdRetSupport = false;
        }

        /// <summary>
        /// Shares the board's serial port instead of opening its own.
        /// </summary>
        public void SetMunduino(ComMunduino munduino)
        {
            Munduino = munduino;
            SetSerialPort(munduino.GetSerialPort());
        }

        public override void TSleep(double sec)
        {
            throw new NotImplementedException();
        }

        public override byte[] ReadBytes(byte addr, ushort length)
        {
           // Uses the register read with a two-character length field; the board enables its soft
           // I2C bus on demand.
           return Munduino.ReadBytesAux(SlAddr, addr, length);
        }

        public override bool WriteBytes(byte addr, byte[] data)
        {
            // A null data array is sent as an empty one, so only the slave and register addresses
            // go out.
            return Munduino.WriteBytesAux(SlAddr, addr, data);
        }

        public override TaggedObject LastDequeuedTag
        {
            get { throw new NotImplementedException(); }
        }

        public override TaggedObject LastEnqueuedTag
        {
            get { throw new NotImplementedException(); }
        }

        public override TaggedObject Cmd_WriteAndRead(byte[] data)
        {
            throw new NotImplementedException();
        }

        public override byte[] Ret_WriteAndRead()
        {
            throw new NotImplementedException();
        }

        public override byte[] WriteAndRead(byte[] data)
        {
            throw new NotImplementedException();
        }

        public bool IsConnected => Munduino.IsConnected;

        public void Close()
        {
            Munduino.Close();
        }

        protected override bool IdentifyDevice()
        {
            return false;
        }
    }
}
