/*
 * Caches device register bytes, scales multi-byte values ("atoms") to physical units and writes
 * the LSB table out as C preprocessor macros. Transfer bytes go through SortIntoDictionary, which
 * maps them to page addresses and aliases, drops bytes after a failed PEC block, stores mapped
 * registers in RegDictionary and diverts FIFO data to FIFO buffers. Atoms in the touched ranges
 * are then published as raw and physical values, where physical = raw × LSB, times ClockFactor for
 * clock-factored atoms, plus any offset. LSBs are stored without ClockFactor: the setters divide
 * it out and the getters multiply it back in. Accessors named "Dict" work only on the cache, while
 * SetClrBit and ChkBits read and write the device, and the Cmd_/Ret_ pair splits one check across
 * a queued transfer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using OBDEREN.Observables;
using OBDEREN.Observables.Messaging;
using OBDEREN.Common.Utils;
using System.Globalization;


namespace OBDEREN.MixedSignalDevices
{
    public partial class OBDEREN2947_8_9 : DeviceBase, IMemDerivate, IAsyncDeviceAccess
    {
        #region reportLSBs

		/// <summary>
		/// Builds C header text with one LSB macro per AtomLsb entry and optional offset macros, in
		/// one of three modes. FixedMacros bakes the current PRE/DIV and ClockFactor into plain
		/// numbers. GenericMacros emits PRE/DIV/EXTCLK defaults and makes each clock-factored LSB a
		/// C expression of them. Variable (not fixed) leaves the clock factor to a TBFAC macro that
		/// the user defines.
		/// </summary>
		public string ReportLSBs(ReportLSBsType lsbType)
		{
			// Macro prefix is the derivate name plus "_" and DeviceVariant when one is set; every
			// emitted macro name starts with it.
			var type = Derivate.ToString();
			if (!string.IsNullOrWhiteSpace(DeviceVariant))
				type += "_" + DeviceVariant;
			var tbFac = type + "_TBFAC";
			var sb = new System.Text.StringBuilder();
			var tbc = this.Tbc;
			sb.AppendLine("/////////////////////////////////////////////////////////");
			sb.AppendLine("// Definition of LSB constants.                        //");
			sb.AppendLine("/////////////////////////////////////////////////////////");
			// GenericMacros sets both flags, so the two mode flags give three distinct cases.
			bool variable = lsbType==ReportLSBsType.GenericMacros || lsbType == ReportLSBsType.Variable;
			bool fixedMacros = lsbType == ReportLSBsType.GenericMacros || lsbType==ReportLSBsType.FixedMacros;
			// Only FixedMacros records the clock source in the header, because only that mode
			// freezes clock-dependent values.
			if (!variable && fixedMacros)
			{
				string clk = GetDictInternalClock ? "internal clock" : "external clock frequency " + ExternalClock.ToEngineeringStr().EnforceDouble() + " Hz";
				sb.AppendFormat("// {1} ({2}){0}", Environment.NewLine, tbc, clk);
			}
			else if (!fixedMacros)
			{
				// Variable mode: tells the user that the TBFAC macro must match the TBCTRL setup.
				sb.AppendFormat("// {1} must be set depending on TBCTRL configuration and external clock. See function {2}_WriteTbctl of {2}.cpp{0}", Environment.NewLine, tbFac, type);
			}

			if (fixedMacros)
			{
				sb.AppendLine();
				// The #ifndef lets the including code predefine PRE (and the block under it) to
				// override these GUI defaults; in GenericMacros the guard also covers EXTCLK and
				// EXTPER.
				sb.AppendFormat("#ifndef {1}_PRE{0}", Environment.NewLine, type);
				sb.AppendFormat("#define {3}_PRE {1}{2}{0}", Environment.NewLine, tbc.Pre, variable ? " // pre-set by current GUI configuration, adjust here if necessary!" : "", type);
				sb.AppendFormat("#define {3}_DIV {1}{2}{0}", Environment.NewLine, tbc.Div, variable ? " // pre-set by current GUI configuration, adjust here if necessary!" : "", type);
				if (variable)
				{
					var ext = ExternalClock.ToEngineeringStr().EnforceDouble();
					var intf = _specialClockFactor.ToEngineeringStr().EnforceDouble();
					sb.AppendFormat("#define {3}_EXTCLK {1}{2}{0}", Environment.NewLine, ext, " // pre-set by current GUI configuration, adjust here if necessary!", type);
					sb.AppendFormat("#define {1}_EXTPER (1.0/{1}_EXTCLK){0}", Environment.NewLine, type);
					sb.AppendLine("#endif");
					sb.AppendLine();
					// INTC sits outside the #ifndef guard, so it is always defined in
					// GenericMacros mode.
					sb.AppendFormat("#define {2}_INTC {1}{0}", Environment.NewLine, intf, type);
				}
				else
					sb.AppendLine("#endif");
			}

			// Clock factor as a C expression: PRE 7 selects the internal-clock constant; otherwise
			// the external period is scaled by 2^PRE and (DIV+1). Example: PRE 2, DIV 3, EXTCLK
			// 1e6 gives 1e-6 × 4 × 4 = 16e-6.
			string tbFacExpr = string.Format("({0}_PRE == 7 ? {0}_INTC : {0}_EXTPER * (1 << {0}_PRE) * ({0}_DIV + 1))", type);

			// Variable mode emits clock limits and constants instead, and clock-factored LSBs then
			// multiply by the bare TBFAC macro name.
			if (!fixedMacros)
			{
				sb.AppendLine(string.Format("#define {0}_MIN_EXTCLK 30e3", type));
				sb.AppendLine(string.Format("#define {0}_MAX_EXTCLK 25e6", type));
				sb.AppendLine(string.Format("#define {0}_PRE0_MAX_EXTCLK 1e6", type));
				sb.AppendLine(string.Format("#define {0}_PRE1_MAX_EXTCLK 2e6", type));
				sb.AppendLine(string.Format("#define {0}_PRE2_MAX_EXTCLK 4e6", type));
				sb.AppendLine(string.Format("#define {0}_PRE3_MAX_EXTCLK 8e6", type));
				sb.AppendLine(string.Format("#define {0}_PRE4_MAX_EXTCLK 16e6", type));
				sb.AppendLine(string.Format("#define {0}_INTC 31e-6", type));
				sb.AppendLine(string.Format("#define {0}_TBC_NOM_FREQU 32768.0", type));
				tbFacExpr = tbFac;
			}
			sb.AppendLine();

			foreach (var alsb in this.AtomLsb)
			{
				// Name lookup tries atom registers, then special registers, then falls back to the
				// plain device register enum.
				var atomName = (Enum.IsDefined(tAtomRegs, alsb.Key) ? Enum.ToObject(tAtomRegs, alsb.Key).ToString()
							   : Enum.IsDefined(tSpecialRegs, alsb.Key) ? Enum.ToObject(tSpecialRegs, alsb.Key).ToString()
							   : Enum.ToObject(tRegDevice, alsb.Key).ToString());
				var macroAtomName = string.Format("{1}_LSB_{0}", atomName, type);
				var macroAtomUnit = this.AtomUnit[alsb.Key];
				// Variable output uses the stored LSB (the alternate one where set, as GetPhyLsb)
				// without clock factor because the factor is appended as a C expression; fixed
				// output bakes the current ClockFactor into the number.
				double altLsb;
				var lsbPhy = !variable ? GetPhyLsb(alsb.Key) : _altAtomLsb != null && _altAtomLsb.TryGetValue(alsb.Key, out altLsb) ? altLsb : alsb.Value;
				var lsbPhyStr1 = lsbPhy.ToString("g6", CultureInfo.InvariantCulture);
				var lsbPhyStr2 = lsbPhy.ToString("0.#####e+00", CultureInfo.InvariantCulture);
				// Keeps whichever of the g6 and scientific forms is shorter; ties go to
				// scientific. Example: 0.000125 gives "0.000125" and "1.25e-04", both 8
				// characters, so "1.25e-04" is used; 1000 gives "1000" over "1e+03".
				string lsbPhyStr = (lsbPhyStr1.Length < lsbPhyStr2.Length ? lsbPhyStr1 : lsbPhyStr2).EnforceDouble();
				// Clock-factored atoms keep the stored LSB and append the factor expression, e.g.
				// "(1.25e-04 * (…))".
				if (variable && GetAtomClockFactored(alsb.Key))
				{
					lsbPhyStr = string.Format("({0} * {1})", lsbPhyStr, tbFacExpr);
				}
				// {1,-24} left-aligns the macro name in a 24-character column so the values line
				// up.
				sb.AppendFormat("// LSB of {4} in {3}{0}#define {1,-24} {2}{0}", Environment.NewLine, macroAtomName, lsbPhyStr, macroAtomUnit, atomName);
				double offs;
				if (this.AtomOffset != null && this.AtomOffset.TryGetValue(alsb.Key, out offs))
				{
					var offsStr1 = offs.ToString("g6", CultureInfo.InvariantCulture);
					var offsStr2 = offs.ToString("0.#####e+00", CultureInfo.InvariantCulture);
					string offsStr = (offsStr1.Length < offsStr2.Length ? offsStr1 : offsStr2).EnforceDouble();
					// The offset macro reuses the LSB macro name with _LSB_ replaced by _OFFS_ and
					// is emitted only for atoms with an AtomOffset entry.
					sb.AppendFormat("// Offset of {4} in {3}{0}#define {1,-24} {2}{0}", Environment.NewLine, macroAtomName.Replace("_LSB_", "_OFFS_"), offsStr, macroAtomUnit, atomName);
				}
			}
			sb.AppendLine();
			return sb.ToString();
		}
		#endregion

        #region Get/Set LSB
        /// <summary>
        /// Creates the alternate LSB table lazily, so the readers treat a null _altAtomLsb as "no
        /// alternates".
        /// </summary>
        private void checkAltAtomLsb()
        {
            if (_altAtomLsb == null)
                _altAtomLsb = new Dictionary<int, double>();
        }

        /// <summary>
        /// Does nothing when the alternate table was never created; otherwise every atom falls back
        /// to AtomLsb.
        /// </summary>
        public void ClearAltAtomLsb()
        {
            if (_altAtomLsb != null)
                _altAtomLsb.Clear();
        }

        /// <summary>
        /// dynamically calculated LSB of given atom addresse.
        /// </summary>
        public double GetPhyLsb(int addr)
        {
            // Aliases are resolved first, so both LSB tables are keyed by the canonical address.
            addr = AddressAliasLookup(addr);
            double lsb;
            // An alternate LSB, when present, takes precedence over the default in AtomLsb.
            if (!(_altAtomLsb != null && _altAtomLsb.TryGetValue(addr, out lsb))) lsb = AtomLsb[addr];
            if (GetAtomClockFactored(addr))
                lsb *= ClockFactor;
            return lsb;
        }

        /// <summary>
        /// dynamically calculated LSB of given atom addresse.
        /// </summary>
        public double GetPhyLsb(int addr, bool alt)
        {
            addr = AddressAliasLookup(addr);
            double lsb;
            // alt=true returns the alternate LSB or reports an error and returns NaN. alt=false
            // always returns the AtomLsb value, logging at debug level when an alternate is being
            // ignored.
            if (!(_altAtomLsb != null && _altAtomLsb.TryGetValue(addr, out lsb)))
            {
                if (alt) { 
                    PublishMessage(MsgType.Error, "GetPhyLsb: Alt LSB not found!");
                    return double.NaN; 
                }
                lsb = AtomLsb[addr];
            } else if (alt == false)
            {
                var atomName = Enum.GetName(tAtomValues, addr);
                PublishMessage(MsgType.OnlyDebug, "GetPhyLsb: Alt LSB available, return default LSB (addr:0x{0:X},{1})", addr, atomName);
                lsb = AtomLsb[addr];
            }

            if (GetAtomClockFactored(addr))
                lsb *= ClockFactor;
            return lsb;
        }

        /// <summary>
        /// Resolves the register name to an address and delegates; the result is whatever
        /// EnumNameToAddrDlgt returns for the lookup.
        /// </summary>
        public bool SetPhyLsb(string name, double lsb, bool alt)
        {
            return EnumNameToAddrDlgt(name, addr => SetPhyLsb(addr, lsb, alt));
        }

        /// <summary>
        /// Stores the LSB with ClockFactor divided out so the getters can multiply it back in.
        /// Example: ClockFactor 2 and lsb 0.5 store 0.25, and GetPhyLsb returns 0.5 again. Always
        /// returns true.
        /// </summary>
        public bool SetPhyLsb(int addr, double lsb, bool alt)
        {
            addr = AddressAliasLookup(addr);

            if (alt)
            {
                checkAltAtomLsb();
                _altAtomLsb[addr] = GetAtomClockFactored(addr) ? lsb / ClockFactor : lsb;
            }
            else
                AtomLsb[addr] = GetAtomClockFactored(addr) ? lsb / ClockFactor : lsb;

            return true;
        }

        /// <summary>
        /// Scales the current physical LSB by factor and writes it back to the table chosen by alt.
        /// The value read is the alternate one when it exists, even when alt is false. Example:
        /// 1e-3 with factor 1.02 becomes 1.02e-3.
        /// </summary>
        public bool CorrectPhyLsb(int addr, double factor, bool alt)
        {
            var lsb = GetPhyLsb(addr);
            return SetPhyLsb(addr, lsb * factor, alt);
        }

        public bool CorrectPhyLsb(string name, double factor, bool alt)
        {
            return EnumNameToAddrDlgt(name, addr => CorrectPhyLsb(addr, factor, alt));
        }
        #endregion

        #region RAW Dictionary Access
        /// <summary>
        /// Creates with a given atom name or a 16bit address the corresponding
        /// bit pattern depending on length and integral format. Doesn't involve
        /// a SPI transfer at all.
        /// </summary>
        /// <param name="name">Atom name, see Lookup.cs::tAtomValues</param>
        public object GetDictRawValue(string name)
        {
            return GetDictRawValue(name, false);
        }

        public object GetDictRawValue(string name, bool publish)
        {
            return EnumNameToAddrDlgt(name, addr => GetDictRawValue(addr,publish));
        }

        public object GetDictRawValue(int addr)
        {
            return GetDictRawValue(addr, false);
        }

        /// <summary>
        /// Returns true as soon as the wake-up check and ReadAllPages are queued on the background
        /// worker, not when they finish; returns false only when there is no worker.
        /// </summary>
        public bool AsyncUpdateAll()
        {
            if (BackgrWorker == null) return false;
            BackgrWorker.EnqueueRun(() =>
            {
                ChkSleepWakeUp();
                return ReadAllPages();
            });
            return true;
        }

        /// <summary>
        /// Atom registers are assembled from the cache with the length and format from
        /// GetAtomFormatSize; any other address returns its single cached byte, or null with an
        /// error when it is not cached. The publish key is the atom enum or the device register
        /// enum, respectively.
        /// </summary>
        public object GetDictRawValue(int addr, bool publish)
        {
            addr = AddressAliasLookup(addr);
            object ret;
            object rawValue;
            if (Enum.IsDefined(tAtomRegs, addr))
            {
                bool clkfac, ieee, signed;
                byte lennum;
                GetAtomFormatSize(addr, out lennum, out ieee, out signed, out clkfac);
                rawValue = GetValue(addr, lennum, ieee);
                ret = Enum.ToObject(tAtomRegs, addr);
            }
            else
            {
                byte tmp;
                if (!RegDictionary.TryGetValue(addr, out tmp))
                {
                    PublishMessage(MsgType.Error, "GetDictRAWValue: Unable to get address: 0x" + addr.ToString("X3"));
                    return null;
                }
                rawValue = tmp;
                ret = Enum.ToObject(tRegDevice, addr);
            }

            if (publish)
                PublishMessage(ret, rawValue);
            return rawValue;
        }
        #endregion

        #region Hi Level Accessors
        public byte GetDictRegDefault(string name)
        {
            return EnumNameToAddrDlgt<byte>(name,GetDictRegDefault);
        }

        public byte[] GetDictRegsDefault(int addr, int length)
        {
            return GetDictRegs(addr, length, true);
        }

        /// <summary>
        /// A value in RegDefaultsReplace overrides RegDefaults; an undefined address yields 0 with
        /// an error, so 0 alone cannot tell a missing default from a real one.
        /// </summary>
        public byte GetDictRegDefault(int addr)
        {
            byte ret;
            if (RegDefaultsReplace.TryGetValue(addr, out ret))
                return ret;
            if (RegDefaults.TryGetValue(addr, out ret))
                return ret;
            PublishMessage(MsgType.Error, "GetDictRegDefault: Address: 0x" + addr.ToString("X3") + " isn't defined will return 0");
            return 0;
        }

        public byte[] GetDictRegsDefault(string name, int length)
        {
            return EnumNameToAddrDlgt<byte[]>(name, addr => GetDictRegs(addr, length, true));
        }

        public byte GetDictReg(string name)
        {
            return EnumNameToAddrDlgt<byte>(name, GetDictReg);
        }

        /// <summary>
        /// Only the alias table is consulted here; the byte lands in the cache only, and no
        /// transfer takes place.
        /// </summary>
        public void SetDict(int addr, byte value)
        {
            int aliasAddr;
            if (AddressAliases.TryGetValue(addr, out aliasAddr)) addr = aliasAddr;
            RegDictionary[addr] = value;
        }

        public void SetDict(string name, byte value)
        {
            int addr;
            if (EnumNameToAddr(name, out addr) != null)
            {
                RegDictionary[addr] = value;
            }
            else
                PublishMessage(MsgType.Error, "SetDict: {0} is not defined!", name);
        }

        /// <summary>
        /// Read-modify-write on the cache alone. Example: cached 0x05, mask 0x04, set=false gives
        /// 0x05 &amp; ~0x04 = 0x01. The GetDictReg read also publishes the old value.
        /// </summary>
        public void SetClrBitDict(string name, string bitName, bool set)
        {
            BitMaskInfo bmi;
            if (!TryParseBitMaskInfo(name, bitName, out bmi))
                return;
            int value = GetDictReg(bmi.Addr);
            int rval; 
            if (set)
                rval = value | bmi.Value;
            else
                rval = value & ~bmi.Value;
            SetDict(bmi.Addr, (byte)rval);
        }

        public bool RegDictContains(int addr)
        {
            int aliasAddr;
            if (AddressAliases.TryGetValue(addr, out aliasAddr)) addr = aliasAddr;
            return RegDictionary.ContainsKey(addr);
        }

        /// <summary>
        /// Publishes each successful read; a missing address returns 0 with an error,
        /// indistinguishable from a stored 0.
        /// </summary>
        public byte GetDictReg(int addr)
        {
            int aliasAddr;
            if (AddressAliases.TryGetValue(addr, out aliasAddr)) addr = aliasAddr;
            byte ret;
            if (RegDictionary.TryGetValue(addr, out ret))
            {
                var addrEnum = Enum.ToObject(tRegDevice, addr);
                PublishMessage(addrEnum, ret);
                return ret;
            }
            PublishMessage(MsgType.Error, "GetDictReg: Address: 0x" + addr.ToString("X3") + " isn't defined will return 0");
            return 0;
        }

        public byte[] GetDictRegs(string name, int length)
        {
            return EnumNameToAddrDlgt(name, addr => GetDictRegs(addr,length));
        }

        public byte[] GetDictRegs(int addr, int length)
        {
            return GetDictRegs(addr, length, false);
        }

        /// <summary>
        /// Fills a byte array for addr..addr+length-1 with no alias lookup; addresses not found
        /// stay 0 because TryGetValue outputs 0 on failure. Default reads prefer
        /// RegDefaultsReplace, fall back to RegDefaults and publish nothing. Cache reads publish
        /// each found byte and then the atoms in the range.
        /// </summary>
        public byte[] GetDictRegs(int addr, int length, bool getDefaults)
        {
            var ret = new byte[length];
            var endR = addr + length - 1;
            var j = 0;
            var getFrom = getDefaults ? RegDefaultsReplace : RegDictionary;
            var getFromAlt = getDefaults ? RegDefaults : null;

            for (var i = addr; i <= endR; i++)
            {
                // The single "&" evaluates the lookups for every address, so ret[j] is always
                // filled, while publishing happens only for cache reads.
                if ((getFrom.TryGetValue(i, out ret[j]) || (getFromAlt != null && getFromAlt.TryGetValue(i, out ret[j]))) & !getDefaults)
                {
                    var addrEnum = Enum.ToObject(tRegDevice, i);
                    PublishMessage(addrEnum, ret[j]);
                }
                j++;
            }

            if (!getDefaults)
                PublishAtomsInRange(addr, length);

            return ret;
        }

        /// <summary>
        /// accepts default double bitnames for boolean bits "<c>0</c>" and "<c>1</c>"
        /// </summary>
        public int TryParseBitMask(string regName, string bitName)
        {
            // Returns the mask even when parsing failed, in which case it is the Value of a
            // freshly constructed BitMaskInfo.
            return TryParseBitMaskInfo(regName, bitName).Value;
        }

        public BitMaskInfo TryParseBitMaskInfo(string regName, string bitName)
        {
            BitMaskInfo bmi;
            if (!TryParseBitMaskInfo(regName, bitName, out bmi))
            {
                PublishMessage(MsgType.Error, "TryParseBitMaskInfo: Unable to parse regName:{0} and bitName:{1}", regName, bitName);
            }
            return bmi;
        }

        /// <summary>
        /// Resolves the register, then the bit names through the register's bitmask enum type. An
        /// empty bitName, or one that is only separators, succeeds with the address filled in and
        /// Value untouched.
        /// </summary>
        public bool TryParseBitMaskInfo(string name, string bitName, out BitMaskInfo bmi)
        {
            bmi = new BitMaskInfo();
            if (String.IsNullOrWhiteSpace(name))
            {
                PublishMessage(MsgType.Error, string.Format("Empty parameter name:{0} bitName:{1}", name, bitName));
                return false;
            }

            bmi.EnumAddr = EnumNameToAddr(name, out bmi.Addr);
            if (bmi.EnumAddr == null)
            {
                PublishMessage(MsgType.Error, string.Format("Register name {0} couldn't be found!", name));
                return false;
            }
            if (string.IsNullOrWhiteSpace(bitName)) return true;

            if (!BitMasks.ContainsKey(bmi.Addr))
            {
                PublishMessage(MsgType.Error, string.Format("Register {0} doesn't have any bitmask definitions", name));
                return false;
            }

            Type bitMaskType = BitMasks[bmi.Addr];

            // "|" becomes "," because Enum.Parse ORs comma-separated names, e.g. "A|B" parses as A
            // and B combined; spaces and stray commas are removed first.
            var bitName1 = bitName.Replace('|', ',').RemoveWhitespaces().Trim(',');

            if (string.IsNullOrWhiteSpace(bitName1)) 
                return true;

            try
            {
                // Parsing ignores case, and Enum.Parse also accepts numeric strings, which is how
                // "0" and "1" work as bit names.
                bmi.EnumValue = Enum.Parse(bitMaskType, bitName1, true);
            }
            catch (Exception e)
            {
                PublishMessage(MsgType.Error, string.Format("Couldn't parse bitname {0} for register {1}, exception:{2}", bitName, name, e.Message));
                return false;
            }

            bmi.Value = (int)Convert.ChangeType(bmi.EnumValue, typeof(int));
            return true;
        }

        /// <summary>
        /// Like SetClrBitDict, but reads and writes the device through ReadReg and WriteReg;
        /// failure to parse or write returns false.
        /// </summary>
        public bool SetClrBit(string name, string bitName, bool set)
        {
            BitMaskInfo bmi;
            if (!TryParseBitMaskInfo(name, bitName, out bmi)) return false;

            int value = ReadReg(bmi.Addr);
            int rval;
            if (set)
                rval = value | bmi.Value;
            else
                rval = value & ~bmi.Value;
            if (WriteReg(bmi.Addr, (byte)rval)) return true;
            PublishMessage(MsgType.Error, string.Format("Register {0} couldn't be written", name));
            return false;
        }

        public bool ChkBits(string name, string bitName, bool set)
        {
            return ChkBits(name, bitName, set ? MessagePublisher.BitsComp.Set : MessagePublisher.BitsComp.Clr);
        }

        public bool ChkBitsReportFailure { get; set; }
        #endregion

        #region 6805 isoSPI
        /// <summary>
        /// relevant for OBDEREN2949 mounted on an OBDEREN6820 evalution boards! In that case atomics (OPCTL[PWUP=1], OPCTL[INIT=1]) are involved and we need to
        /// check which chip is on top of the chain and how many 68xx reside on the chain below
        /// </summary>
        public bool Obderen2949OnTopOfIsoDaisyChain { get { return _obderen2949OnTopOfIsoDaisyChain; } set { _obderen2949OnTopOfIsoDaisyChain = value; } }
        /// <summary>
        /// how many consecutive OBDEREN68xx are in SPI 68xx Daisychain including up this chips
        /// </summary>
        public byte IsoDaisyChainLength68xx { get { return _isoDaisyChainLength68xx; } set { _isoDaisyChainLength68xx = value; } }

        /// <summary>
        /// One wake-up byte slot of 4e-4 s per chip on the chain; when OBDEREN2949 is not on top
        /// it adds one more. Example: 3 chips not on top gives 4 * 0.4 ms = 1.6 ms, ceiling 2 ms.
        /// </summary>
        public double IsoDaisyChainWakeupTime { get { return (_obderen2949OnTopOfIsoDaisyChain ?
                                                                 _isoDaisyChainLength68xx:
                                                                (_isoDaisyChainLength68xx+1))*4e-4 /*WAKE_UP_BYTE_DURATION_S*/; } }
        public int IsoDaisyChainLengthInclOBDEREN2949 { get {return _obderen2949OnTopOfIsoDaisyChain ?
                                                                 _isoDaisyChainLength68xx:
                                                                (_isoDaisyChainLength68xx+1); } }
        public int IsoDaisyChainWakeupTimeCeilingMs { get { return (int)Math.Ceiling(IsoDaisyChainWakeupTime * 1e3); } }
        /// <summary>
        /// Reports the chain length only when OBDEREN2949 is on top; otherwise 0.
        /// </summary>
        public byte IsoDaisyChainLength2949 { get { return _obderen2949OnTopOfIsoDaisyChain ? _isoDaisyChainLength68xx : (byte)0; } }
        #endregion

        #region 4105 BMS Spi

        // EVAL-OBDEREN4105 providing BMS options
        public byte DeviceAddress { get { return _deviceAddress; } set { _deviceAddress = value; } }
        public bool DeviceIsBroadcast { get { return _deviceAddress == 0;} }
        public bool IsBroadcast { get { return _deviceAddress == 0; } }

        public bool IndirectAddrMode
        {
            get
            {
                return _indirectAddrMode;
            }
            set
            {
                _indirectAddrMode = value;
            }
        }

        public bool RdcvIaddrWriteInclRegsCtrl { get { return _rdcvIaddrWriteInclRegsCtrl; } set { _rdcvIaddrWriteInclRegsCtrl = value; } }

        public bool RdcvIaddrRoundUpToMulOf6Bytes { get { return _rdcvIaddrRoundUpToMulOf6Bytes; } set { _rdcvIaddrRoundUpToMulOf6Bytes = value; } }
        public byte ForceBytesPerPec { get { return _forceBytesPerPec; } set { _forceBytesPerPec = value; } }



        #endregion
        #region Derived DeviceSpecific Functions

        public bool VRegUp { get { return _vregup; } set { _vregup = value; } }

        /// <summary>
        /// Reads the register from the device and compares it with the parsed mask. Example: data
        /// 0x0F with mask 0x03 passes Set and fails Clr.
        /// </summary>
        public bool ChkBits(string name, string bitName, MessagePublisher.BitsComp seta)
        {
            BitMaskInfo bmi;
            if (!TryParseBitMaskInfo(name, bitName, out bmi)) return false;

            var data = ReadReg(bmi.Addr);

            bool ret;
            // Set needs all mask bits set, Clr needs them all clear, and any other mode
            // compares the whole register with the mask.
            if (seta == MessagePublisher.BitsComp.Set)
                ret = ((data & bmi.Value) == bmi.Value);
            else if (seta == MessagePublisher.BitsComp.Clr)
                ret = ((data & bmi.Value) == 0);
            else
                ret = (data == bmi.Value);

            if (ChkBitsReportFailure && !ret) PublishMessage(MsgType.Failure, "ChkBits: mismatch!");
            return ret;
        }

        /// <summary>
        /// First half of a queued check: enqueues the register read and attaches the mask and mode
        /// to the tag of that queued transfer, so that Ret_ChkBits can evaluate the result later.
        /// If the tag already carries data, an error is reported and the data is overwritten
        /// anyway.
        /// </summary>
        public bool Cmd_ChkBits(string name, string bitName, MessagePublisher.BitsComp seta)
        {
            BitMaskInfo bmi;
            if (!TryParseBitMaskInfo(name, bitName, out bmi)) return false;

            var ret = Cmd_ReadReg(bmi.Addr);

            var tag = _ICom.LastEnqueuedTag;
            if (tag.TagTag != null)
            {
                PublishMessage(MsgType.Error, "Cmd_ChkBits: something wen't wrong.....");
            }

            tag.TagTag = new ObjectContainer<int, MessagePublisher.BitsComp>(bmi.Value, seta);

            return ret;
        }

        /// <summary>
        /// Second half: must run when the transfer queued by the matching Cmd_ChkBits is the last
        /// one dequeued, because the mode and mask are taken from that tag's TagTag (mode from Obj,
        /// mask from Tag). The comparison rules are the same as in ChkBits.
        /// </summary>
        public bool Ret_ChkBits()
        {
            var data = Ret_ReadReg();
            var objcont = (ObjectContainer<int, MessagePublisher.BitsComp>) _ICom.LastDequeuedTag.TagTag;
            var seta = objcont.Obj;
            var valueToCheck = objcont.Tag;
            bool ret;
            if (seta == MessagePublisher.BitsComp.Set)
                ret = ((data & valueToCheck) == valueToCheck);
            else if (seta == MessagePublisher.BitsComp.Clr)
                ret = ((data & valueToCheck) == 0);
            else
                ret = (data == valueToCheck);

            if (ChkBitsReportFailure && !ret) PublishMessage(MsgType.Failure, "ChkBits: mismatch!");
            return ret;
        }

        public bool IsPartOfAtom(int addr)
        {
            return AtomRegMembers.Contains(addr);
        }

        /// <summary>
        /// Walks downward from addr until it reaches a defined atom start address. Example: an atom
        /// at 0x10 covering 0x10–0x12 maps 0x12 to 0x11 and then to 0x10.
        /// </summary>
        public bool IsPartOfAtom(int addr, out int atomAddr)
        {
            atomAddr = addr;
            if (!AtomRegMembers.Contains(addr)) return false;
            while (!Enum.IsDefined(tAtomRegs, atomAddr)) atomAddr--;
            return true;
        }

        /// <summary>
        /// Publishes the raw atom value under its atom register enum and the physical value under
        /// its atom value enum, then returns the raw value. The physical value uses the alternate
        /// LSB where present, the IEEE conversion when that flag is set (second argument 8 for a
        /// 2-byte atom), ClockFactor when clkfac comes back true, and finally the offset.
        /// </summary>
        public long PublishAtomPhyAndRaw(int addr)
        {
            bool clkfac;
            bool ieee;
            bool signed;
            byte lennum;
            GetAtomFormatSize(addr, out lennum, out signed, out clkfac, out ieee);
            var rawValue = GetValue(addr, lennum, signed);
            PublishMessage(Enum.ToObject(tAtomRegs, addr), rawValue);
            double lsb;
            if (!(_altAtomLsb != null && _altAtomLsb.TryGetValue(addr, out lsb)))
                lsb = AtomLsb[addr];

            var phyValue = ieee ? rawValue.IEEEBinToDouble(f24def, (3-lennum)*8) * lsb
                                : rawValue * lsb;
            if (clkfac)
                phyValue *= ClockFactor;
            double offs;
            if (AtomOffset != null && AtomOffset.TryGetValue(addr, out offs))
                phyValue += offs;

            PublishMessage(Enum.ToObject(tAtomValues, addr), phyValue);
            return rawValue;
        }

        public bool IsReadOnly(string name)
        {
            return EnumNameToAddrDlgt(name, IsReadOnly);
        }

        /// <summary>
        /// Any address missing from the read/write enum counts as read-only, including addresses
        /// the device does not define at all.
        /// </summary>
        public bool IsReadOnly(int addr)
        {
            return !Enum.IsDefined(tRegRwDevice, addr);
        }

        public bool IsReadWrite(string name)
        {
            return EnumNameToAddrDlgt(name, IsReadWrite);
        }

        public bool IsReadWrite(int addr)
        {
            return Enum.IsDefined(tRegRwDevice, addr);
        }

        /// <summary>
        /// start writes 0x08 to OPCTL and starts the stopwatch. Only start and stop together also
        /// sleep for the given seconds, write 0x00 and stop the watch; stop without start does
        /// nothing and returns true.
        /// </summary>
        public bool Measure(double seconds, bool start, bool stop)
        {
            bool ret = true;
            if (start)
            {
                ret &= WriteReg(Regs.OPCTL, 0x08);
                WatchStart();
            }

            if (!start || !stop) return ret;
            SleepSeconds(seconds);
            ret &= WriteReg(Regs.OPCTL, 0x00);
            WatchStop();
            return ret;
        }
        #endregion

        #region trim&test
        /// <summary>
        /// Returns IsoTWake while the regulator is not flagged up (VRegUp false), and IsoTReady
        /// once it is.
        /// </summary>
        public double IsoChainWakeReady { get { return !_vregup ? IsoTWake : IsoTReady; } }

        private void SortIntoDictionary(byte[] data, int addrOffs, bool readNotWrite = true, bool publishAtomsInRange = true,
                                        PayloadSet payloadSet = null)
        {
            // Once one PEC block is flagged as wrong, every later byte of the transfer is dropped
            // too, because OBDEREN2949 discards all data after the first PEC error.
            bool bailOutIfPecFails = true;
            // Per-PEC skipping applies only when the payload lists wrong PEC indexes.
            bool hasWrongPecs = payloadSet != null && payloadSet.iWrongPecs != null && payloadSet.iWrongPecs.Length > 0;

            // A bytesPerPec of 0 would divide by zero when computing the PEC index below, so the
            // list is ignored.
            if (hasWrongPecs && payloadSet.bytesPerPec == 0)
            {
                hasWrongPecs = false;  // do not rely on this information since it doesn't make sense
            }

            var odd = (addrOffs >= _pageSize);
            _fifoData = null;

            var sentToDictAddrs = new List<int>();
            var sentToDictData = new List<byte>();
            DeviceBase.FifoBuffer fifoBuffer = null;
            var aliasedAddr = -1;
            bool pecFailed = false;

            for (var i = 0; i < data.Length; i++)
            {
                // Keeps the address inside the page chosen by the starting offset. With a page
                // size of 0x100 and a mask of 0xFF, offset 0x1FE at i = 3 gives 0x201 & 0xFF =
                // 0x01, ORed with 0x100 gives 0x101.
                aliasedAddr = ((i + addrOffs) & _pageMask) | (odd ? _pageSize : 0);

                int alAddr;
                if (AddressAliases.TryGetValue(aliasedAddr, out alAddr))
                    aliasedAddr = alAddr;

                bool sentToDict=true;
                if (pecFailed && bailOutIfPecFails)
                {
                    sentToDict = false;
                } else if (hasWrongPecs)
                {
                    // Example: with 6 bytes per PEC, byte 13 belongs to PEC block 2.
                    var pecnum = i / payloadSet.bytesPerPec;
                    if (payloadSet.iWrongPecs.Contains(pecnum))
                    {
                        PublishMessage(MsgType.Warning, "Found forced write PEC error, will skip data of PEC[{0}]{1}", pecnum,
                                       bailOutIfPecFails
                                           ? ". As OBDEREN2949 discards all data after the 1st PEC error, all following data will also be skiped."
                                           : "");
                        pecFailed = true;
                        sentToDict = false;
                    } else sentToDict = true;
                } 
                
                var dat = data[i];
                if (sentToDict)
                {
                    sentToDictAddrs.Add(aliasedAddr);
                    sentToDictData.Add(dat);
                }
                else
                {
                    // Adds bytesPerPec - 1 and the loop's own increment, so i lands on the first
                    // byte of the next PEC block; after the first failure, every later block is
                    // skipped the same way.
                    i += payloadSet.bytesPerPec - 1;
                    continue;
                }


                // Bytes outside the device register map (other than a FIFO address) are still
                // recorded in _regAddresses/_regData but never stored in RegDictionary or published.
                if (!Enum.IsDefined(tRegDevice, aliasedAddr) && !IsFifoReg(aliasedAddr)) continue;

                var addrEnum = Enum.ToObject(tRegDevice, aliasedAddr);
                RegDictionary[aliasedAddr] = dat;

                if (PublishRdWrInfo)
                {
                    var fmt = readNotWrite ? "Rd 0x{0:X} @ {1}/0x{2:X}" : "Wr 0x{0:X} @ {1}/0x{2:X}";
                    PublishMessage(MsgType.OnlyDebug, fmt, dat, addrEnum, aliasedAddr);
                }
                PublishMessage(addrEnum, dat);
                // Stops at the first FIFO address. On reads, every remaining byte of the transfer
                // belongs to the FIFO stream and is queued under a lock on FifoRegs; writes only
                // warn.
                if (FifoRegs == null || !FifoRegs.TryGetValue(aliasedAddr, out fifoBuffer)) continue;
                if (readNotWrite)
                {
                    var fifoLength = data.Length - i;
                    _fifoData = new byte[fifoLength];
                    Buffer.BlockCopy(data, i, _fifoData, 0, fifoLength);
                    lock (FifoRegs)
                    {
                        fifoBuffer.EnqueueBytes(_fifoData);
                    }
                    break;
                }
                PublishMessage(MsgType.Warning, "Write to FIFO reg {0} has no effect!", addrEnum);
                break;
            }

            // Only bytes that passed the PEC filter, including unmapped ones, are kept here for
            // the caller.
            _regAddresses = sentToDictAddrs.ToArray();
            _regData = sentToDictData.ToArray();

            // fifoBuffer is non-null only when the loop ended at a FIFO address, and aliasedAddr
            // still holds that address.
            if (fifoBuffer != null && AutoPublishFifoSamples &&
                fifoBuffer.NewBytesCount >=
                AutoPublishFifoSamplesMinByteCount)
                PublishDictFifo(aliasedAddr);

            if (!publishAtomsInRange || _regAddresses.Length == 0) return;
            // Groups the accepted addresses into runs of consecutive addresses. Example: 0x10,
            // 0x11, 0x12, 0x20 publish (0x10, 3) and then (0x20, 1).
            var sa = _regAddresses[0];
            var ct = 1;
            for (var i = 1; i < _regAddresses.Length; i++)
            {
                if (_regAddresses[i] - sa == ct)
                    ++ct;
                else
                {
                    PublishAtomsInRange(sa, ct);
                    sa = _regAddresses[i];
                    ct = 1;
                }
            }
            if (ct != 0) PublishAtomsInRange(sa, ct);
        }

        /// <summary>
        /// FIFO auto-publish threshold, tied to AutoUpdateDefaultFifoReadTotalBytes.
        /// </summary>
        public int AutoPublishFifoSamplesMinByteCount { get { return AutoUpdateDefaultFifoReadTotalBytes; } }

        public bool AutoPublishFifoSamples { get; set; }

        public int FifoReadsPerSlowChannel { get; set; }

        /// <summary>
        /// Maps each address into the page of addrStart, finds its atom start and publishes that
        /// atom. i then advances by the atom size minus 1 plus the loop step, so a 3-byte atom
        /// starting at i moves i on by 3.
        /// </summary>
        public void PublishAtomsInRange(int addrStart, int length)
        {
            var odd = (addrStart >= _pageSize);
            var endA = addrStart + length;
            for (var i = addrStart; i < endA; ++i)
            {
                var aliasedAddr = (i & _pageMask) | (odd ? _pageSize : 0);
                int atomAddr;
                if (!IsPartOfAtom(aliasedAddr, out atomAddr)) continue;
                PublishAtomPhyAndRaw(atomAddr);
                i += GetAtomSize(atomAddr) - 1;
            }
        }

        /// <summary>
        /// Binds DebugAdditions to this device before the patch runs. A nonzero result is reported
        /// as an error and returned unchanged.
        /// </summary>
        public byte patch_trim_ana_regs()
        {
            DebugAdditions.SetDeiveAccess(this);
            var ret = DebugAdditions.patch_trim_ana_regs();
            if (ret != 0)
            {
                PublishMessage(MsgType.Error, "patch_trim_ana_regs failed!");
            }
            return ret;
        }


        /// <summary>
        /// Same pattern as patch_trim_ana_regs: device binding first, error message on a nonzero
        /// return.
        /// </summary>
        public byte patch_comps()
        {
            DebugAdditions.SetDeiveAccess(this);
            var ret = DebugAdditions.patch_comps();
            if (ret != 0)
            {
                PublishMessage(MsgType.Error, "patch_comps failed!");
            }
            return ret;
        }


        #endregion
    }
}
