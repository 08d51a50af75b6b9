using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using OBDEREN.Common.Utils;
using OBDEREN.Observables;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.MixedSignalDevices
{
    #region Device Class

    /// <summary>
    ///     test device implementations
    /// </summary>
    public partial class OBDEREN2947_8_9 : DeviceBase, IMemDerivate
    {
        #region fields

        /// <summary>
        /// Calc prescaler, divider values from clk
        /// </summary>
        /// <param name="clk">clock frequency in Hz</param>
        /// <returns></returns>
        public StructTbc CalcPreDiv(double clk)
        {
            // p is the scaled clock; the prescaler is the smallest power of two that brings p /
            // 2^pre down to about 31 or less, so the divider fits its 5-bit field. Example: p =
            // 100 gives log2(100/31) = 1.69, floor(1.69 + 1) = 2, so pre = 2.
            var p = PdFac * clk;
            var tbc = new StructTbc();
            // The result can go negative for small p. Nothing here clamps pre to the upper end of
            // its range, so a very large clk produces pre above 7, and the byte cast on the way
            // out keeps that value unchanged.
            var pre = Math.Floor(Math.Log(p / 31, 2) + 1);
            //correct to valid range pre only can be 0 .. 7
            if (pre < 0)
            {
                pre = 0;
            }

            // The divider field stores div - 1. Example: p = 100 and pre = 2 give round(100 / 4) =
            // 25, which is stored as 24. A result of 0 or less is clamped to 0.
            var div = Math.Round(p / (1 << (int)pre));
            div--;
            //correct to valid range div only can be 0 .. 31
            if (div < 0)
            {
                div = 0;
            }
            else if (div > 31)
            {
                div = 31;
            }

            // The byte casts are lossless only because pre is at least 0 and div lies in 0..31 at
            // this point.
            tbc.Pre = (byte)pre;
            tbc.Div = (byte)div;
            return tbc;
        }

        /// <summary>
        /// reads back value from active register
        /// </summary>
        /// <returns></returns>
        public StructTbc Tbc
        {
            get
            {
                // Decodes the cached TBC byte, not the device: bits 0..2 hold the prescaler and
                // bits 3 and up hold the divider. Call ReadReg or ReadTbc first if the device
                // value is needed.
                var rawTbc = RegDictionary[(int)OBDEREN2947_8_9.Regs.TBCTL];
                // _tbcValues is a shared field, so every call returns the same struct instance
                // state, overwritten by the most recent read.
                _tbcValues.Pre = (byte)((rawTbc >> 0) & _pre_Mask);
                _tbcValues.Div = (byte)((rawTbc >> 3) & _div_Mask);
                return _tbcValues;
            }
        }

        /// <summary>
        /// sets divider/prescaler values according to passed struct
        /// </summary>
        /// <param name="tbc"></param>
        /// <returns>true if successful</returns>
        public bool SetTbc(StructTbc tbc)
        {
            return SetTbc(tbc.Div, tbc.Pre);
        }

        /// <summary>
        /// sets divider/prescaler values
        /// </summary>
        /// <param name="div"></param>
        /// <param name="pre"></param>
        /// <returns>true if successful</returns>
        public bool SetTbc(byte div, byte pre)
        {
            // Packs div into bits 3..7 and pre into bits 0..2, the mirror of the Tbc getter. div *
            // 8 equals div << 3. A pre above 7 would spill into the divider bits.
            byte n = (byte)((div * 8) | pre);
            var ok = WriteReg((int)OBDEREN2947_8_9.Regs.TBCTL, n);
            // Re-decodes the cached register after the write. The value in a is not used; only the
            // write result is returned.
            var a = this.Tbc;
            return ok;
        }

        /// <summary>
        /// resets device 
        /// </summary>
        public sealed override void ObjectInit()
        {
            // reset overall CRC error detection and counter
            InsertPECErrors = false;
            // ObjectInit returns all per-device state to its post-reset condition. The cached
            // registers are rebuilt below, so anything stored earlier in RegDictionary is lost.
            CRCErrorCounter = 0;

            // reset atom lsb stuff
            if (_altAtomLsb != null)
            {
                _altAtomLsb.Clear();
            }

            // clear fastsshot and rdcv list
            FastSSHTList.Clear();

            // clear fifo read error flag
            _fifoReadErrorReport = true;

            // clear defaults replacement list
            this.RegDefaultsReplace.Clear();
            // RegDefaultsReplace is cleared before InitDict so that the rebuilt dictionary is
            // compared against the plain defaults, not against overrides left over from an earlier
            // run.
            _vregup = false;

            // init (2 page:) dictionary
            InitDict(2, PageSize);

            // adjust defaults of some registers to built-in LDO regulator
            if (this.Derivate == Derivates.OBDEREN2949)
            {
                // Must come after InitDict, otherwise the reinitialisation would overwrite this
                // derivate-specific default in OPCTL.
                RegDictionary[(int)Regs.OPCTL] = 0x01;
            }

            // reset data
            _regData = null;
            // Dropping these buffers forces the next access to rebuild them, so no stale register
            // or FIFO data survives the reset.
            _fifoData = null;
            _regAddresses = null;

            // reset fifo registers
            if (FifoRegs != null)
            {
                // FifoRegs may still be null if no FIFO was ever set up; the null check guards
                // that case.
                foreach (var buffer in this.FifoRegs)
                {
                    buffer.Value.ClearAll();
                }
            }
        }

        /// <summary>
        /// total counter of CRC errors
        /// </summary>
        public int CRCErrorCounter { get; private set; }

        /// <summary>
        /// clear counter of CRC errors
        /// </summary>
        public void CRCErrorCounterClr()
        {
            CRCErrorCounter = 0;
        }

        /// <summary>
        /// check whether counter is above zero
        /// </summary>
        /// <returns></returns>
        public bool CRCErrorCounterUnequalZero()
        {
            return CRCErrorCounter != 0;
        }

        /// <summary>
        ///     check whether counter is zero
        /// </summary>
        /// <returns></returns>
        public bool CRCErrorCounterEqualZero()
        {
            return CRCErrorCounter == 0;
        }

        #endregion

        #region register dictionary manipulation

        /// <summary>
        ///     reads page bit in local dictionary
        /// </summary>
        public bool GetDictPage
        {
            get
            {
                // The getter masks the RFU bits before reading the page bit. This writes back into
                // the dictionary, so reading the property also changes the cached byte.
                RegDictionary[(int)Regs.REGS_CTRL] &= unchecked((byte)~((int)Mem2949.REGSCTRL.RFU | (int)Mem2949.REGSCTRL.RFU2));
                return ((Mem2949.REGSCTRL)RegDictionary[(int)Regs.REGS_CTRL]).HasFlag(Mem2949.REGSCTRL.PAGE);
            }
            set
            {
                // Bit 0x01 of REGSCTRL is the page bit in the cache. Only the cache changes here;
                // WritePageSelect or Cmd_WritePageSelect sends it to the device.
                if (value)
                {
                    RegDictionary[(int)Regs.REGS_CTRL] |= 0x01;
                }
                else
                {
                    RegDictionary[(int)Regs.REGS_CTRL] &= unchecked((byte)~0x01);
                }

                // clear out RFU fields because of write resp. cmd/ret protocol
                RegDictionary[(int)Regs.REGS_CTRL] &= unchecked((byte)~((int)Mem2949.REGSCTRL.RFU | (int)Mem2949.REGSCTRL.RFU2));
            }
        }

        /// <summary>
        ///     reads sleep bit in local dictionary
        /// </summary>
        public bool GetDictSleep
        {
            get { return ((Mem2947.OPCTL)RegDictionary[(int)Regs.OPCTL]).HasFlag(Mem2947.OPCTL.SHDN); }
            set
            {
                if (value)
                {
                    // 0x01 in OPCTL is the bit checked as SHDN by the getter. The value is cached
                    // only and is not written to the device.
                    RegDictionary[(int)Regs.OPCTL] |= 0x01;
                }
                else
                {
                    RegDictionary[(int)Regs.OPCTL] &= unchecked((byte)~0x01);
                }
            }
        }

        /// <summary>
        ///     reads broadcast bit in local dictionary
        /// </summary>
        public bool GetDictBrCastRdEn
        {
            get
            {
                // Same side effect as GetDictPage: reading the property clears the RFU bits in the
                // cached REGSCTRL.
                RegDictionary[(int)Regs.REGS_CTRL] &= unchecked((byte)~((int)Mem2949.REGSCTRL.RFU | (int)Mem2949.REGSCTRL.RFU2));
                return ((Mem2949.REGSCTRL)RegDictionary[(int)Regs.REGS_CTRL]).HasFlag(Mem2949.REGSCTRL.BCREN);
            }
            set
            {
                if (value)
                {
                    // 0x04 is the broadcast read enable bit within REGSCTRL.
                    RegDictionary[(int)Regs.REGS_CTRL] |= 0x04;
                }
                else
                {
                    RegDictionary[(int)Regs.REGS_CTRL] &= unchecked((byte)~0x04);
                }

                // clear out RFU fields because of write resp. cmd/ret protocol
                RegDictionary[(int)Regs.REGS_CTRL] &= unchecked((byte)~((int)Mem2949.REGSCTRL.RFU | (int)Mem2949.REGSCTRL.RFU2));
            }
        }

        /// <summary>
        ///     reads readback mode in local dictionary
        /// </summary>
        public bool GetDictRdcvMode
        {
            get
            {
                RegDictionary[(int)Regs.REGS_CTRL] &= unchecked((byte)~((int)Mem2949.REGSCTRL.RFU | (int)Mem2949.REGSCTRL.RFU2));
                return ((Mem2949.REGSCTRL)RegDictionary[(int)Regs.REGS_CTRL]).HasFlag(Mem2949.REGSCTRL.RDCVCONF);
            }
            set
            {
                if (value)
                {
                    // 0x80 is the RDCVCONF bit within REGSCTRL.
                    RegDictionary[(int)Regs.REGS_CTRL] |= 0x80;
                }
                else
                {
                    RegDictionary[(int)Regs.REGS_CTRL] &= unchecked((byte)~0x80);
                }

                // clear out RFU fields because of write resp. cmd/ret protocol
                RegDictionary[(int)Regs.REGS_CTRL] &= unchecked((byte)~((int)Mem2949.REGSCTRL.RFU | (int)Mem2949.REGSCTRL.RFU2));
            }
        }

        /// <summary>
        ///     reads reset bit in local dictionary
        /// </summary>
        public bool GetDictReset
        {
            get { return ((Mem2947.OPCTL)RegDictionary[(int)Regs.OPCTL]).HasFlag(Mem2947.OPCTL.RST); }
        }

        /// <summary>
        ///     reads continue bit in local dictionary
        /// </summary>
        public bool GetDictCNTBit
        {
            get { return ((Mem2947.OPCTL)RegDictionary[(int)Regs.OPCTL]).HasFlag(Mem2947.OPCTL.CONT); }
        }

        /// <summary>
        /// gets whether continous mode is enabled, ie. continous bit (CNT) is set and single shot bit is cleared
        /// </summary>
        public bool GetDictCNTMode
        {
            get
            {
                var x = (Mem2947.OPCTL)RegDictionary[(int)Regs.OPCTL];
                // Continuous mode counts only when CONT is set and SSHOT is clear. A pending
                // single shot overrides CONT.
                return ((x.HasFlag(Mem2947.OPCTL.CONT)) && (!x.HasFlag(Mem2947.OPCTL.SSHOT)));
            }
        }

        /// <summary>
        ///     reads conversion enabled in local dictionary
        /// </summary>
        public bool GetDictFastSSHTEnabled
        {
            get
            {
                var x = (Mem2949.FACTRL)RegDictionary[(int)Regs.FCA];
                // Fast single shot means at least one fast channel is selected and FACONV is
                // clear. FACONV set means fast continuous conversion instead.
                return ((!x.HasFlag(Mem2949.FACTRL.FACONV)) && ((x & (Mem2949.FACTRL.FACHA | Mem2949.FACTRL.FACH1 | Mem2949.FACTRL.FACH2)) != 0));
            }
        }

        /// <summary>
        ///     reads Fast sshot Power Channel 1 enabled in local dictionary, also reflects setting of continous mode (important for fifo arrangement)
        /// </summary>
        ///
        public bool GetDictFastI1Enabled
        {
            get
            {
                Mem2949.FACTRL x = (Mem2949.FACTRL)RegDictionary[(int)Regs.FCA];
                // The fast channel flags below all also require continuous mode, because the FIFO
                // packet layout depends on both settings together.
                return ((x.HasFlag(Mem2949.FACTRL.FACH1)) && (GetDictCNTMode));
            }
        }

        /// <summary>
        ///     reads Fast sshot Power Channel 2 enabled in local dictionary, also reflects setting of continous mode (important for fifo arrangement)
        /// </summary>
        ///
        public bool GetDictFastI2Enabled
        {
            get
            {
                var x = (Mem2949.FACTRL)RegDictionary[(int)Regs.FCA];
                return ((x.HasFlag(Mem2949.FACTRL.FACH2)) && (GetDictCNTMode));
            }
        }

        /// <summary>
        ///     reads Fast Sshot Aux Input Voltage Channel enabled in local dictionary, also reflects setting of continous mode (important for fifo arrangement)
        /// </summary>
        ///
        public bool GetDictFastAuxEnabled
        {
            get
            {
                var x = (Mem2949.FACTRL)RegDictionary[(int)Regs.FCA];
                return ((x.HasFlag(Mem2949.FACTRL.FACHA)) && (GetDictCNTMode));
            }
        }

        /// <summary>
        ///     reads Fast Sshot Continous Sense Input Voltage Channel enabled in local dictionary, also reflects setting of continous mode (important for fifo arrangement)
        /// </summary>
        ///
        public bool GetDictFastContEnabled
        {
            get
            {
                var x = (Mem2949.FACTRL)RegDictionary[(int)Regs.FCA];
                return ((x.HasFlag(Mem2949.FACTRL.FACONV)) && (GetDictCNTMode));
            }
        }

        /// <summary>
        /// Gets whether p1, p2 or both are to be treated as voltage readings. Has to reflect continous mode as well
        /// </summary>
        public bool GetDictFastBATEnabled
        {
            get
            {

                var x = (Mem2949.FACTRL)RegDictionary[(int)Regs.FCA];
                // pcfg and pvfg are the FACH1 and FACH2 enables. The result says whether a fast
                // power channel carries battery voltage, depending on which P1/P2 "as voltage"
                // bits are set.
                bool pcfg = x.HasFlag(Mem2949.FACTRL.FACH1);
                bool pvfg = x.HasFlag(Mem2949.FACTRL.FACH2);
                //if both set and both bit set
                if ((this.GetDictP1asV && this.GetDictP2asV))
                {
                    // Both channels are configured as voltage, so both fast channels must be
                    // enabled.
                    return ((pcfg) && (pvfg)) && (GetDictCNTMode);
                }
                //if only one is rised and both bits set
                else if ((pcfg) && (pvfg))
                {
                    // Both channels are enabled but at most one is configured as voltage.
                    return ((GetDictP1asV) || (GetDictP2asV)) && (GetDictCNTMode);
                }
                //if both are rised but only V bit is set
                else if (pvfg)
                {
                    // Only channel 2 is enabled, so it alone decides, through P2ASV.
                    return (GetDictP2asV) && (GetDictCNTMode);
                }
                //not correct setting/sequence
                return false;

            }
        }


        /// <summary>
        /// get P1 in voltage mode
        /// </summary>
        public bool GetDictP1asV
        {
            get
            {
                var x = (Mem2949.ADCCONF)RegDictionary[(int)Regs.PASV_BOOST_NTC];
                return x.HasFlag(Mem2949.ADCCONF.P1ASV);
            }
        }

        /// <summary>
        /// get P2 in voltage mode
        /// </summary>
        public bool GetDictP2asV
        {
            get
            {
                var x = (Mem2949.ADCCONF)RegDictionary[(int)Regs.PASV_BOOST_NTC];
                return x.HasFlag(Mem2949.ADCCONF.P2ASV);
            }
        }

        /// <summary>
        /// check whether conp or singlemode is active
        /// </summary>
        public bool GetDictCNTorSSHTMode
        {
            get
            {
                var x = (Mem2947.OPCTL)RegDictionary[(int)Regs.OPCTL];
                return ((x.HasFlag(Mem2947.OPCTL.CONT)) || (x.HasFlag(Mem2947.OPCTL.SSHOT)));
            }
        }

        /// <summary>
        /// check whether sshot and not conp is active
        /// </summary>
        public bool GetDictSSHTMode
        {
            get
            {
                // Unlike GetDictCNTMode this checks SSHOT alone and ignores CONT, despite what the
                // summary says.
                return ((Mem2947.OPCTL)RegDictionary[(int)Regs.OPCTL]).HasFlag(Mem2947.OPCTL.SSHOT);
            }
        }

        #endregion

        #region RegDevice overwrites

        /// <summary>
        ///     reads PageSelect-Register from device
        /// </summary>
        /// <returns>returns true if read operation is successful otherwise false</returns>
        public bool ReadPageSelect()
        {
            // Refreshes the cached REGSCTRL from the device, then returns the page bit from the
            // cache. The success of the read is not reflected in the result.
            ReadReg((int)Regs.REGS_CTRL);
            return (GetDictPage);
        }

        /// <summary>
        ///     writes PageSelect-Register from device
        /// </summary>
        /// <returns>handle of the asynchronous write command</returns>
        public TaggedObject Cmd_WritePageSelect(bool page)
        {
            // The cache is updated before the command is queued, so the cache reports the new page
            // even if the queued write later fails.
            this.GetDictPage = page;
            return Cmd_WriteReg((int)Regs.REGS_CTRL, RegDictionary[(int)Regs.REGS_CTRL]);
        }

        /// <summary>
        ///     return result of cmd issued in <see cref="Cmd_WritePageSelect(bool)" />  
        /// </summary>
        public bool Ret_WritePageSelect()
        {
            return Ret_WriteReg();
        }

        /// <summary>
        ///     writes PageSelect-Register from device
        /// </summary>
        /// <returns>returns true if write operation is successful otherwise false</returns>
        public bool WritePageSelect(bool page)
        {
            // Normalises REGSCTRL for the detected derivate before the page bit is set, so the
            // byte written carries the right control bits for the current device.
            AdjustRegsCtrlForCurrentDevice();
            this.GetDictPage = page;
            return WriteReg((int)Regs.REGS_CTRL, RegDictionary[(int)Regs.REGS_CTRL]);
        }

        /// <summary>
        ///     reads special registers depending on detected derivate cached in local dictionary.
        ///     <para>uses burst mode to retrieve special registers in a single burst</para>
        /// </summary>
        /// <returns>returned registers in correct order</returns>
        public byte[] ReadSpecialRegs()
        {
            //If we have OBDEREN2947, read registers OPCTL and REGSCTRL only, ignore the rest
            if (Derivate == Derivates.OBDEREN2947)
            {
                // The 2947 returns two single-byte bursts, OPCTL then REGSCTRL, in that order.
                return this.ReadRegs(new int[] { (int)Regs.OPCTL, (int)Regs.REGS_CTRL }, new int[] { 1, 1 });
            }
            //if its the 2949, read registers 240 to 245 and 252 to 255
            else if (this.Derivate == Derivates.OBDEREN2949)
            {
                // On the 2949 the special row is six registers from OPCTL plus four from address
                // 252. The two blocks are joined in that order, and null is returned if either
                // read fails.
                var tmp = ReadRegs((int)Regs.OPCTL, 6);
                var tmp2 = ReadRegs(252, 4);
                if ((tmp == null) || (tmp2 == null))
                {
                    return null;
                }
                return tmp.Concat(tmp2).ToArray();
            }
            //if we have neither of the two important derivates, return null
            return null;
        }

        /// <summary>
        ///     reads whole page of a device and sorts it into local dictionary, special row is read additional to each page
        /// </summary>
        /// <param name="page">
        ///     select page, if false the first page (lower) is selected, else the second (upper) is selected.
        /// </param>
        public bool ReadWholePage(bool page)
        {
            // A page holds 240 ordinary registers; the special row above them is read separately.
            var specialRowLen = 240;

            // The upper page starts at _pageSize. ReadRegs switches pages when needed and sorts
            // the result into the cache.
            byte[] data = this.ReadRegs(page ? _pageSize : 0, specialRowLen);

            bool lengthOk = data.Length >= specialRowLen;
            if (!lengthOk)
            {
                PublishMessage(MsgType.Error, "ReadWholePage: Got only {0} bytes from page {1} but expected {2} bytes!", data.Length, page.ToZeroOne(), specialRowLen);
            }

            // The special row is read only on the lower-page pass, so ReadAllPages fetches it
            // once.
            if (page)
            {
                return lengthOk;
            }

            // ReadSpecialRegs returns null for an unknown derivate or a failed read, which counts
            // as a failed special row read.
            var sprOk = (ReadSpecialRegs()?.Length ?? 0) != 0;
            if (!sprOk)
            {
                PublishMessage(MsgType.Error, "ReadWholePage: Could not read special row!");
            }

            return lengthOk & sprOk;
        }

        /// <summary>
        ///     reads all pages of a device and sorts it into local dictionary, special row is read additional tp each page
        /// </summary>
        public bool ReadAllPages()
        {
            // Reads the other page first and the current page last, so the cached page bit ends up
            // matching the page that was selected on entry.
            bool prevPage = this.GetDictPage;

            bool ok = ReadWholePage(!prevPage);
            // The non-short-circuit & makes sure both pages are always read, even if the first one
            // fails.
            ok = ReadWholePage(prevPage) & ok;

            return ok;
        }

        /// <summary>
        ///     compares register defaults listed in local dictionary
        /// </summary>
        /// <returns>true if all compare equal</returns>
        public bool CompareRegDefaults()
        {
            bool state = true;

            // check registers for deviations from expected values
            byte value;
            // Compares each cached register against its replacement default if one exists,
            // otherwise against RegDefaults. RegDefaults must hold every key in RegDictionary, or
            // the lookup throws.
            foreach (var reg in RegDictionary.Where(e => RegDefaultsReplace.TryGetValue(e.Key, out value) ? e.Value != value : e.Value != RegDefaults[e.Key]))
            {
                //store current key (= Regs number) and current value (= Regs value)
                int key = reg.Key;
                var val = reg.Value;
                string addInfo = "";

                //ignore all GPI registers, we cant set them
                if (key == (int)OBDEREN2947_8_9.Regs.GPIOCTL)
                {
                    // GPI bits follow the pin inputs and cannot be set, so they are masked out of
                    // both sides. Only the remaining bits must match.
                    byte found = (byte)(val & ~((int)OBDEREN2947_8_9.Mem2947.GPIOSTATCL.GPI));
                    OBDEREN2947_8_9.Mem2947.GPIOSTATCL checkAgainst = (OBDEREN2947_8_9.Mem2947.GPIOSTATCL)(RegDefaults[key] & ~((int)OBDEREN2947_8_9.Mem2947.GPIOSTATCL.GPI));
                    if (found == (byte)checkAgainst)
                    {
                        continue;
                    }

                    addInfo = "GPIOSTATCL (GPI masked!):";
                }
                //build string to print
                var msg = addInfo + string.Format("Default check: Expected 0x{0} read 0x{1} @{2}(0x{3})", RegDefaults[key].ToString("X"), reg.Value.ToString("X"), Enum.ToObject(this.tRegDevice, key), key.ToString("X"));
                //Register deviation from expectation, set state variable appropriately
                if (state == true)
                {
                    state = false;
                }
                PublishMessage(MsgType.Error, msg);
            }

            return state;
        }

        public StructTbc ReadTbc()
        {
            //Read back TBC register to check for bit errors
            this.ReadReg((int)Regs.TBCTL);
            //get correct value
            return this.Tbc;
        }

        #endregion

        #region fifo handling

        /// <summary>
        ///     removes all samples from the specified fifo of device, samples are configured listed in accordance with
        ///     <see cref="ObjectContainer{T1,T2,T3}" />. Object container has item1: Sample 24-bit binary content,
        ///     item2: Tag, i.e.e pec ok flag (fifo overrun,fifo pec,sample ok ) and item3: physical value according to binary content.
        /// </summary>
        /// <param name="addr">
        ///     address of fifo, i.e.e one of <see cref="Mem2947.FISTART" />, <see cref="Mem2947.FVSTART" />,
        ///     <see cref="Mem2947.FCISTART" />, <see cref="Mem2947.FCVSTART" />,
        ///     <see cref="Mem2949.FI1START" />, <see cref="Mem2949.FI2START" />, <see cref="Mem2949.FBSTART" />,
        ///     <see cref="Mem2949.FASTART" />
        /// </param>
        /// <param name="channel">selects the channel to utilize</param>
        /// <returns>object container of samples</returns>
        public ObjectContainer<FifoBuffer.SampleTag, int, double>[] GetDictFifoTaggedSamples(int addr, int channel)
        {
            // The result is indexed by channel, so channel must be below ChannelCount, or an
            // exception is thrown. An unknown addr throws as well.
            var res = FifoRegs[addr].GetTaggedSamples()[channel];
            PublishMessage(MsgType.Debug, "Found {0} samples", res.Length);
            return res;
        }

        /// <summary>
        ///     determines the number of all channels assigned to the specified fifo name. fifo buffer must have been read out
        ///     before to filter packets appropriately.
        /// </summary>
        /// <param name="name">name of fifo</param>
        /// <returns>number of channels, i.e.e being 2 for current/voltage fifo arrangement or 4 for power fifo arrangement</returns>
        public int GetDictFifoChannelCount(string name)
        {
            return EnumNameToAddrDlgt<int>(name, GetDictFifoChannelCount);
        }

        /// <summary>
        ///     determines the number of all channels assigned to the specified fifo address. fifo buffer must have been read out
        ///     before to filter packets appropriately.
        /// </summary>
        /// <param name="addr">fifo address, i.e.e on of <see cref="Mem2947" />, <see cref="Mem2949" /> fifo starts: 0xF7 ... 0xFE</param>
        /// <returns>number of channels, i.e.e being 2 for current/voltage fifo arrangement or 4 for power fifo arrangement</returns>
        public int GetDictFifoChannelCount(int addr)
        {
            return FifoRegs[addr].ChannelCount;
        }

        /// <summary>
        ///     publishes all non-empty fifo register content and also fifo underrun status.
        /// </summary>
        /// <param name="name">name of fifo</param>
        public void PublishDictFifo(string name)
        {
            int addr;
            if (EnumNameToAddr(name, out addr) != null)
            {
                PublishDictFifo(addr);
            }
        }

        /// <summary>
        ///     publishes all non-empty fifo register content and also fifo underrun status.
        /// </summary>
        /// <param name="addr">fifo address, i.e.e on of <see cref="Mem2949.SpecialRegs.FI1START" /> ... <see cref="Mem2949.SpecialRegs.FASTART" /></param>
        public void PublishDictFifo(int addr)
        {
            FifoBuffer buffer;
            if (!FifoRegs.TryGetValue(addr, out buffer))
            {
                return;
            }

            var OkSamplesVoltsPerChannel = buffer.GetValidSamples();
            // Mask order I1, I2, BAT, Aux matches the channel order of the combined FIFO. That
            // order must also match curAddr counting up from FIFOI1.
            var mask = new bool[] { GetDictFastI1Enabled, GetDictFastI2Enabled, GetDictFastBATEnabled, GetDictFastAuxEnabled };

            var overrun = buffer.GetWrOverRunStatus();
            bool error = false;

            //if you want to read out whole fifo register
            if (addr == _FIFOALL)
            {
                // With the combined FIFO address, channel i is published under FIFOI1 + i.
                var curAddr = Mem2949.SpecialRegs.FIFOI1;
                var channelId = 0;
                foreach (var okSamCh in OkSamplesVoltsPerChannel)
                {
                    if ((mask[channelId]) && (okSamCh.Length != 0))
                    {
                        // Overrun status is collected only for enabled, non-empty channels. Lost
                        // samples are reported once, after everything has been published.
                        error |= overrun[channelId];
                        PublishMessage((object)curAddr, (object)overrun[channelId]);
                        PublishMessage((object)curAddr, (object)okSamCh);
                    }

                    curAddr++;
                    channelId++;
                }

            }
            //read out an addressed of the register
            else
            {
                // A single FIFO holds one channel, at index 0. Its mask slot is found from its
                // offset to FIFOI1, so addr must lie in FIFOI1 through FIFOI1 + 3.
                int chId = addr - (int)Mem2949.SpecialRegs.FIFOI1;
                if ((mask[chId]) && (OkSamplesVoltsPerChannel[0].Length != 0))
                {
                    var reg = Enum.ToObject(this.tSpecialRegs, addr);
                    error |= overrun[0];
                    PublishMessage(reg, (object)overrun[0]);
                    PublishMessage(reg, (object)OkSamplesVoltsPerChannel[0]);
                }
            }

            //publish error (at the end
            if (error)
            {
                PublishMessage(MsgType.Warning, "Samples lost!");
            }
        }

        /// <summary>
        ///     removes all samples from the write overrun stack of the specified fifo of device, samples are configured listed in
        ///     accordance with
        ///     <see cref="ObjectContainer{T1,T2,T3}" />. Object container has item1: Sample 24-bit binary content,
        ///     item2: physical value according to binary content. Samples were lost because the write pointer had overrun the
        ///     read pointer.
        /// </summary>
        /// <param name="addr">
        ///     address of fifo, i.e.e one of <see cref="Mem2947.FISTART" />, <see cref="Mem2947.FVSTART" />,
        ///     <see cref="Mem2947.FCISTART" />, <see cref="Mem2947.FCVSTART" />,
        ///     <see cref="Mem2949.FI1START" />, <see cref="Mem2949.FI2START" />, <see cref="Mem2949.FBSTART" />,
        ///     <see cref="Mem2949.FASTART" />
        /// </param>
        /// <param name="channel">selects the channel to utilize</param>
        /// <returns>object container of samples</returns>
        public ObjectContainer<int, double>[] GetDictFifoWrOverRunSamples(int addr, int channel)
        {
            var res = FifoRegs[addr].GetWrOverRunSamples()[channel];
            PublishMessage(MsgType.Debug, "Found {0} samples", res.Length);
            return res;
        }

        /// <summary>
        ///     removes all samples having a valid pec from the specified fifo of device, samples are configured listed in
        ///     accordance with
        ///     <see cref="ObjectContainer{T1,T2,T3}" />. Object container has item1: Sample 24-bit binary content,
        ///     item2: physical value according to binary content.
        /// </summary>
        /// <param name="addr">
        ///     address of fifo, i.e.e one of <see cref="Mem2947.FISTART" />, <see cref="Mem2947.FVSTART" />,
        ///     <see cref="Mem2947.FCISTART" />, <see cref="Mem2947.FCVSTART" />,
        ///     <see cref="Mem2949.FI1START" />, <see cref="Mem2949.FI2START" />, <see cref="Mem2949.FBSTART" />,
        ///     <see cref="Mem2949.FASTART" />
        /// </param>
        /// <param name="channel">selects the channel to utilize</param>
        /// <returns>object container of samples</returns>
        public ObjectContainer<int, double>[] GetDictFifoValidSamples(int addr, int channel)
        {
            var res = FifoRegs[addr].GetValidSamples()[channel];
            PublishMessage(MsgType.Debug, "Found {0} samples", res.Length);
            return res;
        }

        /// <summary>
        ///     removes all samples having a read overrun from the specified fifo of device, samples are configured listed in
        ///     accordance with
        ///     <see cref="ObjectContainer{T1,T2,T3}" />. Object container has item1: Sample 24-bit binary content,
        ///     item2: physical value according to binary content.
        /// </summary>
        /// <param name="addr">
        ///     address of fifo, i.e.e one of <see cref="Mem2947.FISTART" />, <see cref="Mem2947.FVSTART" />,
        ///     <see cref="Mem2947.FCISTART" />, <see cref="Mem2947.FCVSTART" />,
        ///     <see cref="Mem2949.FI1START" />, <see cref="Mem2949.FI2START" />, <see cref="Mem2949.FBSTART" />,
        ///     <see cref="Mem2949.FASTART" />
        /// </param>
        /// <param name="channel">selects the channel to utilize</param>
        /// <returns>object container of samples</returns>
        public ObjectContainer<int, double>[] GetDictFifoRdOverRunSamples(int addr, int channel)
        {
            var res = FifoRegs[addr].GetRdOverRunSamples()[channel];
            PublishMessage(MsgType.Debug, "Found {0} samples", res.Length);
            return res;
        }

        /// <summary>
        ///     removes all samples having an inappropriate pec from the specified fifo of device, samples are configured listed in
        ///     accordance with
        ///     <see cref="ObjectContainer{T1,T2,T3}" />. Object container has item1: Sample 24-bit binary content,
        ///     item2: physical value according to binary content.
        /// </summary>
        /// <param name="addr">
        ///     address of fifo, i.e.e one of <see cref="Mem2947.FISTART" />, <see cref="Mem2947.FVSTART" />,
        ///     <see cref="Mem2947.FCISTART" />, <see cref="Mem2947.FCVSTART" />,
        ///     <see cref="Mem2949.FI1START" />, <see cref="Mem2949.FI2START" />, <see cref="Mem2949.FBSTART" />,
        ///     <see cref="Mem2949.FASTART" />
        /// </param>
        /// <param name="channel">selects the channel to utilize</param>
        /// <returns>object container of samples</returns>
        public ObjectContainer<int, double>[] GetDictFifoOkSamples(int addr, int channel)
        {
            var res = FifoRegs[addr].GetOkSamples()[channel];
            // GetOkSamples can yield a null channel entry, so the count falls back to 0 for
            // logging.
            PublishMessage(MsgType.Debug, "Found {0} samples", res?.Length ?? 0);
            return res;
        }

        /// <summary>
        ///     removes specific samples from the specified fifo of device, samples are configured listed in accordance with
        ///     <see cref="ObjectContainer{T1,T2,T3}" />. Object container has item1: Sample 24-bit binary content,
        ///     item2: physical value according to binary content.
        /// </summary>
        /// <param name="addr">
        ///     address of fifo, i.e.e one of <see cref="Mem2947.FISTART" />, <see cref="Mem2947.FVSTART" />,
        ///     <see cref="Mem2947.FCISTART" />, <see cref="Mem2947.FCVSTART" />,
        ///     <see cref="Mem2949.FI1START" />, <see cref="Mem2949.FI2START" />, <see cref="Mem2949.FBSTART" />,
        ///     <see cref="Mem2949.FASTART" />
        /// </param>
        /// <param name="channel">selects the channel to utilize</param>
        /// <param name="tags">the specific tags to filter for</param>
        /// <returns>object container of samples</returns>
        public ObjectContainer<int, double>[] GetDictFifoSpecificSamples(int addr, int channel, FifoBuffer.SampleTag[] tags)
        {
            var res = FifoRegs[addr].GetSpecificSamples(tags)[channel];
            PublishMessage(MsgType.Debug, "Found {0} samples", res.Length);
            return res;
        }

        /// <summary>
        ///     removes specific samples from all channels of the specified fifo, samples are configured listed in accordance with
        ///     <see cref="ObjectContainer{T1,T2,T3}" />. Object container has item1: Sample 24-bit binary content,
        ///     item2: physical value according to binary content.
        /// </summary>
        /// <param name="addr">
        ///     address of fifo
        /// </param>
        /// <param name="tags">the specific tags to filter for</param>
        /// <returns>object container of samples</returns>
        public ObjectContainer<int, double>[][] GetDictFifoSpecificSamplesAllChannels(int addr, FifoBuffer.SampleTag[] tags)
        {
            var res = FifoRegs[addr].GetSpecificSamples(tags);
            // Max throws if there are no channels, because the sequence is empty.
            PublishMessage(MsgType.Debug, "Found {0} channels with max. {1} samples", res.Length, res.Max(x => x.Length));
            return res;
        }

        /// <summary>
        ///     removes specific samples from all channels of the specified fifo, samples are configured listed in accordance with
        ///     <see cref="ObjectContainer{T1,T2,T3}" />. Object container has item1: Sample 24-bit binary content,
        ///     item2: physical value according to binary content.
        /// </summary>
        /// <param name="name">
        ///     name of fifo, i.e.e one of "FBST", "FAST", "FCI", "FCV", "FI1/2"
        /// </param>
        /// <param name="tags">the specific tags to filter for</param>
        /// <returns>object container of samples</returns>
        public ObjectContainer<int, double>[][] GetDictFifoSpecificSamplesAllChannels(string name, FifoBuffer.SampleTag[] tags)
        {
            return EnumNameToAddrDlgt<ObjectContainer<int, double>[][]>(name, a => { return GetDictFifoSpecificSamplesAllChannels(a, tags); });
        }

        /// <summary>
        ///     removes specific samples from the specified fifo of device, samples are configured listed in accordance with
        ///     <see cref="ObjectContainer{T1,T2,T3}" />. Object container has item1: Sample 24-bit binary content,
        ///     item2: physical value according to binary content.
        /// </summary>
        /// <param name="name">
        ///     name of fifo, i.e.e one of "FBST", "FAST", "FCI", "FCV", "FI1/2"
        /// </param>
        /// <param name="channel">selects the channel to utilize</param>
        /// <param name="tags">the specific tags to filter for</param>
        /// <returns>object container of samples</returns>
        public ObjectContainer<int, double>[] GetDictFifoSpecificSamples(string name, int channel, FifoBuffer.SampleTag[] tags)
        {
            return EnumNameToAddrDlgt<ObjectContainer<int, double>[]>(name, a => { return GetDictFifoSpecificSamples(a, channel, tags); });
        }

        /// <summary>
        ///     removes samples having an inappropriate pec from the specified fifo of device, samples are configured listed in
        ///     accordance with
        ///     <see cref="ObjectContainer{T1,T2,T3}" />. Object container has item1: Sample 24-bit binary content,
        ///     item2: physical value according to binary content.
        /// </summary>
        /// <param name="name">
        ///     name of fifo, i.e.e one of "FBST", "FAST", "FCI", "FCV", "FI1/2"
        /// </param>
        /// <param name="channel">selects the channel to utilize</param>
        /// <returns>object container of samples</returns>
        public ObjectContainer<int, double>[] GetDictFifoOkSamples(string name, int channel)
        {
            return EnumNameToAddrDlgt<ObjectContainer<int, double>[]>(name, a => { return GetDictFifoOkSamples(a, channel); });
        }

        /// <summary>
        ///     removes samples having a read overrun from the specified fifo of device, samples are configured listed in
        ///     accordance with
        ///     <see cref="ObjectContainer{T1,T2,T3}" />. Object container has item1: Sample 24-bit binary content,
        ///     item2: physical value according to binary content.
        /// </summary>
        /// <param name="name">
        ///     name of fifo, i.e.e one of "FBST", "FAST", "FCI", "FCV", "FI1/2"
        /// </param>
        /// <param name="channel">selects the channel to utilize</param>
        /// <returns>object container of samples</returns>
        public ObjectContainer<int, double>[] GetDictFifoRdOverRunSamples(string name, int channel)
        {
            return EnumNameToAddrDlgt<ObjectContainer<int, double>[]>(name, a => { return GetDictFifoRdOverRunSamples(a, channel); });
        }

        /// <summary>
        ///     removes all samples having a valid pec from the specified fifo of device, samples are configured listed in
        ///     accordance with
        ///     <see cref="ObjectContainer{T1,T2,T3}" />. Object container has item1: Sample 24-bit binary content,
        ///     item2: physical value according to binary content.
        /// </summary>
        /// <param name="name">
        ///     name of fifo, i.e.e one of "FBST", "FAST", "FCI", "FCV", "FI1/2"
        /// </param>
        /// <param name="channel">selects the channel to utilize</param>
        /// <returns>object container of samples</returns>
        public ObjectContainer<int, double>[] GetDictFifoValidSamples(string name, int channel)
        {
            return EnumNameToAddrDlgt<ObjectContainer<int, double>[]>(name, a => { return GetDictFifoValidSamples(a, channel); });
        }

        /// <summary>
        ///     removes all samples from the write overrun stack of the specified fifo of device, samples are configured listed in
        ///     accordance with
        ///     <see cref="ObjectContainer{T1,T2,T3}" />. Object container has item1: Sample 24-bit binary content,
        ///     item2: physical value according to binary content. Samples were lost because the write pointer had overrun the
        ///     read pointer.
        /// </summary>
        /// <param name="name">
        ///     name of fifo, i.e.e one of "FBST", "FAST", "FCI", "FCV", "FI1/2"
        /// </param>
        /// <param name="channel">selects the channel to utilize</param>
        /// <returns>object container of samples</returns>
        public ObjectContainer<int, double>[] GetDictFifoWrOverRunSamples(string name, int channel)
        {
            return EnumNameToAddrDlgt<ObjectContainer<int, double>[]>(name, a => { return GetDictFifoWrOverRunSamples(a, channel); });
        }

        /// <summary>
        ///     removes all samples from the specified fifo of device, samples are configured listed in
        ///     accordance with
        ///     <see cref="ObjectContainer{T1,T2,T3}" />. Object container has item1: Sample 24-bit binary content,
        ///     item2: Tag, i.e.e pec ok flag (fifo overrun,fifo pec,sample ok ) and item3: physical value according to binary content.
        /// </summary>
        /// <param name="name">
        ///     name of fifo, i.e.e one of "FBST", "FAST", "FCI", "FCV", "FI1/2"
        /// </param>
        /// <param name="channel">selects the channel to utilize</param>
        /// <returns>object container of samples</returns>
        public ObjectContainer<FifoBuffer.SampleTag, int, double>[] GetDictFifoTaggedSamples(string name, int channel)
        {
            return EnumNameToAddrDlgt<ObjectContainer<FifoBuffer.SampleTag, int, double>[]>(name, a => { return GetDictFifoTaggedSamples(a, channel); });
        }
        #endregion

        #region register access

        /// <summary>
        /// read register derived from enum information of device
        /// </summary>
        /// <param name="rName"></param>
        /// <returns></returns>
        public byte ReadReg(Regs rName)
        {
            return ReadReg((int)rName);
        }

        /// <summary>
        ///     read register according to address passed in as parameter addr
        /// </summary>
        /// <param name="addr">address of device register</param>
        /// <returns>content of specified register</returns>
        public byte ReadReg(int addr)
        {
            // On a failed read the synchronous path returns a one-byte array, so this returns 0
            // rather than signalling the error.
            return ReadRegs(addr, 1)[0];
        }

        /// <summary>
        ///     read register according to name passed in as parameter
        /// </summary>
        /// <param name="name">name of device register equal to its enum name</param>
        /// <returns>content of specified register</returns>
        public byte ReadReg(string name)
        {
            return EnumNameToAddrDlgt<byte>(name, ReadReg);
        }

        /// <summary>
        ///     read register according to name passed in as parameter
        /// </summary>
        /// <param name="name">name of device register equal to its enum name</param>
        /// <param name="length">length in bytes to be read</param>
        /// <returns>requested register array of device</returns>
        public byte[] ReadRegs(string name, int length)
        {
            return EnumNameToAddrDlgt<byte[]>(name, a => { return ReadRegs(a, length); });
        }

        /// <summary>
        ///     reads multiple registers from the device, i.e.e issues a burst read
        /// </summary>
        /// <param name="names">comma separated list of register names to be read</param>
        /// <param name="lens">comma separated list of register lengths to be read</param>
        /// <returns></returns>
        public byte[] ReadRegs(string names, string lens)
        {
            if (!HasCmdRetSupport)
            {
                // lens entries are parsed with int.Parse, so non-numeric text throws
                // FormatException. Names and lens must pair up one to one.
                return ReadRegs(names.Split(Comma, StringSplitOptions.RemoveEmptyEntries), lens.Split(Comma, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray());
            }
            if (!Cmd_ReadRegs(names, lens))
            {
                return new byte[0];
            }
            return Ret_ReadRegs();
        }

        /// <summary>
        ///     reads multiple registers from the device, i.e.e issues a command to initiate a burst read, returns a tagged object.
        /// </summary>
        /// <param name="names">comma separated list of register names to be read</param>
        /// <param name="lens">comma separated list of register lengths to be read</param>
        /// <returns></returns>
        public bool Cmd_ReadRegs(string names, string lens)
        {
            return Cmd_ReadRegs(names.Split(Comma, StringSplitOptions.RemoveEmptyEntries), lens.Split(Comma, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray());
        }

        /// <summary>
        ///     reads register array from the device, i.e.e issues a burst read
        /// </summary>
        /// <param name="nArr">array of names to be read from device beginning with the first item</param>
        /// <param name="lens">array of length to be read, starting with the first item in array of register names</param>
        /// <returns></returns>
        public byte[] ReadRegs(string[] nArr, int[] lens)
        {
            if (!HasCmdRetSupport)
            {
                var addrs = new int[nArr.Length];
                for (int i = 0; i < nArr.Length; i++)
                {
                    // An unknown name leaves the address at whatever EnumNameToAddr writes to it
                    // on failure, and the read goes ahead anyway.
                    EnumNameToAddr(nArr[i], out addrs[i]);
                }
                return ReadRegs(addrs, lens);
            }
            else
            {
                if (!Cmd_ReadRegs(nArr, lens))
                {
                    return new byte[0];
                }
                else
                {
                    return Ret_ReadRegs();
                }
            }
        }

        /// <summary>
        ///     issues command on device, i.e.e reads register array from the device, i.e.e sends a burst command
        /// </summary>
        /// <param name="nArr">array of names to be read from device beginning with the first item</param>
        /// <param name="lens">array of length to be read, starting with the first item in array of register names</param>
        /// <returns></returns>
        public bool Cmd_ReadRegs(string[] nArr, int[] lens)
        {
            var addrs = new int[nArr.Length];
            for (int i = 0; i < nArr.Length; i++)
            {
                EnumNameToAddr(nArr[i], out addrs[i]);
            }
            return Cmd_ReadRegs(addrs, lens);
        }

        /// <summary>
        ///     reads register array from device, i.e.e issues a burst read
        /// </summary>
        /// <param name="addrs">addresses of device registers to be read</param>
        /// <param name="lens">array of length to be read, starting with the first item in array of addresses</param>
        /// <returns></returns>
        public byte[] ReadRegs(int[] addrs, int[] lens)
        {
            if (HasCmdRetSupport)
            {
                if (!Cmd_ReadRegs(addrs, lens))
                {
                    return new byte[0];
                }

                return Ret_ReadRegs();
            }
            else
            {
                // Without queued support each address and length pair is read synchronously in
                // turn. lens must have at least as many entries as addrs.
                var coun = lens.GetEnumerator();
                var res = new List<byte>();

                foreach (int i in addrs)
                {
                    coun.MoveNext();
                    res.AddRange(ReadRegs(i, (int)coun.Current));
                }

                return res.ToArray();
            }
        }

        /// <summary>
        ///     issues command on device with burst commands, i.e.e reads register array from the device, i.e.e sends a burst
        ///     command
        /// </summary>
        /// <param name="addrs">addresses of device registers to be read</param>
        /// <param name="lens">array of length to be read, starting with the first item in array of addresses</param>
        /// <returns></returns>
        public bool Cmd_ReadRegs(int[] addrs, int[] lens)
        {
            // Each address needs a length, and at least one pair is required.
            if ((addrs.Length != lens.Length) || (addrs.Length == 0))
            {
                PublishMessage(MsgType.Error, "Number of addresses {0} and number or length values {1} must be equal and not zero", addrs.Length, lens.Length);
                return false;
            }
            else
            {
                bool state = true;
                for (int i = 0; i < addrs.Length; i++)
                {
                    state &= Cmd_ReadRegs(addrs[i], lens[i]);
                    // Each queued request gets tagged with the burst size so the return side can
                    // group the replies. A tag that already has TagTag set means it was claimed by
                    // another burst.
                    var tag = _ICom.LastEnqueuedTag;
                    if (tag.TagTag != null)
                    {
                        this.PublishMessage(MsgType.Error, "Cmd_ReadRegs: something wen't wrong.....");
                    }
                    tag.TagTag = addrs.Length;
                }
                return state;
            }
        }

        /// <summary>
        ///     read register array from device
        /// </summary>
        /// <param name="addr">address of device register to be read, beginning with the first address</param>
        /// <param name="length">number of registers to be read beginning with specified this address</param>
        /// <returns></returns>
        public byte[] ReadRegs(int addr, int length)
        {
            if (HasCmdRetSupport)
            {
                // Queued bursts are limited to MaxBurstLength, so longer reads are split into
                // chunks that are each queued and collected in turn.
                if (length > _ICom.MaxBurstLength)
                {
                    // do several times within one loop until the length is reached
                    int loopCnt = 0;
                    int lenToDo = length;
                    int curAddr = addr;
                    List<byte> b = new List<byte>();

                    bool isFifo = IsFifoReg(addr);
                    // A pending cancellation stops the loop early, so the result may be shorter
                    // than length.
                    while ((lenToDo > 0) && (!this.BackgrWorker.IsCancellationPending))
                    {

                        int chunksize = Math.Min(_ICom.MaxBurstLength, lenToDo);

                        // fifo special handling, stick to samples
                        if (isFifo)
                        {
                            // potiential reduction to 3 samples per read operation
                            var rem = chunksize % 3;
                            if (rem != 0)
                            {
                                // check whether next read step will exceed maxburst read capability of communication
                                var corChunkSize = chunksize + (3 - rem);
                                if (corChunkSize > _ICom.MaxBurstLength)
                                {
                                    // if it does exceed then correct intended range to be read to match to next less smaller integer multiple of 3
                                    chunksize -= rem;
                                }
                                else
                                {
                                    // make it a multiple of 3
                                    chunksize = corChunkSize;
                                }
                            }
                        }

                        Cmd_ReadRegs(curAddr, chunksize);
                        b.AddRange(Ret_ReadRegs());
                        loopCnt += chunksize;
                        lenToDo -= chunksize;
                        // A FIFO is read through one fixed address, so only ordinary register
                        // reads advance the address.
                        if (!isFifo)
                        {
                            curAddr += chunksize;
                        }
                    }

                    return b.ToArray();
                }

                if (!Cmd_ReadRegs(addr, length))
                {
                    return new byte[0];
                }

                return Ret_ReadRegs();
            }
            else
            {
                bool state = true;

                // Addresses at or above _pageSize belong to the upper page. The page is decided
                // before aliasing, since the alias may land on a lower address.
                bool dictPage = addr >= _pageSize;

                int alias;
                if (AddressAliases.TryGetValue(addr, out alias))
                {
                    addr = alias;
                }

                /* remark: issue cannot be handles as in OBDEREN2978_9 class, because the page mechanism cannot be
                 * deactivated for this device. The actual page has to be selected before an access to ANY register
                 * can take place.
                 */
                if ((GetDictPage != dictPage) && (!IsSpecialRow(addr)))
                {
                    state &= WritePageSelect(dictPage);
                }

                if (state)
                {
                    var ret = _ICom.ReadBytes((byte)addr, (ushort)length);
                    if (ret.Length != length)
                    {
                        var nam = Enum.IsDefined(this.tRegDevice, addr) ? Enum.ToObject(this.tRegDevice, addr) : "0x" + addr.ToString("X");
                        PublishMessage(MsgType.Error, "Couldn't read specified number of bytes starting at " + nam + " length:" + length);
                        // Both error paths return a one-byte array, not an empty one, so callers
                        // checking Length != 0 do not notice the failure.
                        return new byte[1];
                    }
                    else
                    {
                        // Only complete reads are stored in the cache, indexed by the aliased
                        // address.
                        SortIntoDictionary(ret, addr);
                        return ret;
                    }
                }
                var nam2 = Enum.IsDefined(this.tRegDevice, addr) ? Enum.ToObject(this.tRegDevice, addr) : "0x" + addr.ToString("X");
                PublishMessage(MsgType.Error, "Couldn't read register " + nam2 + " length:" + length + " due to page error");
                return new byte[1];
            }
        }

        /// <summary>
        /// issues read command on device derived from enum information of device
        /// </summary>
        /// <param name="rName"></param>
        /// <returns></returns>
        public bool Cmd_ReadReg(Regs rName)
        {
            return Cmd_ReadReg((int)rName);
        }

        /// <summary>
        ///     issues command to read in a register array
        /// </summary>
        /// <param name="addr">address of device register to be read</param>
        /// <returns>tagged object holding state o successful dispatching into com interface queue</returns>
        public bool Cmd_ReadReg(int addr)
        {
            return Cmd_ReadRegs(addr, 1);
        }

        /// <summary>
        ///     issues command to read in a register array using register name
        /// </summary>
        /// <param name="name">name of device register to be read</param>
        /// <returns>tagged object holding state o successful dispatching into com interface queue</returns>
        public bool Cmd_ReadReg(string name)
        {
            return EnumNameToAddrDlgt<bool>(name, Cmd_ReadReg);
        }

        /// <summary>
        ///     issues command to read in a register array using register name
        /// </summary>
        /// <param name="name">name of device register to be read</param>
        /// <param name="length">command has associated length information within tagged object, i.e.e no arbitrary length supported here</param>
        /// <returns>tagged object holding state o successful dispatching into com interface queue</returns>
        public bool Cmd_ReadRegs(string name, int length)
        {
            return EnumNameToAddrDlgt<bool>(name, a => { return Cmd_ReadRegs(a, length); });
        }


        /// <summary>
        ///     issues command to read in a register array
        /// </summary>
        /// <param name="addr">address of device register to be read, beginning with the first address</param>
        /// <param name="length">command has associated length information within tagged object, i.e.e no arbitrary length supported here</param>
        /// <returns>tagged object holding state o successful dispatching into com interface queue</returns>
        public bool Cmd_ReadRegs(int addr, int length)
        {
            if (length > _ICom.MaxBurstLength)
            {
                // Callers must split longer reads themselves; ReadRegs(int, int) does so.
                throw new Exception("Cmd_ReadRegs: length exceeds MaxBurstLength");
            }

            PublishMessage(MsgType.Debug, "Cmd_ReadRegs:{1}@0x{0:X}...", addr, length);

            byte pec;

            bool dictPage = addr >= _pageSize;

            int alias;
            if (AddressAliases.TryGetValue(addr, out alias))
            {
                addr = alias;
            }

            /* remark: issue cannot be handles as in OBDEREN2978_9 class, because the page mechanism cannot be
             * deactivated for this device. The actual page has to be selected before an access to ANY register
             * can take place.
             */
            bool pageSel = ((GetDictPage != dictPage) && (!IsSpecialRow(addr)));

            // The page switch, if one is needed, goes into the same payload as the read, so the
            // cached page bit is not changed here.
            var sets = GeneratePayload2949Rd(pageSel ? dictPage ? PayloadPageCfg.Page1 : PayloadPageCfg.Page0 : PayloadPageCfg.NoChange, addr, length, out pec);

            PublishMessage(MsgType.Debug, "...{1}@0x{0:X}", addr, length);

            // normalize to 0x0000
            addr &= this._pageMask;
            // select second page to read; the page switch in the payload makes it the target page
            if (pageSel ? dictPage : GetDictPage)
            {
                addr |= _pageSize;
            }

            var tag = new ObjectContainer<int, int, PayloadSet[], CmdCode68xx, byte>(addr, length, sets, this.IndirectAddrMode ? this.RDCmdCode : CmdCode68xx.None68xx, pec);

            // Every payload frame is queued, and each one carries the same tag so the replies can
            // be matched back to this request.
            foreach (var a in sets.Select(b => _ICom.Cmd_WriteAndRead(b.rawData)))
            {
                a.Tag = tag;
            }

            return true;
        }
        #endregion

        #region read power parts only related methods

        /// <summary>
        /// Sends a N2CLK to the device to cause HS RDCVs to be generated iteratively and overriding the automatically determined number of samples to generate (default: <see cref="ReadRDCVHsDefaultHSCount"/>).
        /// This function is applicable in the specific case
        /// - RDCVCONF = 1, i.e.e conversion results are directly transferred into RDCV* registers without copying the results to the diagnostic registers (DCIB*, DVIB*, DLTC, DASD, DFTIF). This creates a stream of RDCVH samples
        /// - no conversion mode is active, i.e.e CONT = 0 and SSHOT = 0. Enabling CONP in later operations is allowed.
        /// - Fast SSHOTS must have been conducted in preceeding operations at least once.
        /// </summary>
        /// <param name="adjRegsCtrl">see: <see cref="AdjustRegsCtrlForCurrentDevice()"/></param>
        /// <returns>read result of last operation</returns>
        public FastSSHTSet ReadRDCVHs(bool adjRegsCtrl)
        {
            return this.ReadRDCVHs(this.ReadRDCVHsDefaultHSCount, adjRegsCtrl);
        }

        /// <summary>
        /// Sends a N2CLK to the device to cause HS RDCVs to be generated iteratively overriding the default cnt value.
        /// This function is applicable in the specific case
        /// - RDCVCONF = 1, i.e.e conversion results are directly transferred into RDCV* registers without copying the results to the diagnostic registers (DCIB*, DVIB*, DLTC, DASD, DFTIF).
        ///   This creates a stream of RDCVH samples
        /// - no conversion mode is active, i.e.e CONT = 0 and SSHOT = 0. Enabling CONP in later operations is allowed.
        /// - Fast SSHOTS must have been conducted in preceding operations at least once.
        /// </summary>
        /// <param name="hsCnt">number of high speed conversions to generate</param>
        /// <param name="adjRegsCtrl">see: <see cref="AdjustRegsCtrlForCurrentDevice()"/></param>
        /// <returns>read result of last operation</returns>
        public FastSSHTSet ReadRDCVHs(int hsCnt, bool adjRegsCtrl)
        {
            if (Cmd_ReadRDCVHs(hsCnt, adjRegsCtrl) == null)
            {
                return null;
            }
            return Ret_ReadRDCVHs();
        }

        /// <summary>
        /// Sends a N2CLK to the device to cause HS RDCVs to be generated iteratively overriding the default cnt value.
        /// This function is applicable in the specific case
        /// - RDCVCONF = 1, i.e.e conversion results are directly transferred into RDCV* registers without copying the results to the diagnostic registers (DCIB*, DVIB*, DLTC, DASD, DFTIF).
        ///   This creates a stream of RDCVH samples
        /// - no conversion mode is active, i.e.e CONT = 0 and SSHOT = 0. Enabling CONP in later operations is allowed.
        /// - Fast SSHOTS must have been conducted in preceding operations at least once.
        /// </summary>
        /// <param name="hsCnt">number of high speed conversions to generate</param>
        /// <param name="adjRegsCtrl">see: <see cref="AdjustRegsCtrlForCurrentDevice()"/></param>
        /// <returns>handle of asynchronous operation, null if issue happened</returns>
        public TaggedObject Cmd_ReadRDCVHs(int hsCnt, bool adjRegsCtrl)
        {
            // Eight bytes plus one per requested high-speed conversion is the length of the read
            // command. A failed command yields null.
            TaggedObject ri = this.Cmd_RdCmd68xx(8 + hsCnt, DeviceAddress, this.RDCmdCode, adjRegsCtrl, false);
            if (!ri.CmdOk)
            {
                return null;
            }
            else
            {
                return ri;
            }
        }

        /// <summary>
        /// Retrieves result of associated read function from device communication interface. This method blocks for <see cref="DeviceBase.WaitTimeMs"/> until the results do arrive.
        /// </summary>
        /// <returns>read result, null in case of an error</returns>
        public FastSSHTSet Ret_ReadRDCVHs()
        {
            // The raw reply is not used directly. The result comes from the cache, and only a set
            // that this return call filed is returned.
            var count = FastSSHTList.Count;
            var b = Ret_RdCmd68xx();
            return FastSSHTList.Count > count ? GetDictRdcv(-1) : null;
        }



        #endregion
    }

    #endregion
}
