using System;
using System.Collections.Generic;
using System.Linq;

using OBDEREN.ComInterfaces;
using OBDEREN.Observables.Messaging;
using OBDEREN.Common.Utils;


namespace OBDEREN.MixedSignalDevices
{
    /// <summary>
    /// Abstract class from which specific device classes are derived. It does contain shared definitions and properties.
    /// </summary>
    public abstract class DeviceBase : MessagePublisher
    {
        /// <summary>
        /// Link used for register access; null when built with the parameterless constructor until
        /// SetCommunicator is called.
        /// </summary>
        protected ComBase _ICom;
        public bool PublishRdWrInfo { get; set; }
        /// <summary>
        /// Per-address byte values that take precedence over the cached register values when
        /// RegDefaultsEnumerable is enumerated.
        /// </summary>
        public readonly Dictionary<int, byte> RegDefaultsReplace = new Dictionary<int, byte>();
        /// <summary>
        /// Maps an address to the address that should be used in its place; addresses without an
        /// entry map to themselves.
        /// </summary>
        public readonly Dictionary<int, int> AddressAliases = new Dictionary<int, int>();

        /// <summary>
        /// Used within the address lookup for a device.
        /// </summary>
        public int AddressAliasLookup(int addr)
        {
            int aliasedAddr;
            // Unaliased addresses fall through unchanged, so lookups never fail for unknown keys.
            if (!AddressAliases.TryGetValue(addr, out aliasedAddr)) return addr;
            return aliasedAddr;
        }

        #region FIFO


        /// <summary>
        /// Null until a derived device assigns it; IsFifoReg treats null as "no FIFO registers".
        /// </summary>
        public SortedDictionary<int, FifoBuffer> FifoRegs { get; protected set; }

        public bool IsFifoReg(int addr)
        {
            return FifoRegs != null && FifoRegs.ContainsKey(addr);
        }

        /// <summary>
        /// Scans the half-open range [addr, addr + length) and reports the lowest FIFO address
        /// found, or -1. A length of zero or less checks nothing and returns false.
        /// </summary>
        public bool ContainsFifoReg(int addr, int length,
            out int firstFifoReg)
        {
            for (int reg = addr + length, i = addr; i < reg; i++)
            {
                if (IsFifoReg(i))
                {
                    firstFifoReg = i;
                    return true;
                }
            }
            firstFifoReg = -1;
            return false;
        }


        /// <summary>
        /// Collects raw streamed bytes and turns them into per-channel samples. Each channel slot
        /// on the wire is BytesPerSample data bytes, most significant first, followed by one tag
        /// byte; slots rotate through the channels in order.
        /// </summary>
        public class FifoBuffer
        {
            #region TypeDefs

            public enum SampleTag : byte
            {
                /// <summary>
                /// The tag byte trailing each sample slot; UnreadChannelsFillup slots are padding
                /// and are dropped during decoding.
                /// </summary>
                RdOverRun = 0x55 //  while reading bytes other sample occurred !
                , WrOverRun = 0xAA //  while reading bytes this sample gets destroyed !
                , UnreadChannelsFillup = 0xFF //  : 0xFF is used to fill the last sample with the lenght of sampleLength
                , Ok = 0x00 //  normal sample, most of the time no tag is used
            }

            #endregion

            #region privateVars

            /// <summary>
            /// Holds whole received chunks rather than single bytes; _byteCount tracks their summed
            /// length so flushing can size its buffer in one step.
            /// </summary>
            private readonly Queue<byte[]> _bytesQueue = new Queue<byte[]>(DefaultMaxQueueLength);
            private int _byteCount;
            private const int DefaultMaxQueueLength = 256;
            private int _maxQueueLength = DefaultMaxQueueLength;
            private MessagePublisher _mp;
            private int _channels;
            private int _bytesPerSample;
            private bool _queueOverRunWarning;
            private byte[] _flushedBytes;
            ObjectContainer<SampleTag, int, double>[][] _flushedSamples;
            private int _bytesPerChannel;
            Func<int, double> _getLsb;
            private int _signExtension;
            private int _msbCheck;
            /// <summary>
            /// Decoding shifts each new byte in from the right, so byte order on the wire must be
            /// most significant first.
            /// </summary>
            private const bool _msbFirst = true;  // Caution, do NEVER try to receive data LSB-first.

            #endregion

            #region Life_cycle

            /// <summary>
            /// Only 1 to 4 data bytes per sample are supported. getLSB maps a channel index to its
            /// scale factor and is evaluated once per channel on every decode.
            /// </summary>
            public FifoBuffer(int bytesPerSample, int channels, Func<int, double> getLSB)
            {
                _channels = channels;
                switch (bytesPerSample)
                {
                    case 1:
                        // Mask of the bits above the sample width, ORed in to sign-extend negative
                        // samples into a 32-bit int.
                        _signExtension = unchecked((int)0xFFFFFF00);
                        break;
                    case 2:
                        _signExtension = unchecked((int)0xFFFF0000);
                        break;
                    case 3:
                        _signExtension = unchecked((int)0xFF000000);
                        break;
                    case 4:
                        // A 4-byte sample already fills the int, so no extension is applied.
                        _signExtension = 0x00000000;
                        break;
                    default:
                        throw new NotImplementedException("bytesPerSample must be one out of 1,2,3,4");
                }
                // Isolates the sample's own top bit: for 2 bytes, (0xFFFF0000 >> 1) & ~0xFFFF0000
                // = 0x00008000. For 4 bytes this evaluates to 0, so the sign test always matches
                // and ORs in 0, leaving the value unchanged.
                _msbCheck = (_signExtension >> 1) & ~_signExtension;
                _getLsb = getLSB;
                BytesPerSample = bytesPerSample;
            }

            #endregion

            #region Exposer

            public int MaxQueueLength
            {
                get { return _maxQueueLength; }
                set { _maxQueueLength = value; }
            }

            public bool QueueOverRunWarning
            {
                get { return _queueOverRunWarning; }
                set { _queueOverRunWarning = value; }
            }

            public bool Empty
            {
                get { return _byteCount == 0; }
            }

            public bool HasNewBytes
            {
                get { return _byteCount != 0; }
            }

            /// <summary>
            /// Bytecound of all queued (new) bytes, some of them may be tags and some of them may not belong to totalCount of samples
            /// </summary>
            public int NewBytesCount
            {
                get { return _byteCount; }
            }

            public int BytesPerSample
            {
                get { return _bytesPerSample; }
                private set
                {
                    _bytesPerSample = value;
                    // One extra byte per channel slot for the trailing tag.
                    _bytesPerChannel = _bytesPerSample + 1;
                }
            }

            public int BytesPerChannel
            {
                get { return _bytesPerChannel; }
            }


            #endregion

            #region Methods


            public void ClearAll()
            {
                _flushedBytes = null;
                _flushedSamples = null;
                _bytesQueue.Clear();
                _byteCount = 0;
            }

            public void SetMessagePublisher(MessagePublisher mp)
            {
                _mp = mp;
            }

            /// <summary>
            /// Use this method to enqueue all new data bytes. These bytes may still need to be processed (convert bytes to samples, take care of tags/flags)
            /// </summary>
            public void EnqueueBytes(byte[] bytes)
            {
                // Trailing bytes that do not form a complete slot are dropped; a warning is
                // published first, so a message publisher must be set beforehand.
                int qualifierCount = bytes.Length / BytesPerChannel;
                int lenghtOfCompleteData = qualifierCount * BytesPerChannel;
                int diff = bytes.Length - lenghtOfCompleteData;
                if (diff != 0)
                {
                    _mp.PublishMessage(MsgType.Warning, "Data set is incomplete, got {0} qualifiers for {1} bytes. Will remove {2} bytes without qualifier.", qualifierCount, bytes.Length, diff);
                    bytes = bytes.SubArray(0, lenghtOfCompleteData);
                }

                // Pads the chunk to whole frames so channel rotation stays aligned across chunks.
                // Example with 3 channels, 2-byte samples and 4 slots: 2 slots are missing, 6
                // bytes are appended, and the last byte of each new slot is set to 0xFF.
                if (qualifierCount % _channels != 0)
                {
                    int missingSamples = _channels - (qualifierCount % _channels);
                    byte[] done = new byte[bytes.Length + missingSamples * BytesPerChannel];
                    bytes.CopyTo(done, 0);
                    // The first padding tag sits at the last byte of the first appended slot, then
                    // steps one slot at a time.
                    for (int i = bytes.Length + BytesPerChannel - 1; i < done.Length; i += BytesPerChannel)
                    {
                        done[i] = (byte)SampleTag.UnreadChannelsFillup;
                    }
                    bytes = done;
                }
                _bytesQueue.Enqueue(bytes);
                _byteCount += bytes.Length;
                // Bounded queue: when it is exceeded, the oldest chunk is discarded and its bytes
                // are subtracted from _byteCount.
                if (_bytesQueue.Count > _maxQueueLength)
                {
                    byte[] oldestBytes = _bytesQueue.Dequeue();
                    _byteCount -= oldestBytes.Length;
                    if (QueueOverRunWarning)
                        _mp.PublishMessage(MsgType.Warning, "Queue reached its maximum length of {0} elements, oldest item with following bytes was removed:{1}{2}", _maxQueueLength, Environment.NewLine, oldestBytes.EnumerableToString("X"));
                }

            }

            /// <summary>
            /// Concatenates all queued chunks in arrival order and resets the byte count to zero.
            /// </summary>
            private byte[] FlushByteQueue()
            {
                // flush all bytes in a single stream
                byte[] flushedBytes = new byte[_byteCount];
                int count = 0;
                while (_bytesQueue.Count > 0)
                {
                    byte[] oldestBytes = _bytesQueue.Dequeue();
                    oldestBytes.CopyTo(flushedBytes, count);
                    count += oldestBytes.Length;
                }
                _bytesQueue.Clear();
                _byteCount = 0;
                return flushedBytes;
            }

            /// <summary>
            /// Use this method to get and process all new bytes, e.g.to convert bytes to samples, sort them based on their tags into channels, and probably discard the rest.
            /// Each channel has the same amount of transmitted samples (WrOverRun count).
            /// </summary>
            /// <param name="tags">SampleTags to be filtered. Probably not filtered samples should be discarded or saved inside the sample container.</param>
            /// <returns></returns>
            public ObjectContainer<int, double>[][] GetSpecificSamples(SampleTag[] tags)
            {
                // Decodes only on the first call or when new bytes arrived since the last decode;
                // otherwise the cached samples are reused, so repeated calls with different tag
                // filters see the same data.
                if (_flushedSamples == null)
                    _flushedSamples = FlushSampleQueue();
                else if (_byteCount != 0)
                    _flushedSamples = FlushSampleQueue();

                // Sized by the channel count, but only filled for the channels actually decoded.
                // When no data is available, the decode returns zero channels and every entry
                // stays null.
                var chs = new ObjectContainer<int, double>[_channels][];
                int sampleCount = 0;
                for (int i0 = 0; i0 < _flushedSamples.Length; i0++)
                {
                    ObjectContainer<int, double>[] chSamples =
                        _flushedSamples[i0]
                        .Where(s => tags.Contains(s.Tag))
                        .Select(t => new ObjectContainer<int, double>(t.Obj0, t.Obj1))
                        .ToArray();
                    sampleCount += chSamples.Length;
                    chs[i0] = chSamples;
                }
                _mp.PublishMessage(MsgType.Info, "Extracted {0} samples with tags {1} into {2} channel(s)", sampleCount, tags.EnumerableToString(), _flushedSamples.Length);
                return chs;
            }

            /// <summary>
            /// Use this method to get and process all new bytes, e.g.to convert bytes to samples, sort them based on their tags into channels. Discard the rest.
            /// Each channel has the same amount of transmitted samples (WrOverRun count).
            /// </summary>
            public ObjectContainer<int, double>[][] GetOkSamples()
            {
                return GetSpecificSamples(new SampleTag[] { SampleTag.Ok });
            }

            /// <summary>
            /// Use this method to get and process all new bytes, e.g.to convert bytes to samples, sort them based on their tags into channels. Discard the rest.
            /// Each channel has the same amount of transmitted samples (WrOverRun count).
            /// </summary>
            public ObjectContainer<int, double>[][] GetRdOverRunSamples()
            {
                return GetSpecificSamples(new SampleTag[] { SampleTag.RdOverRun });
            }

            /// <summary>
            /// Use this method to get and process all new bytes, and get valid samples (Ok and WrOverRun).
            /// Each channel has the same amount of transmitted samples (WrOverRun count).
            /// </summary>
            public ObjectContainer<int, double>[][] GetValidSamples()
            {
                return GetSpecificSamples(new SampleTag[] { SampleTag.WrOverRun, SampleTag.Ok });
            }

            /// <summary>
            /// Use this method to get and process all new bytes, e.g.to convert bytes to samples, draw out all overrun samples (unvalid) and sort all samples into discovered channels.
            /// Each channel has the same amount of transmitted samples (WrOverRun count).
            /// </summary>
            public ObjectContainer<int, double>[][] GetWrOverRunSamples()
            {
                return GetSpecificSamples(new SampleTag[] { SampleTag.WrOverRun });
            }

            /// <summary>
            /// Use this method to get and process all new bytes, e.g.to convert bytes to samples, sort them based on their tags into channels. Keep all tags and discard nothing.
            /// Each channel has the same amount of transmitted samples (WrOverRun count).
            /// </summary>
            public ObjectContainer<SampleTag, int, double>[][] GetTaggedSamples()
            {
                // Always re-runs the decode path rather than using the cache check in
                // GetSpecificSamples.
                return FlushSampleQueue();
            }

            public int ChannelCount
            {
                get { return _channels; }
            }

            public bool HasWrOverRunSamples
            {
                get
                {
                    if (_flushedSamples != null)
                    {
                        return _flushedSamples.Any(channel => channel.Any(sample => sample.Tag == SampleTag.WrOverRun));
                    }
                    return false;
                }
            }

            public bool[] GetWrOverRunStatus()
            {
                if (_flushedSamples == null)
                    return null;
                // returns for each channel if there was at least one WrOverRun
                return _flushedSamples.Select(channel =>
                    channel.Any(sample => sample.Tag == SampleTag.WrOverRun)).ToArray();
            }



            /// <summary>
            /// Replaces the cached byte snapshot only when it is absent or new bytes are queued, so
            /// without new data the same bytes are decoded again.
            /// </summary>
            private ObjectContainer<SampleTag, int, double>[][] FlushSampleQueue()
            {
                if (_flushedBytes == null)
                {
                    _flushedBytes = FlushByteQueue();
                    _flushedSamples = null;
                }
                else if (_byteCount != 0)
                {
                    _mp.PublishMessage(MsgType.Info,
                        "New bytes arrived, will overwrite last flushed bytes!");
                    _flushedBytes = FlushByteQueue();
                    _flushedSamples = null;
                }
                if (_flushedBytes.Length == 0)
                {
                    _mp.PublishMessage(MsgType.Warning, "No data available, nothing to do!");
                    return new ObjectContainer<SampleTag, int, double>[0][];
                }

                // Computed here but not read in this method.
                int msbFillup = ((_bytesPerSample - 1) * 8);
                int point = 0;
                int channel = 0;
                List<ObjectContainer<SampleTag, int, double>>[] tmpSamples = new List<ObjectContainer<SampleTag, int, double>>[_channels];
                // Each channel gets about one sample per frame; the +1 covers integer-division
                // rounding.
                int capacity = _flushedBytes.Length / BytesPerChannel / _channels + 1;
                for (int i = 0; i < _channels; i++)
                {
                    tmpSamples[i] = new List<ObjectContainer<SampleTag, int, double>>(capacity);
                }
                double[] lsb = _mp.ArrayInt(0, _channels - 1, 1)
                    .Select(_getLsb)
                    .ToArray();
                // One-based index, so i % BytesPerChannel == 0 lands exactly on each slot's tag
                // byte.
                for (int i = 1; i <= _flushedBytes.Length; i++)
                {

                    int writeSample = i % BytesPerChannel;
                    byte val = _flushedBytes[i - 1];
                    if (writeSample == 0)
                    {
                        var tag = (SampleTag)val;
                        // Padding slots still advance the channel counter, so the channel order of
                        // later slots is preserved.
                        if (tag != SampleTag.UnreadChannelsFillup)
                        {
                            // Sign-extends when the sample's top bit is set. With 2-byte samples,
                            // 0xFFFE becomes -2, which is then multiplied by that channel's scale
                            // factor.
                            if ((point & _msbCheck) == _msbCheck)
                                point = point | _signExtension;
                            ObjectContainer<SampleTag, int, double> sample
                                = new ObjectContainer<SampleTag, int, double>(tag, point, point * lsb[channel]);
                            tmpSamples[channel].Add(sample);
                        }
                        if (++channel >= _channels)
                            channel = 0;
                        // Resets the accumulator so the next slot starts from zero.
                        point = 0;
                    }
                    else
                    {
                        point = (point << 8 | val);
                    }
                }
                var flushedSamples = new ObjectContainer<SampleTag, int, double>[_channels][];
                for (int i = 0; i < _channels; i++)
                    flushedSamples[i] = tmpSamples[i].ToArray();
                return flushedSamples;
            }
            #endregion
        }

        #endregion

        #region Indexer

        public System.Type tRegDevice{ get; protected set; }
        public System.Type tRegRwDevice{ get; protected set; }
        public System.Type tSpecialRegs { get; protected set; }

        protected Dictionary<int, byte> RegDefaults { get; set; }
        /// <summary>
        /// Gets defaults however no matter what is defined for the respective address,
        /// </summary>
        public IEnumerable<KeyValuePair<int, byte>> RegDefaultsEnumerable
        {
            get
            {
                // Enumerates the cached register values, substituting RegDefaultsReplace entries
                // per address. Addresses that only appear in the replacement table are not added,
                // and enumeration fails if RegDictionary is still null.
                return RegDictionary.Select(
                    e =>
                    {
                        byte replace;
                        return RegDefaultsReplace.TryGetValue(e.Key, out replace) 
                        // if replacing value exists, use it
                            ? new KeyValuePair<int, byte>(e.Key, replace) 
                            : e;
                    }
                    );
            }
        }

        public Dictionary<int, string> RegDescriptions { get; protected set; }
        public Dictionary<Type, string[]> BitMasksDescriptions { get; protected set; }
        public Dictionary<int, Type> BitMasks { get; protected set; }

        protected struct RegDictStruct
        {
            public byte Value;
            public Type BitMask;
        }

        protected Dictionary<int, byte> RegDictionary; 
        protected int[] SizeOfPage;

        #endregion

        protected int _pageSize;
        public int PageSize
        {
            get { return _pageSize; }
            // Assumes a power-of-two size, since the mask is value - 1; for example, 16 gives a
            // mask of 0x0F.
            set { _pageSize = value; _pageMask = value - 1; }
        }

        protected int _pageMask;
        protected byte[] _fifoData;
        protected byte[] _regData;
        protected int[] _regAddresses;
        /// <summary>
        /// Gets all new bytes of the last fifo read sync action.
        /// </summary>
        public byte[] LastFifoData { get { return _fifoData; } }
        public byte[] LastRegData { get { return _regData; } }
        public int[] LastRegAddresses { get { return _regAddresses; } }
        public Dictionary<int, byte> RegDict { get { return RegDictionary; } }

        protected DeviceBase(ComBase communicator)
        {
            PublishRdWrInfo = true;
            _ICom = communicator;
        }

        protected DeviceBase()
        {
            PublishRdWrInfo = true;
            _ICom = null;
        }

        public abstract void ObjectInit();

        public bool HasCmdRetSupport
        {
            // Throws if no communicator has been set.
            get { return _ICom.HasCmdRetSupport; }
        }

        public void SetCommunicator(ComBase com)
        {
            _ICom = com;
            // Interface flags are recomputed only here; the communicator constructor does not set
            // them.
            IsMunduinoBinIF = _ICom is ComMunduinoBinIF;
            IsVCPIF = _ICom is VCPBase;
        }

        public ComBase Communicator
        {
            get { return _ICom; }
        }

        public bool IsMunduinoBinIF { get; private set; }


        public bool IsVCPIF { get; private set; }

        //Inside the description listbox we need to prefix non-register rows like <<"">> by "--->" and and register names like <<TP2_trigger_2>> by "------>"
        public bool IsSpecialRow(int addr)
        {
            // Any address whose bits 4 to 7 are all set counts as a description row rather than a
            // register.
            return ((addr & 0xF0) == 0xF0);
        }

        public bool IsSpecialReg(int addr)
        {
            // Aliases are resolved before the enum check; throws if tSpecialRegs is not set.
            return Enum.IsDefined(tSpecialRegs, AddressAliasLookup(addr));
        }
        #region InierExtension

        /// <summary>
        /// Records, for each page, one past the highest register offset used. It then seeds the
        /// cache from RegDefaults, which must be set before this call.
        /// </summary>
        protected void InitDict(int noPages, int pageSize)
        {
            if (tRegDevice == null)
            {
                PublishMessage(MsgType.Error, "Device is not initialized, use Something like Device.SetDerivative and Device.ObjectInit()");
                return;
            }
            var arr = Enum.GetValues(tRegDevice);  //http://msdn.microsoft.com/de-de/library/system.enum.aspx
            SizeOfPage = new int[noPages];
            foreach (var arrVal in arr)
            {
                int iArr = (int)Convert.ChangeType(arrVal, typeof(int));

                // Description rows are excluded from the page size computation.
                if (IsSpecialRow(iArr)) continue;
                int setPage = iArr / pageSize;
                int setReg = iArr - setPage * pageSize;  // devSetReg = Register address inside the page (0x10 bytes per page)
                // Converts a zero-based offset into a count. Example with pageSize 0x10: address
                // 0x13 gives page 1 and offset 3, which becomes size 4.
                setReg++;
                if (setReg > SizeOfPage[setPage])
                {
                    SizeOfPage[setPage] = setReg;
                }
            }

            RegDictionary = new Dictionary<int, byte>(arr.Length);
            lock (RegDictionary)
            {
                foreach (var regDefault in RegDefaults)
                {
                    RegDictionary.Add(regDefault.Key, regDefault.Value);
                }
            }
        }
        #endregion
    }
}
