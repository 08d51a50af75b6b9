/*
 * Sets up a device model for three chip derivates. Choosing a derivate loads that derivate's
 * register, atom and description tables and its page-1 address aliases; one derivate also gets
 * FIFO buffers, and every choice ends in ObjectInit. The shadow register dictionary feeds the
 * multi-byte value assembly, the clock-factor maths and the memory-lock handshake on REGSCTRL.
 * Lock and unlock come in two forms: a blocking polling loop, and a queued form where Cmd_
 * enqueues a write plus one or two reads and tags the write with a container, so the matching Ret_
 * must dequeue in the same order. Detection wakes the device, runs a write/readback pattern test
 * and records the working serial mode and slave address, which EserAutoDetect reuses later.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text.RegularExpressions;
using System.Linq;
using OBDEREN.ComInterfaces;
using OBDEREN.Observables.Messaging;
using OBDEREN.Common.Utils;
using OBDEREN.Observables;
using System.Timers;

namespace OBDEREN.MixedSignalDevices
{
    public partial class OBDEREN2947_8_9 : DeviceBase, IMemDerivate, IAsyncDeviceAccess, IDeviceAccess
    {
        /// <summary>
        /// Matches whole word tokens; Singleline and CultureInvariant keep matching independent of
        /// newlines and of the current culture.
        /// </summary>
        readonly Regex _auxMuxRegex = new Regex("\\b\\w+\\b", RegexOptions.Singleline | RegexOptions.CultureInvariant);
        readonly SortedList<int, int> _autoUpdateList = new SortedList<int, int>();
        readonly List<int> _autoUpdateListUnsorted = new List<int>();

        /// <summary>
        /// Starts true so that the first consumer of the auto-update lists treats them as needing a
        /// rebuild.
        /// </summary>
        bool _autoUpdateListChanged = true;
        DateTime _autoUpdateTimeStamp = DateTime.MinValue;
        // Auto update buffer related constants and/or values
        public int AutoUpdateDefaultFifoMaxReadBytes = 1024;
        /// <summary>
        /// Only the first four cell-voltage groups are polled during auto update, while
        /// CellMonitorsAllRdcvs below lists all six.
        /// </summary>
        public CmdCode68xx[] AutoUpdateReadCellMonitorsRdcvs = new[]
              { CmdCode68xx.RDCVA, CmdCode68xx.RDCVB, CmdCode68xx.RDCVC, CmdCode68xx.RDCVD };

        public readonly CmdCode68xx[] CellMonitorsAllRdcvs = new[]
            { CmdCode68xx.RDCVA, CmdCode68xx.RDCVB, CmdCode68xx.RDCVC, CmdCode68xx.RDCVD, CmdCode68xx.RDCVE, CmdCode68xx.RDCVF };

        int _cellMonitorCellCount = 12;
        public readonly string AutoUpdateCellMonitorsDmmFormat = "IC{0}C{1}";
        public bool McpLockUseMcpLockRT = true;

        public readonly double Rsns = 0.0003; // 0.3 mOhm Sense resistor

        /// <summary>
        /// Pre = 7 is the value ClockFactor and GetDictInternalClock treat as "internal clock", so
        /// the model starts on the internal clock.
        /// </summary>
        StructTbc _tbcValues = new StructTbc { Pre = 7, Div = 0 };

        /// <summary>
        /// Divider pair used only in the constructor to derive _specialClockFactor: InternalPeriod
        /// * 2^0 * (30 + 1), i.e. InternalPeriod times 31.
        /// </summary>
        readonly StructTbc _specialTbc = new StructTbc { Pre = 0, Div = 30 };

        double _externalClock = 4e6;

        /// <summary>
        /// 0.25e-6 s is 1 / 4e6, so the default period matches the default _externalClock before
        /// the ExternalClock setter is ever used.
        /// </summary>
        double _period = 0.25e-6, _clkModInt = 1, _clkModExt = 1;

        public string DeviceVariant = "";

        public int ReadRDCVHsDefaultHSCount = 4;

        /// <summary>
        /// Allowed codes for the AD command; _ADCmdCode holds the one currently in use.
        /// </summary>
        CmdCode68xx[] _validAdCmds = new[]{ CmdCode68xx.ADCV, CmdCode68xx.ADOW,
            CmdCode68xx.ADOL, CmdCode68xx.ADAX, CmdCode68xx.ADAXD,
            CmdCode68xx.ADCVAX, CmdCode68xx.ADCVSC };

        CmdCode68xx _ADCmdCode = CmdCode68xx.ADCV;

        /// <summary>
        /// Allowed codes for the read command; _RDCmdCode holds the one currently in use.
        /// </summary>
        CmdCode68xx[] _validRdCmds = new[]{ CmdCode68xx.RDCFGA, CmdCode68xx.RDCFGB,
            CmdCode68xx.RDCVA, CmdCode68xx.RDCVB, CmdCode68xx.RDCVC, CmdCode68xx.RDCVD,
            CmdCode68xx.RDCVE, CmdCode68xx.RDCVF, CmdCode68xx.RDAUXA, CmdCode68xx.RDAUXB,
            CmdCode68xx.RDAUXC, CmdCode68xx.RDAUXD};

        CmdCode68xx _RDCmdCode = CmdCode68xx.RDCVA;

        public bool RandOnly68xxCmdCodes = true;

        CmdCode68xx _Only68xxCmdCode = CmdCode68xx.CLRCELL;

        ADCMode68xx _ADCmdMode = ADCMode68xx.Fast27kHz;

        public byte ADCha68xxMax = 6;

        public int ADPollBytesMax = 32;

        int _ADPollBytes = 32;

        /// <summary>
        /// 0x0F is the broadcast address, as the comments on the two flags below state.
        /// </summary>
        byte _deviceAddress = 0x0F;

        bool _indirectAddrMode = true;

        // Specific to broadcast access, ie. address 0x0F
        // Initializing to 'true' prohibits misinclusion of the REGSCTRL register in the per OBDEREN6804 indirect addressing scheme.
        // This variable is prohibits such inclusions in those cases where necessary, eg. not to overwrite data to idle the memory.
        bool _rdcvIaddrWriteInclRegsCtrl = true;

        // Specific to broadcast access, ie. address 0x0F
        // Initializing to 'true' enables the OBDEREN6804 indirect addressing (see documentation) to retrieve 6 bytes of voltage
        // measurement data at once, eg. in case of 12 cells only 2 rdcv transactions. In case of RDCFG and RDAUX a 
        // transaction consists of only 2 registers (6 bytes).
        bool _rdcvIaddrRoundUpToMulOf6Bytes = true;

        public readonly List<FastSSHTSet> FastSSHTList = new List<FastSSHTSet>();

        /// <summary>
        /// Keyed by command code, so each code holds at most one byte array.
        /// </summary>
        readonly Dictionary<CmdCode68xx, byte[]> Dict68xxRead = new Dictionary<CmdCode68xx, byte[]>();

        bool _fifoReadErrorReport = true;

        public double IsoTWake = 0.5E-3, IsoTReady = 50e-6;

        public bool DeviceDetectDisable { get; set; }

        /// <summary>
        /// -1 is distinct from any count of reads that has actually been done.
        /// </summary>
        int _fifoReads = -1;

        public OBDEREN2947_8_9()
        {
            DeviceDetectDisable = false;

            // _specialClockFactor is computed once here, so it does not follow later changes to
            // InternalPeriod.
            _specialClockFactor = InternalPeriod * (1 << _specialTbc.Pre) * (_specialTbc.Div + 1);
            _pre_Mask = _div_Mask = 0;
            var b = true;
            var c = true;
            // Builds the DIV and PRE bit masks by probing which TBCTL members DIV_i and PRE_i
            // exist. Each name found shifts one more 1 bit into its mask, and a flag stays false
            // after the first missing name. For example, if DIV_0..DIV_2 exist but DIV_3 does not,
            // _div_Mask becomes 0b111 = 7. The loop stops early once both flags are false.
            for (var i = 0; i < 7; i++)
                // Testing for just the existence of the bit
                // There is not masks combinations of TBCTL to pre and div
                // which would make more objective sense
            {
                Mem2947.TBCTL tmp;
                b = b && Enum.TryParse<Mem2947.TBCTL>("DIV_" + i, out tmp);
                if (b)
                    _div_Mask = (byte)((_div_Mask << 1) | 1);
                c = c && Enum.TryParse<Mem2947.TBCTL>("PRE_" + i, out tmp);
                if (c)
                    _pre_Mask = (byte)((_pre_Mask << 1) | 1);
                if (!(c || b))
                    break;
            }
            // These sample counts are defaults that apply before any derivate is chosen.
            AutoUpdateDefaultFifoReadSamples = 300;
            FifoReadsPerSlowChannel = 10;
        }

        /// <summary>
        /// Parses the name case-insensitively and falls back to the first derivate with a warning,
        /// so an unknown name still configures a device instead of failing.
        /// </summary>
        public void SetDerivative(string strDerivate)
        {
            Derivates derivate;
            if (!Enum.TryParse(strDerivate, true, out derivate))
            {
                derivate = Derivates.OBDEREN2947;
                PublishMessage(MsgType.Warning,
                    "Derivate {0} unknown. Will use default {1}", strDerivate, derivate);
            }
            SetDerivative(derivate);
        }

        public void SetDerivative(Derivates derivate)
        {
            // A derivate can only be set while the current one is Undefined, or by passing
            // Undefined. Passing Undefined clears the choice: it matches no case below, so the
            // previous tables stay loaded, but ObjectInit still runs.
            if (Derivate != Derivates.Undefined && derivate != Derivates.Undefined)
            {
                PublishMessage(MsgType.Warning,
                    "Derivate already set to {0}. To change first run SetDerivative(Undefined)", Derivate);
                return;
            }

            Derivate = derivate;
            // InitAutoUpdate runs before the tables are swapped, for every derivate including
            // Undefined.
            InitAutoUpdate();

            switch (derivate)
            {
                case Derivates.OBDEREN2947:
                    PageSize = 256;
                    tSpecialRegs = typeof(Mem2947.SpecialRegs);
                    tRegDevice = typeof(Mem2947.Regs);
                    tRegRwDevice = typeof(Mem2947.RegsRW);
                    tRegCoRDevice = typeof(Mem2947.RegsCoR);
                    // Registers each special register a second time at address + 256, so a lookup
                    // made as if page 1 were selected resolves to the same register. For example,
                    // special register 0x10 also answers at 0x110.
                    foreach (var sp in tSpecialRegs.GetEnumValues().Cast<int>())
                    {
                        AddressAliases[sp | PageSize] = sp;
                    }
                    // Gives the same page-1 alias to the top 16 addresses 0xF0..0xFF: 0x1F0 maps
                    // to 0xF0, and so on.
                    for (var i = PageSize - 0x10; i < PageSize; i++)
                    {
                        AddressAliases[i | PageSize] = i;
                    }

                    AtomFormatSize = Mem2947.AtomFormatSize;
                    AtomLsb = Mem2947.AtomLSB;
                    AtomOffset = Mem2947.AtomOffset;
                    AtomUnit = Mem2947.AtomUnit;
                    tAtomValues = typeof(Mem2947.AtomValues);
                    tAtomRegs = typeof(Mem2947.AtomRegs);
                    RegDefaults = Mem2947.Defaults;
                    RegDescriptions = Mem2947.Description;
                    BitMasksDescriptions = Mem2947.BitMasksDescriptions;
                    BitMasks = Mem2947.BitMasks;
                    break;

                case Derivates.OBDEREN2948:
                    PageSize = 256;
                    tSpecialRegs = typeof(Mem2948.SpecialRegs);
                    tRegDevice = typeof(Mem2948.Regs);
                    tRegRwDevice = typeof(Mem2948.RegsRW);
                    tRegCoRDevice = typeof(Mem2948.RegsCoR);
                    foreach (var sp in tSpecialRegs.GetEnumValues().Cast<int>())
                    {
                        AddressAliases[sp | PageSize] = sp;
                    }
                    for (var i = PageSize - 0x10; i < PageSize; i++)
                    {
                        AddressAliases[i | PageSize] = i;
                    }

                    AtomFormatSize = Mem2948.AtomFormatSize;
                    AtomLsb = Mem2948.AtomLSB;
                    // This derivate has no atom offsets; consumers of AtomOffset must cope with
                    // null.
                    AtomOffset = null;
                    AtomUnit = Mem2948.AtomUnit;
                    tAtomValues = typeof(Mem2948.AtomValues);
                    tAtomRegs = typeof(Mem2948.AtomRegs);
                    RegDefaults = Mem2948.Defaults;
                    RegDescriptions = Mem2948.Description;
                    BitMasksDescriptions = Mem2948.BitMasksDescriptions;
                    BitMasks = Mem2948.BitMasks;
                    break;

                case Derivates.OBDEREN2949:
                    PageSize = 256;
                    tSpecialRegs = typeof(Mem2949.SpecialRegs);
                    tRegDevice = typeof(Mem2949.Regs);
                    tRegRwDevice = typeof(Mem2949.RegsRW);
                    tRegCoRDevice = typeof(Mem2949.RegsCoR);

                    // Initialize the fifo dictionary
                    FifoRegs = new SortedDictionary<int, FifoBuffer>
                    {
                        { _FIFOALL, 
                            new FifoBuffer(2, 4, i => GetPhyLsb(0xF7 + i)) },
                        { 0xFA, 
                            new FifoBuffer(2, 1, i => GetPhyLsb(0xFA)) },
                        { 0xF7,
                            new FifoBuffer(2, 1, i => GetPhyLsb(0xF7)) },
                        { 0xF8,
                            new FifoBuffer(2, 1, i => GetPhyLsb(0xF8)) },
                        { 0xF9,
                            new FifoBuffer(2, 1, i => GetPhyLsb(0xF9)) },
                    };
                    // Set through the type name, so this LSB lookup is shared by every FastSSHTSet
                    // rather than held per instance.
                    FastSSHTSet.GetFastLSBs = i => GetPhyLsb(0xF7 + i);
                    foreach (var kvp in FifoRegs)
                    {
                        // Each buffer reports through this device's message publisher and starts
                        // empty, so data left from a previous derivate choice is discarded.
                        kvp.Value.SetMessagePublisher(this);
                        kvp.Value.ClearAll();
                    }
                    // addr|PageSize to emulate that we are in page 1 when looking for those addresses
                    foreach (var sp in tSpecialRegs.GetEnumValues().Cast<int>())
                    {
                        AddressAliases[sp | PageSize] = sp;
                    }
                    for (var i = PageSize - 0x10; i < PageSize; i++)
                    {
                        AddressAliases[i | PageSize] = i;
                    }
                    // AtomOffset is not assigned in this branch, so it keeps whatever value it
                    // already had.
                    AtomFormatSize = Mem2949.AtomFormatSize;
                    AtomLsb = Mem2949.AtomLSB;
                    AtomUnit = Mem2949.AtomUnit;
                    tAtomValues = typeof(Mem2949.AtomValues);
                    tAtomRegs = typeof(Mem2949.AtomRegs);
                    RegDefaults = Mem2949.Defaults;
                    RegDescriptions = Mem2949.Description;
                    BitMasksDescriptions = Mem2949.BitMasksDescriptions;
                    BitMasks = Mem2949.BitMasks;
                    break;
            }
            // ObjectInit runs last so that it sees the tables just loaded.
            ObjectInit();
        }

        public Derivates Derivate { get; private set; }

        /// <summary>
        /// Assembles noBytes register bytes big-endian from the shadow dictionary, starting at msb.
        /// For signed values the top bit of the highest byte is sign-extended into the unused upper
        /// bytes. Example: noBytes 2 with bytes 0xFF, 0x38 gives 0xFF38; mask 0x8000 is set, so
        /// 0xFFFFFFFFFFFF0000 is OR-ed in and the result is -200. More than 8 bytes publishes an
        /// error and returns 0.
        /// </summary>
        private long GetValue(int msb, byte noBytes, bool signed)
        {
            if (noBytes > 8)
            {
                PublishMessage(MsgType.Error, "A maximum of 8 bytes can be converted to Int64");
                return 0;
            }
            var stop = msb + noBytes;
            long result = RegDictionary[msb++];
            unchecked
            {
                for (; msb < stop; msb++)
                {
                    // Shifts by one byte (7 + 1 bits) before OR-ing in the next byte; unchecked
                    // lets bits pushed out of the top drop away without an overflow exception.
                    result = (result << (7 + 1)) | RegDictionary[msb];
                }
            }
            if (signed)
            {
                var mask = 0x80L << (((noBytes - 1) << 3));
                if ((result & mask) != 0)
                {
                    result = ((1L << ((8 - noBytes) << 3)) - 1) << (noBytes << 3) | result;
                }
            }
            return result;
        }

        public int EnumNameToAddr(string name)
        {
            int dummy;
            EnumNameToAddr(name, out dummy);
            return dummy;
        }

        /// <summary>
        /// Looks the name up in the atom register enum first and then in the device register enum.
        /// The address comes from the enum value. On failure it publishes an error, sets addr to -1
        /// and returns null.
        /// </summary>
        public object EnumNameToAddr(string name, out int addr)
        {
            object result;
            if (name.TryParseEnum(new[] { tAtomRegs, tRegDevice }, out result, true))
            {
                addr = (int)result;
                return result;
            }
            PublishMessage(MsgType.Error, "EnumNameToAddr: Couldn't parse Name:" + name);
            addr = -1;
            return null;
        }

        /// <summary>
        /// Resolves the name as EnumNameToAddr does and passes the address to dlgt. On failure it
        /// returns default(T), which callers cannot tell apart from a real default result.
        /// </summary>
        private T EnumNameToAddrDlgt<T>(string name, Func<int, T> dlgt)
        {
            object result;
            if (name.TryParseEnum(new[] { tAtomRegs, tRegDevice }, out result, true))
            {
                var addr = (int)result;
                return dlgt(addr);
            }
            PublishMessage(MsgType.Error, "EnumNameToAddr: Couldn't parse Name:" + name);
            return default(T);
        }

        public double ExternalClock
        {
            get { return _externalClock; }
            // Keeps _period equal to the reciprocal, so ClockFactor never needs to divide. For
            // example, 2e6 gives 0.5e-6 s.
            set
            {
                _externalClock = value;
                _period = 1 / value;
            }
        }

        /// <summary>
        /// The clock must be stored before CalcPreDiv runs, because CalcPreDiv() reads
        /// ExternalClock.
        /// </summary>
        public void SetTbcExternal(double clk)
        {
            ExternalClock = clk;
            var tbc = CalcPreDiv();
            SetTbc(tbc);
        }

        public void SetTbcInternal()
        {
            SetTbc(0, 7);
        }

        public double ClockFactor
        {
            get
            {
                // Tbc is read once so that Pre and Div come from the same snapshot.
                var tbc = Tbc;
                double rtn;
                // Pre == 7 selects the internal clock, which uses the fixed _specialClockFactor
                // and only the internal modifier.
                if (tbc.Pre == 7)
                {
                    rtn = _specialClockFactor;
                    if (_clkModIntEnabled)
                        rtn *= _clkModInt;
                }
                else
                {
                    // External clock: period * 2^Pre * (Div + 1). Example: at 4 MHz the period is
                    // 0.25 us; with Pre 2 and Div 3 this gives 0.25e-6 * 4 * 4 = 4e-6 s, before
                    // the external modifier is applied.
                    rtn = _period *
                          (1 << tbc.Pre) *
                          (tbc.Div + 1);
                    if (_clkModExtEnabled)
                        rtn *= _clkModExt;
                }
                return rtn;
            }
        }

        /// <summary>
        /// Applies the same modifier to both clock paths and enables both; DisableClkMod turns both
        /// off again without changing the stored values.
        /// </summary>
        public void SetClkMod(double value)
        {
            _clkModInt = value;
            _clkModIntEnabled = true;
            _clkModExt = value;
            _clkModExtEnabled = true;
        }

        public void SetClkMod(double value, bool intClk)
        {
            if (intClk)
            {
                _clkModInt = value;
                _clkModIntEnabled = true;
            }
            else
            {
                _clkModExt = value;
                _clkModExtEnabled = true;
            }
        }

        public bool ClkModIntEnable
        {
            get { return _clkModIntEnabled; }
            set { _clkModIntEnabled = value; }
        }

        public bool ClkModExtEnable
        {
            get { return _clkModExtEnabled; }
            set { _clkModExtEnabled = value; }
        }

        /// <summary>
        /// Assigning a modifier value also enables it, so the value takes effect in ClockFactor at
        /// once.
        /// </summary>
        public double ClkModInt
        {
            get { return _clkModInt; }
            set { _clkModIntEnabled = true; _clkModInt = value; }
        }

        public double ClkModExt
        {
            get { return _clkModExt; }
            set { _clkModExtEnabled = true; _clkModExt = value; }
        }

        public void DisableClkMod()
        {
            _clkModIntEnabled = _clkModExtEnabled = false;
        }

        public StructTbc CalcPreDiv()
        {
            return CalcPreDiv(ExternalClock);
        }

        public bool GetDictInternalClock => Tbc.Pre == 7;

        /// <summary>
        /// Internal clock always yields div 0 and pre 7, the pair ClockFactor recognises; otherwise
        /// the pair is computed for clk.
        /// </summary>
        public void CalcPreDiv(bool intClk, double clk, out byte div, out byte pre)
        {
            if (intClk)
            {
                div = 0; pre = 7;
            }
            else
            {
                var tbc = CalcPreDiv(clk);
                div = tbc.Div; pre = tbc.Pre;
            }
        }

        public void AdjustRegsCtrlForCurrentDevice()
        {
            // This function might be only applicable for OBDEREN2949
            var regsCtrl = (Mem2949.REGSCTRL)(byte)(0xB5 & RegDictionary[(int)Mem2949.Regs.REGSCTRL]);
            if (DeviceIsBroadcast)
            {
                regsCtrl |= Mem2949.REGSCTRL.BCREN;
            }
            else
                regsCtrl &= (Mem2949.REGSCTRL)_FIFOALL;

            RegDictionary[(int) Mem2949.Regs.REGSCTRL] = (byte)regsCtrl;
        }

        /// <summary>
        /// Always uses the queued round-trip lock, whatever McpLockUseMcpLockRT says.
        /// </summary>
        public bool McpLock(double sec)
        {
            return McpLockRT(sec);
        }

        public bool McpLock()
        {
            if (McpLockUseMcpLockRT)
                return McpLockRT();
            // Polling variant. The indirect-address flag is cleared for the whole loop and
            // restored on both exits, so REGSCTRL writes here do not use that scheme.
            var endTime = DateTime.Now;
            var checktime = TimeSpan.FromSeconds(1);
            var bResetted = false;
            var result = true;
            var rdcvIaddr = _rdcvIaddrWriteInclRegsCtrl;
            _rdcvIaddrWriteInclRegsCtrl = false;
            for (;;)
            {
                // Masks the shadow REGSCTRL with 0x85 before each read, clearing the two state
                // bits under 0x30 among others.
                RegDictionary[(int) Mem2949.Regs.REGSCTRL] &= 0x85;
                var reg = ReadReg((int) Mem2949.Regs.REGSCTRL);
                var locked = false;
                switch ((McpState) (reg & 0x30))
                {
                    case McpState.LockAck:
                        locked = true;
                        break;

                    case McpState.Idle:
                        // Requests the lock by setting bit 0x10 on top of the value just read,
                        // then waits before polling again.
                        WriteReg((int) Mem2949.Regs.REGSCTRL, (byte) (reg | 0x10));
                        Sleep(150);
                        break;

                    case McpState.LockRequ: // ie. There was an unsuccessful attempted
                            PublishMessage(MsgType.Error, "McpLock: Locking of memory failed or memory was already locked. You have to stopp measurement and clear all measurement results to recover.");
                        break;
                }
                if (locked)
                    break;
                // Elapsed time since the start of the loop, despite the variable name.
                var currTime = DateTime.Now - endTime;
                // bResetted only becomes true once more than 1 s has passed, so the loop always
                // gets one further attempt after the deadline before it reports a timeout and
                // returns false.
                if (bResetted)
                {
                    PublishMessage(MsgType.Error,
                        $"McpLock: Timeout after {currTime.TotalSeconds:G} seconds.");
                    result = false;
                    break;
                }
                bResetted = currTime > checktime;
            }
            _rdcvIaddrWriteInclRegsCtrl = rdcvIaddr;
            return result;
        }

        public bool McpLockRT(double sec)
        {
            // The bitwise & evaluates Ret_McpLockRT even when the command failed, so the queued
            // replies are always consumed.
            var res = Cmd_McpLockRT(sec).CmdOk;
            return res & Ret_McpLockRT();
        }

        public bool McpLockRT()
        {
            var res = Cmd_McpLockRT(-1).CmdOk;
            return res & Ret_McpLockRT();
        }

        /// <summary>
        /// Dequeues in the same order Cmd_McpLockRT enqueued: first the write, then the read. Only
        /// the write's tag carries the container. That container holds the saved indirect-address
        /// flag, 0xFF when an early read was also queued, and the expected acknowledge value.
        /// </summary>
        public bool Ret_McpLockRT()
        {
            var writeBack = Ret_WriteReg();
            var lastTag1 = _ICom.LastDequeuedTag;
            var reg = Ret_ReadReg();
            var lastTag2 = _ICom.LastDequeuedTag;
            var container = lastTag1.TagTag as ObjectContainer<bool, byte, byte>;
            if (container == null)
                throw new Exception("Ret_McpLockRT: something wen't wrong.....");
            var oldRdcvIaddrWriteInclRegsCtrl = container.Tag;
            var checkState = container.Obj0 == 0xFF;
            var reqState = container.Obj1;
            // Only the two state bits under 0x30 are compared.
            reqState &= 0x30;
            reg &= 0x30;
            {
                // When an early check was queued, the first read may show either the request
                // (0x10) or the acknowledge (0x20) state; any other value is reported. The second,
                // later read then replaces it as the value checked against the acknowledge state.
                if (checkState)
                {
                    var tmpReg = Ret_ReadReg();
                    tmpReg &= 0x30;
                    switch (reg)
                        {
                            case 0x10:
                            break;
                            
                            case 0x20:
                            break;

                        default:
                            PublishMessage(MsgType.Error, 
                                "Ret_McpLockRT: chkLockRequestState=true, got 0x{0:X} from REGSCTRL",
                                reg);
                            break;
                    }
                    reg = tmpReg;
                }
                // Restores the flag that Cmd_McpLockRT saved before clearing it.
                RdcvIaddrWriteInclRegsCtrl = oldRdcvIaddrWriteInclRegsCtrl;
                if (reg != reqState)
                {
                    PublishMessage(MsgType.Error, "Ret_McpLockRT: Expected 0x{0:X} got 0x{1:X} from REGSCTRL",
                        reqState,
                        reg);
                    return false;
                }
            }
            // Success also needs the write result and the command status of the first dequeued
            // read tag.
            return writeBack && lastTag2.CmdOk;
        }

        public TaggedObject Cmd_McpLockRT()
        {
            return Cmd_McpLockRT(-1);
        }

        /// <summary>
        /// Enqueues the lock request and the readbacks without waiting for replies. A random choice
        /// decides whether an extra early read is queued. The write's tag must not already carry a
        /// TagTag; it receives the container that Ret_McpLockRT needs.
        /// </summary>
        public TaggedObject Cmd_McpLockRT(double sec)
        {
            var mode = RandBool();
            // 0x85 clears the state bits, so reqVal carries only the request bit 0x10 and ackVal
            // only the acknowledge bit 0x20 on top of the remaining bits.
            var reg = RegDictionary[(int)Mem2949.Regs.REGSCTRL] & 0x85;
            var reqVal = (byte)(reg | 0x10);
            var ackVal = (byte)(reg | 0x20);        
            var container = new ObjectContainer<bool, byte, byte>(RdcvIaddrWriteInclRegsCtrl, (mode) ? (byte) 0xFF : (byte) 0x00, ackVal);
            var cmdOk = Cmd_WriteReg((int) Mem2949.Regs.REGSCTRL, reqVal).CmdOk;
            var lastTag1 = _ICom.LastEnqueuedTag;
            if (lastTag1.TagTag != null)
                throw new Exception("Cmd_McpLockRT: something went wrong.....");
            lastTag1.TagTag = container;

            // Cleared only after the write has been enqueued, so the lock-request write itself
            // still follows the previous setting; Ret_McpLockRT restores the flag.
            RdcvIaddrWriteInclRegsCtrl = false;
            var cmdOk2 = true;
            var t0 = 0d;
            if (mode)
            {
                // Earliest mem lock check, could be without success
                t0 = RandDouble(1.5e-3, 10e-3);
                PublishMessage(MsgType.Info,
                    "Cmd_McpLockRT: Early check of mem lock state {0:F0} ms after request", t0*1e3);
                _ICom.TSleep(t0);
                cmdOk2 &= Cmd_ReadReg((int)Mem2949.Regs.REGSCTRL);
            }
            // A negative sec selects the default of 120 ms. Sleeping t1 - t0 keeps the final read
            // about t1 after the write. For example, with an early check at 4 ms and the default,
            // the code sleeps 116 ms more.
            var t1 = sec < 0 ? 120e-3 : sec;
            PublishMessage(MsgType.Info,
                "Cmd_McpLockRT: Mem lock ack will be read {0}{1:F0} ms after write of lock request", mode ? "again " : "", 
                t1*1e3);
            _ICom.TSleep(t1 - t0);
            cmdOk2 &= Cmd_ReadReg((int) Mem2949.Regs.REGSCTRL);
            if (cmdOk && cmdOk2)
                return lastTag1;
            // Throws instead of returning, so no tag is handed back when a queued write or read
            // failed.
            throw new Exception("Cmd_McpLockRT: write and or read failed");
        }

        public bool McpUnLockRT()
        {
            var writeBack = Cmd_McpUnLockRT().CmdOk;
            return writeBack & Ret_McpUnLockRT();
        }

        /// <summary>
        /// Same dequeue order as the lock variant. The expected state here is the request value
        /// with both state bits cleared, so the check passes only when REGSCTRL has returned to 0
        /// under 0x30.
        /// </summary>
        public bool Ret_McpUnLockRT()
        {
            var writeBack = Ret_WriteReg();
            var lastTag1 = _ICom.LastDequeuedTag;
            var reg = Ret_ReadReg();
            var lastTag2 = _ICom.LastDequeuedTag;
            var container = lastTag1.TagTag as ObjectContainer<bool, byte, byte>;
            if (container == null)
                throw new Exception("Ret_McpUnLockRT: something wen't wrong.....");
            var oldRdcvIaddrWriteInclRegsCtrl = container.Tag;
            var reqState = container.Obj1;
            RdcvIaddrWriteInclRegsCtrl = oldRdcvIaddrWriteInclRegsCtrl;
            reqState &= 0x30;
            reg &= 0x30;
            if (reg != reqState)
            {
                PublishMessage(MsgType.Error, "Ret_McpUnLockRT: Expected 0x{0:X} got 0x{1:X} from REGSCTRL",
                    reqState, reg);
                return false;
            }
            return writeBack && lastTag2.CmdOk;
        }

        /// <summary>
        /// Writes the shadow REGSCTRL with the state bits cleared, waits 120 to 130 ms, then queues
        /// one readback. The container stores the saved flag, with reqVal in both byte slots.
        /// </summary>
        public TaggedObject Cmd_McpUnLockRT()
        {
            var reqVal = (byte) (RegDictionary[(int) Mem2949.Regs.REGSCTRL] & 0x85);
            var container = new ObjectContainer<bool, byte, byte>(RdcvIaddrWriteInclRegsCtrl, reqVal, reqVal);
            var writeBack = Cmd_WriteReg((int) Mem2949.Regs.REGSCTRL, reqVal).CmdOk;
            var lastTag1 = _ICom.LastEnqueuedTag;
            if (lastTag1.TagTag != null)
                throw new Exception("Cmd_McpUnLockRT: something wen't wrong.....");
            lastTag1.TagTag = container;
            _ICom.TSleep(120e-3 + RandDouble(0, 10e-3));
            RdcvIaddrWriteInclRegsCtrl = false;
            var readBack = Cmd_ReadReg((int) Mem2949.Regs.REGSCTRL);
            if (writeBack && readBack)
                return lastTag1;
            throw new Exception("Cmd_McpUnLockRT: write and or read failed");
        }

        public bool McpUnLock()
        {
            if (McpLockUseMcpLockRT)
                return McpUnLockRT();
            // Polling unlock: an Idle read returns true at once. A lock-acknowledge read writes
            // the value back with the state bits cleared and polls again. A request state simply
            // waits for the next poll, under the same one-extra-pass timeout as McpLock.
            var endTime = DateTime.Now;
            var checktime = TimeSpan.FromSeconds(1);
            var bResetted = false;
            for (;;)
            {
                RegDictionary[(int) Mem2949.Regs.REGSCTRL] &= 0x85;
                var reg = ReadReg((int) Mem2949.Regs.REGSCTRL);
                switch ((McpState)(reg&0x30))
                {
                    case McpState.Idle:
                        return true;

                    case McpState.LockAck:
                        WriteReg((int) Mem2949.Regs.REGSCTRL, (byte)(reg & 0x85));
                        Sleep(20);
                        break;

                    case McpState.LockRequ:
                        break;
                }
                var currTime = DateTime.Now - endTime;
                if (bResetted)
                {
                    PublishMessage(MsgType.Error,
                        $"McpLock: Timeout after {currTime.TotalSeconds:G} seconds.");
                    return false;
                }
                bResetted = currTime > checktime;
            }
        }

        public bool McpControl(bool bLock)
        {
            // McpLockUseMcpLockRT picks the round-trip or the polling pair for both directions.
            if (McpLockUseMcpLockRT)
            {
                return bLock ? McpLockRT() : McpUnLockRT();
            }
            return bLock ? McpLock() : McpUnLock();
        }

        /// <summary>
        /// Uses DIGINFO because it is readable and writable on every derivate, so detection works
        /// before the derivate is known.
        /// </summary>
        public bool DeviceDetect()
        {
            // At this point we have no clue about the device class 
            // (OBDEREN2947, OBDEREN2948 or OBDEREN2949)
            // we must establish a dummy detect by using a common 
            // readable/writeable across device classes 
            // eg. the DIGINFO
            ObjectInit();
            if (!DeviceDetectDisable)
                ChkSleepWakeUp();

            bool isMemAccessOk;

            // With detection disabled, no bus traffic occurs and access is assumed to work.
            if (!DeviceDetectDisable)
            {

                // Two page-select writes are needed to wake the OBDEREN2949 from sleep. The first
                // one may be lost.
                if (WritePageSelect(true) &&
                    WritePageSelect(true))      //needed to knock off the OBDEREN2949 of Sleep Mode
                {
                    // The original value is kept so that it can be written back after the test.
                    // The short-circuit chain stops at the first failing step: 0xA5 and then 0x5A
                    // test complementary bit patterns, and the final readback must equal the
                    // original value.
                    var sniff = ReadReg(Regs.DIGINFO);
                    byte bak = sniff;
                    if ((sniff >= 0) &&
                        WriteReg(Regs.DIGINFO, 0xA5) &&
                        ReadReg(Regs.DIGINFO) == 0xA5 &&
                        WriteReg(Regs.DIGINFO, 0x5A) &&
                        ReadReg(Regs.DIGINFO) == 0x5A &&
                        WriteReg(Regs.DIGINFO, bak) &&
                        ReadReg(Regs.DIGINFO) == bak)
                        isMemAccessOk = ReadPageSelect();
                    else
                        isMemAccessOk = false;
                }
                else
                {
                    isMemAccessOk = false;
                }
            }
            else
                isMemAccessOk = true;

            if (!isMemAccessOk)
            {
                PublishMessage(MsgType.Error, "Couldn't talk to device via {0} using {1}{2}",
                    _ICom.ComPort, _ICom.DeviceSerial,
                    _ICom.DeviceSerial == ComBase.SerMode.I2C
                        ? ", slave address:0x" + _ICom.SlaveAddress.ToString("X")
                        : "");
                ObjectInit();
                return false;
            }
            // Records the working serial mode and slave address; EserAutoDetect relies on these
            // defaults in later calls.
            _ICom.DefaultSerMode = _ICom.DeviceSerial;
            _ICom.DefaultSlaveAddress = _ICom.SlaveAddress;
            return true;
        }

        public bool I2CAutoDetect()
        {
            if (!_ICom.EnableDeviceSerial(ComBase.SerMode.I2C))
                return false;
            // Tries the addresses in order and stops at the first device that answers, leaving
            // _ICom.SlaveAddress set to that address.
            foreach (var slAddr in EserPossibleAddr)
            {
                PublishMessage(MsgType.Info,
                    "I2CAutoDetect: Will try slave address 0x{0:X}", slAddr);
                _ICom.SlaveAddress = slAddr;
                if (DeviceDetect())
                    return true;
            }
            return false;
        }

        public bool SPIAutoDetect()
        {
            return _ICom.EnableDeviceSerial(ComBase.SerMode.SPI) &&
                   DeviceDetect();
        }

        /// <summary>
        /// Only the first derivate may use I2C; every other derivate forces SPI and saves that as
        /// the default. For the first derivate: no stored mode tries I2C and then SPI; a stored
        /// slave address of 0 or 0xFF rescans I2C; otherwise the stored mode and address are reused
        /// directly.
        /// </summary>
        public bool EserAutoDetect()
        {
            if (Derivate == Derivates.OBDEREN2947)
            {
                if (_ICom.DefaultSerMode != ComBase.SerMode.SPI)
                {
                    if (_ICom.DefaultSerMode == default(ComBase.SerMode))
                        return I2CAutoDetect() || SPIAutoDetect();
                    if (_ICom.DefaultSlaveAddress == 0xFF || _ICom.DefaultSlaveAddress == 0)
                        return I2CAutoDetect();
                }
                _ICom.SlaveAddress = _ICom.DefaultSlaveAddress;
            }
            else
            {
                _ICom.DefaultSerMode = ComBase.SerMode.SPI;
                return SPIAutoDetect();
            }
            var serRet = _ICom.EnableDeviceSerial(_ICom.DefaultSerMode);
            var detRet = false;
            if (serRet)
                detRet = DeviceDetect();
            return detRet;
        }

        /// <summary>
        /// Soft-bypass read: put the target in DEBUG_PAYLOADA, issue command 0x04 and wait.
        /// DEBUG_COMMAND reading back 0 means the command finished, and the 3-byte result is then
        /// read at 0x40 with page 1 selected. A failure publishes an error and returns 0.
        /// </summary>
        public int SbFromAna(byte where)
        {
            WriteReg(Regs.DEBUG_PAYLOADA, where);
            WriteReg(Regs.DEBUG_COMMAND, 0x04);
            Sleep(200);
            if (ReadReg(Regs.DEBUG_COMMAND) == 0)
            {
                WritePageSelect(true);
                var ires = _ICom.Read3Byte((byte)0x40);
                WritePageSelect(false);
                return ires;
            }
            PublishMessage(MsgType.Error, "Soft Bypass Read From ANAlog die failed!");
            return 0;
        }

        /// <summary>
        /// Soft-bypass write: the value is first placed at 0x40 in page 1, and the page is switched
        /// back before the command registers are written. DEBUG_COMMAND must read back 0 after
        /// command 0x03 for success.
        /// </summary>
        public bool SbToAna(byte where, int what)
        {
            WritePageSelect(true);

            _ICom.Write3Byte((byte)0x40, what);

            WritePageSelect(false);

            WriteReg(Regs.DEBUG_PAYLOADA, where);

            WriteReg(Regs.DEBUG_COMMAND, 0x03);
            Sleep(200);
            if (ReadReg(Regs.DEBUG_COMMAND) == 0)
                return true;
            PublishMessage(MsgType.Error, "Soft Bypass Write To ANAlog die failed!");
            return false;
        }

        public int SbRdDevID()
        {
            // Writes 1 to 0x60 before the read and 0 afterwards. Only the low 18 bits of the value
            // read from 0x57 are kept, and that value is returned even when a write failed.
            var ok1 = SbToAna(0x60, 1);
            var ires = SbFromAna(0x57) & 0x0003FFFF;
            var ok2 = SbToAna(0x60, 0);
            if (!ok1 || !ok2)
                PublishMessage(MsgType.Error, "Soft Bypass read device ID failed!");
            else
                PublishMessage(MsgType.Info, "Soft Bypass read device ID 0x" + ires.ToString("X"));
            return ires;
        }

        public Type tAtomRegs
        {
            get { return _atomRegs; }
            // Assigning the type rebuilds both AtomRegs and AtomRegMembers. The (object) cast lets
            // the enum array be read as int[]. AtomRegMembers lists every byte address covered by
            // each atom: for example, an atom at 0x20 with size 3 adds 0x20, 0x21 and 0x22.
            private set
            {
                _atomRegs = value;
                AtomRegs = (int[])(object)Enum.GetValues(value);
                AtomRegMembers = new List<int>();
                foreach (var reg in AtomRegs)
                {
                    var size = GetAtomSize(reg);
                    for (int addr = reg, end = reg + size; addr < end; addr++)
                        AtomRegMembers.Add(addr);
                }
            }
        }

        public int[] AtomRegs { get; private set; }

        public List<int> AtomRegMembers { get; private set; }

        public Dictionary<int, byte> AtomFormatSize { get; private set; }

        public Dictionary<int, double> AtomLsb { get; private set; }

        public Dictionary<int, double> AtomOffset { get; private set; }

        public Dictionary<int, string> AtomUnit { get; protected set; }

        public Type tAtomValues { get; private set; }

        public Type tRegCoRDevice { get; private set; }
    }
}
