/*
 * Wraps a VISA message-based session as a measurement instrument: it opens a USB, GPIB, serial or
 * TCP/IP session chosen from the resource name, sends SCPI-style command strings and parses the
 * replies into numbers or strings. Replies come through Query, which writes, flushes and reads raw
 * strings; QueryValues then splits and parses them, and the single-value helpers keep the first
 * element. Read and ReadDefault can apply a linear gain and offset, and publish results through
 * one MessagePublisher. That publisher also carries error and debug messages and the background
 * worker that stops ReadAllLines.
 */
namespace OBDEREN.Instruments {
    using Keysight.Visa;

    using Ivi.Visa;

    using OBDEREN.Observables.Background;
    using OBDEREN.Observables.Messaging;

    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using static System.Math;


    /// <summary>
    /// Every instance owns its own publisher, created in both constructors, and every message and
    /// published reading goes through it.
    /// </summary>
    public class ComVisa : MessageBasedSession, IInstruments {
        /// <summary>
        /// Stored and returned by EnableAutoRead; nothing in this class reads it otherwise.
        /// </summary>
        private bool enableAutoRead;
        /// <summary>
        /// When true, ReadDefault applies the stored gain and offset. ReadDefaultCfg sets it and
        /// ReadDefaultInit clears it.
        /// </summary>
        private bool hasGainOffset;
        private readonly MessagePublisher _mp;

        /// <summary>
        /// Always uses GPIB board 0, so address 22 opens "GPIB0::22::INSTR".
        /// </summary>
        public ComVisa(int GPIBAddr) : this($"GPIB0::{GPIBAddr}::INSTR") { }

        /// <summary>
        /// NaN until ReadDefaultCfg runs, but it is only used once hasGainOffset is true.
        /// </summary>
        private double ReadDefaultOffset = double.NaN;
        private double ReadDefaultGain = double.NaN;

        /// <summary>
        /// Used by CreateInstrument, where the caller names the session type directly instead of
        /// having it inferred from the resource name.
        /// </summary>
        private ComVisa(SessionType sessionType, string resourceName) : base(sessionType, resourceName, AccessModes.ExclusiveLock, 1000) {
            _mp = new MessagePublisher { Sender = this };
            SendTerminationCharacterEnabled = false;
        }
        /// <summary>
        /// Chooses the session type from the name's prefix, ignoring case: USB gives USB_INSTR and
        /// ASRL gives a serial session. GPIB gives a GPIB socket or instrument session depending on
        /// the static selector, and any other name gets the same choice between TCP/IP socket and
        /// instrument. The selector is read only here, so changing it later leaves open sessions
        /// unchanged. The session opens with an exclusive lock and a 1000 ms timeout argument.
        /// </summary>
        public ComVisa(string resourceName) : base(resourceName.StartsWith("USB", true, CultureInfo.InvariantCulture) ? SessionType.USB_INSTR :
              resourceName.StartsWith("GPIB", true, CultureInfo.InvariantCulture) ? (SessionInterfaceSocketSelector ? Keysight.Visa.SessionType.GPIB_SOCKET : Keysight.Visa.SessionType.GPIB_INSTR) :
              resourceName.StartsWith("ASRL", true, CultureInfo.InvariantCulture) ? Keysight.Visa.SessionType.ASRL_INSTR : (SessionInterfaceSocketSelector ? SessionType.TCPIP_SOCKET : SessionType.TCPIP_INSTR), resourceName, AccessModes.ExclusiveLock, 1000) {
            _mp = new MessagePublisher { Sender = this };
            SendTerminationCharacterEnabled = false;
        }
        /// <summary>
        /// When true, Query and WriteArgs append the termination character through WriteLine. Write
        /// always sends the text as given.
        /// </summary>
        public bool SendTerminationCharacterEnabled { get; set; }
        /// <summary>
        /// Static and shared by every later construction, including the one exposed through
        /// InstrumentsHelper.
        /// </summary>
        public static bool SessionInterfaceSocketSelector = false;
        public const string VisaVendor = "Keysight";

        public static MessageBasedSession Dummy(string name) {
            var rm = new ResourceManager();
            var x = rm.ImplementationVersion;
            rm.Find("GPIP");
            rm.Find("?*");
            rm.Find(null);
            var ioLibPath = rm.IOLibrariesPath;
            return new GpibSession(name);
        }

        public string GetScpiVersion() { return Query("SYSTem:VERSion?"); }

        public void VisaAsyncReadCallback(IVisaAsyncResult result) {

        }

        public int ReadBufferSize {
            get { return 
                FormattedIO.ReadBufferSize;}
            set { FormattedIO.ReadBufferSize = value; }
        }
        public int WriteBufferSize {
            get { return FormattedIO.WriteBufferSize; }
            set { FormattedIO.WriteBufferSize = value; }
        }

        public string Query(string dataToWrite) { return Query(dataToWrite, 1); }
        /// <summary>
        /// Skips the write for null or empty text, so it can also collect more replies to an
        /// earlier command. It flushes, then makes n raw reads and joins them with no separator
        /// before trimming. A failed read stops the loop, and the error reports the reads left
        /// counting the failed one. For example, with n = 3 and the second read failing, n is
        /// already 1 at the failure, so "2 more lines" is reported and the first reply is still
        /// returned.
        /// </summary>
        public string Query(string dataToWrite, int n) {
            if (!string.IsNullOrEmpty(dataToWrite)) {
                if (SendTerminationCharacterEnabled) {
                    FormattedIO.WriteLine(dataToWrite);
                } else {
                    FormattedIO.Write(dataToWrite);
                }
            }

            FlushWrite();

            var response = new System.Text.StringBuilder();
            try {
                while (n-- > 0)
                    response.Append(RawIO.ReadString());
            } catch {
                PublishMessage(MsgType.Error, "Query: Failed to read {0} more lines!", n + 1);
            }
            return response.ToString().Trim();
        }

        /// <summary>
        /// Sent with Write, so no termination character is appended.
        /// </summary>
        public void ResetInstrument() { Write("*RST"); }
        public string GetNextError() { return Query("SYST:ERR?"); }

        public enum ConfCpl { AC, DC }
        public enum ConfVoltRangeSpecial { MIN, MAX, AUTO, DEF }

        /// <summary>
        /// Formats the range with the invariant culture so the decimal point is always '.', for
        /// example (DC, 0.1) gives "CONF:VOLT:DC 0.1".
        /// </summary>
        public void ConfVolt(ConfCpl cpl, double rng) {
            string query = "CONF:VOLT:" + cpl.ToString() + string.Format(CultureInfo.InvariantCulture, " {0}", rng);
            Write(query);
        }

        /// <summary>
        /// The enum name is sent as the range word, for example (AC, AUTO) gives "CONF:VOLT:AC
        /// AUTO".
        /// </summary>
        public void ConfVolt(ConfCpl cpl, ConfVoltRangeSpecial rngTyp) {
            string query = "CONF:VOLT:" + cpl.ToString() + " " + rngTyp.ToString();
            Write(query);
        }

        /// <summary>
        /// Builds the current command in the same way as ConfVolt, for example (AC, 2.5) gives
        /// "CONF:CURR:AC 2.5".
        /// </summary>
        public void ConfCurrent(ConfCpl cpl, double rng) {
            string query = "CONF:CURR:" + cpl.ToString() + string.Format(CultureInfo.InvariantCulture, " {0}", rng);
            Write(query);
        }

        public void ConfCurrent(ConfCpl cpl, ConfVoltRangeSpecial rngTyp) {
            string query = "CONF:CURR:" + cpl.ToString() + " " + rngTyp.ToString();
            Write(query);
        }

        /// <summary>
        /// Bypasses the formatted layer for the data itself but still flushes it, using the
        /// session's END setting.
        /// </summary>
        public void Write(string data) {
            RawIO.Write(data);
            FlushWrite();
        }

        public void WriteLine(string data) {
            FormattedIO.WriteLine(data);
            FlushWrite();
        }

        public string ReadLine() {
            // Trims trailing whitespace, which removes the line terminator as well.
            return FormattedIO.ReadLine().TrimEnd();
        }

        public double ReadDouble() {
            return FormattedIO.ReadDouble();
        }

        public string ReadAllLinesString() {
            var ls = ReadAllLines();
            // Lines are joined with no separator, and an empty read gives an empty string.
            return ls.Any() ? ls.Aggregate((current, next) => current + next) : "";
        }

        /// <summary>
        /// Reads line after line until the publisher's background worker reports cancellation. A
        /// read exception, such as a timeout, ends the loop quietly and keeps the lines already
        /// read. Only an empty result is reported as an error.
        /// </summary>
        public string[] ReadAllLines() {
            var t = new List<string>();
            try {
                do {
                    string l = ReadLine();
                    t.Add(l);
                } while (!BackgrWorker.IsCancellationPending);
            } catch (Exception) {
            }
            if (t.Count == 0) {
                PublishMessage(MsgType.Error, "ReadAllLines: Nothing to read!");
            }
            return t.ToArray();
        }
        public void DiscardBuffers() { FormattedIO.DiscardBuffers(); }

        public void FlushWrite(bool sendEnd) { FormattedIO.FlushWrite(sendEnd); }
        /// <summary>
        /// Asserts END according to the session's SendEndEnabled property.
        /// </summary>
        public void FlushWrite() { FormattedIO.FlushWrite(SendEndEnabled); }

        /// <summary>
        /// Returns two entries: the termination byte as a decimal number, then "True" or "False"
        /// for whether it is enabled.
        /// </summary>
        public string[] GetTerminationCfg() {
            var t = new List<string>(2)
            {
                TerminationCharacter.ToString(CultureInfo.InvariantCulture),
                TerminationCharacterEnabled.ToString()
            };
            return t.ToArray();
        }
        public void TerminationCfg(byte term, bool termEn) {
            TerminationCharacter = term;
            TerminationCharacterEnabled = termEn;
        }

        public void WriteArgs(string format, params object[] args) {
            // Formatted with the invariant culture so numeric arguments always use '.' as the
            // decimal separator.
            string dataToWrite = string.Format(CultureInfo.InvariantCulture, format, args);
            if (SendTerminationCharacterEnabled) {
                FormattedIO.WriteLine(dataToWrite);
            } else {
                FormattedIO.Write(dataToWrite);
            }
            FlushWrite();
        }

        public void Printf(string format, params object[] args) { FormattedIO.Printf(format, args); }

        /// <summary>
        /// Returns NaN when nothing was received. When several values arrive, only the first is
        /// kept and an error is published.
        /// </summary>
        public double QueryDouble(string dataToWrite) {

            double[] temp = QueryDoubles(dataToWrite);
            if (temp == null) return double.NaN;
            if (temp.Length > 1)
                PublishMessage(MsgType.Error, "QueryDouble: Received more than one element ({0}), will return 1st element only!", temp.Length);
            return temp[0];
        }
        /// <summary>
        /// Returns int.MinValue when nothing was received. Values are parsed as long and then cast
        /// to int.
        /// </summary>
        public int QueryInt(string dataToWrite) {

            int[] temp = QueryInts(dataToWrite);
            if (temp == null) return int.MinValue;
            if (temp.Length > 1)
                PublishMessage(MsgType.Error, "QueryInt: Received more than one element ({0}), will return 1st element only!", temp.Length);
            return temp[0];
        }

        public long QueryLong(string dataToWrite) {

            long[] temp = QueryLongs(dataToWrite);
            if (temp == null) return long.MinValue;
            if (temp.Length > 1)
                PublishMessage(MsgType.Error, "QueryLong: Received more than one element ({0}), will return 1st element only!", temp.Length);
            return temp[0];
        }

        /// <summary>
        /// Returns an empty string when nothing was received; otherwise it returns the first token
        /// after splitting on commas, spaces and line breaks.
        /// </summary>
        public string QueryString(string dataToWrite) {

            string[] temp = QueryStrings(dataToWrite);
            if (temp == null) return string.Empty;
            if (temp.Length > 1)
                PublishMessage(MsgType.Error, "QueryString: Received more than one element ({0}), will return 1st element only!", temp.Length);
            return temp[0];
        }

        public double[] QueryDoubles(string dataToWrite) {
            return QueryValues<double>(dataToWrite);
        }

        public int[] QueryInts(string dataToWrite) {
            return QueryValues<long>(dataToWrite)?.Select(o => (int)o).ToArray();
        }

        public long[] QueryLongs(string dataToWrite) {
            return QueryValues<long>(dataToWrite);
        }

        public string[] QueryStrings(string dataToWrite) {
            return QueryValues<string>(dataToWrite);
        }

        /// <summary>
        /// The reply is split on CR, LF, comma and space, with empty entries dropped, so
        /// "1.5,2.5\n" gives two tokens. An empty or blank reply publishes a warning and returns
        /// null. The log text is cut to 97 characters plus "..." when longer than 100.
        /// </summary>
        public T[] QueryValues<T>(string dataToWrite) {
            string rcv = Query(dataToWrite);
            string toShow = rcv.Length > 100 ? rcv.Substring(0, 97) + "..." : rcv;
            PublishMessage(MsgType.Debug, "QueryDoubles: Received \"{0}\"", toShow);
            string[] vals = rcv.Split(new[] { '\r', '\n', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (vals.Length == 0 || string.IsNullOrWhiteSpace(rcv)) {
                PublishMessage(MsgType.Warning, "QueryDouble: nothing received!");
                return null;
            }
            T[] resp = new T[vals.Length];
            for (int i = 0; i < vals.Length; i++) {
                string s = vals[i].Trim();
                // Numeric tokens lose every trailing non-digit character, so "12.5V" becomes
                // "12.5" and "1.0E+3" is unchanged. A token with no digits at all becomes empty
                // and then fails to parse.
                if (typeof(T) != typeof(string)) {
                    int j = s.Length - 1;
                    for (;j >= 0 && !char.IsDigit(s[j]);j--) { };
                    j++;
                    if (j != s.Length) {
                        s = s.Substring(0, j);
                    }
                }

                object a;
                if (typeof(T) == typeof(double)) {
                    // A failed parse gives NaN for that element rather than an exception, so one
                    // bad token does not lose the others.
                    if (!double.TryParse(s, NumberStyles.Float | NumberStyles.AllowTrailingSign | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var d)) {
                        PublishMessage(MsgType.Warning, "QueryDoubles: unable to parse {0} to double", s);
                        d = double.NaN;
                    }
                    a = d;
                } else if (typeof(T) == typeof(long)) {

                    // Parsing as a long with Float style accepts "42" or "42.0", but a token with
                    // a real fraction such as "4.2" fails and gives long.MinValue.
                    if (!long.TryParse(s, NumberStyles.Float | NumberStyles.AllowTrailingSign | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out long l)) {
                        PublishMessage(MsgType.Warning, "QueryInts: unable to parse {0} to long", s);
                        l = long.MinValue;
                    }
                    a = l;

                } else if (typeof(T) == typeof(string)) {

                    a = s;

                } else {
                    // Only double, long and string are handled; any other T throws on the first
                    // token.
                    throw new Exception("Type not supported!");
                }

                resp.SetValue(a, i);
            }
            return resp;
        }

        #region IInstruments methods implementation

        public void ReadDefaultInit() {
            hasGainOffset = false;
        }

        /// <summary>
        /// m is the gain and b the offset. They are stored and used by ReadDefault until
        /// ReadDefaultInit clears the flag.
        /// </summary>
        public void ReadDefaultCfg(double m, double b) {
            ReadDefaultOffset = b;
            ReadDefaultGain = m;
            hasGainOffset = true;
        }

        public double ReadDefault() {
            if (!hasGainOffset) return Read();
            return Read(ReadDefaultGain, ReadDefaultOffset);
        }

        /// <summary>
        /// Stores the value in LastResult and publishes it under the instrument's Name.
        /// </summary>
        public double Read() {
            LastResult = QueryDouble(ReadQueryString);
            _mp.PublishMessage(Name, LastResult);
            return LastResult;
        }

        /// <summary>
        /// Applies result = m * raw + b, so m = 2, b = 0.5 and a raw reading of 1.0 give 2.5. The
        /// raw value is published under Name + "raw" and the scaled value under Name.
        /// </summary>
        public double Read(double m, double b) {
            var raw = QueryDouble(ReadQueryString);
            LastResult = m * raw + b;
            _mp.PublishMessage(Name + "raw", raw);
            _mp.PublishMessage(Name, LastResult);
            return LastResult;
        }

        public double MeasCurr() { return QueryDouble("MEAS:CURR?"); }

        #endregion

        // IInstruments Properties
        public string Name { get; set; }

        /// <summary>
        /// The query sent by both Read overloads; it can be changed to suit another instrument.
        /// </summary>
        public string ReadQueryString = "READ?";

        // IInstruments Methods
        public void PublishMessage(MsgType t, string f, params object[] a) {
            _mp.PublishMessage(t, f, a);
        }
        public void PublishMessage(object name, object value) {
            _mp.PublishMessage(name, value);
        }

        public IObserver<ObsVal<object, object>> Observer => _mp.Observer;
        public IObservable<ObsVal<object, object>> Observable => _mp.Observable;
        public void SetObserv(IObservable<ObsVal<object, object>> observable, IObserver<ObsVal<object, object>> observer) {
            _mp.SetObserv(observable, observer);
        }
        public bool IsObserved => _mp.IsObserved;
        public object Tag { get; set; }
        public QueuedBackgroundWorker BackgrWorker => _mp.BackgrWorker;
        public double LastResult { get; set; }

        public bool EnableAutoRead {
            get => enableAutoRead;
            set => enableAutoRead = value;
        }

        public void Terminate() {
        }

        private static ResourceManager _visaResourceManager;

        /// <summary>
        /// Creates one shared resource manager on first use and reuses it. The "?*" pattern with
        /// ReturnAll set lists every resource it can find, and msg receives a diagnostic dump of
        /// the manager's properties.
        /// </summary>
        public static string[] ListInstruments(out string msg) {
            if (_visaResourceManager == null) {
                _visaResourceManager = new ResourceManager();
            }

            _visaResourceManager.ReturnAll = true;
            IEnumerable<string> result = _visaResourceManager.Find("?*");
            msg = $"\nFindExportedResourcesOnly:{_visaResourceManager.FindExportedResourcesOnly}\nIOLibrariesPath:{_visaResourceManager.IOLibrariesPath}\nIOLibrariesRegistryKey:{_visaResourceManager.IOLibrariesRegistryKey}\nImplementationVersion:{_visaResourceManager.ImplementationVersion}\nManufacturerId:{_visaResourceManager.ManufacturerId}\nManufacturerName:{_visaResourceManager.ManufacturerName}\nReturnAll:{_visaResourceManager.ReturnAll}\nSpecificationVersion:{_visaResourceManager.SpecificationVersion}\nVisaFrameworkPath:{_visaResourceManager.VisaFrameworkPath}\nToString:{_visaResourceManager}";
            return result.ToArray();
        }
        public static string[] InstrumentSessionTypes() {
            return Enum.GetNames(typeof(SessionType));
        }

        /// <summary>
        /// Enum.Parse is case-sensitive and throws for an unknown session type name.
        /// </summary>
        public static ComVisa  CreateInstrument(string sessionTypeStr, string name, string address) {

            return new ComVisa((SessionType)Enum.Parse(typeof(SessionType), sessionTypeStr), address);
        }

        /// <summary>
        /// Clears the device and releases the lock before Dispose, because both need the session to
        /// be open. Observers are detached before the session is released.
        /// </summary>
        public void CleanUp() {
            Clear();
            UnlockResource();
            Terminate();
            SetObserv(null, null);
            Dispose();
        }
    }

    /// <summary>
    /// Static entry points that forward to ComVisa, so callers can create and list instruments
    /// through the IInstruments interface. The selector property reads and writes ComVisa's static
    /// field.
    /// </summary>
    public static class InstrumentsHelper {

        public static IInstruments CreateInstrument(string resourceName) { return new ComVisa(resourceName); }
        public static IInstruments CreateInstrument(int GPIBAddr) { return new ComVisa(GPIBAddr); }
        public static string[] ListInstruments(out string msg) { return ComVisa.ListInstruments(out msg); }
        public static bool SessionInterfaceSocketSelector { get => ComVisa.SessionInterfaceSocketSelector; set=> ComVisa.SessionInterfaceSocketSelector=value; }

        public static string[] InstrumentSessionTypes() {
            return ComVisa.InstrumentSessionTypes();
        }

        public static IInstruments  CreateInstrument(string sessionTypeStr, string name, string address) {

            return ComVisa.CreateInstrument(sessionTypeStr, name, address);
        }
    }

    /// <summary>
    /// The instrument operations used through the helper, on top of the message publishing from
    /// IMessagePublisher.
    /// </summary>
    public interface IInstruments : IMessagePublisher {

        string Name { get; set; }
        void CleanUp();

        double ReadDefault();
        double LastResult { get; set; }
        bool EnableAutoRead { get; set; }
        string GetNextError();
        void Write(string data);

        double Read();

        string Query(string dataToWrite);
        string Query(string dataToWrite, int n);
        void ResetInstrument();
    }

}
