using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using OBDEREN.ComInterfaces;
using OBDEREN.Common.MethodParse;
using OBDEREN.Common.Utils;
using OBDEREN.Instruments;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Background;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.Testbench
{
    /// <summary>
    /// Base of the testbenches. A bench is the exec object "Tb" of its background worker, runs
    /// its exec file there and keeps the random lists and variables of the test code. Tba adds
    /// the typed device, communicator and board.
    /// </summary>
    public abstract class TbBase : MessagePublisher
    {
        /// <summary>
        /// Start arguments, each Name=Value: TestbenchType (TESTBENCH_TYPE), Exec (EXEC, C# run with
        /// Tb bound to the bench) and EnableExpert (ENABLEEXPERT). Any other name is a generic
        /// attribute, the bench property of that name (e.g. LogFile, ExecFile, AutoConnect).
        /// </summary>
        public enum Parameters { TESTBENCH_TYPE, EXEC, ENABLEEXPERT, GENERICATRIBUTES }

        public delegate void ExecuteCommandsDoneEventHandler(object sender);

        /// <summary>
        /// Raised on the background worker once ExecuteCommands has run the exec file, also when
        /// the file is missing or stopped on an error.
        /// </summary>
        public event ExecuteCommandsDoneEventHandler ExecuteCommandsDoneEvent;

        private class RandList
        {
            public Func<IEnumerable> Allowed;
            public bool RemoveFetched;
            public readonly List<object> Values = new List<object>();
        }

        private readonly Dictionary<string, RandList> _randLists = new Dictionary<string, RandList>();
        private readonly Dictionary<string, object> _vars = new Dictionary<string, object>();
        private readonly object _logLock = new object();
        private IDisposable _logSubscription;
        private string _logFile;
        private string _execFile;

        protected TbBase()
        {
            AutoConnect = true;
            BackgrWorker = new QueuedBackgroundWorker();
            BackgrWorker.AddExecutionObject("Tb", this);
            // Whoever subscribes to the bench also gets the messages of its parts and its worker.
            ObserverCreatedEvent += (sender, observer) => JoinAll();
        }

        #region Start arguments

        /// <summary>
        /// The parameter an argument (Name=Value, or the name alone) belongs to. Names compare with
        /// the enum names ignoring case and underscores (TestbenchType is TESTBENCH_TYPE); any other
        /// name is GENERICATRIBUTES.
        /// </summary>
        public static Parameters ParameterOf(string arg)
        {
            var name = arg.Split('=')[0].Trim().Replace("_", "");
            foreach (Parameters p in Enum.GetValues(typeof(Parameters)))
            {
                if (string.Equals(p.ToString().Replace("_", ""), name, StringComparison.OrdinalIgnoreCase))
                    return p;
            }
            return Parameters.GENERICATRIBUTES;
        }

        /// <summary>
        /// Creates the bench of the TestbenchType argument, sets EnableExpert and the generic
        /// attributes, then runs Exec; Init is left to the caller. Values may be quoted, and a
        /// later argument overrides an earlier one. TestbenchType is a bench class name or
        /// Tba&lt;Device, Com, Board&gt;, which yields the bench class derived from that Tba (only
        /// those wire the board ID and the device detection), or that Tba when none derives from it.
        /// </summary>
        public static TbBase Create(params string[] args)
        {
            string typeName = null;
            string exec = null;
            var attributes = new List<string[]>();
            foreach (var arg in args.Where(a => !string.IsNullOrWhiteSpace(a)))
            {
                var nameValue = arg.Split(new[] { '=' }, 2);
                if (nameValue.Length < 2)
                    throw new ArgumentException("Argument is not Name=Value: " + arg);
                var value = nameValue[1].Trim().Trim('"');
                switch (ParameterOf(arg))
                {
                    case Parameters.TESTBENCH_TYPE:
                        typeName = value;
                        break;
                    case Parameters.EXEC:
                        exec = value;
                        break;
                    default:
                        attributes.Add(new[] { nameValue[0].Trim(), value });
                        break;
                }
            }
            if (typeName == null)
                throw new ArgumentException("Missing argument TestbenchType=<bench type>");

            var tb = (TbBase)Activator.CreateInstance(FindBenchType(typeName));
            foreach (var attribute in attributes)
                tb.SetAttribute(attribute[0], attribute[1]);
            if (!string.IsNullOrWhiteSpace(exec))
                tb.Exec(exec);
            return tb;
        }

        private static Type FindBenchType(string typeName)
        {
            // The benches live in assemblies beside this one that nothing may have loaded yet.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "OBDEREN.Testbench.*.dll"))
                Assembly.Load(Path.GetFileNameWithoutExtension(file));
            var types = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetName().Name.StartsWith("OBDEREN."))
                .SelectMany(a => a.GetTypes())
                .ToArray();
            Func<string, Type> find = name => types.FirstOrDefault(t => t.Name == name.Trim() || t.FullName == name.Trim())
                                              ?? throw new ArgumentException("Unknown type in TestbenchType: " + name);

            var generic = Regex.Match(typeName, @"^\s*Tba\s*<(.+)>\s*$");
            if (!generic.Success)
                return find(typeName);
            var tba = typeof(Tba<,,>).MakeGenericType(generic.Groups[1].Value.Split(',').Select(find).ToArray());
            var benches = types.Where(t => t.BaseType == tba && !t.IsAbstract).ToArray();
            if (benches.Length > 1)
                throw new ArgumentException("TestbenchType " + typeName + " is ambiguous: " + string.Join(", ", benches.Select(t => t.Name)));
            return benches.FirstOrDefault() ?? tba;
        }

        private void SetAttribute(string name, string value)
        {
            var pi = GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (pi == null || !pi.CanWrite)
            {
                PublishMessage(MsgType.Error, "Testbench {0} has no property {1}", GetType().Name, name);
                return;
            }
            string error = null;
            var parsed = pi.PropertyType == typeof(string) ? value : MethodProcessing.ParseParameter(pi.PropertyType, value, out error);
            if (!string.IsNullOrEmpty(error))
            {
                PublishMessage(MsgType.Error, "Testbench property {0}: {1}", name, error);
                return;
            }
            pi.SetValue(this, parsed, null);
        }

        /// <summary>
        /// Runs C# on the caller's thread with Tb, Device, Com, Board and Bw in scope (the
        /// worker's compiler template); compile errors and exceptions are published as errors.
        /// </summary>
        private void Exec(string code)
        {
            try
            {
                BackgrWorker.Expr(code, "CS", false);
            }
            catch (Exception ex)
            {
                PublishMessage(MsgType.Error, "Exec: " + ex.CombineAllExceptions());
            }
        }

        #endregion

        #region Parts

        public abstract ComBase ComB { get; }

        public abstract DeviceBase DeviceB { get; }

        /// <summary>
        /// Creates the device, communicator and board and joins them.
        /// </summary>
        public abstract void Init();

        /// <summary>
        /// Opens the communicator on port ("" tries every port) and initialises the board.
        /// </summary>
        public abstract bool Connect(string port);

        public virtual bool InitDefault()
        {
            return ComB.IsConnected;
        }

        public bool CleanUp()
        {
            return CleanUp(BackgrWorker.TestResult);
        }

        /// <param name="tbResult">Result of the bench run; CleanUp() passes the worker's TestResult.</param>
        public abstract bool CleanUp(bool tbResult);

        /// <summary>
        /// Reads the instruments among the exec objects that have EnableAutoRead set.
        /// </summary>
        public void ReadAllInstruments()
        {
            foreach (var instrument in BackgrWorker.ExecObjects.Select(o => o.Value.Tag).OfType<IInstruments>().Where(i => i.EnableAutoRead))
                instrument.ReadDefault();
        }

        protected virtual void JoinAll()
        {
            Join(BackgrWorker);
        }

        protected void Join(IMessagePublisher publisher)
        {
            publisher?.SetObserv(Observable, Observer);
        }

        #endregion

        #region Settings and exec file

        public bool EnableExpert { get; set; }

        /// <summary>
        /// The GUI connects on its own once the exec file has run.
        /// </summary>
        public bool AutoConnect { get; set; }

        /// <summary>
        /// File that the bench's messages are appended to while it is set.
        /// </summary>
        public string LogFile
        {
            get { return _logFile; }
            set
            {
                _logSubscription?.Dispose();
                _logSubscription = null;
                _logFile = value;
                if (string.IsNullOrWhiteSpace(value))
                    return;
                _logSubscription = Observable.Subscribe(m =>
                {
                    lock (_logLock)
                        File.AppendAllText(value, m.ToString(BaseObsVal.StringFormat.TimeStamp | BaseObsVal.StringFormat.Name | BaseObsVal.StringFormat.SenderType) + Environment.NewLine);
                });
            }
        }

        /// <summary>
        /// The bench's command file; by default &lt;bench class&gt;.exec in the worker's
        /// GetBestAppFolder().
        /// </summary>
        public string ExecFile
        {
            get { return _execFile ?? Path.Combine(BackgrWorker.GetBestAppFolder(), GetType().Name + ".exec"); }
            set { _execFile = value; }
        }

        /// <summary>
        /// Queues the exec file on the background worker: its #define lines set what IsDefined
        /// answers, its commands run with the bench as "Tb". The worker publishes a faulty command
        /// as an error and stops the file. A missing file is only reported.
        /// </summary>
        /// <param name="raiseDoneEvent">Raise ExecuteCommandsDoneEvent when the file is done.</param>
        public void ExecuteCommands(bool raiseDoneEvent)
        {
            var file = ExecFile;
            Func<bool, bool> done = result =>
            {
                if (raiseDoneEvent)
                    ExecuteCommandsDoneEvent?.Invoke(this);
                return result;
            };
            if (File.Exists(file))
            {
                BackgrWorker.EnqueueRunFromFile(file, false, null, done);
                return;
            }
            PublishMessage(MsgType.Info, "No exec file {0}", file);
            // Raised from the worker as well, never before the caller is waiting for it.
            BackgrWorker.EnqueueActionRun(() => done(true));
        }

        #endregion

        #region Random lists

        /// <summary>
        /// Sets up the random list name. With rf set, RandGet hands out each allowed value once and
        /// refills the list from allowed when it is empty; otherwise values may repeat.
        /// </summary>
        public void RandInit<T>(string name, Func<T[]> allowed, bool rf)
        {
            if (allowed == null)
            {
                PublishMessage(MsgType.Error, "RandInit: no allowed values given for {0}", name);
                return;
            }
            _randLists[name] = new RandList { Allowed = () => allowed() ?? new T[0], RemoveFetched = rf };
        }

        public object RandGet(string name)
        {
            RandList list;
            if (!_randLists.TryGetValue(name, out list))
            {
                PublishMessage(MsgType.Error, "RandGet: {0} wasn't set up by RandInit", name);
                return null;
            }
            if (list.Values.Count == 0)
                list.Values.AddRange(list.Allowed().Cast<object>());
            if (list.Values.Count == 0)
            {
                PublishMessage(MsgType.Error, "RandGet: {0} has no allowed values", name);
                return null;
            }
            int i;
            var val = list.Values.RandGet(out i);
            if (list.RemoveFetched)
                list.Values.RemoveAt(i);
            PublishMessage(MsgType.Info, "{0}: {1}", name, val);
            return val;
        }

        /// <summary>
        /// A value of the random list name: drawn from a ContinuousRange entry, converted otherwise.
        /// </summary>
        public double RandGetDouble(string name)
        {
            var val = RandGet(name);
            var range = val as ContinuousRange;
            return range != null ? range.GetRandom(Rand) : Convert.ToDouble(val);
        }

        #endregion

        #region Variables

        public dynamic GetVar(string name)
        {
            object val;
            if (!_vars.TryGetValue(name, out val))
                PublishMessage(MsgType.Error, "Variable {0} isn't defined", name);
            return val;
        }

        public void SetVar(string name, object value)
        {
            _vars[name] = value;
        }

        public void ClrVar(string name)
        {
            _vars.Remove(name);
        }

        public bool IsVarDefined(string name)
        {
            return _vars.ContainsKey(name);
        }

        /// <summary>
        /// ReportList of the variable varName.
        /// </summary>
        public string ReportList(string varName)
        {
            var list = (object)GetVar(varName) as IEnumerable;
            return list == null ? "" : ReportList(list);
        }

        #endregion

        /// <summary>
        /// Checks the register enum T: the bytes of a multi-byte register are named NAME_hi_lo,
        /// hold 8 bits each and sit at consecutive addresses, most significant byte first and the
        /// last one ending at bit 0. Each byte that doesn't fit is published as a failure.
        /// </summary>
        public bool RegsBitOffsetCheck<T>() where T : struct
        {
            var ok = true;
            var registers = Enum.GetNames(typeof(T))
                .Select(n => new { Name = n, Bits = Regex.Match(n, @"^(.+)_(\d+)_(\d+)$"), Addr = Convert.ToInt32(Enum.Parse(typeof(T), n)) })
                .Where(r => r.Bits.Success)
                .GroupBy(r => r.Bits.Groups[1].Value);
            foreach (var register in registers)
            {
                var bytes = register.OrderBy(r => r.Addr).ToArray();
                var top = int.Parse(bytes[0].Bits.Groups[2].Value);
                for (var k = 0; k < bytes.Length; k++)
                {
                    var hi = int.Parse(bytes[k].Bits.Groups[2].Value);
                    var lo = int.Parse(bytes[k].Bits.Groups[3].Value);
                    if (bytes[k].Addr == bytes[0].Addr + k && hi == top - 8 * k && lo == hi - 7 && (k < bytes.Length - 1 || lo == 0))
                        continue;
                    ok = false;
                    PublishMessage(MsgType.Failure, "RegsBitOffsetCheck: {0} (0x{1:X}) doesn't fit the bytes of {2}", bytes[k].Name, bytes[k].Addr, register.Key);
                }
            }
            return ok;
        }
    }
}
