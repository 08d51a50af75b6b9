/*
 * Runs user code on the worker and manages its work queue. C# snippets are compiled through
 * RuntimeCompile and cached by their exact text, while any other language goes to one scripting
 * engine that is loaded by reflection on first use. Eval rewrites an expression to assign
 * Bw.EvalReturn, which CompileAndExecute reads back after running the cached action. UpdateTbTypes
 * prepares usings, assemblies and an init string and clears the initialized flag, so the next
 * compile calls CompilerInit to push them into RuntimeCompile. The remaining members queue work
 * items, cancel or adjust the current item under its own lock, clear the queue, and forward result
 * checks to ProcessResults.
 */
namespace OBDEREN.Observables.Background
{
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Text;
    using Common;
    using static Common.MethodParse.MethodProcessing;
    using Common.Utils;
    using CSharpCompilerService;
    using Messaging;
    using MathNet.Numerics.Statistics;

  
    public partial class QueuedBackgroundWorker : BackgroundWorker, IMessagePublisher
    {
        #region CSharpCompiler

        /// <summary>
        /// Returns null when a C# compile fails, after the error report has cleared the queue and
        /// cancelled the worker; otherwise returns EvalReturn for C# or RunScript's result for
        /// other languages.
        /// </summary>
        private object CompileAndExecute(string command, string lang, bool cmdIsFile)
        {
            if (lang == "CS")
            {
                Action compiled;
                // The key is the full command text, so the same text compiled once is reused, and
                // text differing only in whitespace compiles again.
                if (!_actionsDictionary.TryGetValue(command, out compiled))
                {
                    // UpdateTbTypes clears this flag so new settings reach RuntimeCompile before
                    // the next compile; actions already cached stay until ClrCompilerCache.
                    if (!_runtimeCompilerInitialized)
                    {
                        CompilerInit();
                    }
                    bool hasErrors;
                    var action = RuntimeCompile.CompileToAction(command, out hasErrors);
                    // Only a successful, non-null action is cached, so a failing snippet is
                    // compiled again on every attempt.
                    if (!hasErrors && action != null)
                    {
                        compiled = action;
                        _actionsDictionary[command] = compiled;
                        var warn = RuntimeCompile.GetCompilerMessages();
                        if (!string.IsNullOrWhiteSpace(warn))
                        {
                            _messagePublisher.PublishMessage(MsgType.Verbose, "Compiler messages:" + Environment.NewLine + warn);
                        }
                    }
                    else
                    {
                        CompilerErrorReport();
                        return null;
                    }
                }
                // For Eval the snippet assigns Bw.EvalReturn, so reading it right after the call
                // yields the expression's value; Expr ignores the returned value.
                compiled();
                return EvalReturn;
            }

            // The scripting engine is created once, on first non-C# use; its assembly is named
            // "OBDEREN.Scripting.<lang>" and must contain a public parameterless type named
            // "<lang>Script".
            if (_scripting == null)
            {
                var ironAssm = ReflectionTools.LoadAssembly(string.Format("OBDEREN.Scripting.{0}", lang));
                var t = string.Format("{0}Script", lang);
                var ironScript = ironAssm.GetTypes().FirstOrDefault(t1 => t1.Name == t);
                var ctor = ironScript.GetConstructor(new Type[] { });
                _scripting = (IScripting)ctor.Invoke(new object[] { });
                _scripting.SetObserv(Observable, Observer);

                // Both the settings push and RuntimeCompile's own init run here before
                // LoadedAssemblyArray is read for the engine.
                if (!_runtimeCompilerInitialized)
                {
                    CompilerInit();
                    RuntimeCompile.CompilerInit();
                }
                foreach (var l in RuntimeCompile.LoadedAssemblyArray)
                {
                    // A load failure is published with the assembly name and then propagates out
                    // of CompileAndExecute.
                    try
                    {
                        _scripting.LoadAssembly(l);
                    }
                    catch (Exception ex)
                    {
                        PublishMessage(MsgType.Error, "Failed to load assembly {0}", l.ToString());
                        throw ex;
                    }
                }
                // The engine sees the same exec objects that UpdateTbTypes uses for the C# usings.
                _scripting.SetVariables(_execObjects);
            }

            // The first non-C# language fixes the engine, so calling with "IronPython" and later
            // with another language name throws here.
            if (_scripting.Language != lang)
            {
                throw new Exception("Currently only one additional language is supported! got:" + lang + " expected:" + _scripting.Language);
            }
            return _scripting.RunScript(command, cmdIsFile);
        }

        public object EvalPy(string command)
        {
            return CompileAndExecute(command, "IronPython", false);
        }

        /// <summary>
        /// Trims, rejects blank input, drops a leading "return" and turns the rest into an
        /// assignment; for example "return x*2" becomes "Bw.EvalReturn = x*2".
        /// </summary>
        public object Eval(string command)
        {
            command = command.Trim();
            if (string.IsNullOrWhiteSpace(command))
            {
                _messagePublisher.PublishMessage(MsgType.Error, "Nothing to execute");
                return null;
            }

            if (command.StartsWith("return"))
            {
                // Six is the length of "return", so only that word is cut and the expression keeps
                // its leading space.
                command = command.Substring(6);
            }

            command = "Bw.EvalReturn =" + command;
            return CompileAndExecute(command, "CS", false);
        }

        /// <summary>
        /// Unlike Eval, the text is not trimmed or rewritten, and cmdFromFile is passed through so
        /// a script engine may treat command as a file.
        /// </summary>
        public void Expr(string command, string lang, bool cmdFromFile)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                _messagePublisher.PublishMessage(MsgType.Error, "Nothing to execute");
                return;
            }
            if (ReportScriptCode)
            { 
                    var msg = "Run code:" + Environment.NewLine;
                // A 200-character command is previewed as its first 80 characters followed by
                // "...".
                if (command.Length > 80)
                {
                    msg += command.Substring(0, 80) + "...";
                }
                else
                {
                    msg += command;
                }
                _messagePublisher.PublishMessage(MsgType.Info, msg);
            }
            
            CompileAndExecute(command, lang, cmdFromFile);
        }

        /// <summary>
        /// Clearing the queue and cancelling first stops queued work from running after a failed
        /// compile; the short error is published before the detailed block.
        /// </summary>
        private void CompilerErrorReport()
        {
            ClearQueueCancelAsync();
            var messages = RuntimeCompile.GetCompilerMessages();
            var sb = new StringBuilder();
            _messagePublisher.PublishMessage(MsgType.Error, "Compilation exception!");
            sb.AppendLine("Compilation exception details:");
            // The numbered listing lets the compiler messages that follow be matched to lines of
            // the generated code.
            sb.AppendLine(CompilerLastCodeWithLineNo);
            sb.AppendLine();
            sb.AppendLine(messages);
            sb.AppendLine();
            sb.AppendLine("Loaded Assemblies:");
            sb.AppendLine(CompilerAssemblies);
            sb.AppendLine("Loaded Usings:");
            sb.AppendLine(CompilerUsings);
            sb.AppendLine("Loaded Variables:");
            sb.AppendLine(CompilerVars);
            sb.AppendLine("End of compilation exception details.");
            _messagePublisher.PublishMessage(MsgType.Error, sb.ToString());
        }

        /// <summary>
        /// These properties read RuntimeCompile directly, so they reflect its most recent compile
        /// and settings rather than values held here.
        /// </summary>
        public string CompilerLastCode
        {
            get
            {
                return RuntimeCompile.CSCode;
            }
        }

        public string CompilerLastCodeWithLineNo
        {
            get
            {
                return RuntimeCompile.CSCodeWithLineNo;
            }
        }

        public string CompilerVars
        {
            get
            {
                return RuntimeCompile.Variables;
            }
        }
        public string CompilerUsings
        {
            get
            {
                return RuntimeCompile.UserDefinedUsings;
            }
        }
        public string CompilerAssemblies
        {
            get
            {
                return RuntimeCompile.LoadedAssemblies;
            }
        }

        /// <summary>
        /// Emptying the cache makes every command compile again on next use, which is how settings
        /// changed by UpdateTbTypes reach commands already cached.
        /// </summary>
        public void ClrCompilerCache()
        {
            _actionsDictionary.Clear();
            _messagePublisher.PublishMessage(MsgType.Info, "Compiler cache cleared");
        }

        /// <summary>
        /// Appended to the init string by UpdateTbTypes only when UseInstrNameInCSCode is set and
        /// the value is not blank.
        /// </summary>
        public string SpecialVars { get; set; }

        /// <summary>
        /// Builds one using line per non-null exec object from its Tag's type namespace; the "Tb"
        /// entry also sets the reference object, the init string with its type name and the
        /// assembly name "&lt;namespace&gt;.dll". Without a "Tb" entry the assembly becomes ".dll"
        /// and _tbObject keeps its earlier value.
        /// </summary>
        public void UpdateTbTypes()
        {
            string types = "";
            string compInit = "";
            foreach (var oco in _execObjects.Where(t => t.Value != null))
            {
                var type = oco.Value.Tag.GetType();
                // Objects sharing a namespace each add their own line, so the usings text can
                // repeat.
                var s = ExprTmplUsing.Replace("<!OBJECT_NAMESPACE>", type.Namespace);
                types += s + Environment.NewLine;
                if (oco.Key == "Tb")
                {
                    _tbObject = oco.Value.Tag;
                    var typeName = type.Name;
                    compInit = type.Namespace;
                    _compInitStr = CompileInitStr.Replace(CompileInitStrTbTypeTag, typeName);
                }
            }
            if (UseInstrNameInCSCode)
            {
                if (!string.IsNullOrWhiteSpace(SpecialVars))
                {
                    _compInitStr += SpecialVars;
                }
            }
            _exprUsings = ExprTmplUsings.Replace("<!TESTBENCH_NAMESPACES>", types);
            var testBenchAssembly = compInit + ".dll";
            _exprAssemblies = ExprAssemblies.Replace("<!TESTBENCH_ASSEMLBY>", testBenchAssembly);
            // Settings are not pushed here; the next CompileAndExecute does that through
            // CompilerInit.
            _runtimeCompilerInitialized = false;
        }

        public bool UseInstrNameInCSCode
        {
            get
            {
                return _useInstrNameInCSCode;
            }
            set
            {
                _useInstrNameInCSCode = value;
            }
        }

        #endregion

        /// <summary>
        /// Copies the values prepared by UpdateTbTypes and both assembly exclude lists into
        /// RuntimeCompile, then marks it initialized so CompileAndExecute skips this until
        /// UpdateTbTypes clears the flag again.
        /// </summary>
        private void CompilerInit()
        {
            RuntimeCompile.RefObject = _tbObject;
            RuntimeCompile.SetCompilerInitTemplate(_compInitStr, CompileInitStrRefTag);
            RuntimeCompile.UserDefinedAssemblies = _exprAssemblies;
            RuntimeCompile.UserDefinedUsings = _exprUsings;
            RuntimeCompile.AssembliesExcludeList = _assmVoidListExact;
            RuntimeCompile.AssembliesExcludeFilter = _assmVoidList;
            _runtimeCompilerInitialized = true;
        }


        public void EnqueueRun(Func<bool> call)
        {
            var workItem = new WorkItem(call);
            EnqueueRun(workItem);
        }

        /// <summary>
        /// Zero idle time and no flags; GetFinalFunc turns finalAction into the item's final
        /// function.
        /// </summary>
        public void EnqueueRun(Func<bool> call, Func<bool, bool> finalAction)
        {
            var workItem = new WorkItem(call, new TimeSpan(), 0, GetFinalFunc(finalAction));
            EnqueueRun(workItem);
        }

        /// <summary>
        /// The action is wrapped as a function returning false so it fits the Func&lt;bool&gt; work
        /// item.
        /// </summary>
        public void EnqueueActionRun(Action call)
        {
            var workItem = new WorkItem(() =>
            {
                call();
                return false;
            });
            EnqueueRun(workItem);
        }

        /// <summary>
        /// Same wrapping as EnqueueActionRun, but the item goes through Enqueue rather than
        /// EnqueueRun.
        /// </summary>
        public void EnqueueAction(Action call)
        {
            var workItem = new WorkItem(() =>
            {
                call();
                return false;
            });
            Enqueue(workItem);
        }

        public void EnqueueRun(Func<bool> call, TimeSpan idleTime)
        {
            // Periodic items repeat after the idle time, and the flag lets ChangeCurrentIdleTime
            // override this idle time. Like every periodic item they give way to queued work and
            // resume after it.
            var workItem = new WorkItem(call, idleTime, WorkItem.WorkItemFlags.CanBeResumed | WorkItem.WorkItemFlags.CanBePostponed |
                WorkItem.WorkItemFlags.Periodic | WorkItem.WorkItemFlags.OverrideOnUpdateIdleTime);
            EnqueueRun(workItem);
        }

        /// <summary>
        /// Returns false when nothing is running; otherwise stops the current item from repeating,
        /// keeps it as pending when requested and postponable, and requests cancellation.
        /// </summary>
        public bool CancelCurrent(bool resumeOnEmptyQueue = false)
        {
            if (_currentWorkItem == null)
            {
                return false;
            }

            // The current item's lock is shared with StartOver, ChangeCurrentIdleTime and
            // MakeAllNonPeriodic, so these changes do not interleave.
            lock (_currentWorkItem)
            {
                _currentWorkItem.MakeNonPeriodic();
                if (resumeOnEmptyQueue && _currentWorkItem.CanBePostponed)
                {
                    _canceledWorkItem = _currentWorkItem;
                }
                CancelAsync();
                return true;
            }
        }

        /// <summary>
        /// Returns false with no current item, else whatever the item's OnCompleteAction returns.
        /// </summary>
        public bool StartOver()
        {
            if (_currentWorkItem == null)
            {
                return false;
            }

            lock (_currentWorkItem)
            {
                return _currentWorkItem.OnCompleteAction();
            }
        }

        /// <summary>
        /// Passes s to the current item's UpdateIdleTime and returns its result, or false when
        /// nothing is running.
        /// </summary>
        public bool ChangeCurrentIdleTime(double s)
        {
            if (_currentWorkItem == null)
            {
                return false;
            }

            lock (_currentWorkItem)
            {
                return _currentWorkItem.UpdateIdleTime(s);
            }
        }

        public bool IsUserCancel
        {
            get
            {
                return !string.IsNullOrEmpty(UserCancel);
            }
        }

        /// <summary>
        /// UserCancel is set only on the first request while no cancellation is pending:
        /// "UserCancel" when _tbResultAnding is true, otherwise null, which IsUserCancel reports
        /// and the warning shows as "Tb failure!". base.CancelAsync is called every time.
        /// </summary>
        public void CancelAsync()
        {
            if (!IsCancellationPending)
            {
                UserCancel = _tbResultAnding ? "UserCancel" : null;
                _messagePublisher.PublishMessage(MsgType.Warning, "CancelAsync() requested ({0})", UserCancel ?? "Tb failure!");
            }
            base.CancelAsync();
        }

        /// <summary>
        /// Update all non periodic!
        /// </summary>
        public void MakeAllNonPeriodic()
        {
            // Takes the queue lock and then the current item's lock, so no item is added or taken
            // while periodic flags are being cleared.
            lock (_queue)
            {
                if (_currentWorkItem != null)
                {
                    lock (_currentWorkItem)
                    {
                        _currentWorkItem.MakeNonPeriodic();
                    }
                }
                //Cast is OK -> elements are WorkItem objects
                foreach (var wi in _queue.Cast<WorkItem>().Where(wi => wi != null))
                {
                    wi.MakeNonPeriodic();
                }
            }

        }

        public void Run()
        {
            // RunWorkerAsync throws when the worker is already busy, so this check makes repeated
            // calls harmless.
            if (!IsBusy)
            {
                RunWorkerAsync();
            }
        }
     
        /// <summary>
        /// Clear work queue
        /// </summary>
        public void ClearQueue()
        {
            lock (_queue)
            {
                _queue.Clear();
                // A periodic item that gave way to queued work is pending too.
                _canceledWorkItem = null;
            }
        }

        public bool ClearQueueCancelSync(int timeoutSeconds)
        {
            return ClearQueueCancelSync(TimeSpan.FromSeconds(timeoutSeconds));
        }

        /// <summary>
        /// Repeats clearing and cancelling, since work may be queued again while the worker winds
        /// down; returns true once it stopped within the timeout. With a zero timeout the body
        /// still runs once.
        /// </summary>
        public bool ClearQueueCancelSync(TimeSpan timeout)
        {
            var o = DateTime.Now;

            do
            {
                ClearQueue();
                CancelAsync();
                Sleep(250);
            }
            while (IsBusy && DateTime.Now - o < timeout);
            return !IsBusy;
        }

        /// <summary>
        /// Does not wait for the worker to stop; it also closes the command reader's streams when a
        /// reader exists.
        /// </summary>
        public void ClearQueueCancelAsync()
        {
            ClearQueue();
            CancelAsync();
            if (_commandReader == null)
            {
                return;
            }
            _commandReader.CloseStreams();
        }

        /// <summary>
        /// Passing null for the relative tolerance leaves only the absolute one; ProcessResultsRel
        /// does the reverse.
        /// </summary>
        public bool ProcessResultsAbs(dynamic result, dynamic expected, dynamic tolAbs)
        {
            return ProcessResults(result, expected, null, tolAbs);
        }

        public bool ProcessResultsRel(dynamic result, dynamic expected, dynamic tolRel)
        {
            return ProcessResults(result, expected, tolRel, null);
        }

        public bool ProcessResults(dynamic result, dynamic expected, dynamic tolRel, dynamic tolAbs)
        {
            bool error;
            // Named arguments select the ProcessResults overload with the out flag, brought in by
            // the static using of MethodProcessing; the flag is discarded and the dynamic result
            // becomes the bool return.
            dynamic ret = ProcessResults(result: result, expectedResult: expected, tolRel: tolRel, tolAbs: tolAbs, error: out error);
            return ret;
        }

        
    }
}
