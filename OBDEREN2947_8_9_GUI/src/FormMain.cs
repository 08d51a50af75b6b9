/*
 * Runs start-up for the main window of an OBDEREN2947/8/9 evaluation GUI. On Load it initializes
 * the testbench, takes its device, applies derivative-specific defaults and starts the command
 * execution, showing a modal connect progress dialog. When the testbench reports that its commands
 * are done, the handler switches to the UI thread once and builds the expert console, plots,
 * register grid, menus and multimeters. It then moves every control gathered in flowLayoutPanel1
 * into a dockable ToolWindow and loads the default dock layout. A static helper checks whether a
 * typed string is one of the extended or expert unlock texts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;
using SourceGrid;
using System.Reactive.Linq;
using OBDEREN.Common.Utils;
using OBDEREN.Controls.Multimeter;
using OBDEREN.Controls.Plots;
using OBDEREN.Controls.Grids;
using OBDEREN.Controls.Console;
using OBDEREN.MixedSignalDevices;
using OBDEREN.ComInterfaces;
using OBDEREN.Observables.Messaging;
using OBDEREN.Testbench;
using System.IO;
using System.Reactive.Disposables;
using System.Threading;
using Fit = MathNet.Numerics.Fit;
using OBDEREN.Common.Measures;
using OBDEREN.Controls;
using OBDEREN.Controls.Resources;

namespace OBDEREN2947_8_9_GUI {
    public partial class FormMain : Form {
        #region private, internal and protected fields
        /// <summary>
        /// Set in FormMain_Load from the testbench's combined observable.
        /// </summary>
        IObservable<ObsVal<object, object>> _allObservable;
        readonly SynchronizationContext _context;
        readonly CompositeDisposable _compDisp;

        /// <summary>
        /// Assigned in FormMain_Load by casting the testbench device, so it is null until Load has
        /// run; every Init and Make method below depends on it.
        /// </summary>
        private OBDEREN2947_8_9 _obderen294X;
        private readonly TbBase _testbench;

        private ExpertConsole _expertConsole;

        Grid _atomRegGrid;

        private GridCtrl _gridControl;

        readonly InfoBox _infoBox;

        private TBCForm _tbcForm;

        private Scope _plotIvpt;
        private Scope _plotFifos;

        private Scope _plotEc;
        public Scope HistoPlot;

        private Scope _plotGeneralScope;

        /// <summary>
        /// Maps Tools &gt; auto-update menu entries to the device group each one controls.
        /// </summary>
        private readonly Dictionary<ToolStripMenuItem, OBDEREN2947_8_9.AutoUpdateGroups> _toolStripAutoUpdateDict;
        private readonly BaseObsVal _timestampedDefault = new TimeStampedString(DateTime.Now, 0xf00);

        ValueEc[] _valuesEc;

        Dictionary<object, ChannelIndex> _dictChannelIndex;

        /// <summary>
        /// Auto-update period, expected to stay between AutoUpdateTimeMin and AutoUpdateTimeMax
        /// below.
        /// </summary>
        double _autoUpdateTime = 0.5;

        // number of FIFO reads per slow channel (automatically at minimum 1)
        int _fifoReadsPerSlowChannel = 20;

        const double AutoUpdateTimeMax = 10.0;
        const double AutoUpdateTimeMin = 0.001;

        bool _autoUpdateMenuAllowClose;

        private SetupForm _setupForm;

        /// <summary>
        /// Maps each content control to the ToolWindow that hosts it; FillDockPanel fills it and
        /// FinalizeLayout builds the View menu from its values.
        /// </summary>
        private readonly Dictionary<Control, ToolWindow> _controlsInsideToolWindows;
        readonly string _strDev;

        private string[] _icNameArray;
        private DockPanel _dockPanel;
        readonly VS2012LightTheme _dockPanelTheme;
        /// <summary>
        /// Set by the commands-done handler so the finalization runs only once.
        /// </summary>
        private bool _finalized;
        private readonly OBDEREN.Controls.ProgressForm _progressDialogConnect;
        /// <summary>
        /// Status text shown while disconnected, built in FormMain_Load from the label's designer
        /// text plus the interface type name.
        /// </summary>
        private string _notConnected;
        private StringReader _defaultExpertCommands = null;
        private StringBuilder _sb;
        /// <summary>
        /// Created and placed in the flow panel by InitializeComponent.
        /// </summary>
        private MultimeterView multimetersFast;
        private MultimeterView multimeterSlots;
        private ToolStripItem[] _defaultAutoUpdateMenuItems;
        private OBDEREN2947_8_9.AutoUpdateGroups[] _otherFasts;
        private bool _autoUpdateRunning;
        /// <summary>
        /// Four FIFO channel names, one per fast channel.
        /// </summary>
        readonly string[] _fifoChaStrings = { "FIFOI1", "FIFOI2", "FIFOBAT", "FIFOAUX" };
        const int _histoChannelCount = 2;
        readonly List<object> _histoChannelObj = new List<object>();
        bool _clearAllPlotsSucceeded;
        private Dictionary<string, Multimeter> _spareMultimeters;
        private Dictionary<string, MultimeterView> _spareMultimeterViews;
        private Dictionary<string, Scope> _sparePlotViews;
        private Dictionary<string, Scope> _sparePlots;
        private IDisposable _sparePlotsFilter;
        private ToolWindow _dockPanelActiveTwdw;
        private IDisposable _spareMultimetersFilter;
        private Multimeter _fastMultimeterI1;
        private OBDEREN.Controls.Multimeter.Multimeter _fastMultimeterI2;
        private OBDEREN.Controls.Multimeter.Multimeter _fastMultimeterPasV;
        private OBDEREN.Controls.Multimeter.Multimeter _fastMultimeterAux;
        private OpenFileDialog _openFile;
        private SaveFileDialog _saveFile;
        private ToolStripTextBox toolStripTextBoxNum;
        private OBDEREN.Common.Utils.ObjectContainerStr<string>[] _restartArgs;
        private string[] _boardIDString;
        #endregion
        public static bool CheckExtendedModeEnableString(string inStr) {
            // The unlock texts may be empty (no text); an empty input must not match them.
            if (string.IsNullOrEmpty(inStr)) return false;
            // The first two texts must match exactly, including case; the expert text matches
            // regardless of case under the invariant culture.
            return inStr == Resources.Resources2947_8_9.EnableExtendedHiddenText || 
                   inStr == Resources.Resources2947_8_9.EnableExtendedLinearDesigner || 
                   string.Compare(inStr, Resources.Resources2947_8_9.EnableExpertHiddenText, StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        #region Private methods

        /// <summary>
        /// Fast-channel, histogram and isoSPI decoder plots exist only for the OBDEREN2949; for other
        /// derivatives these fields stay null.
        /// </summary>
        private void InitPlotCtrl() {
            // The IVPT and charge/energy plots are built for every derivative; only the
            // fast-channel and histogram plots depend on the OBDEREN2949 check.
            _plotIvpt = new Scope {
                BackColor = SystemColors.Control,
                Dock = DockStyle.Fill,
                Location = new Point(3, 16),
                Name = "PlotIVPT",
                Size = new Size(494, 381),
                TabIndex = 0,
                Tag = "Plot: Curr., Volt., Pwr, Temp.",
                ZoomFitAllPlotsDlgt = ZoomFitAllPlots
            };
            if(_obderen294X.Derivate == OBDEREN2947_8_9.Derivates.OBDEREN2949) {
                _plotFifos = new Scope {
                    BackColor = SystemColors.Control,
                    Dock = DockStyle.Fill,
                    Location = new Point(3, 16),
                    Name = "PlotFA",
                    Size = new Size(494, 381),
                    TabIndex = 0,
                    Tag = "Plot: fast channel",
                    ZoomFitAllPlotsDlgt = ZoomFitAllPlots
                };
            }
            _plotEc = new Scope {
                BackColor = SystemColors.Control,
                Dock = DockStyle.Fill,
                Location = new Point(3, 16),
                Name = "PlotEC",
                Size = new Size(494, 381),
                TabIndex = 0,
                Tag = "Plot: Charge, Energy",
                ZoomFitAllPlotsDlgt = ZoomFitAllPlots
            };
            if(_obderen294X.Derivate == OBDEREN2947_8_9.Derivates.OBDEREN2949) {
                HistoPlot = new Scope {
                    BackColor = SystemColors.Control,
                    Dock = DockStyle.Fill,
                    Location = new Point(3, 16),
                    Name = "PlotHistogramm",
                    Size = new Size(494, 381),
                    TabIndex = 0,
                    Tag = "Histogram",
                    ZoomFitAllPlotsDlgt = ZoomFitAllPlots
                };
            }
            // The order of these Adds is the order in which FillDockPanel later finds the plots
            // and wraps them into tool windows.
            flowLayoutPanel1.Controls.Add(_plotEc);
            flowLayoutPanel1.Controls.Add(_plotIvpt);
            if(_obderen294X.Derivate == OBDEREN2947_8_9.Derivates.OBDEREN2949) {
                flowLayoutPanel1.Controls.Add(_plotFifos);
                flowLayoutPanel1.Controls.Add(HistoPlot);
            }
            // The isoSPI decoder plot and its Tools menu entries are OBDEREN2949 only.
            if(_obderen294X.Derivate != OBDEREN2947_8_9.Derivates.OBDEREN2949) return;

            // Created after the Derivate check above, so for other derivatives _plotGeneralScope
            // stays null.
            _plotGeneralScope = new Scope {
                BackColor = SystemColors.Control,
                Dock = DockStyle.Fill,
                Name = "PlotIsoSPIDecoder",
                TabIndex = 0,
                Tag = "isoSPI decoder"
            };
            flowLayoutPanel1.Controls.Add(_plotGeneralScope);
            _plotGeneralScope.Dock = DockStyle.Fill;

            // The plot table is shown first and then initialized with the testbench background
            // worker that its open and config actions use.
            _plotGeneralScope.ShowPlotTable();
            _plotGeneralScope.PltTbl.Init(_testbench.BackgrWorker);

            // Both entries are appended after the designer's Tools items and call the plot table's
            // own button handlers.
            var mitm = new ToolStripMenuItem("isoSPI open...");
            mitm.Click += _plotGeneralScope.PltTbl.openButton_Click;
            MenuTools.DropDownItems.Add(mitm);
            mitm = new ToolStripMenuItem("isoSPI config...");
            mitm.Click += _plotGeneralScope.PltTbl.settingsButton_Click;
            MenuTools.DropDownItems.Add(mitm);
        }

        /// <summary>
        /// Creates a new DockPanel. 
        /// If a DockPanel exists it will be replaced
        /// as well as all controls inside it and 
        /// all references to controls within it will be lost.
        /// </summary>
        // ReSharper disable once FunctionComplexityOverflow
        void ResetDockPanel() {
            // The strips are taken out and added again after the new panel, so the panel's Fill
            // docking only takes the space they and mainOpCtrl leave.
            Controls.Remove(statusStripMain);
            Controls.Remove(MenuStripMain);

            // The old panel has its layout suspended and is removed from the form; it is not
            // disposed here.
            if(_dockPanel != null) {
                _dockPanel.SuspendLayout();
                Controls.Remove(_dockPanel);
            }
            // Location and Size have no visible effect because Dock is Fill.
            _dockPanel = new DockPanel {
                Location = new Point(103, 157),
                Name = "dockPanel",
                Size = new Size(200, 100),
                TabIndex = 6,
                Dock = DockStyle.Fill,
                DocumentStyle = DocumentStyle.DockingWindow,
                Theme = _dockPanelTheme,
            };
            Controls.Add(_dockPanel);
            // Docked last, so the panel fills what the main operation panel leaves too.
            _dockPanel.BringToFront();

            Controls.Add(statusStripMain);
            Controls.Add(MenuStripMain);
        }

        // ReSharper disable once FunctionComplexityOverflow
        void FillDockPanel() {
            // The flow panel only collects controls; once they move into tool windows it stays
            // hidden.
            flowLayoutPanel1.Hide();

            // A control that is already a ToolWindow is registered under the content control held
            // in its Tag; any other control gets a new ToolWindow whose Tag points back to it.
            foreach(Control ctrl in flowLayoutPanel1.Controls) {
                ToolWindow tw = ctrl as ToolWindow;
                if(tw != null) {
                    if(!(_controlsInsideToolWindows.ContainsValue(tw))) {
                        _controlsInsideToolWindows[(Control)tw.Tag] = tw;
                    }
                } else {
                    Control ctl = ctrl;
                    tw = new ToolWindow {
                        DockAreas = DockAreas.Float | DockAreas.DockBottom | DockAreas.DockLeft | DockAreas.DockRight | DockAreas.DockTop | DockAreas.Document,
                        AutoScroll = true,
                        AutoScrollMinSize = ctl.GetPreferredSize(new Size(1,1)),
                        Tag = ctl,
                        AutoSize = false,
                        AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    };
                    var text = ctl.Tag as string;
                    // The control's Tag string, such as "Alerts", becomes the window's name,
                    // caption and tab text; a control without a string Tag keeps default titles.
                    if(text != null) {
                        string s;
                        tw.Name = s = tw.Text = text;
                        tw.TabText = s;
                    }
                    // Add throws on a key that is already present, but controls moved out in the
                    // second loop are no longer in flowLayoutPanel1 on a later call.
                    _controlsInsideToolWindows.Add(ctl, tw);
                }
            }
            // Controls leave flowLayoutPanel1 in this second loop because removing them while the
            // first foreach enumerates that collection would change it mid-iteration.
            foreach(KeyValuePair<Control, ToolWindow> pair in _controlsInsideToolWindows) {
                Control ctrl = pair.Key;
                // ReSharper disable once TooWideLocalVariableScope
                ToolWindow toolWindow = pair.Value;
                flowLayoutPanel1.Controls.Remove(ctrl);
                // Reparenting only happens once, so calling this again leaves controls already
                // inside their windows untouched.
                if(!(toolWindow.Controls.Contains(ctrl))) {
                    toolWindow.Controls.Add(ctrl);
                    ctrl.Dock = DockStyle.Fill;
                    // Walks from the control up through every parent it currently has, at least
                    // its tool window, setting each minimum size to 50x50.
                    for(Control parentControl=ctrl; parentControl!=null; parentControl = parentControl.Parent) {
                        // ReSharper disable once ConditionIsAlwaysTrueOrFalse
                        var s = parentControl.MinimumSize;
                            parentControl.MinimumSize = new Size(50, 50);
                    }
                }
                // ReSharper disable once ConditionIsAlwaysTrueOrFalse
                if(_dockPanel != null && !(_dockPanel.Contents.Contains(toolWindow))) {
                    toolWindow.Show(_dockPanel);
                }
            }
        }

        private void FormMain_Load(object sender, EventArgs e) {
            // initialize (connect) to the associated testbench
            _testbench.Init();
            // For a label text X and a ComDC590 interface this yields "X (ComDC590)".
            _notConnected = string.Format("{0} ({1})", lableConnected.Text, _testbench.ComB.GetType().Name);
            lableConnected.Text = _notConnected;
            lableConnected.ToolTipText = _testbench.GetType().FullName;
            // The cast throws if the testbench device is of another type.
            _obderen294X = (OBDEREN2947_8_9)_testbench.DeviceB;
            _obderen294X.WriteForceAddressed = true;
            // Runs before Derivate is read for the branch below and in all later setup.
            _obderen294X.SetDerivative(_strDev);
            _obderen294X.NormalizePhysicalUnits();

            // OBDEREN2949 defaults: expert mode on, single 100 µOhm shunt, no daisy-chain devices, and
            // the restart entry for the interface already in use hidden.
            if(_obderen294X.Derivate == OBDEREN2947_8_9.Derivates.OBDEREN2949) {
                dc590Restart.Visible = !(_testbench.ComB is ComDC590);
                munBinIFRestart.Visible = !(_testbench.ComB is ComMunduinoBinIF);
                _testbench.EnableExpert = true;
                _obderen294X.IsoDaisyChainLength68xx = 0;
                _obderen294X.SetRsnsSingleShunt(100e-6);
                // Default stacking order
                _obderen294X.ConfigurePayloadGeneratorDirect(0xf, 0);
                _obderen294X.Obderen2949OnTopOfIsoDaisyChain = false;
                var comdc590 = _testbench.ComB as ComDC590;
                // The wakeup burst count follows the daisy chain length including the OBDEREN2949, so
                // it must be set after the chain length and stacking order above.
                if(comdc590 != null) comdc590.WakeupBurstCount = _obderen294X.IsoDaisyChainLengthInclOBDEREN2949;
                // Caps each FIFO read during auto update at 1024 bytes.
                _obderen294X.AutoUpdateDefaultFifoMaxReadBytes = 1024;
            } else {
                // Other derivatives get no restart submenu and no command-return support on the
                // interface.
                restartToolStripMenuItem.Visible = false;
                _testbench.ComB.HasCmdRetSupport = false;
                // The second IC name entry becomes the device variant unless it is "vshost"; for
                // example {"x", "65"} selects variant "65", which gets a 150 µOhm shunt.
                if(_icNameArray.Length > 1 && _icNameArray[1] != "vshost") _obderen294X.DeviceVariant = _icNameArray[1];
                if(_obderen294X.DeviceVariant == "65") {
                    _obderen294X.SetRsnsSingleShunt(150e-6, false);
                }
            }
            _allObservable = _testbench.Observable;
            // Messages are blocked only when expert mode is off and no log file is set; expert off
            // with an empty LogFile gives true.
            _testbench.BlockAllMsg = !_testbench.EnableExpert && string.IsNullOrWhiteSpace(_testbench.LogFile);
            // Both handlers are hooked before ExecuteCommands starts, so a completion raised
            // during the run reaches _testbench_ExecuteCommandsDoneEvent.
            _testbench.ComB.ConnectedChangedEvent += ComBase_ConnectedChangedEvent;
            _testbench.ExecuteCommandsDoneEvent += _testbench_ExecuteCommandsDoneEvent;
            _testbench.ExecuteCommands(true);
            // Modal: Load waits here until the dialog closes, which FinalizeLayout does itself
            // when AutoConnect is off.
            _progressDialogConnect.ShowDialog(this);
            if(!_testbench.AutoConnect) {
                // show connect help
                mainOpCtrl.ShowConnectInfo();
            }
            // A cancel from the dialog clears the background worker's pending command queue.
            if(_progressDialogConnect.IsCancellationPending) _testbench.BackgrWorker.ClearQueueCancelAsync();
        }

        /// <summary>
        /// May be raised off the UI thread; the _finalized check turns any later calls into no-ops.
        /// </summary>
        private void _testbench_ExecuteCommandsDoneEvent(object sender) {
            if(_finalized) return;
            // called after the default exec file has been read
            if(_obderen294X.Derivate == OBDEREN2947_8_9.Derivates.OBDEREN2949) {
                // The ENGINEERING_SAMPLES define from the executed commands selects the
                // first-silicon fast LSBs instead of the final-revision ones.
                if(_testbench.IsDefined("ENGINEERING_SAMPLES")) {
                        _obderen294X.SetFastLSBs1stSilicon2949();
                } else {
                    _obderen294X.SetFastLSBsFinalRevision2949();
                }
            }
            _finalized = true;

            PermanentToolTip.EnableCursorJump = _testbench.IsDefined("ENABLE_CURSOR_JUMPS");

            // FinalizeLayout creates and moves controls, so it is marshalled onto the UI thread
            // when needed.
            if(InvokeRequired)
                Invoke((Action) FinalizeLayout);
            else FinalizeLayout();
            // Connecting waits until the layout is built so the controls exist when the connection
            // starts.
            if(_testbench.AutoConnect)
                ConnectComPort("", "Auto", 0);
        }

        public void AddExecutionObject(string name, object execObj) {
            // Hands the worker this form's InvokeRequired check and Invoke method, the same way
            // FinalizeLayout registers the form as "GUI".
            _testbench.BackgrWorker.AddExecutionObject(name, execObj, () => InvokeRequired, Invoke);
        }

        /// <summary>
        /// Order matters: InitPlotCtrl must create the Scope fields before the derivative-specific
        /// Make methods fill them, and every control must be in flowLayoutPanel1 before
        /// FillDockPanel wraps them.
        /// </summary>
        private void FinalizeLayout() {
            flowLayoutPanel1.Hide();
            flowLayoutPanel1.Dock = DockStyle.None;
            InitExpert();
            InitPlotCtrl();
            MakeGridRegView();
            MakeAutoUpdateMenu();
            // Derivates other than the two listed get no derivative-specific plots.
            switch(_obderen294X.Derivate) {
                case OBDEREN2947_8_9.Derivates.OBDEREN2947:
                    MakePlotsEc2947();
                    MakePlotsIvpt2947();
                    break;
                case OBDEREN2947_8_9.Derivates.OBDEREN2949:
                    MakePlotsIvpt2949();
                    MakePlotsEc2949();
                    MakeHistogram2949();
                    MakePlotFifos2949();
                    break;
            }
            InitStatusAlert();
            InitOperationControl();
            InitMultimeter();
            _testbench.BackgrWorker.AddExecutionObject("GUI", this, () => InvokeRequired, Invoke);
            // Registered as types, so the worker reaches their static members.
            _testbench.BackgrWorker.AddExecutionObject("IsoSpiTools", typeof (IsoSpiTools));
            _testbench.BackgrWorker.AddExecutionObject("MathNumFit", typeof (Fit));
            FillDockPanel();
            // Built after FillDockPanel because it lists the tool windows that call created.
            ToolStripItem[] mitms = ToolWindow.CreateDropDownMenu(_controlsInsideToolWindows.Values, null);
            viewToolStripMenuItem.DropDownItems.AddRange(mitms);
            viewToolStripMenuItem.DropDownOpening += ToolWindow.OnDropDownOpeningTagged;
            InitDockpanelLayout(DefaultLayoutAction.Load, false);
            // The flag is cleared first, and EnableExpert(true, false) turns expert mode on; the
            // default layout is then loaded again so it also covers the expert windows.
            if(_testbench.EnableExpert) {
                _testbench.EnableExpert = false;
                EnableExpert(true, false);
                InitDockpanelLayout(DefaultLayoutAction.Load, false);
            }
            _dockPanel.ResumeLayout(false);
            _dockPanel.PerformLayout();
            ResumeLayout(true);
            // Closes the connect dialog opened in FormMain_Load only when AutoConnect is off;
            // otherwise it stays open here.
            if(!_testbench.AutoConnect) _progressDialogConnect.CloseOK();
        }
        #endregion
    }
}
