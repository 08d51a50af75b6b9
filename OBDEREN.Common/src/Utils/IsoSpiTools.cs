/*
 * Decodes isoSPI captures stored as raw 32-bit float sample files into typed pulses, then into SPI
 * bytes grouped by chip-select frames, and turns the results into CSV files or bindable table
 * rows. The data passes through five steps in order: ReadSamplesFloat, then
 * ConvertSamplesFloatToSByte (three-level thresholding), then SBytesToPwl (level changes with
 * de-glitching), then PwlToIsoSpi (half-pulse pairing and timing classification), then
 * DecodeIsoSpiPulses (bit and byte assembly); the ReadSamplesFloatTo* methods chain these steps.
 * Every setting is a static field shared by all callers, so a change made through the properties
 * affects each later decode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;


namespace OBDEREN.Common.Utils {
    /// <summary>
    /// Holds only static members; the nested types carry the intermediate data (PwlPoint,
    /// PwlIsoSpiPulse, SpiData) and the display rows (TestData).
    /// </summary>
    public static class IsoSpiTools {
        /// <summary>
        /// Column layout of the rows built by IsoSpiDecodeReport: seven columns matching
        /// TestData.Headers, with MOSI at index 3 and MISO at index 4.
        /// </summary>
        public const int DecodeIsoSpiPulsesCols = 7;
        public const int DecodeIsoSpiPulsesMisoCol = 4;
        public const int DecodeIsoSpiPulsesMosiCol = 3;
        /// <summary>
        /// When true, ReadSamplesFloat combines each consecutive pair of samples into one value,
        /// first minus second; when false the samples are returned as read.
        /// </summary>
        private static bool _singleEnded = false;
        /// <summary>
        /// Negates the combined values; it is applied only on the paired-sample path, not to
        /// samples returned directly.
        /// </summary>
        private static bool _inverted = false;
        /// <summary>
        /// Byte order of each 4-byte float in the sample file; false makes ReadSamplesFloat reverse
        /// each group before converting it.
        /// </summary>
        private static bool _littleEndian = true;
        /// <summary>
        /// Number of header bytes skipped at the start of the sample file before the first float.
        /// </summary>
        private static int _skipLeadingBytes = 8;
        #region default configurations
        /// <summary>
        /// Seconds per sample; SBytesToPwl multiplies the sample index by this, so every later
        /// timing is in seconds.
        /// </summary>
        private static float _sampleTime = 1e-9F;

        /// <summary>
        /// Half-pulse width windows in seconds; GetPulseType assumes short min &lt;= short max
        /// &lt;= long min &lt;= long max. With the defaults the derived limits are 0, 20, 40, 60,
        /// 90, 120 and 180 ns.
        /// </summary>
        private static float _longHalfPulseLengthMin = 120e-9F;
        private static float _longHalfPulseLengthMax = 180e-9F;
        private static float _shortHalfPulseLengthMin = 40e-9F;
        private static float _shortHalfPulseLengthMax = 60e-9F;
        /// <summary>
        /// A level change closer than this to the previous change replaces that change in
        /// SBytesToPwl.
        /// </summary>
        private static float _glitchtime = 30e-9F;
        /// <summary>
        /// Largest delay from the start of a clock pulse to the start of the next pulse for the
        /// latter to count as a return pulse; CSLowReturnDelayMax is the same limit after a CS
        /// pulse.
        /// </summary>
        private static float _returnDelayMax = 625e-9F;
        private static float _csLowReturnDelayMax = 345e-9F;
        /// <summary>
        /// When false, any return pulse that is not ClkNotMosi gets a failure message; when true,
        /// only CS-type return pulses are flagged.
        /// </summary>
        private static bool _allowPosReturnPulse = false;
        /// <summary>
        /// Analog threshold in sample units; its absolute value is used, so a negative setting
        /// behaves like its magnitude.
        /// </summary>
        private static float _threshold = 0.3F;
        #endregion
        #region print format
        /// <summary>
        /// Chooses how PwlIsoSpiPulse.AsObjects renders Kind: Normal as the IsoSpiPulse name, Alt
        /// as the IsoSpiPulseAlt name with the same number, Numbers as the raw signed value.
        /// </summary>
        public enum isoPulsePrintFormat : byte {
            Normal = 0,
            Alt = 1,   // mosi:{-3,-1,1,3} LongNeg=-3,ShortNeg=-1,ShortPos=1,LongPos=3,
            Numbers = 2
        }
        /// <summary>
        /// Sets the static format shared by every PwlIsoSpiPulse, so it changes all later ToString
        /// and report output.
        /// </summary>
        public static void SetDefaultIsoPulseFormat(isoPulsePrintFormat format) {
            PwlIsoSpiPulse.FormatType = format;
        }
        #endregion
        #region configure
        public static float SampleTime { get { return _sampleTime; } set { _sampleTime = value; } }
        public static float LongHalfPulseLengthMax { get { return _longHalfPulseLengthMax; } set { _longHalfPulseLengthMax = value; } }
        public static float LongHalfPulseLengthMin { get { return _longHalfPulseLengthMin; } set { _longHalfPulseLengthMin = value; } }
        public static float ShortHalfPulseLengthMax { get { return _shortHalfPulseLengthMax; } set { _shortHalfPulseLengthMax = value; } }
        public static float ShortHalfPulseLengthMin { get { return _shortHalfPulseLengthMin; } set { _shortHalfPulseLengthMin = value; } }
        public static float Glitchtime { get { return _glitchtime; } set { _glitchtime = value; } }
        public static float Threshold { get { return _threshold; } set { _threshold = value; } }
        public static bool Inverted { get { return _inverted; } set { _inverted = value; } }
        public static float CSLowReturnDelayMax { get { return _csLowReturnDelayMax; } set { _csLowReturnDelayMax = value; } }
        public static bool LittleEndian { get { return _littleEndian; } set { _littleEndian = value; } }
        public static float ReturnDelayMax { get { return _returnDelayMax; } set { _returnDelayMax = value; } }
        public static bool SingleEnded { get { return _singleEnded; } set { _singleEnded = value; } }
        public static int SkipLeadingBytes { get { return _skipLeadingBytes; } set { _skipLeadingBytes = value; } }
        public static bool AllowPosReturnPulse { get { return _allowPosReturnPulse; } set { _allowPosReturnPulse = value; } }
        /// <summary>
        /// Sets the four file-layout settings in one call; the timing settings are left unchanged.
        /// </summary>
        public static void SetDefaultBinaryFormat(bool singleEnded, bool inverted, bool littleEndian, int skipLeadingBytes) {
            _skipLeadingBytes = skipLeadingBytes;
            _littleEndian = littleEndian;
            _singleEnded = singleEnded;
            _inverted = inverted;
        }
        /// <summary>
        /// Settings are stored in seconds and multiplied by 1e9 here, so the report shows
        /// nanoseconds with one decimal; a 120e-9 setting prints as 120.0.
        /// </summary>
        public static string ReportCfgTiming() {
            return String.Format("{0}" +
                                 "Halfpulse timings in ns:{0}" +
                                 "Long:{1:F1}..{2:F1}{0}" +
                                 "Short:{3:F1}..{4:F1}{0}" +
                                 "Other Timings in ns:{0}" +
                                 "CS to return pulse:{5:F1}{0}" +
                                 "CLK to return pulse:{6:F1}{0}" +
                                 "De-glitch time:{7:F1}", Environment.NewLine,
                                                                             _longHalfPulseLengthMin * 1e9, _longHalfPulseLengthMax * 1e9,
                                                                             _shortHalfPulseLengthMin * 1e9, _shortHalfPulseLengthMax * 1e9,
                                                                             _csLowReturnDelayMax * 1e9, _returnDelayMax * 1e9, (_glitchtime) * 1e9);
        }

        public static string ReportCfgBinaryFormat() {
            return String.Format("{0}Binary format configuration:" +
                                    "{0}{1}" +
                                    "{0}{2}" +
                                    "{0}{3}" +
                                    "{0}Skip leading bytes:{4}", Environment.NewLine,
                                            _singleEnded ? "single ended" : "differential",
                                            _inverted ? "inverted" : "non inverted",
                                            _littleEndian ? "little endian" : "big endian",
                                            _skipLeadingBytes);
        }
        #endregion
        #region samples

        /// <summary>
        /// Returns an empty array when the file does not exist. The stream is opened with
        /// read-write sharing so that a file another process still holds open can be read, and
        /// disposing the BinaryReader also closes the stream.
        /// </summary>
        public static float[] ReadSamplesFloat(string path) {
            if (!System.IO.File.Exists(path)) {
                return new float[0];
            }
            System.IO.FileStream fstr = System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            System.IO.BinaryReader br = new System.IO.BinaryReader(fstr);
            // Sample count is the file length minus the header, divided by 4; for example, 8
            // header bytes plus 4000 data bytes give 1000 samples.
            long len = fstr.Length - _skipLeadingBytes;
            long end_pos = fstr.Length;
            float[] floats;
            int j = 0;
            int rl;
            float[] res;

            using (br) {
                // The stream is at position 0 right after opening, so a seek relative to Current
                // skips exactly the header.
                fstr.Seek(_skipLeadingBytes, System.IO.SeekOrigin.Current);
                if (_littleEndian) {
                    floats = new float[len / (sizeof(float) / sizeof(byte))];
                    while (fstr.Position != end_pos) {
                        floats[j++] = br.ReadSingle(); //Get past four bytes and convert them to a single float
                    }
                } else {
                    floats = new float[len / (sizeof(float) / sizeof(byte))];
                    while (fstr.Position != end_pos) {
                        // Reversing each 4-byte group puts big-endian data into the order that
                        // BitConverter reads on a little-endian machine.
                        var swap = br.ReadBytes(4);
                        Array.Reverse(swap);
                        floats[j++] = BitConverter.ToSingle(swap, 0);
                    }
                }
            }
            // Throws when the read loop stopped before it filled the array.
            if (j != floats.Length) {
                throw new Exception("Failed to read all samples");
            }
            if (!_singleEnded) {
                return floats;
            }
            else {
                // Each pair becomes one value, so the output has half as many samples, and an odd
                // trailing sample is dropped: 1001 reads give 500 values.
                rl = j / 2;
                res = new float[rl];
                j = 0;
                for (int i = 0; i < rl; i++) {
                    var p = floats[j++];
                    var n = floats[j++];
                    res[i] = p - n;
                }
                if (!_inverted) {
                    return res;
                }
                else {
                    for (int i = 0; i < rl; i++) {
                        res[i] = -res[i];
                    }
                    return res;
                }
            }
        }
        /// <summary>
        /// Maps each analog sample to -1, 0 or 1. With a threshold of 0.3, a value of 0.5 gives 1,
        /// -0.3 gives -1 (the bound is inclusive) and 0.29 gives 0.
        /// </summary>
        public static sbyte[] ConvertSamplesFloatToSByte(IEnumerable<float> samples) {
            float thp = Math.Abs(_threshold);
            float thn = -thp;

            return samples.Select<float, sbyte>(s => {
                if (s <= thn) { return -1; }
                if (s >= thp) { return 1; }
                return 0;
            }).ToArray();
        }
        public static sbyte[] ReadSamplesFloatToSByte(string path) {
            return ConvertSamplesFloatToSByte(ReadSamplesFloat(path));
        }
        /// <summary>
        /// Compresses the three-level stream into level-change points, each stamped with its sample
        /// index times SampleTime. The start level of 2 never occurs in the input, so the first
        /// sample always yields a point at time 0.
        /// </summary>
        public static PwlPoint[] SBytesToPwl(IEnumerable<sbyte> bytes) {
            List<PwlPoint> pwl = new List<PwlPoint>();
            PwlPoint fp = new PwlPoint() { Time3 = 0, Level = 2 };
            PwlPoint prev = new PwlPoint();
            int cnt = 0;
            // Index of the last point in the list; it stays -1 until the first point is added, so
            // the first change can never remove anything.
            int removeidx = -1;
            foreach (var b in bytes) {
                if (b != fp.Level) {
                    fp.Time3 = cnt * _sampleTime;
                    fp.Level = b;
                    // De-glitch step: a change that follows the previous change by less than
                    // Glitchtime removes the previous point, and the new point takes its place.
                    // With 1 ns samples and a 30 ns glitch time, levels 0 at 0 ns, 1 at 100 ns and
                    // 0 at 110 ns become 0 at 0 ns and 0 at 110 ns. prev still moves to the new
                    // point, so the next comparison measures from it.
                    if (removeidx >= 0 && fp.Time3 - prev.Time3 < _glitchtime) {
                        pwl.RemoveAt(removeidx);
                    } else {
                        ++removeidx;
                    }
                    // PwlPoint is a struct, so Add stores a copy and later changes to fp leave the
                    // stored points alone.
                    pwl.Add(fp);
                    prev = fp;
                }
                ++cnt;
            }

            return pwl.ToArray();
        }

        public static PwlPoint[] ReadSamplesFloatToPwl(string path) {
            return SBytesToPwl(ConvertSamplesFloatToSByte(ReadSamplesFloat(path)));
        }

        /// <summary>
        /// Runs the whole chain from file to classified pulses with the current static settings.
        /// </summary>
        public static PwlIsoSpiPulse[] ReadSamplesFloatToIsoSpi(string path) {
            return PwlToIsoSpi(ReadSamplesFloatToPwl(path));
        }


        /// <summary>
        /// Ascending interval bounds in seconds, built by InitTimings; GetPulseType reads them and
        /// works only after InitTimings has run.
        /// </summary>
        private static float[] _timingLimits;
        /// <summary>
        /// Classifies one half-pulse width by finding the interval from limit_lo to limit_hi that
        /// contains it. The kinds set here are positive placeholders, ClkMosi for short and
        /// CSRising for long; PwlToIsoSpi later sets the sign from the pulse polarity.
        /// </summary>
        private static PwlIsoSpiPulse GetPulseType(float t) {
            PwlIsoSpiPulse pl = new PwlIsoSpiPulse() { Kind = IsoSpiPulse.Undefined };
            // A negative width is returned as Undefined, with a message that does not get the
            // limits appended.
            if (t < _timingLimits[0]) {
                pl.FailureMessage = "pulse width less than zero;";
                return pl;
            }
            pl.FailureMessage = "";
            int limit_lo = 0;
            int limit_hi = 1;
            // A width at or above the last bound matches no interval, so the loop ends with
            // limit_hi equal to the array length, 7, which is the too-long case.
            while (limit_hi < _timingLimits.Length) {
                if (t >= _timingLimits[limit_lo] && t < _timingLimits[limit_hi]) {
                    break;
                }
                ++limit_lo; ++limit_hi;
            }
            // With the default limits, 50 ns lands in 40..60 (case 3, a clean short pulse), 100 ns
            // lands in 90..120 (case 5, a long pulse with a too-short message) and 15 ns gives
            // case 1, which stays Undefined. A width just outside a window still gets a kind; the
            // midpoint bound decides between short and long.
            switch (limit_hi) {
                case 1:
                    pl.FailureMessage = "pulse width too short";
                    break;
                case 2:
                    pl.FailureMessage = "short pulse less than min width";
                    pl.Kind = IsoSpiPulse.ClkMosi;
                    break;
                case 3:
                    pl.Kind = IsoSpiPulse.ClkMosi;
                    break;
                case 4:
                    pl.FailureMessage = "short pulse longer than max width";
                    pl.Kind = IsoSpiPulse.ClkMosi;
                    break;
                case 5:
                    pl.FailureMessage = "long pulse less than min width";
                    pl.Kind = IsoSpiPulse.CSRising;
                    break;
                case 6:
                    pl.Kind = IsoSpiPulse.CSRising;
                    break;
                case 7:
                    pl.FailureMessage = "long pulse longer than max width";
                    pl.Kind = IsoSpiPulse.CSRising;
                    break;
            }
            // Appends the measured width and the four configured limits, in nanoseconds, to any
            // message.
            if (pl.HasFailureMessage()) {
                pl.FailureMessage = String.Format("{0} ({1:F1}, limits:{2:F1},{3:F1},{4:F1},{5:F1} ns);", pl.FailureMessage, t * 1e9,
                                                                                                            _shortHalfPulseLengthMin * 1e9, _shortHalfPulseLengthMax * 1e9,
                                                                                                            _longHalfPulseLengthMin * 1e9, _longHalfPulseLengthMax * 1e9);
            }

            return pl;
        }
        /// <summary>
        /// The bounds, in order: zero, half the short minimum, short min, short max, the midpoint
        /// between short max and long min, long min, and long max.
        /// </summary>
        private static void InitTimings() {
            _timingLimits = new float[]{0,
                                        _shortHalfPulseLengthMin*.5F,
                                        _shortHalfPulseLengthMin,
                                        _shortHalfPulseLengthMax,
                                         _shortHalfPulseLengthMax + (_longHalfPulseLengthMin - _shortHalfPulseLengthMax) * .5F,
                                        _longHalfPulseLengthMin,
                                        _longHalfPulseLengthMax};
        }
        /// <summary>
        /// State machine over level-change points that turns each sequence of a nonzero level, the
        /// opposite level, then zero into one pulse. firstPulse waits for the start, firstHalfpulse
        /// waits for the flip, and the third state waits for the return to zero. Each state has a
        /// deadline equal to the last transition plus the long maximum, and a point past the
        /// deadline resets the state.
        /// </summary>
        public static PwlIsoSpiPulse[] PwlToIsoSpi(IEnumerable<PwlPoint> pwl) {
            PwlIsoSpiPulse lastPulse = new PwlIsoSpiPulse() { Kind = IsoSpiPulse.Undefined };
            bool firstPulse = true;
            bool firstHalfpulse = true;
            PwlPoint pp = new PwlPoint();
            PwlPoint frqr = new PwlPoint();
            float current_halfperiod = 0;
            float maxhalfperiod = _longHalfPulseLengthMax;
            List<PwlIsoSpiPulse> pulses = new List<PwlIsoSpiPulse>();
            // Rebuilds the limits so that settings changed since the last call take effect.
            InitTimings();

            foreach (var p in pwl) {
                // The body usually ends in break, which moves on to the next point. It repeats for
                // the same point only after a timeout reset with a nonzero level, so that point
                // can start a new pulse.
                do {
                    // Records the start point and expects the opposite level next; with the
                    // defaults, a +1 at 1000 ns sets frqr to -1 and the deadline to 1180 ns.
                    if (firstPulse) {
                        if (p.Level != 0) {
                            firstPulse = false;
                            pp = p;
                            frqr = p;
                            frqr.Level = (sbyte)-frqr.Level;
                            current_halfperiod = p.Time3 + maxhalfperiod;
                            break;
                        }
                    } else if (firstHalfpulse) {
                        // Zero points and repeats of the start level that arrive before the
                        // deadline are skipped here and do not end the pulse.
                        if (p.Level != 0 && p.Level == frqr.Level) {
                            firstHalfpulse = false;
                            frqr.Time3 = p.Time3;
                            current_halfperiod = p.Time3 + maxhalfperiod;
                            break;
                        }
                    } else if (p.Level == 0) {
                        firstPulse = true;
                        firstHalfpulse = true;
                        float halfW1 = frqr.Time3 - pp.Time3;
                        float halfW2 = p.Time3 - frqr.Time3;
                        var result1 = GetPulseType(halfW1);
                        result1.Time2 = pp.Time3;
                        // An unclassifiable half is reported as an Undefined pulse at the start
                        // time and does not update lastPulse.
                        if (result1.IsUndef()) {
                            pulses.Add(result1);
                            break;
                        }
                        var result2 = GetPulseType(halfW2);
                        result2.Time2 = pp.Time3;
                        if (result2.IsUndef()) {
                            pulses.Add(result2);
                            break;
                        }
                        // Polarity comes from the start level: +1 gives ClkMosi or CSRising, and
                        // any other level gives ClkNotMosi or CSFalling.
                        result1.MakePosNeg(pp.Level);
                        result2.MakePosNeg(pp.Level);
                        // A pulse is a return pulse when it starts within ReturnDelayMax of the
                        // last accepted clock pulse, or within CSLowReturnDelayMax of the last
                        // accepted CS pulse. lastPulse starts as Undefined, so the first pulse
                        // never qualifies.
                        result1.IsReturnPulse = (lastPulse.IsClkPulse() && result1.Time2 - lastPulse.Time2 <= _returnDelayMax) ||
                                                (lastPulse.IsCsPulse() && result1.Time2 - lastPulse.Time2 <= _csLowReturnDelayMax);
                        // These checks only append messages; the pulse keeps its kind and its
                        // return flag.
                        if (!_allowPosReturnPulse && result1.IsReturnPulse && result1.Kind != IsoSpiPulse.ClkNotMosi) {
                            result1.FailureMessage = result1.FailureMessage + "return pulse can only be negative;";
                        }
                        if (_allowPosReturnPulse && result1.IsReturnPulse && result1.IsCsPulse()) {
                            result1.FailureMessage = result1.FailureMessage + "return pulse can only be a short pulse, not the long CS pulse;";
                        }
                        if (result2.HasFailureMessage()) {
                            result1.FailureMessage = result1.FailureMessage + result2.FailureMessage;
                        }
                        // Both halves share one polarity, so equal kinds mean both halves were
                        // short or both were long. Only such pulses become lastPulse; a short half
                        // paired with a long half becomes Undefined.
                        if (result1.Kind == result2.Kind) {
                            lastPulse = result1;

                        } else {
                            result1.Kind = IsoSpiPulse.Undefined;
                            result1.FailureMessage = result1.FailureMessage + "1st and 2nd half pulse width don't match;";
                        }
                        pulses.Add(result1);
                        break;
                    }
                    // A point that does not end the pulse and arrives before the deadline is
                    // ignored.
                    if (p.Time3 < current_halfperiod) {
                        break;
                    }
                    // Deadline passed: the state starts over, and a nonzero point runs through the
                    // do-while again.
                    firstPulse = true;
                    firstHalfpulse = true;
                } while (p.Level != 0);
            }
            return pulses.ToArray();
        }

        /// <summary>
        /// Values line up with the bit count of a decoded entry: 8 for a full byte and 0 for none.
        /// </summary>
        public enum FrameEnum : uint {
            Valid = 8,
            Empty = 0,
            Error = 1
        }
        public enum FrameEnumAlt : uint {
            OK = 8,
            Empty2 = 0,
            Error2 = 1
        }
        /// <summary>
        /// Assembles bytes from classified pulses. A CSFalling pulse opens a frame, and inside it
        /// each clock pulse that is not a return pulse shifts one MOSI bit (1 for ClkMosi, 0 for
        /// ClkNotMosi) and one MISO bit into the current byte, most significant bit first. Every
        /// eighth bit closes a byte entry, and CSRising closes the last entry and emits the frame
        /// as one SpiData. Clock pulses outside a frame and Undefined pulses are skipped.
        /// </summary>
        public static SpiData[] DecodeIsoSpiPulses(IEnumerable<PwlIsoSpiPulse> isoSpiPulses) {
            List<SpiData> packets = new List<SpiData>();
            List<FrameEnum> valid = new List<FrameEnum>();
            List<float> starttime = new List<float>();
            List<byte> mosi = new List<byte>();
            List<byte> miso = new List<byte>();
            List<float> length = new List<float>();
            byte mt = 0;
            byte ms = 0;
            uint bitcount = 0;
            bool newPacket = true;
            float? bitsbegin = null;
            PwlIsoSpiPulse clk = new PwlIsoSpiPulse() { Time2 = 0, Kind = IsoSpiPulse.Undefined };
            // MISO bit for the next data pulse: 1 by default, cleared by a return pulse and
            // restored after each shifted bit.
            byte validbit = 1;
            foreach (PwlIsoSpiPulse pulse in isoSpiPulses) {
                switch (pulse.Kind) {
                    case IsoSpiPulse.CSFalling:
                        newPacket = false;
                        validbit = 1;
                        clk = pulse;
                        continue;
                    case IsoSpiPulse.CSRising:
                        newPacket = true;
                        validbit = 1;
                        // When no bit has started the current entry, its start falls back to the
                        // last CSFalling or clock pulse, or to this pulse's own time when there is
                        // none (Kind 0 is Undefined).
                        if (bitsbegin == null) {
                            bitsbegin = clk.Kind == 0 ? pulse.Time2 : clk.Time2; // handle missing CS down
                        }
                        clk.Kind = IsoSpiPulse.Undefined;
                        clk.Time2 = pulse.Time2;
                        break;
                    case IsoSpiPulse.ClkNotMosi:
                    case IsoSpiPulse.ClkMosi:
                        if (!newPacket) {
                            // colect bits into packet
                            if (pulse.IsReturnPulse) {
                                validbit = 0;
                            } else {
                                // Clock pulses in the order Mosi, Not, Mosi, Not, Not, Mosi, Not,
                                // Mosi give mt = 0xA5 after eight shifts.
                                mt = (byte)((mt << 1) | (pulse.Kind == IsoSpiPulse.ClkMosi ? 1 : 0));
                                ms = (byte)((ms << 1) | validbit);
                                validbit = 1;
                                bitcount++;
                            }
                            if (bitcount == 1) {
                                bitsbegin = pulse.Time2;
                            }

                            // A full byte leaves the switch so it can be stored, while the frame
                            // stays open.
                            if (bitcount == 8) {
                                break;
                            }
                        }
                        clk = pulse;
                        continue;
                    default:
                        continue;
                }

                // Reached only after CSRising or an eighth bit. The bit count becomes the entry
                // status, and Error is passed to NumericExtensions.ToEnumVal as the fallback
                // value.
                FrameEnum valret = (FrameEnum)NumericExtensions.ToEnumVal(typeof(FrameEnum), bitcount, FrameEnum.Error);
                // A zero-bit entry is kept only when the frame has no entries yet, so every
                // emitted SpiData holds at least one entry; an empty CS frame yields a single
                // Empty entry.
                if (bitcount > 0 || !(valid.Any())) { //ignore if bits count == 0 and packet is not empty
                    valid.Add(valret);
                    starttime.Add(bitsbegin.Value);
                    mosi.Add(mt);
                    miso.Add(ms);
                    // Length runs from the first bit to the pulse that closed the entry.
                    length.Add(pulse.Time2 - bitsbegin.Value);
                }
                bitsbegin = null;
                bitcount = 0;
                mt = 0;
                ms = 0;
                if (newPacket) {
                    packets.Add(new SpiData() {
                        Valid = valid.ToArray(),
                        Start = starttime.ToArray(),
                        Miso = miso.ToArray(),
                        Mosi = mosi.ToArray(),
                        Length = length.ToArray()
                    });
                    valid.Clear(); starttime.Clear(); mosi.Clear(); miso.Clear(); length.Clear();
                }
            }
            // At the end, a pending entry is emitted only while a partial byte is in progress
            // (bitsbegin set), marked Error and measured to the last clock pulse. Full bytes of a
            // frame with no closing CSRising and no partial byte are not emitted.
            if (!valid.Any() && bitcount == 0 || bitsbegin == null) {
                return packets.ToArray();
            }
            valid.Add(FrameEnum.Error);
            starttime.Add(bitsbegin.Value);
            miso.Add(ms);
            mosi.Add(mt);
            length.Add(clk.Time2 - bitsbegin.Value);
            packets.Add(new SpiData() {
                Valid = valid.ToArray(),
                Start = starttime.ToArray(),
                Miso = miso.ToArray(),
                Mosi = mosi.ToArray(),
                Length = length.ToArray()
            });
            return packets.ToArray();
        }
        public static SpiData[] ReadSamplesFloatToSpiData(string path) {
            return DecodeIsoSpiPulses(ReadSamplesFloatToIsoSpi(path));
        }
        

        #endregion
        #region CSV
        /// <summary>
        /// Writes a table to a text file, overwriting any existing file. The first row is the
        /// header formatted with hdrForm, and each later row is formatted with form, its values
        /// filling the numbered placeholders. An empty table creates no file.
        /// </summary>
        public static void ReportToCSVFile(IEnumerable<Object[]> table, string path, string hdrForm, string form) {
            var rows = table.GetEnumerator();
            if (!rows.MoveNext())
                return;
            var headers = rows.Current;
            if (hdrForm.IsNullOrEmpty() || form.IsNullOrEmpty()) {
                // The default format has one placeholder per header column, so three columns give
                // {0},{1},{2}. Only a null format is replaced, because ?? keeps an empty string.
                string def_form = Enumerable.Range(0, headers.Length).
                                        Select((current, i) => ((i == 0 ? "" : ",")) + "{" + current + "}").
                            Aggregate((current, next) => current + next);
                hdrForm = hdrForm ?? def_form;
                form = form ?? def_form;
            }
            var f = System.IO.File.CreateText(path);
            f.WriteLine(hdrForm, headers);

            while (rows.MoveNext()) {
                f.WriteLine(form, rows.Current);
            }
            f.Close();
            return;
        }
        /// <summary>
        /// In hex mode, columns 3 and 4 (MOSI and MISO) are printed in hexadecimal; that format has
        /// six placeholders, so the seventh column is not written. Otherwise every column is
        /// written with the default format.
        /// </summary>
        public static void IsoSpiReportToCSVFile(IEnumerable<Object[]> table, string path, bool hex) {
            string form = null;
            if (hex) {
                form = "{0},{1},{2},{3:X},{4:X},{5}";
            }
            ReportToCSVFile(table, path, null, form);
        }
        /// <summary>
        /// Builds report rows that interleave decoded bytes with the pulses that produced them. The
        /// pulse sequence is enumerated twice, once to decode and once to list, so it must yield
        /// the same items both times.
        /// </summary>
        public static IEnumerable<Object[]> IsoSpiDecodeReport(IEnumerable<PwlIsoSpiPulse> isoSpiPulses) {
            List<Object[]> report = new List<Object[]>();
            SpiData[] spidata = DecodeIsoSpiPulses(isoSpiPulses);
            IEnumerator<PwlIsoSpiPulse> pls = isoSpiPulses.GetEnumerator();
            Object[] headers = TestData.Headers;
            report.Add(headers);
            var emptyMatch = new string[] { string.Empty, string.Empty };
            int time = 0;
            int pkt = 0;
            foreach (var spi in spidata) {
                var val = spi.Valid.GetEnumerator();
                var miso = spi.Miso.GetEnumerator();
                var mosi = spi.Mosi.GetEnumerator();
                var start = spi.Start.GetEnumerator();
                var length = spi.Length.GetEnumerator();
                string spiStr = spi.ToString();
                // Decoded packets never have an empty Start array, so First has a value; seconds
                // are converted to milliseconds for the note.
                var pktStart = spi.Start.First() * 1e3;
                var spiNote = String.Format("{0:F2}ms:{1} ({2})", pktStart, spiStr, pkt);

                while (val.MoveNext() && miso.MoveNext() && mosi.MoveNext() && start.MoveNext() && length.MoveNext()) {
                    var valid = (FrameEnum)val.Current;

                    byte vmiso = (byte)miso.Current;
                    byte vmosi = (byte)mosi.Current;
                    float statime = (float)start.Current;
                    float spilength = (float)length.Current;
                    float endtime = statime + spilength;
                    // Byte row: start time, empty pulse and source columns, MOSI, MISO, the entry
                    // status in NOTE, and the packet note in Key.
                    headers = new object[] { statime, String.Empty, String.Empty, vmosi, vmiso, valid, spiNote };
                    report.Add(headers);
                    
                    // Pulses come from one shared enumerator, so each pulse is listed once. Pulses
                    // go under the current byte up to and including the first one that starts at
                    // or after the byte's end time.
                    while (pls.MoveNext()) {
                        PwlIsoSpiPulse pl = pls.Current;
                        var v = pl.AsObjects;
                        // AsObjects yields time, kind, M/S and the failure message; two blanks are
                        // inserted after the first three so the message lands in NOTE and the
                        // packet note in Key.
                        headers = v.Take(3).Concat(emptyMatch).Concat(v.Skip(3)).Concat(new object[] { spiNote }).ToArray();
                        report.Add(headers);
                        if (pl.Time2 >= endtime) {
                            break;
                        }
                    }
                    ++time;
                }
                ++pkt;
            }
            // Pulses after the last packet get a Key made of the packet and entry counters, both
            // advanced on every row.
            while (pls.MoveNext()) {
                var v = pls.Current.AsObjects;
                headers = v.Take(3).Concat(emptyMatch).Concat(v.Skip(3)).Concat(new Object[] { String.Format("{0}.{1}", pkt, time) }).ToArray();
                report.Add(headers);
                ++time; ++pkt;
            }

            return report;
        }
        #endregion
        #region UI
        /// <summary>
        /// One display row; SetVal fills its properties by column index, in the order of Headers.
        /// </summary>
        public class TestData : INotifyPropertyChanged {
            public static Object[] Headers = new Object[] { "t[s]", "PULSE", "M/S", "MOSI", "MISO", "NOTE", "Key"};
            public String Time { get; set; }
            public String Pulse { get; set; }
            public String Src { get; set; }
            public String Mosi { get; set; }
            public String Miso { get; set; }
            public String Note { get; set; }
            public String Key { get; set; }
            /// <summary>
            /// An index outside 0..6 is ignored.
            /// </summary>
            public void SetVal(int i, String val) {
                switch (i) {
                    case 0:
                        this.Time = val;
                        break;
                    case 1:
                        this.Pulse = val;
                        break;
                    case 2:
                        this.Src = val;
                        break;
                    case 3:
                        this.Mosi = val;
                        break;
                    case 4:
                        this.Miso = val;
                        break;
                    case 5:
                        this.Note = val;
                        break;
                    case 6:
                        this.Key = val;
                        break;
                    default:
                        break;
                }
            }
            #region INotifyPropertyChanged Members

            public event PropertyChangedEventHandler PropertyChanged;
            #endregion
        }
        /// <summary>
        /// Converts report rows into display rows, formatting each cell with the format string at
        /// the same column index, so formatStrings needs at least as many entries as the widest
        /// row. With hasHeader the first row is skipped, and an empty input then returns null
        /// instead of an empty list. Null rows are skipped, and empty strings stay empty without
        /// formatting.
        /// </summary>
        public static BindingList<TestData> CreateTableSource(IEnumerable<Object[]> data, bool hasHeader, String[] formatStrings) {
            var source = new BindingList<TestData>();
            var datts = data.GetEnumerator();
            if (hasHeader && !datts.MoveNext()) {
                return null;
            }
            while (datts.MoveNext()) {
                var dt = datts.Current;
                if (dt == null) {
                    continue;
                }
                int j = 0;
                var fdata = new string[dt.Length];
                foreach (var d in dt) {
                    fdata[j] = d is string && String.IsNullOrEmpty((string)d) ? String.Empty : String.Format(formatStrings[j], d);
                    j++;
                }

                var test = new TestData();
                j = 0;
                foreach (var d in fdata) {
                    test.SetVal(j++, d);
                }
                source.Add(test);
            }
            return source;
        }
        #endregion

        #region enums

        /// <summary>
        /// Same numbers as IsoSpiPulse, named by polarity and width; the Alt print format casts
        /// Kind to this type.
        /// </summary>
        public enum IsoSpiPulseAlt : sbyte {
            LongPos = 3,
            ShortPos = 1,
            LongNeg = -3,
            ShortNeg = -1,
            Undefined = 0
        }
        /// <summary>
        /// The sign gives polarity and the magnitude gives width: 3 for the long CS pulse, 1 for a
        /// short clock pulse.
        /// </summary>
        public enum IsoSpiPulse : sbyte {
            CSFalling = -3,
            CSRising = 3,
            ClkMosi = 1,
            ClkNotMosi = -1,
            Undefined = 0
        }
        #endregion

        /// <summary>
        /// Time3 is in seconds; Level is -1, 0 or 1 from the thresholded samples, except for the
        /// starting value 2 inside SBytesToPwl.
        /// </summary>
        public struct PwlPoint {
            public float Time3;
            public sbyte Level;
            public override string ToString() {
                return String.Format("{0},{1}", Time3, Level);
            }
        }
        /// <summary>
        /// Time2 is the start time of the pulse in seconds; IsReturnPulse makes the source column
        /// print S instead of M.
        /// </summary>
        public struct PwlIsoSpiPulse {
            public bool IsReturnPulse;
            public String FailureMessage;
            public float Time2;
            public IsoSpiPulse Kind;
            /// <summary>
            /// Static, so one setting controls the output of every instance.
            /// </summary>
            public static isoPulsePrintFormat FormatType = isoPulsePrintFormat.Alt; 
            public override string ToString() {
                return String.Format("{0},{1},{2},{3}", AsObjects);
            }
            public Object[] AsObjects {
                get {
                    switch (FormatType) {
                        case isoPulsePrintFormat.Normal:
                            return new Object[] { Time2, Kind, IsReturnPulse ? "S" : "M", FailureMessage ?? String.Empty };
                        case isoPulsePrintFormat.Alt:
                            return new Object[] { Time2, (IsoSpiPulseAlt)Kind, IsReturnPulse ? "S" : "M", FailureMessage ?? String.Empty };
                        default:
                            return new Object[] { Time2, (sbyte)Kind, IsReturnPulse ? "S" : "M", FailureMessage ?? String.Empty };
                    }
                }
            }
            public bool IsCsPulse() {
                return Kind == IsoSpiPulse.CSRising || Kind == IsoSpiPulse.CSFalling;
            }
            public bool IsClkPulse() {
                return Kind == IsoSpiPulse.ClkMosi || Kind == IsoSpiPulse.ClkNotMosi;
            }
            public bool IsUndef() {
                return Kind == IsoSpiPulse.Undefined;
            }
            public bool HasFailureMessage() {
                return !String.IsNullOrWhiteSpace(FailureMessage);
            }
            /// <summary>
            /// b == 1 selects the positive kind and any other value the negative one; Undefined is
            /// left as it is.
            /// </summary>
            public void MakePosNeg(sbyte b) {
                if (IsUndef()) {
                    return;
                }
                if (IsClkPulse()) {
                    Kind = b == 1 ? IsoSpiPulse.ClkMosi : IsoSpiPulse.ClkNotMosi;
                } else {
                    Kind = b == 1 ? IsoSpiPulse.CSRising : IsoSpiPulse.CSFalling;
                }
            }
        }
        /// <summary>
        /// Parallel arrays with one element per decoded entry of a CS frame.
        /// </summary>
        public struct SpiData {
            public FrameEnum[] Valid;
            public byte[] Mosi;
            public byte[] Miso;
            public float[] Start;
            public float[] Length;
            /// <summary>
            /// Renders the MOSI bytes and then the MISO bytes as 0x-prefixed strings, each preceded
            /// by a space and M: or S:.
            /// </summary>
            public override string ToString() {
                var strmiso = "0x" + Miso.ByteArrayToHex();
                var strmosi = "0x" + Mosi.ByteArrayToHex();
                char pad = ' ';
                return String.Format("{2}M:{0}{2}S:{1}", strmosi, strmiso, pad);
            }

        }
    }
}
