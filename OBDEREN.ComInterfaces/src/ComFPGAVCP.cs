using System;
using System.IO.Ports;
using System.Linq;
using System.Text;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;


namespace OBDEREN.ComInterfaces
{
    /// <summary>
    /// Serial transport for the FPGA board. Frames are built and checked in ComFPGAAbstract; this
    /// class only moves bytes, counts I/O errors and finds the port the board sits on.
    /// </summary>
    public class ComFPGAVCP: ComFPGAAbstract
    {
        /// <summary>
        ///     Gets or sets the byte encoding for pre- and post-transmission.
        /// </summary>
        /// <returns>A <see cref="Encoding" /> object that represents the byte encoding.</returns>
        /// <remarks>
        ///     If the encoding allows a character to be split across two 
        ///     contiguous bytes then unpredictable behavior can occur. For
        ///     example, some encodings might cause an invalid byte sequence
        ///     at the end of the buffer.
        /// </remarks>
        public Encoding Encoding
        {
            // Only string-based SerialPort calls use this encoding. The byte-array Write and Read
            // used for the register protocol are not affected by it.
            get { return this.SerPort.Encoding; }

            set { this.SerPort.Encoding = value; }
        }

        public Encoding EncodingTextWriter
        {
            // Returns the Encoding inherited from the base class, which the Encoding property
            // above hides. It is not the serial port's encoding.
            get { return base.Encoding; }
        }


        /// <summary>
        /// Hides the auto-property of the same name in ComFPGAAbstract. Only this one reaches the
        /// port, so the 57600 set in the base constructor never touches SerialPort.
        /// </summary>
        public int SerBaudrate
        {
            get { return this.SerPort.BaudRate; }
            set { this.SerPort.BaudRate = value; }
        }


        /// <summary>
        ///     Represents the serial port resource.
        /// </summary>
        protected readonly SerialPort SerPort = new SerialPort
                                                {
                                                        ReadTimeout = 2000, WriteTimeout = 2000, Encoding = Encoding.UTF8, BaudRate = 57600
                                                };

        public ComFPGAVCP()
        {
            BigEndian = false;
        }

        public override int SerReadTimeout
        {
            get { return this.SerPort.ReadTimeout; }
        }

        /// <summary>
        /// Default of 5000 ms is longer than the port's 2000 ms ReadTimeout, so a slow board is
        /// waited on in PollBytesToRead before Read can time out.
        /// </summary>
        public int _pollTimeOut = 5000;

        protected override int PollTimeOut
        {
           get { return this._pollTimeOut; }
           set { this._pollTimeOut = value; }
        }



        /// <summary>
        ///     Try to open one of available COM-ports and look for the connected device.
        ///     If port-parameter is "*" then all available ports will be probed.
        ///     Uses <seealso cref="  ComBase.FindDevice" />  to identify a supported device.
        /// </summary>
        /// <param name="port">The port to connect (to "*" or empty for auto detection)</param>
        /// <returns>Success</returns>
        public override bool Open(string port)
        {
            // Collects every probe failure so the final ConnectedChanged event carries the whole
            // history, one line per attempt.
            var errDeviceNotConnectedErrorMsg = "";
            // if already connected try to close port
            if (this.IsConnected)
                this.Close();
            else
            {
                // Re-arms the one-shot error reports and forgets old error times only on a fresh
                // open, not when closing an existing connection first.
                this.checkComErrorLatch = true;
                this._errorTimeStamps.Clear();
            }

            string errMsg;
            string[] ports = SerialPort.GetPortNames();
            // Case-insensitive exact match against the system's port names. A null, empty or "*"
            // request matches nothing and falls through to probing every port.
            string foundPort = ports.FirstOrDefault(s => String.Compare(port, s, StringComparison.OrdinalIgnoreCase) == 0);
            if (!String.IsNullOrEmpty(foundPort))
            {
                port = foundPort;
                this.PublishMessage(MsgType.Fine, "User defined COM port {0} found. Will try to connect to device on this port...", port);
                // A named port that exists is the only one probed, though still once per retry.
                ports = new[] { port };
            }
            else if (!String.IsNullOrWhiteSpace(port))
            {
                // A non-blank name that is not among the system ports fails at once, without
                // trying any other port.
                errMsg = "Could not find specified port " + port;
                errDeviceNotConnectedErrorMsg += Environment.NewLine + errMsg;
                this.PublishMessage(MsgType.Error, errMsg);
                this.RaiseConnectedChangedEvent(false, errDevCon + errDeviceNotConnectedErrorMsg);
                return false;
            }
            else
                this.PublishMessage(MsgType.Fine,
                                    "Found " + ports.Length + " COM ports ("
                                    + ports.ListToString() + "), will try to find device on these ports...");


            // Reached only in auto-detect mode, because a matched name always leaves one entry.
            if (ports.Length == 0)
            {
                errMsg = "No COM-ports found! Did you connect the device to the USB port?";
                errDeviceNotConnectedErrorMsg += Environment.NewLine + errMsg;
                this.PublishMessage(MsgType.Error, errMsg);
                this.RaiseConnectedChangedEvent(false, errDevCon + errDeviceNotConnectedErrorMsg);
                return false;
            }


            //
            // move user defined port to beginning of port list
            //
            for (int i = 0; i < ports.Length; i++)
                if (ports[i] == port)
                    if (i > 0)
                    {
                        string t = ports[0];
                        ports[0] = ports[i];
                        ports[i] = t;
                    }

               
            // repeat port list defined number of times (retries + 1 times)
            int connectTries = this.ConnectRetries + 1;
            // Port list repeated ConnectRetries + 1 times. Example: ports COM1, COM2, COM3 and
            // ConnectRetries 1 give COM1, COM2, COM3, COM1, COM2, COM3.
            string[] tmp = new string[ports.Length * (connectTries)];
            int cnt = 0;
            for (int i = 0; i < connectTries; i++)
            {
                ports.CopyTo(tmp, cnt);
                cnt += ports.Length;
            }
            ports = tmp;
            //
            // probe ports with connected devices
            //
            foreach (string p in ports)
            {
                // PortName can only be changed while the port is closed, which is why every failed
                // probe ends in Close() below.
                this.SerPort.PortName = p;
                this.PublishMessage(MsgType.Fine, "Try to open COM port " + this.SerPort.PortName);

                if (this.IsOpen) // port is already open by other application
                {
                       errMsg = "Port " + this.SerPort.PortName + " is already open, will try next port...";
                       errDeviceNotConnectedErrorMsg += Environment.NewLine + errMsg;
                       this.PublishMessage(MsgType.Warning, errMsg);
                       continue;
                }

                try // open port
                {
                    this.SerPort.Open();
                    this.PublishMessage(MsgType.Fine, "COM port {0} opened successfully, will look for connected device...", this.SerPort.PortName);
                    
                    // port is open -> can we detect a device here?
                    if (this.FindDevice()) // device found
                    {
                        this.PublishMessage(MsgType.Fine, "Successfully connected to device on " + this.SerPort.PortName);
                        this.IsConnected = true;
                        this._errorTimeStamps.Clear();
                        return true;
                    }
                    else // device not found
                    {
                        errMsg = "Device not found on " + this.SerPort.PortName;
                        errDeviceNotConnectedErrorMsg += Environment.NewLine + errMsg;
                        this.PublishMessage(MsgType.Warning, errMsg);
                    }
                }
                catch (Exception ex)
                {
                    errMsg = "Could not open port " + p + " (" + ex.Message + ")";
                    errDeviceNotConnectedErrorMsg += Environment.NewLine + errMsg;
                    this.PublishMessage(MsgType.Error, errMsg);
                }

                // Closes after every failed open or failed detection so the next iteration can set
                // PortName again.
                this.Close();
            }

            errMsg = "Device wasn't found";
            errDeviceNotConnectedErrorMsg += Environment.NewLine + errMsg;
            this.PublishMessage(MsgType.Error, errMsg);

            this.RaiseConnectedChangedEvent(false, errDevCon + errDeviceNotConnectedErrorMsg);
            return false;
        }


        /// <summary>
        ///     Return port name, for example:"COM3"
        /// </summary>
        public override string ComPort
        {
            get { return this.SerPort.PortName; }
        }

        public override int BytesToRead
        {
            get { return this.SerPort.BytesToRead; }
        }



        protected override bool PollBytesToRead(int bytesToRead, int timeout)
        {
            // Busy-wait until the driver holds at least bytesToRead bytes. Cancellation returns
            // false with no message; a timeout reports how many bytes had arrived.
            DateTime c = DateTime.Now;
            TimeSpan span = TimeSpan.FromMilliseconds(timeout);
            while (this.BytesToRead < bytesToRead)
            {
                if (this.BackgrWorker.IsCancellationPending) return false;

                this.Sleep(1, true);
                if (DateTime.Now - c >= span)
                {
                    this.PublishMessage(MsgType.Error, "PollBytesToRead: timeout after " + timeout + "ms, BytesToRead:" + this.BytesToRead + " expected:" + bytesToRead);
                    return false;
                }
            }
            return true;
        }



        /// <summary>
        ///     Discards data from the serial driver's receive buffer.
        /// </summary>
        public override bool DiscardInBuffer()
        {
            // SerialPort.DiscardInBuffer throws on a closed port, so a closed port reports false
            // instead.
            if (!this.SerPort.IsOpen) return false;
            this.SerPort.DiscardInBuffer();
            return true;
        }

        /// <summary>
        ///     Discards data from the serial driver's transmit buffer.
        /// </summary>
        public override bool DiscardOutBuffer()
        {
            if (!this.SerPort.IsOpen) return false;
            this.SerPort.DiscardOutBuffer();
            return true;
        }


        /// <summary>
        ///     Returns true if COM-Port is open, otherwise false
        /// </summary>
        public override bool IsOpen
        {
            get { return this.SerPort != null && this.SerPort.IsOpen; }
        }

        protected override void ClosePort()
        {
            if (this.SerPort != null) this.SerPort.Close();
        }

        /// <summary>
        /// The FPGA word protocol has no command queue, no device serial mode and no alert
        /// response; only TSleep applies (a plain blocking wait).
        /// </summary>
        public override void TSleep(double sec)
        {
            System.Threading.Thread.Sleep((int)(sec * 1000));
        }

        public override TaggedObject LastDequeuedTag => throw new NotSupportedException();

        public override TaggedObject LastEnqueuedTag => throw new NotSupportedException();

        public override TaggedObject Cmd_WriteAndRead(byte[] data)
        {
            throw new NotSupportedException();
        }

        public override byte[] Ret_WriteAndRead()
        {
            throw new NotSupportedException();
        }

        public override byte[] WriteAndRead(byte[] data)
        {
            throw new NotSupportedException();
        }

        public override bool EnableDeviceSerial(SerMode mode)
        {
            throw new NotSupportedException();
        }

        protected override byte GetAlertResponseAddress()
        {
            throw new NotSupportedException();
        }




        /// <summary>
        ///     Tests if the current number of errors exceeds the limits (see ComBase.MaxComErrors and ComBase.MaxComErrorsTimeSpan).
        ///     Closes port (see ClosePort()) if errors exceed the limit.
        /// </summary>
        private bool CheckComErrors()
        {
            // Rate limit on I/O errors. If the newest MaxComErrors errors span no more than
            // MaxComErrorsTimeSpan seconds, the limit counts as reached.
            if (!this.SerPort.IsOpen)
            {
                // The latch ensures "Port is closed." is published once, not on every call while
                // the port is closed.
                if (this.checkComErrorLatch) this.PublishMessage(MsgType.Error, "Port is closed.");
                this.checkComErrorLatch = false;
                return false;
            }

            bool noErrors = true;
            // Example: MaxComErrors 5 with 8 stored times gives index 3. Entry [3] is compared
            // with entry [7], the span of the newest five, and the oldest three are dropped.
            // Nothing is checked until there are more than MaxComErrors entries.
            int index = this._errorTimeStamps.Count - this.MaxComErrors;
            if (index > 0)
            {
                noErrors = (this._errorTimeStamps[this._errorTimeStamps.Count - 1] - this._errorTimeStamps[index]).TotalSeconds > this.MaxComErrorsTimeSpan;
                this._errorTimeStamps.RemoveRange(0, index);
            }

            // The latch makes the limit message appear once per failing period. It is re-armed as
            // soon as a later check passes.
            if (!noErrors && this.checkComErrorLatch)
            {
                this.PublishMessage(MsgType.Error, "Com error limit reached! No more reports until com port is closed.{0}", this.closePortOnError ? " Com port will be closed now!" : "");
                if (this.closePortOnError) this.Close();
            }
            this.checkComErrorLatch = noErrors;
            return noErrors;
        }




        /// <summary>
        ///     Writes a specified number of bytes to the serial port using data from a buffer. In case of errors
        ///     during the execution of this method, a corresponding error message is published using the
        ///     BaseUtilities.ComErrorReporting functionality. This method doesn't throw an exception.
        /// </summary>
        /// <param name="buffer">A under this method loaded buffer with data to send.</param>
        /// <param name="offset">
        ///     The zero-based byte offset in buffer at which to begin copying bytes to the serial port
        ///     output buffer.
        /// </param>
        /// <param name="count">The number of bytes to write.</param>
        /// <returns>Success</returns>
        public override bool Write(byte[] buffer, int offset, int count)
        {
            // A failed check blocks the write before any bytes go out and returns false.
            if (!this.CheckComErrors()) return false;
            try
            {
                this.SerPort.Write(buffer, offset, count);
                return true;
            }
            catch (Exception ex)
            {
                // Every exception, timeouts included, adds a time stamp that counts toward the
                // error limit in CheckComErrors.
                this._errorTimeStamps.Add(DateTime.Now);
                if (this.ComErrorReporting) this.PublishMessage(MsgType.Error, "Com write buffer failed:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        ///     Reads up to the specified number of bytes in the serial port output buffer, starting at
        ///     the offset position. In case of errors
        ///     during the execution of this method, a corresponding error message is published using the
        ///     BaseUtilities.ComErrorReporting functionality.This method doesn't throw an exception.
        /// </summary>
        /// <param name="buffer">An array of bytes that contains the output from the serial port.</param>
        /// <param name="offset">The location in buffer at which to begin read in.</param>
        /// <param name="count">The number of bytes to read.</param>
        /// <returns>
        ///     The number of bytes read. If Read fails due to en error, an int.MinValue value is returned.
        /// </returns>
        public override int Read(byte[] buffer, int offset, int count)
        {
            // int.MinValue is the failure marker. Callers test for a negative count.
            if (!CheckComErrors()) return int.MinValue;
            try
            {
                // May return fewer than count bytes. A read that gets nothing within ReadTimeout
                // (2000 ms) throws and is counted as an error.
                return SerPort.Read(buffer, offset, count);
            }
            catch (Exception ex)
            {
                this._errorTimeStamps.Add(DateTime.Now);
                if (ComErrorReporting) this.PublishMessage(MsgType.Error, "Com read buffer failed:" + ex.Message);
            }
            return int.MinValue;
        }
    }
}
