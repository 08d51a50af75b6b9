/*
 * Runs queued work items one at a time on a BackgroundWorker thread. A periodic item repeats after
 * its idle time until it stops or is cancelled, and it is set aside whenever other items are
 * waiting. A separate queue of deferred method calls is drained by ProcessLateReturns, which can
 * pause for user input before each entry. Every outcome is folded into a shared pass flag that
 * ResetFailure, SetFailure, TestResult and StopIfFailed read or write. User input is exchanged by
 * polling RequestUserInput and reading UserInput, which another party sets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using OBDEREN.Common.MethodParse;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.Observables.Background
{

    

    /// <summary>
    /// The QueuedBackgroundWorker is a BackgroundWorker with a queue
    /// </summary>
    public partial class QueuedBackgroundWorker : BackgroundWorker, IMessagePublisher
    {


        #region Private objects

        /// <summary>
        /// Parameterless callback that ProcessLateReturns runs instead of a method call when an
        /// entry stores one under MethodProcessing.ReturnLateCallbackStr; its result is queued and
        /// always counted as a success.
        /// </summary>
        public delegate object CallBack();

        

        #endregion




        /// <summary>
        /// Runs deferred entries in queue order and collects their results in
        /// _returnLateResultQueue, which is cleared first. Returns false if the queue is empty, if
        /// input is cancelled while single-stepping, if entries remain because of cancellation or a
        /// fault, or if any entry faulted.
        /// </summary>
        public bool ProcessLateReturns()
        {
            BeforeProcessLateReturns = false;
            InsideProcessLateReturns = true;
            if (_returnLateQueue.Count == 0)
            {
                _messagePublisher.PublishMessage(MsgType.Error, "ProcessLateReturns: Nothing within queue!");
                InsideProcessLateReturns = false;
                return false;
            }

            _returnLateResultQueue.Clear();
            var failed = false;
            while (_returnLateQueue.Count > 0 && !IsCancellationPending && !failed)
            {
                var lstr = _returnLateQueue.Dequeue();

                

                // In single-step mode each entry waits for the user; typing exit turns stepping
                // off for the remaining entries, but the current entry still runs.
                if (SingleStep)
                {
                    var input = GetUserInputStr(lstr.Tag + $"// SingleStep enabled, HIT ENTER or type 'exit'");
                    // A null reply, as from a cancelled wait, drops the entry just dequeued and
                    // leaves the rest queued.
                    if (input == null)
                    {
                        InsideProcessLateReturns = false;
                        return false;
                    }
                    if (input.Trim().ToLower().Equals("exit"))
                    {
                        SingleStep = false;
                    }
                }
                else
                {
                    if (!CommandEchoDisable) _messagePublisher.PublishMessage(MsgType.Ret, lstr.Tag);
                }
                bool tbRes;
                bool tbFault;
                object res;
                if (lstr.Obj.TryGetValue(MethodProcessing.ReturnLateCallbackStr, out var temp) && temp is CallBack)
                {
                    res = ((CallBack)temp)();
                    tbRes = true;
                    tbFault = false;

                }
                else
                {
                    res = ExecuteMethod(lstr.Obj, out tbRes, out tbFault);
                }

               
                _returnLateResultQueue.Enqueue(res);

                // The shared flag is not reset here, so one false result keeps TestResult false
                // until ResetFailure.
                _tbResultAnding &= tbRes;
                // A fault ends the loop after this entry, so any later entries remain and trigger
                // the remaining-commands error below.
                failed |= tbFault;

                
            }
            if (failed)
            {
                _messagePublisher.PublishMessage(MsgType.Error, "ProcessLateReturns: Error while processing commands from queue!");
            }

            if (_returnLateQueue.Count > 0)
            {
                _messagePublisher.PublishMessage(MsgType.Error, "ProcessLateReturns: {0} commands remaining within queue!", _returnLateQueue.Count);
                InsideProcessLateReturns = false;
                return false;
            }
            InsideProcessLateReturns = false;
            return !failed;
        }



        public bool ReportLineNumbers
        {
            get => _reportLineNumbers;
            set => _reportLineNumbers = value;
        }

        /// <summary>
        /// Starts a new pass/fail run: the shared flag becomes true again and any recorded user
        /// cancel is cleared.
        /// </summary>
        public void ResetFailure()
        {
            _tbResultAnding = true;
            UserCancel = null;
        }
        public void SetFailure()
        {
            _tbResultAnding = false;
        }

        public bool TestResult => _tbResultAnding;

        /// <summary>
        /// Clears the worker's queue and cancels it when any result since the last ResetFailure was
        /// false.
        /// </summary>
        public void StopIfFailed()
        {
            if (_tbResultAnding) return;
            BackgrWorker.ClearQueueCancelAsync();
        }


        public bool IsRepeating { get; private set; }

        public bool InsideProcessLateReturns { get; private set; }
        public bool BeforeProcessLateReturns { get; private set; }



        public bool IsCancellationPending => CancellationPending;

        /// <summary>
        /// Like GetUserInputInt and GetUserInputStr, this discards the bool result, so a cancelled
        /// wait or a parse error returns the type's default, 0 here.
        /// </summary>
        public double GetUserInputDbl(string message)
        {
            double res;
            GetUserInput(message, out res, MsgType.Warning);
            return res;
        }
        public int GetUserInputInt(string message)
        {
            int res;
            GetUserInput(message, out res, MsgType.Warning);
            return res;
        }
        public string GetUserInputStr(string message)
        {
            string res;
            GetUserInput(message, out res, MsgType.Warning);
            return res;
        }
        public void GetUserInputAny()
        {
            string res;
            GetUserInput("Hit Enter when ready...", out res, MsgType.Warning);
        }
        /// <summary>
        /// Publishes the prompt, raises RequestUserInput and polls every 250 ms until another party
        /// clears it after filling UserInput. Strings are returned unparsed. Other types go through
        /// MethodProcessing.ParseParameter; a non-blank error is published and yields false with
        /// default(T).
        /// </summary>
        public bool GetUserInput<T>(string message, out T userInput, MsgType messageType = MsgType.Warning)
        {
            _messagePublisher.PublishMessage(messageType, message);
            RequestUserInput = true;
            while (RequestUserInput)
            {
                if (IsCancellationPending)
                {
                    userInput = default(T);
                    return false;
                }
                Sleep(250, true);
            }
            if (typeof(T) == typeof(string))
            {
                userInput = (T)(object)UserInput;
                return true;
            }
            string error;
            object res = MethodProcessing.ParseParameter(typeof(T), UserInput, out error);
            if (string.IsNullOrWhiteSpace(error))
            {
                userInput = (T)res;
                return true;
            }
            _messagePublisher.PublishMessage(MsgType.Error, error);
            userInput = default(T);
            return false;
        }
        public bool SingleStep { get; set; }

        public bool CommandEchoDisable { get; set; }

        public string UserInput { get; set; }

        public bool RequestUserInput { get; set; }

        public bool WaitingForUserInput => RequestUserInput;

        public int ReportStringCharLimit
        {
            get { return _reportStringCharLimit; }
            set { _reportStringCharLimit = value; }
        }


        /// <summary>
        /// Runs one dequeued item. A true return from the action lets a periodic item repeat after
        /// IdleTime. A false return calls the completion callback, whose result decides whether the
        /// item goes on; with no callback the item stops. e.Result holds the last action result.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            var isCanceled = false;
            if (!(sender is QueuedBackgroundWorker)) return;
            if ((_currentWorkItem = Dequeue()) != null)
            {
                while (true)
                {
                    var tbRes = _currentWorkItem.GetAction();
                    isCanceled = IsCancellationPending;
                    e.Result = tbRes;
                    // On cancellation the completion callback still runs once, and its result is
                    // ignored.
                    if (isCanceled)
                    {
                        IsRepeating = false;
                        _currentWorkItem.OnCompleteAction();
                        break;
                    }
                    // A postponable periodic item yields as soon as anything else is queued. It is
                    // parked in _canceledWorkItem and the run ends as cancelled, so
                    // bw_RunWorkerCompleted can start the waiting items first.
                    if (_currentWorkItem.IsPeriodic && _currentWorkItem.CanBePostponed && IsNotEmpty)
                    {
                        e.Cancel = true;
                        _canceledWorkItem = _currentWorkItem;
                        break;
                    }

                    var completed = true;
                    // Read after each run, so MakeNonPeriodic called during the action makes that
                    // run the last one.
                    IsRepeating = _currentWorkItem.IsPeriodic;
                    if (!tbRes)
                    {
                        completed = _currentWorkItem.OnCompleteAction();
                    }

                    if (!completed || !IsRepeating) break;
                    Thread.Sleep(_currentWorkItem.IdleTime);
                }
            }
            if(isCanceled) e.Cancel = true;
        }

        /// <summary>
        /// Chains runs: while the queue has items the next one is started. A parked item is
        /// re-enqueued only once the queue is empty, or discarded if it cannot be resumed. Errors
        /// are reported only for runs that were not cancelled.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            lock (this)
            {
                var bw = sender as QueuedBackgroundWorker;
                if (bw == null) return;
                if (!e.Cancelled && e.Error != null)
                {
                    _messagePublisher.PublishMessage(MsgType.Error, $"An error occurred: {e.Error.Message}");
                }

                if (IsNotEmpty)
                {
                    Run();
                }
                else
                {
                    if (_canceledWorkItem != null)
                    {
                        if (!_canceledWorkItem.CanBeResumed)
                        {
                            _canceledWorkItem = null;
                            return;
                        }
                        Enqueue(_canceledWorkItem);
                        _canceledWorkItem = null;

                        bw.RunWorkerAsync();
                    }
                }
            }
        }


    }
    public class ExecutionObjectsChangedEventArgs
    {
        public ExecutionObjectsChangedEventArgs(IEnumerable<KeyValuePair<string, ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>>> objects)
        {
            ExecutionObjects = objects;
        }

        public IEnumerable<KeyValuePair<string, ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>>> ExecutionObjects { get; private set; } 
    }

    /// <summary>
    /// A unit of work for QueuedBackgroundWorker; IsPeriodic is true exactly when an idle time is
    /// set. Example: new WorkItem(act, TimeSpan.FromSeconds(2)) repeats every 2 s and may be
    /// postponed and resumed; new WorkItem(act) runs once with no flags.
    /// </summary>
    public class WorkItem
    {
        private TimeSpan? _idleTime;

        private readonly Func<bool> _onCompleteAct;

        private readonly Func<bool> _act;

        private readonly WorkItemFlags _flags;

        [Flags]
        public enum WorkItemFlags : byte
        {
            None = 0x00,
            CanBeResumed = 0x01,
            CanBePostponed = 0x02,
            Periodic = 0x04,
            OverrideOnUpdateIdleTime = 0x08
        }

        public WorkItem(Func<bool> act, TimeSpan idleTime, WorkItemFlags flags = WorkItemFlags.CanBeResumed | WorkItemFlags.CanBePostponed, Func<bool> onCompleteAction = null)
        {
            _idleTime = idleTime;
            _act = act;
            _onCompleteAct = onCompleteAction;
            _flags = flags;
        }

        public WorkItem(Func<bool> act)
        {
            _idleTime = null;
            _act = act;
            _onCompleteAct = null;
            _flags = WorkItemFlags.None;
        }


        public bool CanBeResumed => _flags.HasFlag(WorkItemFlags.CanBeResumed);

        public bool CanBePostponed => (_flags & WorkItemFlags.CanBePostponed) == WorkItemFlags.CanBePostponed;

        public bool IsPeriodic => _idleTime != null;

        public void MakeNonPeriodic()
        {
            _idleTime = null;
        }


        /// <summary>
        /// Changes the interval of a periodic item only, so 0.5 becomes 500 ms; a one-shot item
        /// returns false and stays one-shot.
        /// </summary>
        public bool UpdateIdleTime(double s)
        {
            if (!IsPeriodic) return false;
            _idleTime = TimeSpan.FromSeconds(s);
            return true;
        }

        public TimeSpan IdleTime => IsPeriodic ? (TimeSpan)_idleTime : TimeSpan.Zero;

        public Func<bool> GetAction => _act;

        public bool OnCompleteAction()
        {
            if (_onCompleteAct == null) return false;
            return _onCompleteAct();
        }

    }

}
