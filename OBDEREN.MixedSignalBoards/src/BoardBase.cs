using System;
using OBDEREN.ComInterfaces;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.MixedSignalBoards
{
    /// <summary>
    /// This abstract base class represents an embedded system (e.g. demo board).
    /// Specific embedded systems are implemented as subclasses based on this base class.
    /// </summary>
    public abstract class BoardBase : MessagePublisher
    {
        #region Delegates
        /// <summary>
        /// C# delegate to a send command and wait for answer on upper stream communicator (e.g. AardvarkCmdThrd).
        ///   Link to RunPrcWait of AardvarkCmdThrd when delegate is initially assigned
        /// </summary>
        /// <param name="cmd">Command or filename of command to send</param>
        /// <param name="arguments">Commandline arguments</param>
        /// <returns>-</returns>
        public delegate bool RunPrcWaitDlgt(string cmd, string arguments);

        /// <summary>
        /// C# delegate to (after RunPrcWait has been called at least once after a RunPrc call) ask the data
        /// received by the upper stream communicator as response to the last called (RunPrc) communicator request.
        ///   Link to RunPrcWaitGetOutputs of AardvarkCmdThrd when delegate is initially assigned
        /// </summary>
        /// <param name="std">String containing web server response</param>
        /// <param name="err">Currently unused return parameter</param>
        public delegate void RunPrcWaitGetOutputsDlgt(out string std, out string err);

        #endregion

        #region Members
        /// <summary>
        /// Callback pointer for downstream receive communicator of aardvark serial communication manager
        /// This variable is (called when one of these is available or may be the case):
        ///   - ComDC590Srv has received a bunch of data and split it into single received DC590 lines.
        ///     Only if changes are detected regarding the observables defined in ComSrv_Plugins.
        /// </summary>
        public RunPrcWaitDlgt RunPrcWait { get; set; }

        /// <summary>
        /// Callback pointer for downstream receive communicator of aardvark serial communication manager
        /// This variable is (called when one of these is available or may be the case):
        ///   - AardvarkCmdThrd has received a bunch of data and split it into single received lines.
        ///     Only if changes are detected regarding the observables defined in ComSrv_Plugins.
        /// </summary>
        public RunPrcWaitGetOutputsDlgt RunPrcWaitGetOutputs { get; set; }

        /// <summary>
        /// Commandline Communicator used by the demo board thread to send command lines to the instantiated embedded system.
        /// </summary>
        protected ComBase ComSer;

        /// <summary>
        /// Indicator if the constructor (calling Init() of this board) was successful
        /// </summary>
        protected bool _constructorInit = false;

        /// <summary>
        /// Indicator if the constructor (calling Init() of this board) was successful
        /// </summary>
        public bool ConstructorInit {get {return _constructorInit;}}

        /// <summary>
        /// This string shall be prefixed to all shared variables created by ComAardvarkCmd plugins at their creation.
        /// This is from historical reasons to separate variables shared between specific demo board instances
        /// </summary>
        public string BoardSpecificVarPrefix { get; set; }

        #endregion

        #region Init
        /// <summary>
        /// Initialization function of instantiated embedded system.
        /// </summary>
        public abstract void Init();
        #endregion

        #region SetCommunicator
        /// <summary>
        /// Stores the communicator that Init and subclasses use to talk to the board. It only
        /// assigns, with no check or open/close, so passing null or a closed port is accepted here.
        /// Init then finds no usable DC590 link and returns without touching any pins. Call this
        /// before Init, because Init reads ComSer once at its start and does not pick up a later
        /// change. Replacing the communicator does not dispose or close the previous one; whoever
        /// created it keeps ownership. Subclasses cast ComSer to the concrete type they need, so a
        /// communicator of another ComBase type is stored without error but leaves those boards
        /// unprepared.
        /// </summary>
        public void SetCommunicator(ComBase com) { ComSer = com; }

        #endregion

        #region SetCleanUpSequence

        /// <summary>
        /// Function to clean up thread variables and physical communicator downstream to embedded system.
        /// </summary>
        public abstract bool CleanUp();

        #endregion
    }
}
