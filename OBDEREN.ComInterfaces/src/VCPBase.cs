/*
 * A serial-port transport for devices on a COM port, built on SerialPort. Writes either go
 * straight to the port or, while BufferedWrite is true, collect in _serPortWriteBytes; the read
 * methods send that list before waiting, so a request always leaves before its reply is awaited.
 * Every read and write first calls CheckComErrors, which refuses on a closed port or when failed
 * calls, each logged as a timestamp, come too close together. The catching readers then return
 * int.MinValue or null instead of throwing and drop queued writes. Open(string) tries one named
 * port or all ports, repeated ConnectRetries + 1 times, and keeps the first port where FindDevice
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using OBDEREN.Common;
using OBDEREN.Observables.Messaging;
using OBDEREN.Common.Utils;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Diagnostics.Contracts;
using OBDEREN.Observables;


namespace OBDEREN.ComInterfaces
{
    /// <summary>
    /// Serial-port transport for devices on a virtual COM port. Writes can be gathered in a queue;
    /// every read flushes that queue first so a request is sent before its reply is awaited.
    /// </summary>
    public abstract class VCPBase : ComBase
    {
        /// <summary>
        /// ReadTimeout of 2000 ms bounds each blocking read below; SetSerialPort and
        /// Open(SerialPort) replace this instance, and the replacement keeps its own timeouts and
        /// buffer size.
        /// </summary>
        private SerialPort SerPort = new SerialPort { WriteBufferSize = 4096, ReadTimeout = 2000, WriteTimeout = 2000 };
        /// <summary>
        /// Holds bytes while BufferedWrite is true, and is sent by the next read or
        /// FlushWriteQueue.
        /// </summary>
        private List<byte> _serPortWriteBytes = new List<byte>(4096);

        /// <summary>
        /// Sends the whole queue in one SerPort.Write and then clears it; if Write throws, Clear is
        /// not reached and the bytes stay queued, so the catch blocks of the readers call
        /// DiscardWriteQueue to drop them.
        /// </summary>
        protected void FlushWriteQueue()
        {
            // With unbuffered writes the list stays empty, so a read makes no extra port call
            // here.
            if (_serPortWriteBytes.Count <= 0)
                return;

            var bytes = _serPortWriteBytes.ToArray();
            SerPort.Write(bytes, 0, bytes.Length);
            _serPortWriteBytes.Clear();
        }
        private void DiscardWriteQueue()
        {
            _serPortWriteBytes.Clear();
        }


        /// <summary>
        /// The whole-array case appends directly; otherwise Skip/Take copies only the range, e.g.
        /// offset 2 and count 3 on a 10-byte array add elements 2, 3 and 4.
        /// </summary>
        private void AddWriteQueue(byte[] buffer, int offset, int count)
        {
            if (offset == 0 && count == buffer.Length)
                _serPortWriteBytes.AddRange(buffer);
            else
                _serPortWriteBytes.AddRange(buffer.Skip(offset).Take(count));
        }

        private void AddWriteQueue(string value)
        {
            // The string is encoded with the port Encoding in effect now; changing Encoding later
            // does not re-encode bytes already queued.
            var serPortWriteBytes = SerPort.Encoding.GetBytes(value);
            _serPortWriteBytes.AddRange(serPortWriteBytes);
        }



        /// <summary>
        /// Returns whatever is currently received, logged as hex; it returns null when the port is
        /// closed or the error limit is reached.
        /// </summary>
        public byte[] FlushRxBuffer()
        {
            if (!CheckComErrors())
                return null;

            // Queued request bytes go out first, so the received data read below can include their
            // reply if it has already arrived.
            FlushWriteQueue();

            int iCnt;
            // BytesToRead is sampled once; bytes arriving after this point stay in the port for
            // later reads.
            var oBuf = new byte[iCnt = SerPort.BytesToRead];

            // An empty receive buffer gives a zero-length array, not null, so null here means only
            // a closed port or the error limit.
            if (iCnt == 0)
            {
                PublishMessage(MsgType.Warning, "FlushRxBuffer: buffer is empty, nothing to read!");
                return oBuf;
            }


            var r = SerPort.Read(oBuf, 0, iCnt);
            // A short read is only logged; the full-size array is still returned, with zeros after
            // the bytes actually read.
            if (r != iCnt)
            {
                PublishMessage(MsgType.Error, "FlushRxBuffer: Read {0}, expected {1} bytes", r, iCnt);
            }
            PublishMessage(MsgType.Info, "FlushRxBuffer: 0x{0}", oBuf.ByteArrayToHex());

            return oBuf;

        }

        public bool StopComPortSearchOnFirstConnect
        {
            get { return _stopComPortSearchOnFirstConnect; }
            set { _stopComPortSearchOnFirstConnect = value; }
        }

        bool _stopComPortSearchOnFirstConnect = true;

        public override string ComPort
        {
            get { return SerPort.PortName; }
        }

        public override int BytesToRead
        {
            get { return SerPort.BytesToRead; }
        }

        public override bool IsOpen
        {
            get
            {
                // SetSerialPort can store null, so the null test keeps IsOpen from throwing.
                return SerPort != null && SerPort.IsOpen;
            }
        }

        public int CSWakeupPulses { get; set; } = 2;
        public int WakeupBurstCount { get; set; } = 1;

        public int ReadTimeout { get { return SerPort.ReadTimeout; } set { SerPort.ReadTimeout = value; } }

        public Encoding Encoding { get { return SerPort.Encoding; } set { SerPort.Encoding = value; } }

        public byte[] GetBytes(string value)
        {
            return SerPort.Encoding.GetBytes(value);
        }


        public Encoding EncodingTextWriter
        {
            // Returns the inherited Encoding, which the Encoding property above hides; that one
            // wraps the serial port's encoding instead.
            get { return base.Encoding; }

        }





        public SerialPort GetSerialPort()
        {
            return SerPort;
        }

        public void SetSerialPort(SerialPort port)
        {
            // The old port is neither closed nor is the write queue cleared, unlike
            // Open(SerialPort), so queued bytes go to the new port on the next read.
            SerPort = port;
        }


        protected override void ClosePort()
        {
            if (SerPort != null)
            {
                // The queue is cleared after closing so bytes meant for this port are not sent on
                // the next one opened.
                SerPort.Close();
                DiscardWriteQueue();
            }
        }


        /// <summary>
        /// Takes over a port opened elsewhere; no device check is made, and IsConnected is set even
        /// when the port is closed.
        /// </summary>
        public bool Open(SerialPort port)
        {
            // Resetting the latch and the error history lets the new port start with no counted
            // errors and with the "Port is closed" message enabled.
            checkComErrorLatch = true;
            _errorTimeStamps.Clear();
            DiscardWriteQueue();
            SerPort = port;

            IsConnected = true;

            return port.IsOpen;
        }


        public override bool Open(string port)
        {
            string sMsgOut = "";
            // Only the not-connected branch resets the error latch and timestamps here; the
            // connected branch relies on Close.
            if (IsConnected)
            {
                Close();
            }
            else
            {
                checkComErrorLatch = true;
                _errorTimeStamps.Clear();
            }

            string[] sPortAll;
            string[] sPortName;
            string sMsgTxt;

            // A case-insensitive match against the system's port names restricts the search to
            // that single port, using the system spelling of the name.
            if ((sPortName = (sPortAll = SerialPort.GetPortNames()).Where((s) =>
             {
                 return string.Compare(port, s, StringComparison.OrdinalIgnoreCase) == 0;
             }).ToArray()).Length > 0)
            {
                // The system spelling is used from here on, so later equality tests against
                // sPortAll match exactly.
                port = sPortName[0];
                sPortAll = new[] { port };
                PublishMessage(MsgType.Info, "User defined COM port " + port + " found. Will try to connect to device on this port...");
            }
            else
            {
                // A named port that does not exist is an error; only an empty name searches all
                // ports.
                if (!string.IsNullOrWhiteSpace(port))
                {
                    sMsgTxt = "Could not find specified port " + port;
                    sMsgOut = sMsgOut + Environment.NewLine + sMsgTxt;
                    PublishMessage(MsgType.Error, sMsgTxt);
                    RaiseConnectedChangedEvent(false, errDevCon + sMsgOut);
                    return false;
                }
                PublishMessage(MsgType.Info, "Found " + sPortAll.Length +
                         " COM ports (" + sPortAll.ListToString() +
                            "), will try to find device on these ports...");
            }

            // Only the search-all branch can reach this with an empty list, when GetPortNames
            // finds no ports; the named branch always holds one entry.
            if (sPortAll.Length == 0)
            {
                sMsgTxt = "No COM-ports found! Did you connect the device to the USB port?";
                sMsgOut = sMsgOut + Environment.NewLine + sMsgTxt;
                PublishMessage(MsgType.Error, sMsgTxt);
                RaiseConnectedChangedEvent(false, errDevCon + sMsgOut);
                return false;
            }

            // Move user selected port to front
            for (int i = 0; i < sPortAll.Length; i++)
            {
                if (sPortAll[i] == port && i > 0)
                {
                    string temp = sPortAll[0];
                    sPortAll[0] = sPortAll[i];
                    sPortAll[i] = temp;
                }
            }

            // The list is repeated ConnectRetries + 1 times; with 3 ports and 2 retries, 9
            // attempts are made in the order A B C A B C A B C.
            var tcnt = ConnectRetries + 1;
            var t1 = new string[sPortAll.Length * tcnt];

            int idx5 = 0;
            for (var i = 0; i < tcnt; i++)
            {
                sPortAll.CopyTo(t1, idx5);
                idx5 += sPortAll.Length;
            }
            sPortAll = t1;

            // Records ports that opened but where FindDevice failed; ports whose Open threw are
            // not added, so they never switch CheckBoardID off.
            var triedAsicComPort = new List<string>();
            foreach (string comPort in sPortAll)
            {
                SerPort.PortName = comPort;

                PublishMessage(MsgType.Info, "Try to open COM port " + SerPort.PortName);
                // IsOpen tests this SerPort instance only; a port held by another process is not
                // caught here but makes SerPort.Open throw into the catch below.
                if (!IsOpen)
                {
                    // On a port already tried, the board ID check is switched off for this and all
                    // later attempts.
                    if (triedAsicComPort.Contains(SerPort.PortName))
                    {
                        // Nothing in this method sets CheckBoardID back to true, so it stays false
                        // after Open returns.
                        CheckBoardID = false;
                    }

                    try
                    {
                        DiscardWriteQueue();
                        // SerialPort.Open throws for a missing or busy port; the catch turns that
                        // into a logged message and the loop moves to the next candidate.
                        SerPort.Open();

                        PublishMessage(MsgType.Info, "COM port {0} opened successfully, will look for connected device...", SerPort.PortName);
                        if (FindDevice())
                        {
                            PublishMessage(MsgType.Info, "Successfully connected to device on " + SerPort.PortName);
                            IsConnected = true;
                            // Clearing the timestamps keeps timeouts from probing earlier ports
                            // from counting toward the error limit on the connected port.
                            _errorTimeStamps.Clear();
                            return true;
                        }

                        triedAsicComPort.Add(SerPort.PortName);

                        sMsgTxt = "Device not found on " + SerPort.PortName;
                        sMsgOut = sMsgOut + Environment.NewLine + sMsgTxt;
                        PublishMessage(MsgType.Warning, sMsgTxt);
                    }
                    catch (Exception tE)
                    {
                        sMsgTxt = "Could not open port " + comPort + " (" + tE.Message + ")";
                        sMsgOut = sMsgOut + Environment.NewLine + sMsgTxt;
                        PublishMessage(MsgType.Error, sMsgTxt);
                    }
                    // Closes after a failed device search or an open exception so the next
                    // candidate starts with a closed port.
                    Close();
                }
                else
                {
                    sMsgTxt = "Port " + SerPort.PortName + " is already open, will try next port...";
                    sMsgOut = sMsgOut + Environment.NewLine + sMsgTxt;
                    PublishMessage(MsgType.Warning, sMsgTxt);
                }
            }

            sMsgTxt = "Device wasn't found";
            sMsgOut = sMsgOut + Environment.NewLine + sMsgTxt;
            PublishMessage(MsgType.Error, sMsgTxt);
            // sMsgOut has gathered one line per failed attempt, so the event carries the whole
            // search log after errDevCon.
            RaiseConnectedChangedEvent(false, errDevCon + sMsgOut);

            return false;
        }



        public bool CheckBoardID { get; set; } = false;

        public string[][] BoardIDString
        {
            get;
            set;
        }
        public bool[] BoardIDStringExactMatch
        {
            get;
            set;
        }


        /// <summary>
        /// While true, Write only queues bytes; they leave on the next read or FlushWriteQueue, and
        /// Close, DiscardInBuffer or DiscardOutBuffer drop them unsent.
        /// </summary>
        public bool BufferedWrite = true;



        public override bool DiscardInBuffer()
        {
            if (!SerPort.IsOpen)
                return false;

            // Clearing the write queue too means pending requests are never sent, so no reply to
            // them can arrive after the receive buffer is emptied.
            DiscardWriteQueue();
            SerPort.DiscardInBuffer();
            return true;
        }

        public override bool DiscardOutBuffer()
        {
            if (!SerPort.IsOpen)
                return false;

            DiscardWriteQueue();
            SerPort.DiscardOutBuffer();
            return true;
        }


        /// <summary>
        /// Returns false when the port is closed or when more than MaxComErrors errors happened
        /// within MaxComErrorsTimeSpan seconds; the latch lets the limit message be published once
        /// until it is reset.
        /// </summary>
        private bool CheckComErrors()
        {
            if (!SerPort.IsOpen)
            {
                // The latch makes the closed-port message appear once; it is re-armed by Open or
                // by a later call that passes the check.
                if (checkComErrorLatch)
                    PublishMessage(MsgType.Error, "Port is closed.");
                checkComErrorLatch = false;
                return false;
            }

            bool tRet = true;
            // Only the newest MaxComErrors + 1 timestamps are kept; the limit is hit when the span
            // from the oldest kept one to the newest is not above MaxComErrorsTimeSpan.
            var tExceed = _errorTimeStamps.Count - MaxComErrors;
            // Example with MaxComErrors 3 and MaxComErrorsTimeSpan 5: stamps at 0, 1, 2 and 3 s
            // give tExceed 1 and a span of 3 - 1 = 2 s, not above 5, so the limit is hit; stamps
            // 0, 1, 2 and 10 s give 9 s and pass. Fewer than four stamps always pass.
            if (tExceed > 0)
            {
                tRet = (_errorTimeStamps[_errorTimeStamps.Count - 1] - _errorTimeStamps[tExceed]).TotalSeconds > MaxComErrorsTimeSpan;
                // After the trim, exactly MaxComErrors stamps remain, so tExceed is 0 on the next
                // call and it passes unless a new error is recorded first.
                _errorTimeStamps.RemoveRange(0, tExceed);
            }

            if ((!tRet) && checkComErrorLatch)
            {
                PublishMessage(MsgType.Error, "Com error limit reached! No more reports until com port is closed.{0}", closePortOnError ? " Com port will be closed now!" : "");
                if (closePortOnError)
                    Close();
            }

            // Because the latch follows the latest result, the limit message is published on each
            // change from passing to failing, not on every refused call.
            checkComErrorLatch = tRet;


            return tRet;
        }

        /// <summary>
        /// Returns int.MinValue on error or timeout instead of throwing, so callers that cast to
        /// byte see 0.
        /// </summary>
        public int ReadByte()
        {
            if (!CheckComErrors())
                return int.MinValue;

            try
            {
                FlushWriteQueue();
                // SerialPort.ReadByte waits up to ReadTimeout and throws TimeoutException, which
                // the catch turns into int.MinValue.
                var r = SerPort.ReadByte();

                if (_verbose)
                    PublishMessage(MsgType.Debug, "ReadByte:0x{0:X}", r);
                return r;
            }
            catch (Exception ex)
            {
                // Each failure adds a timestamp that CheckComErrors counts toward the error limit.
                _errorTimeStamps.Add(DateTime.Now);
                if (ComErrorReporting)
                    PublishMessage(MsgType.Error, "Com ReadByte failed:" + ex.Message);
                // FlushWriteQueue runs inside the try, so a failed send also lands here and its
                // queued bytes are dropped rather than resent with the next read.
                DiscardWriteQueue();
                return int.MinValue;
            }
        }

        public string ReadLine()
        {
            if (!CheckComErrors())
                return null;

            try
            {
                FlushWriteQueue();
                // SerialPort.ReadLine waits for the port NewLine and returns the text before it.
                var r = SerPort.ReadLine();

                if (_verbose)
                    PublishMessage(MsgType.Debug, "ReadLine:{0}", r);
                return r;
            }
            catch (Exception ex)
            {
                _errorTimeStamps.Add(DateTime.Now);
                if (ComErrorReporting)
                    PublishMessage(MsgType.Error, "Com ReadLine failed:" + ex.Message);
                DiscardWriteQueue();
                return null;
            }
        }

        public void WriteTextWriter(string value)
        {
            // Goes through the inherited writer, not through the serial port queue or
            // CheckComErrors.
            base.Write(value);
        }

        public bool Write(string tx)
        {
            if (!CheckComErrors())
                return false;

            if (_verbose)
                PublishMessage(MsgType.Debug, "Write:{0}", tx);
            try
            {
                // Unlike the read failures, a failed write records an error but leaves the write
                // queue as it is.
                if (BufferedWrite)
                    AddWriteQueue(tx);
                else
                    SerPort.Write(tx);
                return true;
            }
            catch (Exception ex)
            {
                _errorTimeStamps.Add(DateTime.Now);
                if (ComErrorReporting)
                    PublishMessage(MsgType.Error, "Com write string failed:" + ex.Message);
                return false;
            }
        }

        public bool Write(byte[] buffer, int offset, int count)
        {
            if (!CheckComErrors())
                return false;

            if (_verbose)
                PublishMessage(MsgType.Debug, "Write:0x{0}", buffer.SubArray(offset, count).ByteArrayToHex());

            try
            {
                if (BufferedWrite)
                    AddWriteQueue(buffer, offset, count);
                else
                    SerPort.Write(buffer, offset, count);
                return true;
            }
            catch (Exception ex)
            {
                _errorTimeStamps.Add(DateTime.Now);
                if (ComErrorReporting)
                    PublishMessage(MsgType.Error, "Com write buffer failed:" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Loops until length bytes arrive. A SerialPort timeout throws out of this method, because
        /// Read is not caught here. After a background cancel, up to 5 seconds more are allowed
        /// before a short array is returned.
        /// </summary>
        public byte[] ReadBlocking(int length)
        {
            if (!CheckComErrors())
                return null;

            FlushWriteQueue();

            // The buffer always has the requested size; only the cancel path returns fewer bytes.
            byte[] buffer = new byte[length];

            int idx = 0;

            bool complete = false;
            bool cancelPending = false;
            DateTime cancelTime = DateTime.MaxValue;
            while (true)
            {
                // Each SerialPort.Read returns at least one byte or throws on timeout; nothing
                // catches that here, so a timeout leaves the method and records no error
                // timestamp.
                idx += SerPort.Read(buffer, idx, length - idx);
                complete = idx == length;
                if (complete)
                    break;

                if (cancelPending)
                {
                    // The 5-second limit is checked only between reads, so it ends the loop only
                    // while bytes keep arriving slowly after a cancel.
                    if ((DateTime.Now - cancelTime).TotalSeconds > 5)
                        break;
                }

                if ((!cancelPending) && BackgrWorker.IsCancellationPending)
                {
                    cancelPending = true;
                    cancelTime = DateTime.Now;
                }
                SleepSilent(1);
            }

            if (complete)
                return buffer;

            // idx counts the bytes actually received, e.g. 6 of 10 after a cancel gives a 6-byte
            // array.
            return buffer.Take(idx).ToArray();
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            // Errors return int.MinValue rather than -1 or 0, so a caller adding the result to an
            // index must test it first.
            if (!CheckComErrors())
                return int.MinValue;

            try
            {
                FlushWriteQueue();
                var r = SerPort.Read(buffer, offset, count);
                if (_verbose)
                    PublishMessage(MsgType.Debug, "Read:0x{0}", buffer.SubArray(offset, count).ByteArrayToHex());
                return r;
            }
            catch (Exception ex)
            {
                _errorTimeStamps.Add(DateTime.Now);
                if (ComErrorReporting)
                    PublishMessage(MsgType.Error, "Com read buffer failed:" + ex.Message);
                DiscardWriteQueue();
                return int.MinValue;
            }
        }

        public string ReadTo(string value)
        {
            if (!CheckComErrors())
                return null;

            try
            {
                FlushWriteQueue();
                // SerialPort.ReadTo consumes the terminator and returns only the text before it.
                var r = SerPort.ReadTo(value);
                if (_verbose)
                    PublishMessage(MsgType.Debug, "ReadTo:{0}", r);
                return r;
            }
            catch (Exception ex)
            {
                DiscardWriteQueue();
                // Whatever is in the receive buffer is consumed and returned as a partial result,
                // so those bytes are lost to later reads.
                var cnt = SerPort.BytesToRead;
                // Whatever has already arrived is read out and returned as the result, so a
                // partial reply is not left for the next read.
                var trem = cnt > 0 ? SerPort.ReadExisting() : "";
                _errorTimeStamps.Add(DateTime.Now);
                if (ComErrorReporting)
                    PublishMessage(MsgType.Error, "Com ReadTo failed:" + ex.Message
                        + " Timeout was set to " + SerPort.ReadTimeout
                        + ". Data in rx buffer:" + trem + " (" + trem.Length + " characters)");
                return string.IsNullOrEmpty(trem) ? null : trem;
            }
        }

        public override int SerReadTimeout
        {
            get { return SerPort.ReadTimeout; }
        }

        public int SerBaudrate
        {
            // The setter writes straight to the port, so a value set before Open applies when the
            // port opens.
            get { return SerPort.BaudRate; }
            set { SerPort.BaudRate = value; }
        }
    }
}
