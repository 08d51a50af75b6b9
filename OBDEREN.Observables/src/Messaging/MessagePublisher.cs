/*
 * Turns text written to it and explicit publish calls into ObsVal messages for a Reactive
 * observer, and gathers the helper methods that scripts call through it. Every message passes
 * through PublishMessage: while no observer exists, messages wait in a static queue, and the first
 * publish after an observer subscribes through Observable (which stores it in Obsrv) delivers that
 * backlog ahead of the new message; after that the same queue keeps a rolling history. The
 * callback queue, background worker, message buffer, block flags, stopwatch marks and NTC curve
 * cache are all static, so every instance shares them. The hex and text file writers, BackupFile's
 * rename loop, GenerateFilenameWithPrefix and NTC table loading require BackgrWorker to be set
 * before they are called.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using OBDEREN.Common.MethodParse;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Background;
using MathNet.Numerics;
using MathNet.Numerics.Interpolation;
using MathNet.Numerics.LinearRegression;

namespace OBDEREN.Observables.Messaging
{
    ///<summary>Publish state and observable interface to be consumed by the UI</summary>
    public class MessagePublisher : TextWriter, IMessagePublisher
    {
        #region Sub-Types

        #region class CallBackDelegate and associated types

        /// <summary>
        /// Receives the cmdRetObj stored with a queued entry; ProcessAllQueuedCallbacks passes its
        /// return value to the entry's ChkResultsDlgt as the result.
        /// </summary>
        public delegate object CallbackDlgt(object cmdRetObj);
        public delegate bool ChkResultsDlgt(object result, object expected);
        public delegate object GetExpectedResultDlgt();

        /// <summary>
        /// One queued entry: the object handed to callback, the callback itself, a supplier of the
        /// expected value, and the comparer whose bool becomes the entry's outcome.
        /// </summary>
        public class CallBackDelegate
        {
            public object cmdRetObj;
            public CallbackDlgt callback;
            public GetExpectedResultDlgt getExpectedResult;
            public ChkResultsDlgt chkResults;
        }
        
        #endregion
        
        #region other stuff

        /// <summary>Container to index SPI Data</summary>
        public struct SpiData
        {
            /// <summary>
            /// t0 is the time of the first line of a frame; t1 is the time of the latest line read
            /// while the frame number stayed the same.
            /// </summary>
            public double  t0;
            public double  t1;
            public byte[]   mosi;
            public byte[]   miso;

            public override string ToString()
            {
                // Prints the start time, both byte arrays as hex and the duration t1-t0, with
                // seven decimals for the times; for example t0=0.5 and t1=0.5002 end in
                // ",0.0002000".
                return $"{t0:0.0000000},{mosi.BytesToHex()},{miso.BytesToHex()},{t1-t0:0.0000000}";
            }
        }
        
        #endregion

        #region class Res2Temp - Converting NTC Resistence to temperature

        /// <summary>
        /// Holds one NTC table of temperature/resistance pairs. It converts a resistance to a
        /// temperature either by a cubic spline over the table or by a linear-combination model
        /// fitted to the same table.
        /// </summary>
        private class Res2Temp
        {
            #region Sub-Types and enums

            public enum InterpolationType
            {
                IntplCubicSpline = 0,
                CustomModel      = 1,
            }

            #endregion

            #region Private fields and constructor

            private          InterpolationType _intplType;
            private readonly double[]          _temperatures;
            private readonly double[]          _resistances;
            private readonly IInterpolation    _inplt;
            private          Func<double, double>[] _model;
            private          double[]          _modelPars;
            private          Func<double, double>  _modelTempInverse;
            private          Func<double, double>  _modelTemp;
            private          double                _rgc;

            public Res2Temp(double[] temperatures, double[] resistances)
            {
                _temperatures = temperatures;
                _resistances = resistances;
                // Resistances are the x values and temperatures the y values, so Interpolate takes
                // ohms and returns a temperature in the table's unit.
                _inplt = Interpolate.CubicSpline(_resistances, _temperatures);
            }

            #endregion
            
            #region Public methods
            
            public InterpolationType IntplType => _intplType;

            /// <summary>
            /// Only the basis functions, the fitted coefficients and the inverse transform are
            /// tested; together they are everything GetTemperature needs in model mode.
            /// </summary>
            public bool HasCustomModel => _model != null && _modelPars != null && _modelTempInverse != null;

            /// <summary>
            /// Switches back to a model fitted earlier without refitting it, so the stored
            /// coefficients are reused as they are.
            /// </summary>
            public void SetCustomModel()
            {
                if (!HasCustomModel)
                    throw new Exception("No previous custom model");
                _intplType = InterpolationType.CustomModel;
            }
            
            /// <summary>
            /// Each table temperature is mapped through funcTemp (for example 1/(T+273.15)), and
            /// each resistance is multiplied by rgc. Fit.LinearCombination then solves the normal
            /// equations for coefficients p, so that the sum over k of p[k]*funcsRes[k](r*rgc)
            /// approximates funcTemp(T). The fitted model becomes active at once.
            /// </summary>
            public void SetCustomModel(Func<double, double> funcTemp, Func<double, double> funcTempInverse,Func<double, double>[] funcsRes, double rgc)
            {
                _rgc = rgc;
                _model = funcsRes;
                _modelTempInverse = funcTempInverse;
                _modelTemp = funcTemp;
                var ytemp = _temperatures.Select(_modelTemp).ToArray();
                // The fit uses the rgc-scaled resistances, while GetTemperature passes the
                // resistance it receives to the basis functions unchanged.
                _modelPars = Fit.LinearCombination(_resistances.Select(r => r*rgc).ToArray(), ytemp,
                    DirectRegressionMethod.NormalEquations, _model);
                _intplType = InterpolationType.CustomModel;
            }
            
            public double[] GetCustomModelPars() { return _modelPars; }

            public void SetIntplCubicSpline() { _intplType = InterpolationType.IntplCubicSpline; }

            /// <summary>
            /// In spline mode the table is interpolated directly. In model mode the weighted sum of
            /// the basis functions is passed through the inverse transform; with Steinhart-Hart
            /// coefficients a, b, c this yields 1/(a + b ln R + c ln³R) - 273.15.
            /// </summary>
            public double GetTemperature(double res)
            {
                if (_intplType == InterpolationType.IntplCubicSpline)
                    return _inplt.Interpolate(res);
                // The two non-generic enumerators pair each basis function with its coefficient in
                // order; the loop stops at the end of the shorter sequence.
                var e = _model.GetEnumerator();
                var e2 = _modelPars.GetEnumerator();
                var temp = 0d;
                while (e.MoveNext() && e2.MoveNext())
                {
                    var fkt = (Func<double, double>) e.Current;
                    var par = (double) e2.Current;
                    var v = fkt(res);
                    temp += par*v; 
                }
                temp = _modelTempInverse(temp);
                return temp;
            }

            /// <summary>
            /// Only the fitted model is dropped; the table and the spline remain, so the converter
            /// keeps working in spline mode.
            /// </summary>
            public void ClrCustomModel()
            {
                _model = null;
                _modelPars = null;
                _modelTempInverse = null;
                _modelTemp = null;
                _intplType = InterpolationType.IntplCubicSpline;
            }

            /// <summary>
            /// Reports a change when the new value differs from the stored one by at least 1e-6.
            /// With a stored 1, both 1.0000005 and 1 count as unchanged. _rgc stays 0 until a model
            /// is fitted and ClrCustomModel leaves it as it is.
            /// </summary>
            public bool RgcChange(double rgc)
            {
                return Math.Abs(_rgc-rgc) >= 1e-6;
            }

            #endregion
        }
        
        #endregion
            
        #region Bit Hack Tester

        /// <summary>
        /// Set and Clr are aliases of True and False. All is 3, covering both bits. Val replaces
        /// the whole value.
        /// </summary>
        public enum BitsComp
        {
            False    = 0,
            True     = 1,
            Val      = 2,
            All      = 3,
            Set  = True,
            Clr = False,
        }

        #endregion
        
        #endregion
        
        #region Static and Non-Public Fields and Properties

        /// <summary>
        /// Collects characters from Write(char) until a line feed arrives or the text grows past
        /// 1024*1024 characters, and is then published as one message.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder();
        /// <summary>
        /// Selects whether Sleep reports its fallback to Thread.Sleep as an Error or as an Info
        /// message.
        /// </summary>
        public bool ErrorOnMissingBackgrWorker = true;

        /// <summary>
        /// Static, so callbacks enqueued through any instance are drained by whichever instance
        /// calls ProcessAllQueuedCallbacks.
        /// </summary>
        private static readonly Queue<CallBackDelegate> CallbackDelegates    = new Queue<CallBackDelegate>();
        protected static        QueuedBackgroundWorker  BckWorker;
        /// <summary>
        /// Shared by all instances. It holds the pending backlog while no observer exists and the
        /// rolling history afterwards, and it serves as the lock object for every access to itself.
        /// </summary>
        private static readonly Queue<ObsVal<object, object>> _obsBuffer = new Queue<ObsVal<object, object>>();
        
        /// <summary>
        /// Maximum size of _obsBuffer; the same value can also be read and set through
        /// SendMailMsgHistory.
        /// </summary>
        public static int                      MaxObsBufferCount = 1024;
        /// <summary>
        /// Start mark and lap mark of the stopwatch, both static and set at type initialisation, so
        /// the first WatchStart measures from that moment.
        /// </summary>
        private static DateTime                _watchStartTime   = DateTime.Now;
        private static DateTime                _watchMeanTime    = DateTime.Now;
        private static double                  _watchTotalTimeSpan;
        private static double                  _watchMeantimeSpan;
        /// <summary>
        /// Curve cache keyed by the name passed to LoadNTCTable; it is created on first use, and a
        /// model chosen for a name persists for later calls with that name.
        /// </summary>
        private static Dictionary<string, Res2Temp> _ntcCurves;

        /// <summary>
        /// Used for the exact timestamp parsing, so day and month names such as "Tue" or "Jan"
        /// parse the same whatever the current culture is.
        /// </summary>
        private readonly CultureInfo _enUS = new CultureInfo("en-US");

        /// <summary>
        /// A per-instance generator with a time-based default seed, used by every random value,
        /// array and shuffle helper below.
        /// </summary>
        protected Random Rand = new Random();
        
        #region Observable/Publisher fields

        /// <summary>
        /// Obsrv is assigned when the observable created by CreateObservable gets a subscriber and
        /// is cleared when that subscription is disposed; IsObserved only tests it for null.
        /// </summary>
        protected IObserver<ObsVal<object, object>>   Obsrv;
        protected IObservable<ObsVal<object, object>> Obsrvbl;

        #endregion


        #endregion

        #region Constructors
        
        /// <summary>
        /// ObsVal keeps only the sender's runtime type, so assigning another object here changes
        /// the type that messages report.
        /// </summary>
        public MessagePublisher()
        {
            Sender               = this;
        }
        
        static MessagePublisher()
        {
            MaxObsBufferInitDone = false;
            // Mono is detected by whether the Mono.Runtime type can be loaded; PythonCmd uses the
            // result to choose the interpreter's file name.
            IsRunningOnMono = Type.GetType("Mono.Runtime") != null;
        }
       
        #endregion

        #region TextWriter interface

        /// <summary>
        /// Overridden to direct Console.Write to be published to the UI
        /// </summary>
        /// <param name="value"></param>
        public override void Write(char value)
        {
            // A line feed flushes the line and a carriage return is dropped, so writing "ab\r\n"
            // publishes one message "ab", and an empty line publishes an empty string.
            var fwd = value == '\n';
            bool nop = value == '\r';

            if (!fwd && !nop)
            {
                _sb.Append(value);
            }

            // The length check publishes very long output without a line feed in chunks instead of
            // letting the builder grow without bound.
            if (fwd || _sb.Length > 1024 * 1024)
            {
                // The name is the string "S" rather than a MsgType, so BlockAllMsg, which only
                // tests for MsgType names, does not suppress console text.
                PublishMessage("S",_sb.ToString() );
                _sb.Clear();
            }

        }

        #endregion

        #region TextWriter overloads

        private void DummyWrite(object val)
        {
            Write("");
            Write(new []{' '});
            Write( 0.0);
            Write(' ');
            Write(val);
            Write( 0.0m);
            Write(0f);
            Write( 0ul);
            Write(0L);
            Write(0u);
            Write(0);
            Write(true);
        }
        
        #endregion

        public void CloseTextWriter()
        {
            Close();
        }
        
        #region Properties


        /// <summary>
        /// Reports the console's output encoding, since console text is redirected through this
        /// writer.
        /// </summary>
        public override Encoding Encoding => Console.OutputEncoding;
        public object Sender { get; set; }

        #endregion
            
            

        #region Automation Methods
            
        ///<summary>Enqueue method to execute after command execution succeeded.</summary>
        ///<param name="cmdRetObj">Return of Command to be processed by callback.
        /// NOTE: this object must implement an Action-Method, that creates the object in memory
        /// eg. BackgroundWorkerCommand</param>
        ///<param name="callback">Expression Tree Delegate to create callback from, i.e. "pb.PublishARD7124CSVData"</param>
        ///<param name="getExpectedResult">To get the expected result that we want to compare with</param>
        ///<param name="chkResults">Compare the results and get a bool value reflecting if we wanted this</param>
        public void EnqueueCallback(object cmdRetObj, CallbackDlgt callback, GetExpectedResultDlgt getExpectedResult, ChkResultsDlgt chkResults)
        {
            // General form: the callback's result and the supplied expected value are passed to
            // chkResults, whose bool decides whether this entry counts as passed.
            var cb = new CallBackDelegate()
            {
                cmdRetObj = cmdRetObj,
                callback = callback,
                getExpectedResult = getExpectedResult,
                chkResults = chkResults
            };
            CallbackDelegates.Enqueue(cb);
        }

        ///<summary>Enqueue method to execute after command execution succeeded.</summary>
        ///<param name="cmdRetObj">Return of Command to be processed by callback.
        /// NOTE: this object must implement an Action-Method, that creates the object in memory
        /// eg. BackgroundWorkerCommand</param>
        ///<param name="callback">Expression Tree Delegate to create callback from, i.e. "pb.PublishARD7124CSVData"</param>
        ///<param name="finalAction">Function to execute if successfull</param>
        public void EnqueueCallback(object cmdRetObj, CallbackDlgt callback, Func<bool> finalAction)
        {
            // Result and expected value are ignored; the entry's outcome is whatever finalAction
            // returns.
            var cb = new CallBackDelegate()
            {
                cmdRetObj = cmdRetObj,
                callback = callback,
                getExpectedResult = () => null,
                chkResults = (result, expected) => finalAction(),
            };
            CallbackDelegates.Enqueue(cb);
        }
 
        ///<summary>Enqueue method to execute after command execution succeeded.</summary>
        ///<param name="cmdRetObj">Return of Command to be processed by callback.
        /// NOTE: this object must implement an Action-Method, that creates the object in memory
        /// eg. BackgroundWorkerCommand</param>
        ///<param name="callback">Expression Tree Delegate to create callback from, i.e. "pb.PublishARD7124CSVData"</param>
        ///<param name="finalAction">Function to execute if successfull</param>
        public void EnqueueCallback(object cmdRetObj, CallbackDlgt callback, Action finalAction)
        {
            // finalAction runs after the callback, and the entry reports true once finalAction
            // returns.
            var cb = new CallBackDelegate()
            {
                cmdRetObj = cmdRetObj,
                callback = callback,
                getExpectedResult = () => null,
                chkResults = (result, expected) => {
                    finalAction();
                    return true;
                },
            };
            CallbackDelegates.Enqueue(cb);
        }
        
        ///<summary>Enqueue method to execute after command execution succeeded.</summary>
        ///<param name="cmdRetObj">Return of Command to be processed by callback.
        /// NOTE: this object must implement an Action-Method, that creates the object in memory
        /// eg. BackgroundWorkerCommand</param>
        ///<param name="callback">Expression Tree Delegate to create callback from, i.e. "pb.PublishARD7124CSVData"</param>
        public void EnqueueCallback(object cmdRetObj, CallbackDlgt callback)
        {
            // Runs only the callback; the entry's check returns true for any result.
            var cb = new CallBackDelegate()
            {
                cmdRetObj = cmdRetObj,
                callback = callback,
                getExpectedResult = () => null,
                chkResults = (result, expected) => true
            };
            CallbackDelegates.Enqueue(cb);
        }
        
        ///<summary> Process the set methods of the Message publisher</summary>
        public bool ProcessAllQueuedCallbacks()
        {
            // Drains the shared queue in FIFO order and returns true if it is empty. Because &=
            // evaluates the right side every time, every entry still runs after one has failed.
            var rVal = true;
            while (CallbackDelegates.Count > 0)
            {
                var callbackDelegate = CallbackDelegates.Dequeue();
                // If a callback throws, the exception propagates; the failing entry has already
                // been dequeued and the later entries stay queued.
                dynamic result = callbackDelegate.callback(callbackDelegate.cmdRetObj);
                dynamic expected = callbackDelegate.getExpectedResult();
                // Returns false overall if at least one entry's check returned false.
                rVal &= callbackDelegate.chkResults(result, expected);
            }

            return rVal;
        }
        
        

        #endregion
            
        #region Time Watcher Methods
       
        ///<summary>Start/restart watch timer</summary>
        ///<returns>Resulting TimeSpan from previous WatchStop</returns>
        public double WatchStart()
        {
            // Returns the seconds since the previous WatchStart (or since type initialisation),
            // then resets both the start mark and the lap mark to now.
            var now = DateTime.Now;
            _watchMeanTime = now;
            var ret = now - _watchStartTime;
            _watchStartTime = now;
            return ret.TotalSeconds;
        }
        
        ///<summary> Return the total time span from latest WatchStart to now</summary>
        public double WatchGetElapsedTimeSpan()
        {
            // Also stores the value in _watchTotalTimeSpan, so WatchTotalTimeSpan returns it
            // afterwards.
            _watchTotalTimeSpan = (DateTime.Now - _watchStartTime).TotalSeconds;
            return _watchTotalTimeSpan;
        }

        /// <summary>
        /// Total timeSpan of latest WatchStart and WatchStop pair.
        /// </summary>
        public double WatchTotalTimeSpan
        {
            get => _watchTotalTimeSpan;
            set  => _watchTotalTimeSpan = value;
        }

        public double WatchMeantimeSpan
        {
            get => _watchMeantimeSpan;
            set => _watchMeantimeSpan = value;
        }

        /// <summary>
        /// Does not move either mark: after a start at 0 s, a stop at 2.5 s returns 2.5, and a
        /// second stop at 3 s returns 3. The lap span is also updated, measured from the last lap
        /// mark.
        /// </summary>
        public double WatchStop()
        {
            var now = DateTime.Now;
            _watchMeantimeSpan = (now-_watchMeanTime).TotalSeconds;
            _watchTotalTimeSpan = (now - _watchStartTime).TotalSeconds;
            return _watchTotalTimeSpan;
        }
        
        ///<summary> Get Mean time, i.e. the time between this and last call to these GetMeanTime</summary>
        public double WatchGetMeantimeSpan()
        {
            // Lap timer: measures from the last lap mark and moves the mark to now, so after a
            // start at 0 s, laps taken at 1 s and 1.4 s return 1 and 0.4.
            var now = DateTime.Now;
            _watchMeantimeSpan = (now - _watchMeanTime).TotalSeconds;
            _watchMeanTime = now;
            return _watchMeantimeSpan;
        }
            
        #endregion
        
        #region Generic Methods
        public IObserver<ObsVal<object,object>> Observer => Obsrv;
        /// <summary>
        /// Created lazily. Publish().RefCount() shares one underlying subscription, so the Create
        /// callback, which sets Obsrv, runs when the first subscriber connects, and the teardown
        /// runs when the last one leaves.
        /// </summary>
        public IObservable<ObsVal<object, object>> Observable => Obsrvbl ?? (Obsrvbl = CreateObservable().Publish().RefCount());
       
        /// <summary>
        /// Returns without any effect if both references are unchanged; otherwise the current
        /// observer is told about the change before the swap.
        /// </summary>
        public void SetObserv(IObservable<ObsVal<object, object>> observable, IObserver<ObsVal<object, object>> observer)
        {
            if (Obsrvbl == observable && Obsrv == observer)
                return;
            if(IsObserved)
                PublishMessage(MsgType.Info, "Observer changed: observable:{0}, observer:{1}",observable,observer);
            Obsrvbl = observable;
            Obsrv = observer;
        }

        #region array handling
        /// <summary>
        /// Converts each element through Convert.ChangeType. Values outside 0..255 cause an
        /// OverflowException, and elements that cannot be converted throw.
        /// </summary>
        public byte[] ToBytes(IEnumerable arr)
        {
            var vals = new List<byte>();
            foreach(var val in arr)
                vals.Add((byte)Convert.ChangeType(val, typeof(byte)));
            return vals.ToArray();
        }
        
        /// <summary>
        /// Each element goes through Convert.ChangeType to string; elements that cannot be
        /// converted throw.
        /// </summary>
        public string[] ToStrings(IEnumerable arr)
        {
            var vals = new List<string>();
            foreach (var val in arr)
                vals.Add((string)Convert.ChangeType(val, typeof(string)));
            return vals.ToArray();
        }
        
        public T[] ToArray<T>(IEnumerable<T> arr)
        {
            return arr.ToArray();
        }
        
        /// <summary>
        /// Fills every slot with the same string reference; a length of 0 gives an empty array, and
        /// a negative length throws.
        /// </summary>
        public string[] ArrayStr(int length, string value)
        {
            var arr = new string[length];
            for (var i = 0; i < length; i++)
                arr[i] = value;
            return arr;
        }

        /// <summary>
        /// Creates an array of integers containing the passed value <see cref="value"/> <see cref="length"/> times
        /// </summary>
        public int[] ArrayInt(int length, int value)
        {
            return NumericExtensions.GenArray(length, value);
        }
        
        /// <summary>
        /// The arguments are forwarded to GenArray in the order min, inc, max.
        /// </summary>
        public int[] ArrayInt(int min, int max, int inc)
        {
            return NumericExtensions.GenArray(min,inc,max);
        }

        public byte[] ArrayByte(int length, byte value)
        {
            return NumericExtensions.GenArray(length, value);
        }

        /// <summary>
        /// Uses MathNet's SelectPermutation with this instance's Rand, so both overloads return a
        /// random reordering of the input.
        /// </summary>
        public int[] RandShuffle(IEnumerable<int> ints)
        {
            return ints.SelectPermutation(Rand).ToArray();
        }
        
        public string[] RandShuffle(IEnumerable<string> strings)
        {
            return strings.SelectPermutation(Rand).ToArray();
        }

        /// <summary>
        /// Each value is uniform in [min, max); for example, min 2 and max 4 gives values from 2 up
        /// to, but not including, 4.
        /// </summary>
        public double[] RandArrayDouble(int length, double min, double max)
        {
            return NumericExtensions.GenArray(length, () => Rand.NextDouble()*(max - min) + min);
        }

        /// <summary>
        /// Both bounds are included, through RandIntII.
        /// </summary>
        public int[] RandArrayIntII(int length, int minI, int maxI)
        {
            return NumericExtensions.GenArray(length, () => RandIntII(minI, maxI) );
        }

        /// <summary>
        /// minI is included and maxE is excluded, through RandIntIE.
        /// </summary>
        public int[] RandArrayIntIE(int length, int minI, int maxE)
        {
            return NumericExtensions.GenArray(length, () => RandIntIE(minI, maxE));
        }

        public byte[] RandArrayByte(int length)
        {
            // Next(0,256) covers every byte value from 0 to 255.
            return NumericExtensions.GenArray(length, () => (byte)Rand.Next(0,256));
        }
        #endregion
        
        #region rand values

        public double RandDouble(double min, double max)
        {
            return Rand.NextDouble()*(max - min) + min;
        }

        public int RandIntIE(int minI, int maxE)
        {
            return Rand.Next(minI,maxE);
        }

        /// <summary>
        /// Adds one to the upper bound, because Random.Next excludes it; for example, (1, 6) yields
        /// 1 to 6.
        /// </summary>
        public int RandIntII(int minI, int maxI)
        {
            return Rand.Next(minI,maxI+1);
        }

        /// <summary>
        /// The bounds are widened to int before adding one, so maxI 255 gives Next(minI, 256) and
        /// the cast back to byte cannot wrap.
        /// </summary>
        public byte RandByteII(byte minI, byte maxI)
        {
            return (byte)Rand.Next(minI, maxI + 1);
        }

        /// <summary>
        /// Next(0,2) returns 0 or 1, so each outcome has even odds.
        /// </summary>
        public bool RandBool()
        {
            return Rand.Next(0, 2) == 1;
        }
        
        #endregion
        
        #region defines


        #region check defines
        
        
        /// <summary>
        /// Define lookups are delegated to MethodProcessing; IsUnDefined and IsNotDefined both
        /// return the negation of this result.
        /// </summary>
        public bool IsDefined(string def)
        {
            return MethodProcessing.IsDefined(def);
        }

        public bool IsUnDefined(string def)
        {
            return !MethodProcessing.IsDefined(def);
        }
        
        public bool IsNotDefined(string def)
        {
            return !MethodProcessing.IsDefined(def);
        }
        #endregion

        #region define

        public double GetDefDouble(string def)
        {
            return MethodProcessing.GetDefDouble(def);
        }
        
        public int GetDefInt(string def)
        {
            return MethodProcessing.GetDefInt(def);
        }
        #endregion
        
        #region define/ undefine

        /// <summary>
        /// Passing true defines the name with the value; Undefine passes false with a null value to
        /// remove it.
        /// </summary>
        public void Define(string define, string value)
        {
            MethodProcessing.DefineUnDefine(define, value, true);
        }

        public void Undefine(string define)
        {
            MethodProcessing.DefineUnDefine(define, null, false);
        }
        
        public void DefineUnDefine(string define, string value, bool en)
        {
            MethodProcessing.DefineUnDefine(define, value, en);
        }
        #endregion

        #region clear defines
        
        /// <summary>
        /// Publishes the listing from MethodProcessing as one Info message, starting on a new line.
        /// </summary>
        public void Defs()
        {
            var rval = MethodProcessing.Defs();
            PublishMessage(MsgType.Info, "Defined values: "+Environment.NewLine+rval);
        }

        /// <summary>
        /// Removes every definition in MethodProcessing and reports this as an Info message.
        /// </summary>
        public void ClrAllDefs()
        {
            MethodProcessing.ClrAllDefs();
            PublishMessage(MsgType.Info, "All definitions cleared.");
        }
        

        #endregion
        
        #endregion

        #region string helpers

        /// <summary>
        /// Trailing whitespace is trimmed first, so "abc \n" ends with "c"; the comparison is
        /// string.EndsWith(string), which is culture-sensitive.
        /// </summary>
        public bool EndsWith(string str, string val)
        {
            return str.TrimEnd().EndsWith(val);
        }

        #endregion
        
        #region Python
        
        /// <summary>
        /// The interpreter's executable name depends on the runtime detected in the static
        /// constructor.
        /// </summary>
        public string PythonCmd => IsRunningOnMono ? "python" : "python.exe";
        public static bool IsRunningOnMono { get; private set; }
        #endregion
        
        #region Sleep methods
        
        public void Sleep(double ms)
        {
            Sleep(ms, false);
        }
        public void Sleep(double ms, bool silent)
        {
            // Without a background worker the calling thread is blocked with Thread.Sleep, and the
            // silent flag is not used on that path.
            if (BackgrWorker == null)
            {
                PublishMessage(ErrorOnMissingBackgrWorker ? MsgType.Error : MsgType.Info,
                    "Using Thread.Sleep instead of BackgrWorker.Sleep");
                Thread.Sleep(TimeSpan.FromMilliseconds(ms));
                return;
            }
            BackgrWorker.Sleep(ms, silent);
        }
        public void SleepSilent(double ms)
        {
            Sleep(ms, true);
        }

        /// <summary>
        /// Converts to milliseconds, so 1.5 s sleeps 1500 ms through the same worker or fallback
        /// path.
        /// </summary>
        public void SleepSeconds(double s)
        {
            Sleep(s * 1000);
        }

        /// <summary>
        /// Waits for a uniformly random time in [minms, maxms) milliseconds.
        /// </summary>
        public void RandSleep(double minms, double maxms)
        {
            Sleep(RandDouble(minms, maxms));
        }

        public void RandSleepSeconds(double mins, double maxs)
        {
            SleepSeconds(RandDouble(mins, maxs));
        }
        #endregion
        
        #region Message Publisher field and properties

        /// <summary>
        /// The property stores to a static field, so setting it on one instance changes the worker
        /// for all instances.
        /// </summary>
        public QueuedBackgroundWorker BackgrWorker { get => BckWorker;
            set => BckWorker = value; }

        /// <summary>
        /// Static switches read by PublishMessage for every instance.
        /// </summary>
        private static bool _blockAllMsg      = false;
        private static bool _blockAllErrorMsg = false;

        public bool BlockAllMsg
        {
            get => _blockAllMsg;
            set => _blockAllMsg = value;
        }

        public bool BlockAllErrorMsg
        {
            get => _blockAllErrorMsg;
            set => _blockAllErrorMsg = value;
        }
        #endregion

        #region Message publishing
        
        /// <summary>
        /// Formats only when arguments are given, so a text containing braces, such as "{x}",
        /// passes through unchanged when it is published without arguments.
        /// </summary>
        public void PublishMessage(MsgType t, string f,params object[] a)
        {
            PublishMessage((object)t, (object)(a.Length == 0 ? f :  string.Format(f, a)));
        }
        
        /// <summary>
        /// A second name for MaxObsBufferCount.
        /// </summary>
        public int SendMailMsgHistory
        {
            get => MaxObsBufferCount;
            set => MaxObsBufferCount = value;
        }

        /// <summary>
        /// Becomes true once the backlog has been flushed to an observer and false again when a
        /// message is buffered without an observer.
        /// </summary>
        public static bool MaxObsBufferInitDone { get; private set; }

        /// <summary>
        /// With no observer the message is queued until the buffer is full. With an observer, a
        /// pending backlog is delivered first, then the block flags are applied, and the message is
        /// added to the rolling history and sent.
        /// </summary>
        public void PublishMessage(object name, object value)
        {
            //if there is no observer, don't publish messages
            if (!IsObserved)
            {
                // The buffer is shared by all publishers and threads, so it is only touched
                // under its lock.
                lock (_obsBuffer)
                {
                    // What the buffer holds after a flush was delivered already and must not be
                    // flushed again.
                    if (MaxObsBufferInitDone)
                        _obsBuffer.Clear();
                    MaxObsBufferInitDone = false;
                    // While unobserved, a full buffer keeps its oldest messages and drops new
                    // ones.
                    if(_obsBuffer.Count<MaxObsBufferCount)
                        _obsBuffer.Enqueue(new ObsVal<object, object>(Sender, name, value));
                }
                return;
            }

            // The backlog is copied and cleared under the lock but delivered after it is released,
            // so observer code runs without the buffer lock held.
            ObsVal<object, object>[] backlog = null;
            lock (_obsBuffer)
            {
                if (!MaxObsBufferInitDone)
                {
                    backlog = _obsBuffer.ToArray();
                    _obsBuffer.Clear();

                    MaxObsBufferInitDone = true;
                }
            }
            //publish messages stored before connectionor stored during initialisation
            if (backlog != null)
                foreach (var val in backlog)
                    Obsrv.OnNext(val);

            // Blocks every message named by a MsgType, errors included; blocked messages also stay
            // out of the history.
            if (_blockAllMsg && name is MsgType)
                return;
            // Only Error is matched here; Failure and Warning messages still pass.
            if(_blockAllErrorMsg && Equals(name, MsgType.Error))
                return;
            
            var msg = new ObsVal<object, object>(Sender, name, value);

            // The history is trimmed right after each insert, so it never exceeds
            // MaxObsBufferCount-1 entries; with 1024, the 1024th insert drops the oldest entry and
            // leaves 1023.
            lock (_obsBuffer)
            {
                _obsBuffer.Enqueue(msg);
                if(_obsBuffer.Count>=MaxObsBufferCount)
                    _obsBuffer.Dequeue();
            }
            // Sent directly to the stored observer, after the message has been recorded in the
            // history.
            Obsrv.OnNext(msg);
        } // PublishMessage

        /// <summary>
        /// Drains the buffer: a second call returns an empty array until more messages are
        /// published. If called while unobserved, it takes the pending backlog, so those messages
        /// are not flushed later.
        /// </summary>
        public ObsVal<object, object>[] GetPublishMessageHistory()
        {
            lock (_obsBuffer)
            {
                var arr = _obsBuffer.ToArray();
                _obsBuffer.Clear();
                return arr;
            }
        }
        
        public bool IsObserved => Obsrv != null;

        #endregion MessagePublishing
        #endregion

            
        #region Methods

        #region misc
        /// <summary>
        /// Forwards the value's runtime type; EnumGetNames(Type) also publishes the names as an
        /// Info list through ReportList.
        /// </summary>
        public string[] EnumGetNames(object enumVal)
        {
            var t = enumVal.GetType();
            return EnumGetNames(t);
        }
        public string[] EnumGetNames(Type enumType)
        {
            var names = Enum.GetNames(enumType);
            PublishMessage(MsgType.Info, ReportList(names));
            return names;
        }
        #endregion

        #region data convertion
        
        #region data to string
        
        /// <summary>
        /// Formats every element with the "X" hex format through the EnumerableToString extension.
        /// </summary>
        public string ToHexList(IEnumerable enumerable)
        {
            return enumerable.EnumerableToString("X");
        }
        
        #endregion

        #region string to data

        #region csv
        /// <summary>
        /// Splits on both CR and LF with empty entries removed, so CRLF line ends and blank lines
        /// produce no empty rows.
        /// </summary>
        public double[][] CsvToDoubleTable(string lines)
        {
            var list = lines.Split(new[] {'\n', '\r'}, StringSplitOptions.RemoveEmptyEntries);
            return CsvToDoubleTable(list);
        }
        
        /// <summary>
        /// Warns if the text holds several lines. Text with no lines gives an empty table, and
        /// indexing row 0 then throws.
        /// </summary>
        public double[] CsvToDoubles(string line)
        {
            var straries = line.Split(new[] {'\n', '\r'}, StringSplitOptions.RemoveEmptyEntries);
            if(straries.Length>1)
                PublishMessage(MsgType.Warning, "Found {0} lines, will return 1st line only!", straries.Length);
            
            // Only the first row is returned; if the text has more lines, they are parsed anyway
            // and discarded.
            return CsvToDoubleTable(straries)[0];
        }
        
        /// <summary>
        /// Each line is trimmed and split on commas; each field is parsed with double.TryParse in
        /// the current culture, and fields that fail go to altParseFunc, which gives NaN by
        /// default. For example, "1.5,abc,2" becomes [1.5, NaN, 2]. Rows can differ in length.
        /// </summary>
        public double[][] CsvToDoubleTable(IEnumerable<string> strings, int skipRows = 0, Func<string, double> altParseFunc = null, bool skipNaNRows = false)
        {
            var rows = new List<double[]>();
            var columns = new List<double>();
            if (altParseFunc == null)
                altParseFunc = s => double.NaN;

            foreach (var line in strings)
            {
                // skipRows counts raw input lines, including blank ones, before any parsing.
                if (skipRows > 0)
                {
                    skipRows--;
                    continue;
                }
                columns.Clear();
                var sarr = line.Trim().Split(new[] {','});
                columns.AddRange(sarr.Select(s1 => double.TryParse(s1, out var d) ? d : altParseFunc(s1)));
                // With skipNaNRows set, a row with any NaN is dropped, including NaN values
                // returned by altParseFunc.
                if (skipNaNRows && columns.Any(double.IsNaN))
                    continue;
                rows.Add(columns.ToArray());
            }
            
            return rows.ToArray();
        }
        #endregion
        
        #region spi logger record
        /// <summary>
        /// Parses lines of the form time,frame,mosi-hex,miso-hex and groups consecutive lines with
        /// the same frame number into one SpiData. A frame is completed when a line with another
        /// frame number arrives, and it is then filtered by fromTime and toTime. Any non-empty args
        /// makes the method return null without reading.
        /// </summary>
        public SpiData[] ParseSPIDateFromCSV(string filename, int skipRows = 0, int takeSets = 10, double  fromTime = -1, double toTime = double.MaxValue, params object[] args)
        {
            //1. extract the messages
            var skipped = 0;
            // ReadLines reads lazily, so breaking out of the loop stops reading the file.
            var lines = File.ReadLines(filename);
            if (args == null || args.Length == 0)
            {
//0.0000313, 12, AA, ch[0]: 40.0000, ch[1]: 29.9655, ch[2]: 0.0000, 
                double? t0 = new double?();
                var     t1 = 0.0;
                var     spiData = new List<SpiData>();
                var     frame = 0;

                var mosi = new List<byte>();
                var miso = new List<byte>();
                foreach (var line in lines)
                {
                    if (skipRows > 0)
                    {
                        skipRows--;
                        continue;
                    }

                    // The indexing and parse calls throw on a line with fewer than four fields or
                    // with malformed numbers, and the exception propagates to the caller.
                    var items = line.Trim().Split(new[] {','});
                    var iframe = int.Parse(items[1]);
                    var mosiPart = (byte)items[2].HexTo(typeof(byte));
                    var misoPart = (byte)items[3].HexTo(typeof(byte));
                    //we need the first letter as reference
                    if (!t0.HasValue)
                        t0 = double.Parse(items[0], CultureInfo.InvariantCulture);
                    // The same frame number extends the current frame; t1 follows the latest line
                    // of it.
                    if (iframe == frame)
                    {
                        t1 = double.Parse(items[0], CultureInfo.InvariantCulture);
                        mosi.Add(mosiPart);
                        miso.Add(misoPart);
                    }
                    else
                    {
                        // A new frame number completes the previous frame from the bytes collected
                        // so far, then starts the new frame with the current line's bytes and
                        // time.
                        frame = iframe;
                        var spi = new SpiData()
                        {
                            t0 = t0.Value,
                            t1 = t1,
                            mosi = mosi.ToArray(),
                            miso = miso.ToArray()
                        };
                        mosi.Clear();
                        miso.Clear();
                        mosi.Add(mosiPart);
                        miso.Add(misoPart);
                        t0 = double.Parse(items[0], CultureInfo.InvariantCulture);
                        // Frames are read in file order, so the first completed frame starting
                        // after toTime ends the scan.
                        if (spi.t0 > toTime)
                            break;
                        //to skip some frames ;-)
                        if (spi.t0 <= fromTime)
                        {
                            skipped++;
                            // Progress is reported every 10000 skipped frames.
                            if (skipped % 10000 == 0)
                                PublishMessage(MsgType.Warning, "{0} messages skipped", skipped);
                        }
                        else
                        {
                            spiData.Add(spi);
                        }
                        // Stops as soon as exactly takeSets frames have been kept; the default is
                        // 10.
                        if (spiData.Count == takeSets)
                            break;
                        if (spiData.Count > 0 && spiData.Count % 1000 == 0)
                        {
                             PublishMessage(MsgType.Warning, "{0} messages parsed", spiData.Count); 
                        }
                    }
                }
                PublishMessage(MsgType.Warning, "{0} messages parsed, done!", spiData.Count);
                return spiData.ToArray();
            }
            return null;
        }
        #endregion
        
        #region DateTime Formatted csv strings
        
        //https://msdn.microsoft.com/en-us/library/8kb3ddd4.aspx
        //"dd.MM.yyyy HH:mm:ss.fff" - > default format for TeraTerm
        //determines the span between datetime and reference by taking the
        //difference seen from the timestamps
        public double DateTimeStringToMillis(string dateTime, string format, string strRefTime)
        {
            // Both strings are parsed with the same exact format and en-US culture. The result is
            // dateTime minus the reference in milliseconds; with the format "HH:mm:ss.fff",
            // "12:00:01.500" against "12:00:00.000" gives 1500.
            var isDT = DateTime.TryParseExact(dateTime, format, _enUS, DateTimeStyles.AllowWhiteSpaces, out var dt);
            var isRT = DateTime.TryParseExact(strRefTime, format, _enUS, DateTimeStyles.AllowWhiteSpaces, out var rt);
            if (!isDT || !isRT)
            {
                // If only dateTime parses, its raw Ticks value (100 ns units) is returned; if
                // dateTime itself fails, the result is NaN.
                return isDT ? dt.Ticks : double.NaN;
            }                
            var diff = dt - rt;
            return diff.TotalMilliseconds;
        }
        
        //https://msdn.microsoft.com/en-us/library/8kb3ddd4.aspx
        //"dd.MM.yyyy HH:mm:ss.fff" - > default format for TeraTerm
        //determines the span between datetime and reference by taking the
        //difference seen from the timestamps
        public double DateTimeStringToMillis(string dateTime, string format, DateTime refTime)
        {
            var isDT = DateTime.TryParseExact(dateTime, format, _enUS, DateTimeStyles.AllowWhiteSpaces, out var dt);
            if (!isDT)
                return double.NaN;

            // Here the subtraction is the reference minus the parsed time, so a timestamp after
            // refTime gives a negative value.
            var diff = refTime - dt;
            return diff.TotalMilliseconds;
        }
        #endregion

        /// <summary>
        /// Reads bracketed timestamps in the form "[ddd MMM dd HH:mm:ss.fff yyyy]".
        /// </summary>
        public double[][] CsvTimestampedToDoubleTableTeraTerm(string path, int skipRows, string strRefTime, bool skipNaNRows)
        {
            var strings = File.ReadLines(path);
            return CsvTimestampedToDoubleTable(strings, skipRows, "[ddd MMM dd HH:mm:ss.fff yyyy]", strRefTime, skipNaNRows);
        }
        
        /// <summary>
        /// Reads timestamps in the form "yyyy-MM-dd HH:mm:ss.fff".
        /// </summary>
        public double[][] CsvTimestampedToDoubleTableBenchVue(string path, int skipRows, string strRefTime, bool skipNaNRows)
        {
            var strings = File.ReadLines(path);
            return CsvTimestampedToDoubleTable(strings, skipRows, "yyyy-MM-dd HH:mm:ss.fff", strRefTime, skipNaNRows);
        }
        
        public double[][] CsvTimestampedToDoubleTable(string path, int skipRows, string timeStampFormat, string strRefTime, bool skipNaNRows)
        {
            var strings = File.ReadLines(path);
            return CsvTimestampedToDoubleTable(strings, skipRows, timeStampFormat, strRefTime, skipNaNRows);
        }

        /// <summary>
        /// Timestamp fields fail double.TryParse and reach the fallback, which turns them into
        /// milliseconds relative to strRefTime; other non-numeric fields become NaN there.
        /// </summary>
        public double[][] CsvTimestampedToDoubleTable(IEnumerable<string> strings, int skipRows, string timeStampFormat, string strRefTime, bool skipNaNRows)
        {
            Func<string, double> alt = s => DateTimeStringToMillis(s, timeStampFormat, strRefTime);
            return CsvToDoubleTable(strings, skipRows, alt, skipNaNRows);
        }

        /// <summary>
        /// Replaces each value with offset plus the sum of the values before it. Column values
        /// [2,3,4] with offset 10 become [10,12,15]. The rows are changed in place, so the table
        /// must yield the same arrays when enumerated again.
        /// </summary>
        public void TableSumColumn(IEnumerable<double[]> table, int col, double offset)
        {
            foreach (var row in table)
            {
                var v = row[col];
                row[col] = offset;
                offset += v;
            }
        }
        #endregion
        #endregion

        #region Business Logic Specifics
        /// <summary>
        /// Aligns two timestamped logs. The second log's interval column is converted to running
        /// times that start at its first time value, both tables are resampled on a 30 ms grid, and
        /// rows before the reference time (negative times) are counted. Only the excess of the
        /// larger count is skipped, from that table: counts of 5 and 2 skip 3 rows from the first
        /// table and none from the second.
        /// </summary>
        public void CsvTableTest()
        {
            var benchVuePath = @"C:\Users\exampleuser\svn\Kicad\Kicad\KiCad_Boards\High Current Source\meas\10_20A_cal_test 2017-01-03 14-29-51.csv";
            var toroidPath   = @"C:\Users\exampleuser\svn\Kicad\Kicad\KiCad_Boards\High Current Source\meas\10_20A_cal_test 2017-01-03 14-29-51 HVS.csv";
            var benchVueRef  = "2017-01-03 14:10:14.284";
            var toroidRef    = "[Tue Jan 03 14:10:14.387 2017]";
            
            var bnchvue = CsvTimestampedToDoubleTableBenchVue(benchVuePath, 18, benchVueRef, true);
            var toroid = CsvTimestampedToDoubleTableTeraTerm (toroidPath, 0, toroidRef, true);
            // The first row's time column serves as the start offset for the running sum of column
            // 1.
            var toffs = toroid[0][0];
            TableSumColumn(toroid, 1, toffs);
            var ta = 30;
            var bnchvueRes = DataResample(bnchvue, ta, 0);
            var tortoidRes = DataResample(toroid,  ta, 1);
            // The time column is column 0 in the first table and column 1 in the second, matching
            // the iTime values passed to DataResample.
            var bskip = bnchvueRes.TakeWhile(row => row[0]<0).Count();
            var tskip = tortoidRes.TakeWhile(row => row[1]<0).Count();
            if(bskip>tskip)
            {
                bskip-=tskip;
                tskip = 0;
            }
            else
            {
                tskip-=bskip;
                bskip = 0;
            }
            
            WriteTableToCSVFile(@"C:\Users\exampleuser\svn\Kicad\Kicad\KiCad_Boards\High Current Source\meas\10_20A_cal_test 2017-01-03 14-29-51 30ms.csv",bnchvueRes.Skip(bskip));
            WriteTableToCSVFile(@"C:\Users\exampleuser\svn\Kicad\Kicad\KiCad_Boards\High Current Source\meas\10_20A_cal_test 2017-01-03 14-29-51 HVS 30ms.csv",tortoidRes.Skip(tskip));
        }
        #endregion
        
        #region table data handling

        /// <summary>
        /// The table is enumerated twice, once by Count and once by Skip. Requesting more rows than
        /// exist returns the whole table; for example, 10 rows with a tail of 3 start at index 7.
        /// </summary>
        public double[][] TableTail(IEnumerable<double[]> table, int rows)
        {
            int from;
            var len = table.Count();
            if (len >= rows)
                from = len - rows;
            else
                from = 0;
            
            return table.Skip(from).ToArray();
        }
        
        /// <summary>
        /// Take and Skip stop at the table's end, so oversized counts return fewer rows instead of
        /// throwing.
        /// </summary>
        public double[][] TableHead(IEnumerable<double[]> table, int rows)
        {
            return table.Take(rows).ToArray();
        }
        
        public double[][] TableCrop(IEnumerable<double[]> table, int from, int rows)
        {
            return table.Skip(from).Take(rows).ToArray();
        }
        
        /// <summary>
        /// Rows too short for col contribute NaN instead of throwing.
        /// </summary>
        public double[] GetColumn(IEnumerable<double[]> table, int col)
        {
            return table.Select(doublese => col < doublese.Length ? doublese[col] : double.NaN).ToArray();
        }

        public double[] GetRow(double[][] table, int row)
        {
            return table[row];
        }
        
        #endregion
        
        #region data analysis
        /// <summary>
        /// LINQ Average throws InvalidOperationException on an empty sequence, while Sum returns 0
        /// for one.
        /// </summary>
        public double Average(IEnumerable<double> values)
        {
            return values.Average();
        }
        
        public double Sum(IEnumerable<double> values)
        {
            return values.Sum();
        }
        
        /// <summary>
        /// Fit.Line returns intercept and slope, so the points (0,1) and (1,3) give [1, 2].
        /// </summary>
        public double[] LinReg(double[] x, double[] y)
        {
            var eegr = Fit.Line(x, y);
            var a = eegr.Item1; //Intercept
            var b = eegr.Item2; //Slope
            
            return new double[]{a,b};
        }
        #region resampling
        /// <summary>
        /// Resample multi column data from an assumedly uniform input,
        /// uses linear spline interpolation to calculate the new values
        /// </summary>
        /// <param name="data">A 2D array of data, columns with same length</param>
        /// <param name="ta">The interval in ms to resample</param>
        /// <param name="iTime">The column index of the timestamp in ms</param>
        /// <returns></returns>
        public double[][] DataResample(IEnumerable<double[]> data, double ta, int iTime)
        {
            // The loop runs over the first row's column count and resamples each column onto the
            // same time grid, the time column included, which then becomes evenly spaced. Every
            // column uses the same t and ta, so all results have the same length, which sizes the
            // output rows.
            var t = GetColumn(data, iTime);
            var rows = data.First().Length;
            var columns = rows;
            var c = 0;
            double[][] res = null;
            for (var i = 0; i < rows; i++)
            {
                // The time column is reused as already extracted instead of being read again.
                var y = i == iTime ? t: GetColumn(data, i);
                var y2 = DataResample(t, y, ta);
                if (res == null)
                {
                    res = new double[y2.Length][];
                }
                for (var j = 0; j < y2.Length; j++)
                {
                    // Output rows are allocated on first use, each with one slot per input column.
                    if (res[j] == null) { res[j] = new double[columns];}
                    res[j][c] = y2[j];
                }
                c++;
             }
    
            return res;
        }
        
        /// <summary>
        /// Resample a vector from an assumedly uniform input,
        /// uses linear spline interpolation to calculate the new values
        /// </summary>
        /// <param name="t">Time vector</param>
        /// <param name="y">Y Value vector</param>
        /// <param name="ta">The interval in ms to resample</param>
        /// <returns></returns>
        public double[] DataResample(double[] t, double[] y, double ta)
        {
            // InterpolateSorted expects t in ascending order; each grid value is read from
            // straight segments between neighbouring samples.
            var cs = MathNet.Numerics.Interpolation.LinearSpline.InterpolateSorted(t,y);
            var t0 = t[0];
            // The grid starts at t[0] with step ta, and Math.Round uses banker's rounding. Times
            // 0..100 with ta 30 give round(4.33)=4 points: 0, 30, 60, 90. With ta 40, round(3.5)=4
            // points: 0, 40, 80, 120, so the last point lies past the data's end.
            var count = (int)Math.Round((t[t.Length-1]-t0+ta)/ta);
            var yres = new double[count];
            for (var i = 0; i < count; i++)
            {
                var x = t0 + i * ta;
                yres[i] = cs.Interpolate(x);
            }

            return yres;
        }
        #endregion
        #endregion
        
        #region reporting
        
        /// <summary>
        /// Builds a report that starts with an empty line and has one line per element, then the
        /// element count. Nested arrays are reported recursively between braces, with their own
        /// count line inside.
        /// </summary>
        public string ReportList(IEnumerable enumerable)
        {
            var rval = new StringBuilder();
            rval.AppendLine();
            var t = DateTime.MinValue;
            var i = 0;
            foreach (var val in enumerable)
            {
                i++;
                if (val is DateTime)
                {
                    var dt = (DateTime)val;
                    var dtString = dt.ToString("HH:mm:ss.fff");
                    // The first DateTime has no predecessor; each later one gets "|" and its
                    // distance in milliseconds, so 10:00:00.000 and then 10:00:00.250 give
                    // "10:00:00.250|250".
                    if (t > DateTime.MinValue)
                        dtString += "|"+(dt-t).TotalMilliseconds;
                    t = dt;
                    rval.AppendLine(dtString);
                }
                else if((val as Array) != null)
                {
                    rval.Append('{');
                    rval.Append(ReportList((Array)val));
                    rval.AppendLine("}");
                }
                else
                    rval.AppendLine(val.ToString());
            }
            rval.AppendLine("Total number of elements:" + i);
            return rval.ToString();
        }
        #endregion
        
        #region backup and logging
        
        /// <summary>
        /// Path.Combine restarts at any rooted part, so a later absolute path discards the parts
        /// before it.
        /// </summary>
        public string CombinePath(params string[] paths)
        {
            return Path.Combine(paths);
        }

        #region strings & enumerables

        /// <summary>
        /// Defaults: rows stop at the shortest sequence and no index column is added.
        /// </summary>
        public string WriteEnumerablesToCSVFile(string fileName, IEnumerable<Object> ens)
        {
            return WriteEnumerablesToCSVFile(fileName, ens, true, false);
        }
        
        /// <summary>
        /// Values are joined with commas in the invariant culture, so decimals always use a dot. An
        /// empty row aggregates to null, which is written as an empty line.
        /// </summary>
        public string WriteTableToCSVFile(string fileName, IEnumerable<double[]> table)
        {
            var strings = table.Select(row =>  row.Aggregate((string)null, (current, next) => current==null 
                ?  next.ToString(CultureInfo.InvariantCulture) 
                : current + "," + next.ToString(CultureInfo.InvariantCulture)
            ));
            return WriteEnumerableToFile(fileName, strings, true);
        }
        
        /// <summary>
        /// Uses each element's ToString in the current culture, so the decimal separator can differ
        /// from WriteTableToCSVFile.
        /// </summary>
        public string WriteTableToCSVFileGen<T>(string fileName, IEnumerable<T[]> table)
        {
            var strings = table.Select(row =>  row.Aggregate((string)null, (current, next) => current==null 
                ?  next.ToString()
                : current + "," + next.ToString()
            ));
            return WriteEnumerableToFile(fileName, strings, true);
        }

        public string WriteEnumerablesToCSVFile(string fileName, IEnumerable<Object> ens, bool omitSpurious,
            bool addIndex)
        {
            var strings = WriteEnumerablesToStrings(ens, omitSpurious, addIndex);
            return WriteEnumerableToFile(fileName, strings, true);
        }

        public IEnumerable<string> WriteEnumerablesToStrings(IEnumerable<Object> ens)
        {
            return WriteEnumerablesToStrings(ens, true, false);
        }

        /// <summary>
        /// Each sequence in ens becomes one column, and each pass advances all enumerators and
        /// builds one line. Items that are not IEnumerable are skipped, and a string counts as a
        /// sequence of its characters. With [1,2,3] and ["a","b"], the output is "1,a","2,b"; with
        /// omitSpurious false, "3," is added.
        /// </summary>
        public IEnumerable<string> WriteEnumerablesToStrings(IEnumerable<Object> ens, bool omitSpurious,
            bool addIndex)
        {
            var strings = new List<string>();
            // With no sequences at all, the first pass finds every column exhausted and no lines
            // are produced.
            var enums = ens.OfType<IEnumerable>().Select(enumerable => enumerable.GetEnumerator()).ToList();

            var hasCurrent = new bool[enums.Count];
            var c = 0;
            while (true)
            {
                var allDone = true;
                var i = -1;
                // Aggregate is used for its side effects: the lambda runs for every enumerator, so
                // all of them advance on each pass. exists is true only if every one moved.
                var exists = enums.Aggregate(true, (current, next) =>
                {
                    var moreElements = next.MoveNext();
                    hasCurrent[++i] = moreElements;
                    allDone &= !moreElements;
                    return current && moreElements;
                });

                // Stops when all columns are exhausted, or, with omitSpurious set, as soon as any
                // one of them is.
                if (allDone || (omitSpurious && !exists))
                    break;
                
                i = -1;
                var s = enums.Aggregate("", (current, next) =>
                {
                    // The first column is written without a leading comma; when it has no value
                    // the row starts with a comma, so later values keep their column position.
                    if (++i == 0 && string.IsNullOrWhiteSpace(current))
                        return hasCurrent[i] ? next.Current.ToString() : "";
                    return $"{current},{(hasCurrent[i] ? next.Current : "")}";
                });
                // The index counts lines from 0 and becomes the first field.
                if (addIndex)
                    s = $"{c++},{s}";
                strings.Add(s);
            }

            return strings;
        }
        
        #endregion
        
        public string WriteEnumerableToFile(string fileName, IEnumerable en)
        {
            return WriteEnumerableToFile(fileName, en, false);
        }
        
        /// <summary>
        /// A null name publishes an error and returns null; otherwise the name is placed under the
        /// script search path when one is set. The method returns the path actually written, which
        /// can differ from the request after retries.
        /// </summary>
        public string WriteEnumerableToFile(string fileName, IEnumerable en, bool plainStrings)
        {
            string outputFile = fileName;
            if (outputFile == null)
            {
                PublishMessage(MsgType.Error, "Expect fileName as string and array as Array type!");
                return null;
            }

            // Path.Combine keeps a rooted fileName as it is, so absolute names ignore the search
            // path.
            if (BackgrWorker != null && !string.IsNullOrEmpty(BackgrWorker.ScriptSearchPath))
                outputFile = Path.Combine(BackgrWorker.ScriptSearchPath, fileName);
            
            var ext = Path.GetExtension(fileName);
            var noext = Path.GetFileNameWithoutExtension(fileName);
            
            //retry 10 times
            var nr = 0;
            StreamWriter file = null;
            // An IOException, such as a locked file, moves to name_0.ext, name_1.ext and so on in
            // the same directory. After name_10 also fails, the exception is rethrown, so at most
            // 12 names are tried; other exception types are rethrown at once.
            while (file == null)
            {
                try
                {
                    file = File.CreateText(outputFile);
                }
                catch (Exception e)
                {
                    if (!(e is IOException) || nr > 10)
                        throw;   //we had a problem 10 times
                    
                    var newFileName = $"{noext}_{nr++}{ext}";
                    
                    var path = Path.Combine(Path.GetDirectoryName(outputFile), newFileName);
                    
                    PublishMessage(MsgType.Warning, "WriteEnumerableToFile: failed to write {0} ({1}), will try {2}",Path.GetFileName(outputFile), e.Message, newFileName);
                    
                    outputFile = path;
                }
            } 

            if (!plainStrings)
            {
                // Without plainStrings the whole sequence is formatted by EnumerableToString into
                // a single write.
                var str = en.EnumerableToString("");
                file.Write(str);
            }
            else
            {
                // plainStrings requires a sequence of strings; otherwise the file, already
                // created, is closed empty and null is returned.
                if (!(en is IEnumerable<string>))
                {
                    file.Close();
                    PublishMessage(MsgType.Error, "WriteEnumerableToFile: en is not IEnumerable<string>");
                    return null;
                }
                var lines = (IEnumerable<string>) en;
                foreach (var line in lines)
                {
                    file.WriteLine(line);
                }
            }
            file.Close();
            
            PublishMessage(MsgType.Info, "WriteEnumerableToFile: succesfully written {0}",Path.GetFileName(outputFile));
            
            return outputFile; }

        #endregion

        #region We need this more frequent!
        
        ///<summary>
        ///Backup matching files from source directory to destination directory also
        ///compressing it (or not) automatically and after successfull backup (or not)
        ///delete the source file.
        ///</summary>
        ///<param name="searchPattern">a file search pattern with wildcards, e.g. "*.*"</param>
        ///<param name="searchDirectory">The Source Directory</param>
        ///<param name="destDirectory">The Destination Directory</param>
        ///<param name="destAutoRename">if true then rename the destination file if it alreadf exists --> will become filename_0.film etc.</param>
        ///<param name="zipped">Zip the file automatically while backing it up.</param>
        ///<param name="delete">Delete the file after Backup.</param>
        ///<param name="ignoreFiles">An array of file names that should not be backupped from this very directory, e.g. we don't want to backup the transfer list (or this backup method list)</param>
        /// <returns>true we could successfully backup all files</returns>
        public bool BackupFiles(string searchPattern, string searchDirectory, string destDirectory, bool destAutoRename, bool zipped, bool delete, params string[] ignoreFiles)
        {
            // Only the top directory is searched; subdirectories are not backed up.
            var files = Directory.GetFiles(searchDirectory, searchPattern, SearchOption.TopDirectoryOnly);
            return BackupFiles(files, destDirectory, destAutoRename, zipped, delete, ignoreFiles);
        }

        ///<summary>
        ///Backup matching files from source directory to destination directory also
        ///compressing it (or not) automatically and after successfull backup (or not)
        ///delete the source file.
        ///</summary>
        ///<param name="files">the file paths</param>
        ///<param name="destDirectory">The Destination Directory</param>
        ///<param name="destAutoRename">if true then rename the destination file if it alreadf exists --> will become filename_0.film etc.</param>
        ///<param name="zipped">Zip the file automatically while backing it up.</param>
        ///<param name="delete">Delete the file after Backup.</param>
        ///<param name="ignoreFiles">An array of file names that should not be backupped from this very directory, e.g. we don't want to backup the transfer list (or this backup method list)</param>
        /// <returns>true we could successfully backup all files</returns>
        public bool BackupFiles(IEnumerable<string> files, string destDirectory, bool destAutoRename, bool zipped, bool delete, params string[] ignoreFiles)
        {
            // Keeps going after a failed file and returns false if any BackupFile call returned
            // null; an empty file list returns true.
            var rVal = true;
            foreach (var file in files)
            {
                // Ignore entries are compared against both the full path strings that
                // Directory.GetFiles returns and the bare file names.
                if(ignoreFiles != null && (ignoreFiles.Contains(file) || ignoreFiles.Contains(Path.GetFileName(file))))
                    continue;
                if(BackupFile(file, destDirectory, destAutoRename, zipped, delete) == null)
                    rVal = false;
            }
            return rVal;
        }
        
        /// <summary>
        /// Writes one line per element in the form "0x" plus uppercase hex, so 255 becomes "0xFF";
        /// the X format requires integral values. Returns the full path written.
        /// </summary>
        public string WriteHexToFile(string fileName, Array array)
        {
            string outputFile = fileName;
            Array arr = array;
            if (outputFile == null || arr == null)
            {
                PublishMessage(MsgType.Error, "Expect fileName as string and array as Array type!");
                return null;
            }

            // BackgrWorker must be set here; a non-empty search path is prepended to the name.
            if (!string.IsNullOrEmpty(BackgrWorker.ScriptSearchPath))
                outputFile = Path.Combine(BackgrWorker.ScriptSearchPath, outputFile);
            var file = File.CreateText(outputFile);
            file.AutoFlush = true;
            var i = 0;
            foreach (var val in arr)
            {
                file.WriteLine("0x{0:X}",val);
                i++;
            }
            file.Close();
            PublishMessage(MsgType.Info,"Stored {0} to {1}",i, outputFile);
            return outputFile;
        }

        /// <summary>
        /// Write a (string-)text to file
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="txt"></param>
        /// <returns>the filename including script path</returns>
        public string WriteTextToFile(string fileName, string txt)
        {
            // Replaces any existing content, whereas AppendTextToFile adds to it and creates the
            // file if it does not exist.
            string outputFile = fileName;
            if(!string.IsNullOrEmpty(BackgrWorker.ScriptSearchPath))
                outputFile = Path.Combine(BackgrWorker.ScriptSearchPath, outputFile);
            File.WriteAllText(outputFile, txt);
            
            return outputFile;
        }
        
        /// <summary>
        /// Write a (string-)text to file
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="txt"></param>
        /// <returns>the filename including script path</returns>
        public string AppendTextToFile(string fileName, string txt)
        {
            string outputFile = fileName;
            if(!string.IsNullOrEmpty(BackgrWorker.ScriptSearchPath))
                outputFile = Path.Combine(BackgrWorker.ScriptSearchPath, outputFile);
            File.AppendAllText(outputFile, txt);
            
            return outputFile;
        }

        /// <summary>
        /// Reads one hex value per line, with an optional "0x" prefix, and compares the values with
        /// the array element by element. Each mismatch is reported with its index, and a difference
        /// in count is reported as well. A blank or non-hex line makes Int32.Parse throw.
        /// </summary>
        public bool CompareHexToFile(string fileName, Array array)
        {
            string filePath = fileName;
            Array arr = array;
            if (filePath == null || arr == null)
            {
                PublishMessage(MsgType.Error, "Expect fileName as string and array as Array type!");
                return false;
            }

            if (!string.IsNullOrEmpty(BackgrWorker.ScriptSearchPath))
                filePath = Path.Combine(BackgrWorker.ScriptSearchPath, filePath);

            var lines = File.ReadAllLines(filePath);
            var fileItems = new int[lines.Length];
            int i = 0;
            foreach (var line in lines)
            {
                var lineTrim = line.Replace("0x", "").Trim();
                fileItems[i++] = Int32.Parse(lineTrim, NumberStyles.AllowHexSpecifier);
            }
            var bRval = true;

            i = -1;
            foreach (var val in arr)
            {
                i++;
                // Elements beyond the file's values are not compared, but they still count toward
                // the length check.
                if (i >= fileItems.Length) continue;
                var num = (int)val.TryConvertBestChoice(typeof(int));
                
                if (fileItems[i] == num)
                    continue;
                PublishMessage(MsgType.Error,"Expect 0x{0:X} from file but got 0x{1:X} at 0x{2:X}", fileItems[i], num, i);
                bRval = false;
            }

            // i holds the last index, so adding one gives the element count; for an empty array,
            // -1 becomes 0.
            i++;
            if (i != fileItems.Length)
            {
                PublishMessage(MsgType.Error, "Expect {0} values from file but array contained {1} values!", fileItems.Length, i);
                bRval = false;
            }

            if (bRval)
                PublishMessage(MsgType.Info,"Check successful!");
                
            
            return bRval;
        }

        /// <summary>
        /// Copy a file, relative paths for source file and  then  and adds a 
        /// relative path to be added to destFilename if destFilename is relative.
        /// </summary>
        /// <param name="sourceFileName">path, the source</param>
        /// <param name="destFileName">path, destination file path, if only the name is given  a local file will be created (not executor path AND not the sourceFile's dir) </param>
        /// <param name="overwrite"></param>
        /// <param name="destPath">relative path </param>
        /// <returns>returns a fully qualified path of the destination filename</returns>
        public string CopyFile(string sourceFileName, string destFileName, bool overwrite, string destPath)
        {
            // A rooted destFileName is used as given. A bare file name is placed next to the
            // source when the source has a directory; otherwise destPath, if given, is combined
            // with the file name only. In any other case the path stays relative to the working
            // directory. For example, "data/a.txt" copied to "b.txt" lands in "data/b.txt".
            var sourcePath = Path.GetDirectoryName(sourceFileName);
            var destDirectory = Path.GetDirectoryName(destFileName);
            var destFile = Path.GetFileName(destFileName);
            if (string.IsNullOrWhiteSpace(destFile))
            {
                PublishMessage(MsgType.Error, "Invalid file name: {0}", destFileName);
                return null;
            }
            
            //note that already in the first step if sourceFile ain't fully qualified, it will be built in local working directory ;-)
            
            //prepend destination path (which may be relative itself) to destFile, if destFile is not fully qualified
            if (!Path.IsPathRooted(destFileName))
            {
                // When destPath applies, only the file name is kept, so any relative directory in
                // destFileName is dropped.
                if (string.IsNullOrWhiteSpace(destDirectory) && !string.IsNullOrWhiteSpace(sourcePath))
                    destFileName = Path.Combine(sourcePath, destFile);
                else if (!string.IsNullOrWhiteSpace(destPath))
                    destFileName = Path.Combine(destPath, destFile);
            }

            try
            {
                File.Copy(sourceFileName, destFileName, overwrite);
            }
            catch (Exception e)
            {
                PublishMessage(MsgType.Error, "Failed to copy file: {0}", e.CombineAllExceptions());
                return null;
            }
            
            return destFileName;
        }

        /// <summary>
        ///     Backup a file to a destination directory
        /// </summary>
        /// <param name="path">Source file path</param>
        /// <param name="destPath">local destination path</param>
        /// <param name="destAutoRename">Rename if it already exists (named with auto-generated id)</param>
        /// <param name="zipped">be zip the file?</param>
        /// <param name="deleteAfterBackup">should the file being deleted?</param>
        /// <returns>The final destination file name (not a path)</returns>
        public string BackupFile(string path, string destPath, bool destAutoRename, bool zipped, bool deleteAfterBackup)
        {
            // Returns the destination file path on success and null on every failure, after
            // publishing the reason.
            if (string.IsNullOrEmpty(destPath))
            {
                PublishMessage(MsgType.Warning, @"BackupFile: No destination given.... Won't backup file!");
                return null;
            }
            
            if (!new DirectoryInfo(destPath).Exists)
                PublishMessage(MsgType.Warning, "BackupFile: Destination path {0} not found", destPath);
            
            // presPath is the root of the destination and dir is the destination's parent; for
            // "D:\backup\run" these are "D:\" and "D:\backup".
            var presPath = Path.GetPathRoot(destPath);
            var dir = Path.GetDirectoryName(destPath);

            // The root access check is retried every 5 s, counting i down from 10. That gives the
            // first try plus 10 retries, roughly 50 s, after which the method goes on whether or
            // not the check passed.
            var i = 10;
            while (true)
            {
                try
                {
                    var fioPerm = new FileIOPermission(FileIOPermissionAccess.PathDiscovery, presPath);
                    fioPerm.Demand();
                }
                catch (SecurityException e)
                {
                    PublishMessage(MsgType.Warning, "BackupFile[{0}]: Failed, will try again: {1}", i, e.CombineAllExceptions());
                    //noerr/perm to write on df:\
                    if (i-- > 0)
                    {
                        SleepSeconds(5);
                        continue;
                    }
                }
                break;
            }
            
            #region Test for permissions

            // A failed read/write check on the parent directory is only reported; the backup still
            // proceeds.
            try
            {
                var fioPerm = new FileIOPermission(FileIOPermissionAccess.Write | FileIOPermissionAccess.Read, dir);
                fioPerm.Demand();
            }
            catch (SecurityException e)
            {
                PublishMessage(MsgType.Warning, "BackupFile[{0}]: Failed, will try again: {1}", i, e.CombineAllExceptions());
            }
            #endregion

            // A destination directory that does not exist is created; if it still does not exist
            // afterwards, the backup is abandoned.
            if (!Directory.Exists(destPath))
            {
                PublishMessage(MsgType.Warning, "BackupFile: Destination path {0} not found, will create it!", destPath);
                Directory.CreateDirectory(destPath);
                
                if(!Directory.Exists(destPath))
                {
                    PublishMessage(MsgType.Warning, "BackupFile: Failed to create destination path {0}!", destPath);
                    return null;
                }
            }
            
            //if file not exist, skip backup
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                PublishMessage(MsgType.Error, "File {0} not found!", path);
                return null;
            }

            // The destination keeps the source file's name under destPath.
            var file = Path.GetFileName(path);
            var destFile = Path.Combine(destPath, file);

            var destFileNoExt = Path.GetFileNameWithoutExtension(file);
            var destFileExt = Path.GetExtension(file);

            // Compression adds ".gz" both to the full name and to the extension used for renames,
            // so "log.txt" becomes "log.txt.gz" and a clash gives "log_0.txt.gz".
            if (zipped)
            {
                destFileExt += ".gz";
                destFile += ".gz";
            }
            
            var nr = 0;
            // Each round checks the background worker's cancellation first. Without auto-rename
            // the existing file is overwritten after a warning; with it, numbered names are tried
            // until a free one is found.
            while(File.Exists(destFile))  // (not cancelled request)
            {
                if(BackgrWorker.IsCancellationPending)
                    return null;
                
                // Check if destination_file exits with same name
                //             => increase nr to get new name 
                if(!destAutoRename)
                {
                    PublishMessage(MsgType.Warning, "Destination already exists! Will overwrite file!");
                    break;
                }
                destFile = Path.Combine(destPath, $@"{destFileNoExt}_{nr++}{destFileExt}" );
            }

            // done separates a failure while writing the backup from a failure while deleting the
            // source afterwards, so the warning names the right step.
            var done = false;
            try
            {
                //compress back up file
                if (zipped)
                    FileIOExtension.CompressFile(path, destFile);
                else
                    File.Copy(path, destFile, true);

                done = true;
                PublishMessage(MsgType.Info, "File backup stored to {0}", destFile);
                
                // The source is deleted only after the copy or compression has finished without an
                // exception.
                if (deleteAfterBackup)
                {
                    File.Delete(path);
                    
                    PublishMessage(MsgType.Info, "Local file {0} deleted.", file);
                }
            }
            catch (Exception e)
            {
                PublishMessage(MsgType.Warning,  done ? "Failed to delete file after backup to {0}: {1}" : "Failed to write backup file to {0}: {1}", destPath, e.CombineAllExceptions());
                return null;
            }

            return destFile; //backUpSuccess
        }
        
        /// <summary>
        /// Builds prefix_name, adds _repeatinfo when the worker reports one, and keeps name's
        /// extension. Directories and prefix's extension are dropped, so ("data.csv", "run.txt")
        /// with repeat info "3" gives "run_data_3.csv".
        /// </summary>
        public string GenerateFilenameWithPrefix(string name, string prefix)
        {
            var iteration = BackgrWorker.CurrentRepeatInfo;
            if (string.IsNullOrWhiteSpace(iteration))
                iteration = "";
            else
                iteration = "_" + iteration;

            return $"{Path.GetFileNameWithoutExtension(prefix)}_{Path.GetFileNameWithoutExtension(name)}{iteration}{Path.GetExtension(name)}";

        } // generateFilenameWithPrefix()
        #endregion

        #region NTC Temperture and resistance converter
        /// <summary>
        /// Does nothing when no table is found for the name or when spline mode is already active;
        /// the stored model, if any, is kept for later.
        /// </summary>
        public void SetTempNTCModelCubicSpline(string ntcMPN)
        {
            var ntc = LoadNTCTable(ntcMPN);
            if (ntc == null)
                return;
            //already set to IntplCubicSpline?
            if(ntc.IntplType == Res2Temp.InterpolationType.IntplCubicSpline)
                return;
            ntc.SetIntplCubicSpline();
        }

        public void SetTempNTCModelSteinhartHart(string ntcMPN)
        {
            SetTempNTCModelSteinhartHart(ntcMPN, 1);
        }
        
        /// <summary>
        /// Fits 1/(T+273.15) as a + b ln R + c ln³R (Steinhart-Hart with table temperatures in °C),
        /// with table resistances scaled by rgc.
        /// </summary>
        public void SetTempNTCModelSteinhartHart(string ntcMPN, double rgc)
        {
            var ntc = LoadNTCTable(ntcMPN);
            if (ntc == null)
                return;
            // With rgc unchanged and a model already active, nothing is done.
            if(!ntc.RgcChange(rgc) && ntc.IntplType == Res2Temp.InterpolationType.CustomModel)
                return;
 
            // With rgc unchanged and a model stored but inactive, the model fitted last is
            // re-enabled, whichever SetTempNTCModel method fitted it.
            if(!ntc.RgcChange(rgc) && ntc.HasCustomModel)
            {
                ntc.SetCustomModel();
                return;
            }
            
            // The stored rgc starts at 0, so the first call with rgc 1 counts as a change and fits
            // here.
            ntc.SetCustomModel
            (
                temp => 1 / (temp+273.15),
                temp => (1 / temp)-273.15,
                new Func<double,double>[]
                {
                    res => 1,
                    res => Math.Log(res),
                    res => Math.Pow(Math.Log(res),3),
                }, rgc
            );
        }
        
        /// <summary>
        /// Like SteinhartHart but with logarithms of R/rRef and no resistance scaling. Any active
        /// model makes it return, and a stored model is reused, so a new rRef only takes effect
        /// after ResetTempNTCModel.
        /// </summary>
        public void SetTempNTCModelSteinhartHartAlt(string ntcMPN, double rRef)
        {
            var ntc = LoadNTCTable(ntcMPN);
            if (ntc == null)
                return;
            //already set to Custom Model set?
            if(ntc.IntplType == Res2Temp.InterpolationType.CustomModel)
                return;
            if (ntc.HasCustomModel)
            {
                PublishMessage(MsgType.Warning, "Some Custom model already defined, default is to use the defined one. Use ResetTempNTCModel before changing to a new model!");
                ntc.SetCustomModel();
                return;
            }
            // The lambdas capture this copy, so the fitted model keeps the rRef it was fitted
            // with.
            var referenceResistor = rRef;
            ntc.SetCustomModel
            (
                temp => 1 / (temp + 273.15),
                temp => 1 / temp - 273.15,
                new Func<double, double>[]
                {
                    res => 1,
                    res => Math.Log(res / referenceResistor),
                    res => Math.Pow(Math.Log(res / referenceResistor), 3),
                },1
            );

        }
        /// <summary>
        /// Fits the same three-term basis as SteinhartHart with rgc 1, but only when no model is
        /// stored; an existing one is re-enabled or left active as it is.
        /// </summary>
        public void SetTempNTCModelSteinhartHartSQTC(string ntcMPN, bool preFix)
        {
            var ntc = LoadNTCTable(ntcMPN);
            if (ntc == null)
                return;
            //already set to Custom Model set?
            if(ntc.IntplType == Res2Temp.InterpolationType.CustomModel)
                return;
            //in this case we do actually need this step
            if (ntc.HasCustomModel)
            {
                ntc.SetCustomModel();
                return;
            }

            ntc.SetCustomModel
            (
                temp => 1 / (temp+273.15),
                temp => 1/temp-273.15,
                new Func<double, double>[]
                {
                    res => 1,
                    res => Math.Log(res),
                    res => Math.Pow(Math.Log(res), 3),
                },1
            );

        }
        /// <summary>
        /// Unknown names do nothing because of the null-conditional call; known ones return to
        /// spline mode.
        /// </summary>
        public void ResetTempNTCModel(string ntcMPN)
        {
            LoadNTCTable(ntcMPN)?.ClrCustomModel();
        }

        /// <summary>
        /// Returns the coefficients in basis order [a, b, c] only while a model is active; a table
        /// that cannot be found also leads to the error and null.
        /// </summary>
        public double[] GetTempNTCModelSteinhartHartPars(string ntcMPN)
        {
            var ntc = LoadNTCTable(ntcMPN);
            if (ntc?.IntplType == Res2Temp.InterpolationType.CustomModel)
                return ntc.GetCustomModelPars();
            PublishMessage(MsgType.Error,"SteinhartHart model not yet initialized, call some SetTempNTCModelStein... first");
            return null;
        }

        /// <summary>
        /// Looks in the static cache first; otherwise the file is searched through the background
        /// worker's search paths, so BckWorker must be set. A table that cannot be found is not
        /// cached, so each later call searches again.
        /// </summary>
        private static Res2Temp LoadNTCTable(string ntcMPN)
        {
            if (_ntcCurves == null)
                _ntcCurves=new Dictionary<string, Res2Temp>();
            // The key comparison is case-sensitive, so names differing only in case load and cache
            // separate curves.
            if (_ntcCurves.TryGetValue(ntcMPN, out var ntc))
                return ntc;
            var file = ntcMPN.SearchForFile(BckWorker.ScriptSearchPathEnum);
            if(string.IsNullOrWhiteSpace(file) || !File.Exists(file))
                return null;
            var csv = File.OpenText(file);
            var sep = new char[]{','};
            var tempList = new List<double>(4096);
            var resList = new List<double>(4096);
            var resFirstCol = false;
            while (!csv.EndOfStream)
            {
                // Lines with fewer than two non-empty fields are skipped.
                var arr = csv.ReadLine().Split(sep, StringSplitOptions.RemoveEmptyEntries);
                if(arr.Length<2)
                    continue;
                // A non-numeric line counts as a header. If its first field mentions "res" or its
                // second mentions "temp", the columns are read as resistance,temperature;
                // otherwise temperature,resistance. For example, "Resistance,Temperature" selects
                // resistance-first.
                if (!double.TryParse(arr[0], out var d0) || !double.TryParse(arr[1], out var d1))
                {
                    if (!arr[1].ToLower().Contains("temp") && !arr[0].ToLower().Contains("res"))
                        continue;
                    resFirstCol = true;
                    continue;
                }
                // Numbers are parsed in the current culture and sorted into the two lists
                // according to the header.
                tempList.Add(resFirstCol ? d1 : d0);
                resList.Add(resFirstCol ? d0 : d1);
            }
            csv.Close();
            var res = resList.ToArray();
            var t = tempList.ToArray();
            // The spline is built at this point from the table's values, and the curve starts in
            // spline mode.
            ntc = new Res2Temp(t,res);
            _ntcCurves.Add(ntcMPN, ntc);
            return ntc;
        }
        
        /// <summary>
        /// With refHighSide, the reference resistor carries the current from voltREF to the NTC
        /// node: I = (voltREF - voltNTC)/refOhms. For example, 3.3 V, 1.65 V and 10 kΩ give 10 kΩ.
        /// Otherwise voltREF is taken as the drop across the reference itself: 2.0 V over 10 kΩ
        /// with 1.0 V across the NTC gives 5 kΩ.
        /// </summary>
        public double GetTempNTC(string ntcMPN, double voltNTC, double voltREF, double refOhms, bool refHighSide)
        {
            var ntc = LoadNTCTable(ntcMPN);
            if (ntc == null)
                return double.NaN;

            //current through both resistor           
            var iview = refHighSide ? (voltREF - voltNTC) / refOhms : voltREF / refOhms;
            // The NTC resistance is its voltage divided by the shared series current; zero current
            // gives an infinite or NaN resistance.
            var res = voltNTC / iview;

            return ntc.GetTemperature(res);
        }

        /// <summary>
        /// Takes the resistance directly and returns NaN when no table is found.
        /// </summary>
        public double GetTempNTC(string ntcMPN, double rNTC)
        {
            var ntc = LoadNTCTable(ntcMPN);
            return ntc == null ? double.NaN : ntc.GetTemperature(rNTC);
        }

        #endregion
        #endregion

        #region Observer pattern implementation
        /// <summary>
        /// Receives the observer that has just been stored in Obsrv.
        /// </summary>
        public delegate void ObserverCreatedEventHandler(object sender, IObserver<ObsVal<object, object>> o);

        /// <summary>
        /// Raised each time the Create callback runs, that is, each time the shared RefCount
        /// subscription connects.
        /// </summary>
        public event ObserverCreatedEventHandler ObserverCreatedEvent;

        protected virtual void RaiseObserverCreatedEvent(IObserver<ObsVal<object, object>> o)
        {
            ObserverCreatedEvent?.Invoke(this, o);
        }

        /// <summary>
        /// The subscribe callback stores the observer, so IsObserved turns true and the next
        /// publish flushes the backlog. Disposal completes the observer and clears Obsrv, so later
        /// messages are buffered again.
        /// </summary>
        protected IObservable<ObsVal<object, object>> CreateObservable()
        {
            return System.Reactive.Linq.Observable.Create((IObserver<ObsVal<object, object>> o) =>
            {
                // Only one observer is held at a time; a new connection replaces the stored one.
                Obsrv = o;
                RaiseObserverCreatedEvent(o);

                Console.WriteLine("Observer has subscribed");
                // Both console lines pass through Write(char) when console output is routed to
                // this writer.
                return Disposable.Create(() =>
                {
                    Obsrv.OnCompleted();
                    Obsrv = null;

                    Console.WriteLine("Observer has unsubscribed");
                });
            });
        }

        #endregion
    }
}
