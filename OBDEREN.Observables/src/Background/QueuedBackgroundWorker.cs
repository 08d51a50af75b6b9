/*
 * Runs queued script work on a BackgroundWorker thread and sends every status, warning and
 * assertion result out through one MessagePublisher. EnqueueRunFromFile wraps a file or command
 * string in a CommandReader and builds two closures around it: a command function that reads and
 * enqueues commands, and a final function that reports the end and may restart the run. It packs
 * them into a WorkItem and starts the worker. While that item runs, _commandReader points at its
 * reader, so Execute and AddFileToStream can push more streams into the running script. Execution
 * objects are kept in a case-insensitive name map, and each change raises an event. Script calls
 * go through _scripting and return null with an error message while it is unset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using OBDEREN.Common;
using static OBDEREN.Common.MethodParse.MethodProcessing;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using Environment = System.Environment;
using System.Runtime;
using OBDEREN.CSharpCompilerService;

namespace OBDEREN.Observables.Background
{
    /// <summary>
    /// A provider that is a tandom queue for background tasks. Store all work in a queue, 
    /// executing them in the wanted sequence in the background.
    /// All jobs are processed by a qeueu.
    /// </summary>
    public partial class QueuedBackgroundWorker : BackgroundWorker, IMessagePublisher
    {
        /// <summary>
        /// Non-generic queue of work items. Enqueue locks on it, and Dequeue casts each entry with
        /// "as WorkItem", so any entry that is not a WorkItem comes back as null.
        /// </summary>
        private readonly Queue _queue; //queue for background work tasks

      /// <summary>
      /// Item the worker is running now. IsBusyPeriodic treats null as "nothing periodic running".
      /// </summary>
      private WorkItem _currentWorkItem;
      private WorkItem _canceledWorkItem;
      private readonly MessagePublisher _messagePublisher;
      private string _bestAppFolder;
      /// <summary>
      /// Reader of the script that is running. The command closure sets it and the final closure
      /// clears it unless the run repeats. Execute fails while it is null, and AddFileToStream then
      /// starts a new run instead.
      /// </summary>
      private CommandReader _commandReader;
      /// <summary>
      /// Scripting runtime used by the call, variable and search-path members. Each of them checks
      /// it through checkScripting first.
      /// </summary>
      private IScripting _scripting;
      public object EvalReturn;
      public bool ReportScriptCode;
      private object _tbObject;

      private const string ExprTmplUsing = "using <!OBJECT_NAMESPACE>;";
      /// <summary>
      /// Using-directive block for compiled script code, one directive per CRLF line, ending in a
      /// placeholder tag that is replaced with the testbench namespaces.
      /// </summary>
      private const string ExprTmplUsings = "using System;\r\nusing System.Collections;\r\nusing System.Collections.Generic;\r\nusing System.Linq;\r\nusing System.Linq.Expressions;\r\nusing System.Text;\r\nusing System.Text.RegularExpressions;\r\nusing System.Globalization;\r\nusing System.IO;\r\nusing OBDEREN.Observables;\r\nusing OBDEREN.Observables.Background;\r\nusing OBDEREN.Observables.Messaging;\r\nusing OBDEREN.Testbench;\r\nusing OBDEREN.Common;\r\nusing OBDEREN.Common.Utils;\r\nusing OBDEREN.ComInterfaces;\r\nusing OBDEREN.Instruments;\r\nusing MathNet.Numerics;\r\nusing MathNet.Numerics.LinearAlgebra;\r\nusing MathNet.Numerics.LinearAlgebra.Double;\r\nusing System.Runtime.Remoting.Messaging;\r\n<!TESTBENCH_NAMESPACES>";
      private string _exprUsings;
      /// <summary>
      /// CRLF-separated list of assembly file names for compiled script code, ending in a
      /// placeholder tag for the testbench assembly.
      /// </summary>
      private const string ExprAssemblies = "OBDEREN.ComInterfaces.dll\r\nOBDEREN.Testbench.dll\r\nOBDEREN.Observables.dll;\r\nOBDEREN.Common.dll\r\nOBDEREN.MixedSignalBoards.dll\r\nOBDEREN.MixedSignalDevices.dll\r\nMathNet.Numerics.dll\r\n<!TESTBENCH_ASSEMLBY>";
      private string _exprAssemblies;
      private const string CompileInitStrTbTypeTag = "<!TESTBENCH_TYPE>";
      private const string CompileInitStrRefTag = "<!REF_OBJ>";
      /// <summary>
      /// Preamble put before compiled code once the two tags above are replaced. It casts the
      /// referenced object to the testbench type as Tb and exposes its Device, Board, Com and
      /// BackgrWorker. It also defines four print delegates that publish Warning, Info, Error and
      /// Failure messages.
      /// </summary>
      private const string CompileInitStr = "\r\nvar Tb = (<!TESTBENCH_TYPE>)<!REF_OBJ>;\r\nvar Device = Tb.Device;\r\nvar Board = Tb.Board;\r\nvar Com = Tb.Com;\r\nvar Bw = Tb.BackgrWorker;\r\nPrintDlgt printWarning = (format, args) => Tb.PublishMessage(MsgType.Warning, format, args);\r\nPrintDlgt printInfo = (format, args) => Tb.PublishMessage(MsgType.Info, format, args);\r\nPrintDlgt printError = (format, args) => Tb.PublishMessage(MsgType.Error, format, args);\r\nPrintDlgt printFailure = (format, args) => Tb.PublishMessage(MsgType.Failure, format, args);\r\n";
      private string _compInitStr;

      public string UserCancel;
      private int _randomSleepMin;
      private bool _runtimeCompilerInitialized;
      private bool _useInstrNameInCSCode;

      /// <summary>
      /// Longest single Thread.Sleep in Sleep, in ms. Cancellation is therefore checked at least
      /// this often during a long sleep.
      /// </summary>
      public double MinSleepAtom = 1000d;
      /// <summary>
      /// Negative oversleep limit in ms. Sleep warns when its remaining time falls below this,
      /// meaning it slept more than 100 ms too long by default.
      /// </summary>
      public double SleepErrorReport = -100d;
      /// <summary>
      /// Combined test result. It starts true and only a failing AssertTrue or AssertFalse sets it
      /// false. Final functions pass it through finalAction, and a periodic run repeats only while
      /// it is true.
      /// </summary>
      private bool _tbResultAnding = true;
      private readonly Dictionary<string, Action> _actionsDictionary = new Dictionary<string, Action>();
      private readonly string[] _assmVoidList = new string[] { "VisualStudio", "Windows", "Drawing", "Controls", "ConsoleControl" };
      private readonly string[] _assmVoidListExact = new string[] { "mscorlib", "OBDEREN2947_8_9_GUI", "Mono.CSharp", "Microsoft.CSharp", "System", "System.Core", "OxyPlot", "SourceGrid" };
      private int _reportStringCharLimit = 255;
      private int _randomSleepMax = 10;
      private bool _reportLineNumbers = true;
      private readonly Queue<ObjectContainer<string, Dictionary<string, object>>> _returnLateQueue = new Queue<ObjectContainer<string, Dictionary<string, object>>>();
      private readonly Queue<object> _returnLateResultQueue = new Queue<object>();

      /// <summary>
      /// Cancellation support must be on, because the Sleep loop and the assert methods use
      /// CancelAsync and IsCancellationPending to stop work.
      /// </summary>
      public QueuedBackgroundWorker()
      {
         _messagePublisher = new MessagePublisher() { Sender = this };
         _queue = new Queue();
         WorkerSupportsCancellation = true;
         DoWork += bw_DoWork;
         RunWorkerCompleted += bw_RunWorkerCompleted;
      }

      #region get app dir
      /// <summary>
      /// get the best writable location for application data
      /// </summary>
      /// <returns>path</returns>
      public string GetBestAppFolder()
      {
         // Returns the cached folder, but only while it still exists. Otherwise the search runs
         // again.
         if (!string.IsNullOrWhiteSpace(_bestAppFolder) && Directory.Exists(_bestAppFolder)) return _bestAppFolder;

         //This is the standard path for application data on a logo compliant computer.
         string appBasePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
         // Application name taken from the domain's friendly name without extension, e.g.
         // "Tool.exe" gives "Tool". Both the app-data and home fallbacks use it as the subfolder.
         string appName = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
         string strAppData = Path.Combine(appBasePath, appName);

         string strBaseDir = AppDomain.CurrentDomain.BaseDirectory;

         // Fallback order: existing app-data subfolder, then create it, then create a subfolder of
         // the home folder, then the home folder itself. The base directory is used only when no
         // home folder can be found.
         if (Directory.Exists(strAppData)) return _bestAppFolder = strAppData;

         if (Directory.Exists(appBasePath))
         {
            try
            {
               // Go ahead and create the folder, its not too risky because it is only one folder
               Directory.CreateDirectory(strAppData);

               return _bestAppFolder = strAppData;
            }
            catch (Exception ex)
            {
               // The error is published and the search goes on with the home folder.
               PublishMessage(MsgType.Error, "GetBestAppFolder():" + ex.CombineAllExceptions());
            }
         }

         //try home folder with app name
         string strHomeDir = Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX
            ? Environment.GetEnvironmentVariable("HOME")                                      // Mono usually sets $HOME, and its the correct place to look
            : Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");                // This is another way to write it

         // On Windows the unexpanded form "%HOMEDRIVE%%HOMEPATH%" is not empty, so this branch is
         // mainly reached when $HOME is missing on Unix or macOS.
         if (string.IsNullOrWhiteSpace(strHomeDir)) return _bestAppFolder = strBaseDir;               // We can't find a home dir, return the directory the app dll is in

         string strTryDir = Path.Combine(strHomeDir, appName);

         try
         {
            Directory.CreateDirectory(strTryDir);

            return _bestAppFolder = strTryDir;
         }
         catch (Exception ex)
         {
            // When creating the subfolder fails, the home directory itself is cached and returned.
            PublishMessage(MsgType.Error, "GetBestAppFolder():" + ex.CombineAllExceptions());
         }

         // Go to the last resort, return the home directory itself.
         return _bestAppFolder = strHomeDir;
      }
      #endregion

      #region sleep

      public void Sleep(double ms)
      {
         Sleep(ms, false);
      }

      /// <summary>
      /// Waits in chunks of at most MinSleepAtom and measures elapsed time from start each round,
      /// so loop overhead does not build up. For example, ms=2500 gives sleeps of about 1000, 1000
      /// and 500, then restMs is near 0 and the loop ends.
      /// </summary>
      public void Sleep(double ms, bool silent)
      {
         DateTime start = DateTime.Now;

         // Requests under 1 ms, or a pending cancel, return at once with no message.
         if (ms < 1 || IsCancellationPending) return;

         if (!silent) _messagePublisher.PublishMessage(MsgType.Info, "Sleep " + ms + " ms");

         double restMs = double.MaxValue;
         while (!IsCancellationPending)
         {
            restMs = ms - (DateTime.Now - start).TotalMilliseconds;

            // If restMs is already negative (overslept), the int cast gives a value ≤ 1 and the
            // loop breaks. It also breaks when less than 2 ms remain.
            int sleepMs = (int)(MinSleepAtom < restMs ? MinSleepAtom : restMs);
            if (sleepMs <= 1 || IsCancellationPending) break;
            Thread.Sleep(sleepMs);
         };

         // A negative restMs means oversleep. For example, ms=1000 and 1150 ms elapsed give
         // restMs=-150 < -100, so the warning reports 1150 ms real time. If cancellation stopped
         // the loop before its first round, restMs stays at MaxValue and no warning is sent.
         if (restMs < SleepErrorReport)
            _messagePublisher.PublishMessage(MsgType.Warning, "Real sleep time ({0:F1}ms) was different to desired sleep time ({1:F1}ms) by more than {2:F1}{3}", ms - restMs, ms, -SleepErrorReport, "ms");
      }

      public void SleepSilent(double ms)
      {
         Sleep(ms, true);
      }

      /// <summary>
      /// Converts seconds to ms and uses the non-silent Sleep, so an info message is published.
      /// </summary>
      public void SleepSeconds(double s)
      {
         Sleep(s * 1000);
      }
      #endregion sleep

      #region message and assert

      public void ShowWarningMessage(string msg)
      {
         _messagePublisher.PublishMessage(MsgType.Warning, msg);
      }

      public void ShowErrorMessage(string msg)
      {
         _messagePublisher.PublishMessage(MsgType.Error, msg);
      }

      /// <summary>
      /// When true, a failing AssertTrue or AssertFalse also cancels the worker.
      /// </summary>
      public bool StopOnAssertFailures { get; set; }

      /// <summary>
      /// Reports the combined result of all earlier asserts, not a new comparison.
      /// </summary>
      public void AssertTestResult(string msg)
      {
         AssertTrue(msg, _tbResultAnding);
      }

      /// <summary>
      /// Compares two dynamic values through ProcessResults and publishes the values with the
      /// outcome. It does not change the combined test result. An exception leaves the message as
      /// Error "unequal" with the exception text and returns false.
      /// </summary>
      public bool Assert(dynamic a, dynamic b)
      {
         MsgType t = MsgType.Error;
         string r = "unequal";
         string detailsStr = "";
         bool success = false;
         bool comparisonFailed = false;

         try
         {
            if (ProcessResults(a, b, null, null, out comparisonFailed))
            {
               t = MsgType.Info;
               r = "equal";
               success = true;
            }

            // A comparison fault forces Error type and adds detail text, even when ProcessResults
            // returned true. In that case the return value stays true.
            if (comparisonFailed)
            {
               detailsStr = " (Exception: Error during comparison!)";
               t = MsgType.Error;
            }
         }
         catch (Exception ex)
         {
            detailsStr = " (Exception: " + ex.CombineAllExceptions() + ")";
         }

         PublishMessage(t, "a={0} is {1} to b={2}{3}", a, r, b, detailsStr);
         return success;
      }

      /// <summary>
      /// On failure, clears the combined result, publishes msg as Error and may cancel. On success
      /// it publishes only a generic pass message.
      /// </summary>
      public void AssertTrue(string msg, bool test)
      {
         if (!test)
         {
            _tbResultAnding = false;
            _messagePublisher.PublishMessage(MsgType.Error, msg);
            if (StopOnAssertFailures) CancelAsync();
         }
         else
            _messagePublisher.PublishMessage(MsgType.Info, "Test passed!");
      }

      /// <summary>
      /// Mirror of AssertTrue: the test fails when the condition is true.
      /// </summary>
      public void AssertFalse(string msg, bool test)
      {
         if (test)
         {
            _tbResultAnding = false;
            _messagePublisher.PublishMessage(MsgType.Error, msg);
            if (StopOnAssertFailures) CancelAsync();
         }
         else
            _messagePublisher.PublishMessage(MsgType.Info, "Test passed!");
      }

      public void ShowInfoMessage(string msg)
      {
         _messagePublisher.PublishMessage(MsgType.Info, msg);
      }

      public void PublishMessage(object name, object value)
      {
         _messagePublisher.PublishMessage(name, value);
      }

      public void PublishMessage(MsgType t, string f, params object[] a)
      {
         _messagePublisher.PublishMessage(t, f, a);
      }

      #endregion

      #region IMessagePublisher

      public IObserver<ObsVal<object, object>> Observer { get { return _messagePublisher.Observer; } }
      public IObservable<ObsVal<object, object>> Observable { get { return _messagePublisher.Observable; } }

      public void SetObserv(IObservable<ObsVal<object, object>> observable,
                            IObserver<ObsVal<object, object>> observer)
      {
         _messagePublisher.SetObserv(observable, observer);
      }
      #endregion IMessagePublisher

      #region queue work management

      public QueuedBackgroundWorker BackgrWorker { get { return this; } }
      public MessagePublisher Publisher { get { return _messagePublisher; } }
      public bool IsObserved { get { return _messagePublisher.IsObserved; } }

      // is anything in the queue
      public bool IsNotEmpty { get { return (_queue.Count > 0); } }

      // is something periodic running?
      public bool IsBusyPeriodic
      {
         get
         {
            if (_currentWorkItem == null) return false;
            return _currentWorkItem.IsPeriodic && IsBusy;
         }
      }

      /// <summary>
      /// list of instrument command execution objects, which will be send to scripting runtime
      /// </summary>
      private readonly Dictionary<string, ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>> _execObjects = new Dictionary<string, ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>>(StringComparer.OrdinalIgnoreCase);

      /// <summary>
      /// Names are matched case-insensitively, so "Dmm" and "DMM" are one entry. Re-adding the same
      /// object with the same invoke delegate is a no-op without an event. Any other re-add
      /// replaces the entry, raises the change event and updates the testbench types.
      /// </summary>
      public void AddExecutionObject(string name, object execObj, InvokeRequiredDelegate invokeRequiredFunc, InvokeDelegate invokeFunc)
      {
         ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate> currOC;
         if (_execObjects.TryGetValue(name, out currOC))
         {
            // invokeRequiredFunc takes no part in this check, so a changed invokeRequiredFunc
            // alone does not replace the entry.
            if (currOC.Tag == execObj && currOC.Obj1 == invokeFunc)
               return;

            _execObjects.Remove(name);
         }

         var oc = new ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>(execObj, invokeRequiredFunc, invokeFunc);
         _execObjects.Add(name, oc);

         RaiseExecutionObjectsChangedEvent();
         UpdateTbTypes();
      }

      public void AddExecutionObject(string name, object execObj)
      {
         AddExecutionObject(name, execObj, null, null);
      }

      /// <summary>
      /// Unknown names return without raising the change event.
      /// </summary>
      public void RemoveExecutionObject(string name)
      {
         if (!_execObjects.ContainsKey(name)) return;

         _execObjects.Remove(name);

         RaiseExecutionObjectsChangedEvent();
         UpdateTbTypes();
      }

      public bool ContainsExecutionObject(string name)
      {
         return _execObjects.ContainsKey(name);
      }

      /// <summary>
      /// Exposes the live dictionary, so enumerating it while objects are added or removed can
      /// fail.
      /// </summary>
      public IEnumerable<KeyValuePair<string, ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>>> ExecObjects
      {
         get { return _execObjects; }
      }

      public delegate void ExecutionObjectsChangedEventHandler(object sender, ExecutionObjectsChangedEventArgs e);

      public event ExecutionObjectsChangedEventHandler ExecutionObjectsChangedEvent;

      /// <summary>
      /// Event arguments carry the live dictionary itself, not a snapshot.
      /// </summary>
      protected virtual void RaiseExecutionObjectsChangedEvent()
      {
         if (ExecutionObjectsChangedEvent != null) ExecutionObjectsChangedEvent(this, new ExecutionObjectsChangedEventArgs(_execObjects));
      }

      #endregion

      #region queue access

      /// <summary>
      /// Dequeue a work item.
      /// </summary>
      /// <returns></returns>
      public WorkItem Dequeue()
      {
         // Queue.Dequeue throws InvalidOperationException when the queue is empty. Check
         // IsNotEmpty first.
         return _queue.Dequeue() as WorkItem;
      }

      /// <summary>
      /// Enqueue a work item.
      /// </summary>
      /// <param name="workItem"></param>
      public void Enqueue(WorkItem workItem)
      {
         lock (_queue) _queue.Enqueue(workItem);
      }

      /// <summary>
      /// Enqueues under the lock and then starts processing through Run.
      /// </summary>
      public void EnqueueRun(WorkItem workItem)
      {
         lock (_queue) _queue.Enqueue(workItem);
         Run();
      }

      /// <summary>
      /// Two search slots. Slot 0 is the user-set ScriptSearchPath. Slot 1 is the folder of the
      /// script being read, set by AddFileToStream so relative includes resolve next to the calling
      /// script. Both are null until set.
      /// </summary>
      private string[] _scriptSearchPath = new string[2];
      public IEnumerable<string> ScriptSearchPathEnum { get { return _scriptSearchPath; } }

      public string ScriptSearchPath { get { return _scriptSearchPath[0]; } set { _scriptSearchPath[0] = value; } }

      /// <summary>
      /// Execute the script given in <paramref name="cmd" />.
      /// </summary>
      /// <param name="cmd">String, which represents one script command or commented out script code (#...)</param>
      /// <returns></returns>
      public bool Execute(string cmd)
      {
         // Command strings can only be injected into a running script. With no active reader it
         // publishes an error and returns false.
         var cr = _commandReader;
         if (cr == null)
         {
            PublishMessage(MsgType.Error, "No current stream for adding command to be executed!");
            return false;
         }

         Func<StreamReader> streamfunc = GetStreamFunc(true, cmd);

         // push the command in front of list
         cr.AddStream(streamfunc, null, null, 0, 0);

         return true;
      }

      /// <summary>
      /// Add arbitrary testbench file to execution list.
      /// </summary>
      /// <param name="path">Absolute or relative path file with command file stream</param>
      /// <returns>Returns false if file was not found, otherwise true</returns>
      public bool AddFileToStream(string path)
      {
         var cr = _commandReader;

         if (cr != null) _scriptSearchPath[1] = cr.CurrentFileFolder;
         string fullPath = path.SearchForFile(ScriptSearchPathEnum);
         if (fullPath == null)
         {
            _messagePublisher.PublishMessage(MsgType.Error, "AddFileToStream: File not found: " + path);
            return false;
         }

         // With no script running, a found file starts a new run instead of being added to a
         // stream.
         if (cr == null) return EnqueueRunFromFile(fullPath, false);

         string fileName = Path.GetFileName(fullPath);

         _messagePublisher.PublishMessage(MsgType.Info, "Add testbench file to execution stream:" + fileName);

         // The file is opened only when the reader reaches this stream.
         cr.AddStream(() => File.OpenText(fullPath), fileName, fullPath, 0, 0);

         return true;
      }

      /// <summary>
      /// Returns a factory, not a stream, so the same source can be opened again when a periodic
      /// run restarts. When strToStream is true, path holds the script text and is turned into a
      /// new stream on each call. Otherwise the file is opened on each call.
      /// </summary>
      private Func<StreamReader> GetStreamFunc(bool strToStream, string path)
      {
         if (!strToStream) _messagePublisher.PublishMessage(MsgType.Info, "Add testbench: " + path);
         return () =>
         {
            if (strToStream) return new StreamReader(path.ToStream());
            _messagePublisher.PublishMessage(MsgType.Info, "Loading testbench: " + path);
            return File.OpenText(path);
         };
      }

      /// <summary>
      /// Each time the work item calls the closure, it makes cr the current reader. It then runs
      /// the init action and enqueues commands from the stream. On failure it clears the queue and
      /// cancels. The return value is the continue flag from EnqueueFromStream.
      /// </summary>
      private Func<bool> GetCmdFunc(CommandReader cr, Action myInitAction)
      {
         return () =>
         {
            _commandReader = cr;

            if (myInitAction != null)
            {
               // The failure state is reset before the init action. When the init action is
               // ResetFailure itself, the reset runs twice.
               ResetFailure();
               myInitAction();
               // The captured action is set to null, so later calls of the same closure skip
               // initialisation.
               myInitAction = null;
            }

            bool failed;
            bool cont = EnqueueFromStream(cr, out failed);

            if (failed)
            {
               _messagePublisher.PublishMessage(MsgType.Error, "Execution stopped due to error");
               ClearQueueCancelAsync();
            }
            return cont;
         };
      }

      /// <summary>
      /// Runs when the command stream ends. It publishes a finish message, lets finalAction
      /// transform the combined result and resets the reader. Only when the result is true,
      /// periodic is set and IsRepeating holds, it re-adds the same stream factory and returns true
      /// to go again. Otherwise it releases the current reader and returns false.
      /// </summary>
      private Func<bool> GetFinalFunc(Func<bool, bool> finalAction, CommandReader cr, bool periodic, Func<StreamReader> getStreamFunc)
      {
         return () =>
         {
            // write final message
            string filePath = cr.InitialFilePath;
            // For command strings both name and path are null, so no finish message is published.
            string fileName = cr.InitialFileName ?? Path.GetFileName(filePath);
            if (fileName != null) _messagePublisher.PublishMessage(MsgType.Info, "Finished execution of: " + fileName);

            if (finalAction != null)
            {
               _tbResultAnding = finalAction(_tbResultAnding);
            }

            cr.Init(); // initialize for next try, if periodic execution is wanted

            if (_tbResultAnding && periodic && IsRepeating)
            {
               cr.AddStream(getStreamFunc, fileName, filePath, 0, 0);
               return true;
            }

            _commandReader = null;
            return false;
         };
      }

      /// <summary>
      /// Overload without a reader: it only applies finalAction and returns the combined result.
      /// </summary>
      private Func<bool> GetFinalFunc(Func<bool, bool> finalAction)
      {
         return () =>
         {
            if (finalAction != null)
            {
               _tbResultAnding = finalAction(_tbResultAnding);
            }

            return _tbResultAnding;
         };
      }

      /// <summary>
      /// Look for file in search paths.
      /// </summary>
      /// <param name="path"></param>
      /// <returns></returns>
      public bool LookForFile(ref string path)
      {
         // The original request is kept because path is overwritten with the search result even on
         // failure, leaving it null or empty.
         string requestedPath = path;
         path = path.SearchForFile(ScriptSearchPathEnum);
         if (!string.IsNullOrEmpty(path)) return true;

         _messagePublisher.PublishMessage(MsgType.Error, "File not found: " + requestedPath);
         return false;
      }

      /// <summary>
      /// Use a file path (<paramref name="path"/>) or a command sctring (<paramref name="pathAsCmdStr"/>), to enqueue and run execution
      /// tasks (commands) from a file or command string.
      /// </summary>
      /// <param name="path">File path (if <paramref name="pathAsCmdStr"/> is false)of command string</param>
      /// <param name="pathAsCmdStr">true = use  <paramref name="path"/> as command string, false = use it as file path"/></param>
      /// <param name="initAction">Action performed before execution is started</param>
      /// <param name="finalAction">Action performed after successful ending of execution</param>
      /// <param name="periodic">true = restart execution, if it has ended</param>
      /// <returns></returns>
      public bool EnqueueRunFromFile(string path, bool pathAsCmdStr = false,
                                     Action initAction = null, Func<bool, bool> finalAction = null,
                                     bool periodic = false)
      {
         // A file is resolved and named first. A command string received while input is awaited
         // becomes the user's answer instead of new work.
         string filePath = null, fileName = null;

         if (!pathAsCmdStr)
         {
            if (!LookForFile(ref path)) return false;

            var fi = new FileInfo(path);
            fileName = fi.Name;
            filePath = path;
         }
         else if (WaitingForUserInput)
         {
            // No work item is created. The string is handed over as input and the request flag is
            // cleared.
            UserInput = path;
            RequestUserInput = false;
            return true;
         }

         Func<StreamReader> streamFunc = GetStreamFunc(pathAsCmdStr, path);

         // Each call gets its own reader, so separate runs do not share reading state.
         var cr = new CommandReader { Reminder = "", Command = "", FoundCommand = false };
         cr.AddStream(streamFunc, fileName, filePath, 0, 0);

         // Without an init action, ResetFailure runs before the first command.
         Action myInitAction = initAction ?? ResetFailure;

         Func<bool> cmdFunc = GetCmdFunc(cr, myInitAction);
         Func<bool> finalFunc = GetFinalFunc(finalAction, cr, periodic, streamFunc);

         // Zero delay and no flags. The command and final functions built above define all the
         // behaviour of the item.
         var workItem = new WorkItem(cmdFunc, TimeSpan.Zero, WorkItem.WorkItemFlags.None, finalFunc);
         EnqueueRun(workItem);
         return true;
      }

      #endregion queue access

      #region work manager

      /// <summary>
      /// Returns null rather than an empty collection when scripting is not set up.
      /// </summary>
      public ICollection<String> GetSearchPaths()
      {
         return checkScripting() ? _scripting.GetSearchPaths() : null;
      }

      public void SetSearchPaths(ICollection<String> paths)
      {
         if (!checkScripting()) return;
         _scripting.SetSearchPaths(paths);
      }

      /// <summary>
      /// Ignores paths already listed (exact match) and paths that do not exist. Otherwise it adds
      /// to the returned collection and writes the whole collection back.
      /// </summary>
      public void AddSearchPaths(string path)
      {
         if (!checkScripting()) return;
         var currPaths = _scripting.GetSearchPaths();
         if (currPaths.Contains(path))
         {
            PublishMessage(MsgType.Info, "Path {0} already exists!", path);
            return;
         }

         if (!Directory.Exists(path))
         {
            PublishMessage(MsgType.Error, "Path {0} doesn't exists!", path);
            return;
         }

         currPaths.Add(path);
         _scripting.SetSearchPaths(currPaths);
         PublishMessage(MsgType.Info, "Path {0} added!", path);
      }

      public object CallFunction(string name)
      {
         return CallFunction(name, null);
      }

      /// <summary>
      /// Guard for all scripting calls. It publishes an error and returns false while _scripting is
      /// null.
      /// </summary>
      private bool checkScripting()
      {
         var check = _scripting != null;
         if (!check) PublishMessage(MsgType.Error, "_scripting wasn't initialized yet, did you already run some script code other than RunCSCode?");
         return check;
      }

      public bool IsScriptingScopeAvailable { get { return _scripting != null; } }

      /// <summary>
      /// Each argument is stored as a script variable _netPar0, _netPar1, … and passed by name. For
      /// example, name "Init" with two arguments runs "Cmd_Init(_netPar0,_netPar1)". These
      /// variables stay set after the call.
      /// </summary>
      public object Cmd_Fcn(string name, object[] pars)
      {
         if (!checkScripting()) return null;
         string parsStr = "";


         if (pars != null)
         {
            for (int i = 0; i < pars.Length; i++)
            {
               object par = pars[i];
               string parName = "_netPar" + i;
               _scripting.SetVariable(parName, par);
               parsStr += (string.IsNullOrWhiteSpace(parsStr) ? "" : ",") + parName;
            }
         }

         string toRun = string.Format("Cmd_{0}({1})", name, parsStr);

         return _scripting.RunScript(toRun, false);
      }

      /// <summary>
      /// Calls the script function named with the "Ret_" prefix, without arguments.
      /// </summary>
      public object CallReturnFunction(string name)
      {
         if (!checkScripting()) return null;
         string toRun = string.Format("Ret_{0}()", name);
         return _scripting.RunScript(toRun, false);
      }

      /// <summary>
      /// Same argument passing as Cmd_Fcn, but the function name is used without a prefix. For
      /// example, "Calc" with one argument runs "Calc(_netPar0)".
      /// </summary>
      public object CallFunction(string name, object[] pars)
      {
         if (!checkScripting()) return null;
         string parsStr = "";

         if (pars != null)
         {
            for (int i = 0; i < pars.Length; i++)
            {
               object par = pars[i];
               string parName = "_netPar" + i;
               _scripting.SetVariable(parName, par);
               parsStr += (string.IsNullOrWhiteSpace(parsStr) ? "" : ",") + parName;
            }
         }

         string toRun = string.Format("{0}({1})", name, parsStr);

         return _scripting.RunScript(toRun, false);
      }

      public object GetVar(string name)
      {
         if (!checkScripting()) return null;
         return _scripting.GetVariable(name);
      }

      public void SetVar(string name, object val)
      {
         // When scripting is not set up, this publishes two errors: the guard's own error and this
         // one.
         if (!checkScripting())
         {
            PublishMessage(MsgType.Error, "Scripting engine not initialized!");
            return;
         }

         _scripting.SetVariable(name, val);
      }

      #endregion work manager
   }
}
