/*
 * Builds the 2949 charge/energy plot, reacts to connection changes and brings up the expert
 * console for the main form. MakePlotsEc2949 maps atom values to channel slots, sets up the plot's
 * axes, channels and thresholds, then subscribes to the shared _allObservable stream; each
 * subscription goes into _compDisp so it is disposed with the form. ComBase_ConnectedChangedEvent
 * moves its work onto the UI thread, refreshes the label and control states through
 * EnableDisableControls, and on error may queue a reconnect on the testbench background worker.
 * InitExpert has to run before EnableExpert, because EnableExpert reads _expertConsole without a
 * null check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Forms;
using OBDEREN.Controls;
using OBDEREN.Controls.Alerts;
using OBDEREN.Controls.Console;
using OBDEREN.Controls.Plots;
using OBDEREN.Observables.Messaging;
using OBDEREN.Observables.Values;
using OBDEREN.MixedSignalDevices;
using OBDEREN2947_8_9_GUI.Resources;
using WeifenLuo.WinFormsUI.Docking;
using Console = OBDEREN.Controls.Console.ExpertConsole;
using OBDEREN.ComInterfaces;
using static OBDEREN.MixedSignalDevices.OBDEREN2947_8_9;

namespace OBDEREN2947_8_9_GUI
{
    using static Resources.Resources2947_8_9;

    public partial class FormMain
    {
        private void MakePlotsEc2949()
        {
            // Each atom value gets a channel (0–3) and a slot: 0 for charge, 1 for energy, 2 for
            // the time base. Channel 2 has no energy entry and channel 3 has no charge entry,
            // which matches the FlagsFull masks below.
            _dictChannelIndex = new Dictionary<object, ChannelIndex>
            {
                { Mem2949.AtomValues.C1Phy, new ChannelIndex { Channel = 0, Index =0} },
                { Mem2949.AtomValues.E1Phy, new ChannelIndex { Channel = 0, Index =1} },
                { Mem2949.AtomValues.TB1Phy, new ChannelIndex { Channel = 0, Index =2} },
                { Mem2949.AtomValues.C2Phy, new ChannelIndex { Channel = 1, Index =0} },
                { Mem2949.AtomValues.E2Phy, new ChannelIndex { Channel = 1, Index =1} },
                { Mem2949.AtomValues.TB2Phy, new ChannelIndex { Channel = 1, Index =2} },
                { Mem2949.AtomValues.C3Phy, new ChannelIndex { Channel = 2, Index =0} },
                { Mem2949.AtomValues.TB3Phy, new ChannelIndex { Channel = 2, Index =2} },
                { Mem2949.AtomValues.E4Phy, new ChannelIndex { Channel = 3, Index =1} },
                { Mem2949.AtomValues.TB4Phy, new ChannelIndex { Channel = 3, Index =2} },
            };
            // There is one ValueEc per channel, in channel order. The FlagsFull masks line up with
            // the slot Index as a bit position (Index 0 → 1, 1 → 2, 2 → 4). Channel 2 therefore
            // expects 1|4 = 5 and channel 3 expects 2|4 = 6. The key of the missing quantity is
            // left null.
            _valuesEc = new ValueEc[]
            {
                new ValueEc { Tscetb = new [] { _timestampedDefault, _timestampedDefault, _timestampedDefault },
                    Cetb = new double[3], Flags = 0
                    ,FlagsFull = 1|2|4
                    ,CKey = Mem2949.AtomValues.C1Phy.ToString()
                    ,EKey = Mem2949.AtomValues.E1Phy.ToString()
                },
                new ValueEc { Tscetb = new [] { _timestampedDefault, _timestampedDefault, _timestampedDefault },
                    Cetb = new double[3], Flags = 0
                    ,FlagsFull = 1|2|4
                    ,CKey = Mem2949.AtomValues.C2Phy.ToString()
                    ,EKey = Mem2949.AtomValues.E2Phy.ToString()
                },
                new ValueEc { Tscetb = new [] { _timestampedDefault, _timestampedDefault, _timestampedDefault },
                    Cetb = new double[3], Flags = 0
                    ,FlagsFull = 1|4
                    ,CKey = Mem2949.AtomValues.C3Phy.ToString()
                    ,EKey = null
                },
                new ValueEc { Tscetb = new [] { _timestampedDefault, _timestampedDefault, _timestampedDefault },
                    Cetb = new double[3], Flags = 0
                    ,FlagsFull = 2|4
                    ,CKey = null
                    ,EKey = Mem2949.AtomValues.E4Phy.ToString()
                },
            };

            // Charge sits on the left axis "C" and energy on the right axis "E". Units are looked
            // up in AtomUnit by the enum's integer value, and the axis ids "C" and "E" are what
            // the channels below refer to.
            _plotEc.PlotControl.SetOrAddAxis("Charge", _obderen294X.AtomUnit[(int)Mem2949.AtomValues.C1Phy], "C", "Left", PlotCtrl.AxisType.Linear, "g3");
            _plotEc.PlotControl.SetOrAddAxis("Energy", _obderen294X.AtomUnit[(int)Mem2949.AtomValues.E1Phy], "E", "Right", PlotCtrl.AxisType.Linear, "g3");
            // Each time base gets its own bottom axis, keyed by the TBn register name, so every
            // channel can plot against its own time base.
            _plotEc.PlotControl.SetOrAddAxis("Time 1", _obderen294X.AtomUnit[(int)Mem2949.AtomRegs.TB1], $"{ Mem2949.AtomRegs.TB1 }", "Bottom", PlotCtrl.AxisType.Linear, "g3");
            _plotEc.PlotControl.SetOrAddAxis("Time 2", _obderen294X.AtomUnit[(int)Mem2949.AtomRegs.TB2], $"{ Mem2949.AtomRegs.TB2 }", "Bottom", PlotCtrl.AxisType.Linear, "g3");
            _plotEc.PlotControl.SetOrAddAxis("Time 3", _obderen294X.AtomUnit[(int)Mem2949.AtomRegs.TB3], $"{ Mem2949.AtomRegs.TB3 }", "Bottom", PlotCtrl.AxisType.Linear, "g3");
            _plotEc.PlotControl.SetOrAddAxis("Time 4", _obderen294X.AtomUnit[(int)Mem2949.AtomRegs.TB4], $"{ Mem2949.AtomRegs.TB4 }", "Bottom", PlotCtrl.AxisType.Linear, "g3");

            // Channel keys are the atom-value enum names. Each channel is tied to its C or E axis
            // and to its channel's TBn axis. The set matches _dictChannelIndex: there is no Charge
            // 4 and no Energy 3.
            _plotEc.PlotControl.SetOrAddChannel("Charge 1", $"{ Mem2949.AtomValues.C1Phy }", "C", $"{ Mem2949.AtomRegs.TB1 }", PlotCtrl.LineSeriesType.Circular);
            _plotEc.PlotControl.SetOrAddChannel("Charge 2", $"{ Mem2949.AtomValues.C2Phy }", "C", $"{ Mem2949.AtomRegs.TB2 }", PlotCtrl.LineSeriesType.Circular);
            _plotEc.PlotControl.SetOrAddChannel("Charge 3", $"{ Mem2949.AtomValues.C3Phy }", "C", $"{ Mem2949.AtomRegs.TB3 }", PlotCtrl.LineSeriesType.Circular);
            _plotEc.PlotControl.SetOrAddChannel("Energy 1", $"{ Mem2949.AtomValues.E1Phy }", "E", $"{ Mem2949.AtomRegs.TB1 }", PlotCtrl.LineSeriesType.Circular);
            _plotEc.PlotControl.SetOrAddChannel("Energy 2", $"{ Mem2949.AtomValues.E2Phy }", "E", $"{ Mem2949.AtomRegs.TB2 }", PlotCtrl.LineSeriesType.Circular);
            _plotEc.PlotControl.SetOrAddChannel("Energy 4", $"{ Mem2949.AtomValues.E4Phy }", "E", $"{ Mem2949.AtomRegs.TB4 }", PlotCtrl.LineSeriesType.Circular);

            // Panning is turned on for the X and Y axes of all six plotted channels.
            _plotEc.PlotControl.SetXAxisPan($"{ Mem2949.AtomValues.C1Phy }", true);
            _plotEc.PlotControl.SetXAxisPan($"{ Mem2949.AtomValues.C2Phy }", true);
            _plotEc.PlotControl.SetXAxisPan($"{ Mem2949.AtomValues.C3Phy }", true);
            _plotEc.PlotControl.SetXAxisPan($"{ Mem2949.AtomValues.E1Phy }", true);
            _plotEc.PlotControl.SetXAxisPan($"{ Mem2949.AtomValues.E2Phy }", true);
            _plotEc.PlotControl.SetXAxisPan($"{ Mem2949.AtomValues.E4Phy }", true);
            _plotEc.PlotControl.SetYAxisPan($"{ Mem2949.AtomValues.C1Phy }", true);
            _plotEc.PlotControl.SetYAxisPan($"{ Mem2949.AtomValues.C2Phy }", true);
            _plotEc.PlotControl.SetYAxisPan($"{ Mem2949.AtomValues.C3Phy }", true);
            _plotEc.PlotControl.SetYAxisPan($"{ Mem2949.AtomValues.E1Phy }", true);
            _plotEc.PlotControl.SetYAxisPan($"{ Mem2949.AtomValues.E2Phy }", true);
            _plotEc.PlotControl.SetYAxisPan($"{ Mem2949.AtomValues.E4Phy }", true);

            // Each channel gets the key names of its high and low threshold values. These are the
            // same names the threshold subscription below passes to UpdateTrackThreshold.
            _plotEc.PlotControl.SetOrAddThreshold($"{ Mem2949.AtomValues.C1Phy }", $"{ Mem2949.AtomValues.C1THPhy }", $"{ Mem2949.AtomValues.C1TLPhy }", PlotCtrl.ThreshSel.High);
            _plotEc.PlotControl.SetOrAddThreshold($"{ Mem2949.AtomValues.C2Phy }", $"{ Mem2949.AtomValues.C2THPhy }", $"{ Mem2949.AtomValues.C2TLPhy }", PlotCtrl.ThreshSel.High);
            _plotEc.PlotControl.SetOrAddThreshold($"{ Mem2949.AtomValues.C3Phy }", $"{ Mem2949.AtomValues.C3THPhy }", $"{ Mem2949.AtomValues.C3TLPhy }", PlotCtrl.ThreshSel.High);
            _plotEc.PlotControl.SetOrAddThreshold($"{ Mem2949.AtomValues.E1Phy }", $"{ Mem2949.AtomValues.E1THPhy }", $"{ Mem2949.AtomValues.E1TLPhy }", PlotCtrl.ThreshSel.High);
            _plotEc.PlotControl.SetOrAddThreshold($"{ Mem2949.AtomValues.E2Phy }", $"{ Mem2949.AtomValues.E2THPhy }", $"{ Mem2949.AtomValues.E2TLPhy }", PlotCtrl.ThreshSel.High);
            _plotEc.PlotControl.SetOrAddThreshold($"{ Mem2949.AtomValues.E4Phy }", $"{ Mem2949.AtomValues.E4THPhy }", $"{ Mem2949.AtomValues.E4TLPhy }", PlotCtrl.ThreshSel.High);
        
             // Only atom values whose enum ordinal is at most TB4Phy pass this filter, so the
             // filter depends on the enum placing every plotted value and time base at or before
             // TB4Phy. ObserveOn(_context) delivers each value to UpdatePlotEc on that context
             // instead of on the producer thread.
             var c = _allObservable
                .Cast<BaseObsVal>()
                .Where(obsval => obsval.NameType == _obderen294X.tAtomValues)
                .Where(obsval => (int) obsval.OName <= (int)Mem2949.AtomValues.TB4Phy)
                .ObserveOn(_context).Subscribe(UpdatePlotEc);
            _compDisp.Add(c);

            // Holds the low and high limits for each plotted channel: charge and energy for
            // channels 1 and 2, charge only for channel 3 and energy only for channel 4.
            var listEcTrackThresh = new List<Mem2949.AtomValues>
            {
                { Mem2949.AtomValues.C1TLPhy },
                { Mem2949.AtomValues.C1THPhy },

                { Mem2949.AtomValues.E1TLPhy },
                { Mem2949.AtomValues.E1THPhy },

                { Mem2949.AtomValues.C2TLPhy },
                { Mem2949.AtomValues.C2THPhy },

                { Mem2949.AtomValues.E2TLPhy },
                { Mem2949.AtomValues.E2THPhy },

                { Mem2949.AtomValues.C3TLPhy },
                { Mem2949.AtomValues.C3THPhy },

                { Mem2949.AtomValues.E4TLPhy },
                { Mem2949.AtomValues.E4THPhy },

            };
             // A second subscription on the same stream. It carries only the threshold values from
             // the list above and passes them to the plot so the drawn limits follow the device.
             var e = _allObservable
                .Cast<BaseObsVal>()
                .Where(obsval => obsval.NameType == _obderen294X.tAtomValues)
                .Where(obsval => listEcTrackThresh.Contains((Mem2949.AtomValues)obsval.OName))
                .ObserveOn(_context)
                .Subscribe(x =>
                {
                    var nameStore = x.OName.ToString();
                    // The cast unboxes OVal as a double. Any other boxed type throws
                    // InvalidCastException inside the subscriber.
                    var valStore = (double)x.OVal;
                    _plotEc.PlotControl.UpdateTrackThreshold(nameStore, valStore);
                });
            _compDisp.Add(e);

            // PlotControl_ThresholdUpdateEvent is subscribed here. Auto-refresh is turned on only
            // after all channels and subscriptions exist.
            _plotEc.PlotControl.ThresholdUpdateEvent += PlotControl_ThresholdUpdateEvent;
            _plotEc.PlotControl.EnableAutoRefresh = true;
            // Every "_m" in a key becomes "_" when the CSV is exported. For example, a key "A_mB"
            // is written as "A_B".
            _plotEc.PlotControl.CSVExportKeyManipulation = key => key.Replace("_m","_");
            _plotEc.PlotControl.AddExportAllContextMenuEntry();
        }

        #region ConnectDisconnect

        /// <summary>
        /// Raised when the communication link connects or disconnects. A non-empty errorMessage
        /// marks a failed attempt, and the user may then retry or give up.
        /// </summary>
        private void ComBase_ConnectedChangedEvent(object sender, bool connected, string errorMessage)
        {
            // Stops here once the form is disposed, because updating its controls or calling
            // Invoke on it would fail.
            if (IsDisposed)
                return;

            //save locally, since not using the event parameter 'connected' would introduce raceconditions
            //where the connected flag has already changed after the delegate creation
            var con = connected;
            // This is true only when the form itself raised the event; the following-error check
            // below uses it.
            var issuedByGUI = ReferenceEquals(sender,this);
            var comMode = _testbench.ComB.DeviceSerial;
            var slaveAddress = _testbench.ComB.SlaveAddress;
            // When disconnected, comPort holds _notConnected, so connectString and lbl both end up
            // as that text.
            var comPort = con ? _testbench.ComB.ComPort : _notConnected;
            // SPI has no slave address, so none is shown. In any other mode an address of 103 is
            // shown as ", slave address 0x67".
            var serNumHexSlaveAdr = comMode == ComBase.SerMode.SPI ? "" : $", slave address 0x{slaveAddress:X}";
            var connectString = con ? $"Connected via {comPort} to device over {comMode}{serNumHexSlaveAdr} ({_testbench.ComB.GetType().Name})" : comPort;
            var lbl = con ? connectString : _notConnected;
            // update all the following in this GUI context
            Action action = () =>
            {
                lableConnected.Text = lbl;

                EnableDisableControls(con);
                // With no error message the change is a plain connect or disconnect. Only a
                // visible progress dialog needs closing.
                if (string.IsNullOrEmpty(errorMessage))
                {
                    if (_progressDialogConnect.Visible) _progressDialogConnect.CloseOK();
                    return;
                }
                if (con && !issuedByGUI) return; //don't show if this is a following error (is also connected), e.g. reinit of partner fails because the other init was first

                bool errorDialogCancel;
                // A DC590 link gets a longer hint that depends on the derivate. In both branches
                // Yes means retry and No sets errorDialogCancel. The owner is the progress dialog
                // when it is visible, so the box stays on top of it.
                if (_testbench.ComB is ComDC590)
                {
                    errorDialogCancel = _testbench.ComB is ComDC590 && MessageBox.Show(_progressDialogConnect.Visible ? _progressDialogConnect : (IWin32Window)this,
                                            _obderen294X.Derivate == OBDEREN2947_8_9.Derivates.OBDEREN2947 ?
                                            "Unable to connect. If you are using the demo board as a shield plugged on top of Linduino click yes to retry..."
                                            :
                                            "Connection failed. This is expected to happen if the demo board / OBDEREN2949 is connected in isoSPI mode. " +
                                            "Please click yes to retry for isoSPI connection... " +
                                            "(But before make sure, the Linduino is programmed to the DC590B sketch which is the factory default.)", "Connection failed", MessageBoxButtons.YesNo,
                                            MessageBoxIcon.Exclamation) == DialogResult.No;
                }
                else
                {
                    errorDialogCancel =MessageBox.Show(_progressDialogConnect.Visible?_progressDialogConnect : (IWin32Window)this,
                        "Unable to connect. Try again?", "Connection failed", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.No;
                }

                // When the user gives up, any details collected in _sb are added to the message
                // and the connect info is shown. No retry is queued.
                if (errorDialogCancel)
                {
                    if (_sb != null) errorMessage = errorMessage + " Error Details:" + Environment.NewLine + _sb;
                    _infoBox.ShowDialog("Connection Error", errorMessage, _progressDialogConnect.Visible ? _progressDialogConnect : this);
                    if (_progressDialogConnect.Visible) _progressDialogConnect.CloseOK();
                    mainOpCtrl.ShowConnectInfo();
                    return;
                }

                // The retry turns off the board ID check so that a board reporting a different ID
                // can still connect.
                if (_testbench.ComB is ComDC590 dc590) dc590.CheckBoardID = false; //maybe the demo board fw is not up to date / no the one needed for this df

                // Without a setup form, the retry uses auto-detection: an empty port, mode "Auto"
                // and address 0. Otherwise it takes the setup form's values, and the port is empty
                // when auto-detect is ticked.
                if (_setupForm == null)
                {
                    _testbench.BackgrWorker.EnqueueActionRun(() => ConnectComPort("", "Auto", 0));
                }
                else
                {
                    _testbench.BackgrWorker.EnqueueActionRun(() =>
                        ConnectComPort(_setupForm.AutoDetectComPort ? "" : _setupForm.Comport,
                            _setupForm.Eser, _setupForm.SlaveAddress));
                }

                // If the progress dialog is already open (this is a retry under it), the queued
                // connect just runs. Otherwise the dialog is shown modally until the connect
                // finishes or the user cancels.
                if (_progressDialogConnect.Visible) return;
                _progressDialogConnect.ShowDialog(this); // calls the tbBase connect asynchronously
                // On cancel, the pending background connect actions are cleared.
                if (_progressDialogConnect.IsCancellationPending)
                {
                    _testbench.BackgrWorker.ClearQueueCancelAsync();
                }
            };

            // The event can arrive on a worker thread. Invoke runs the action synchronously on the
            // UI thread before the handler returns.
            if (InvokeRequired)
                Invoke(action);
            else
                action();
        }

        /// <summary>
        /// Switches the UI between connected and disconnected. While connected it also reads the
        /// board ID to preset the sense resistor, and on the 2947 it sets the ARA options.
        /// </summary>
        private void EnableDisableControls(bool enable)
        {
            var consoleControl = _expertConsole?.ConsoleLayoutControl;
            // available only after expert has been initialized
            foreach (var keyValuePair in _controlsInsideToolWindows)
            {
                // The main operation control is skipped because it hosts the other controls, and
                // the expert console is skipped so it stays usable. consoleControl is null until
                // InitExpert has run.
                if (!ReferenceEquals(keyValuePair.Key, mainOpCtrl) && !ReferenceEquals(keyValuePair.Key, consoleControl)) //main is used as parent, don't disable
                    keyValuePair.Key.Enabled = enable;
            }

            if (enable)
            {
                // detect when rev changes and redo init
                if (_boardIDString == null || !ReferenceEquals(_boardIDString, _testbench.ComB.LastBoardIDString))
                {
                    _boardIDString = _testbench.ComB.LastBoardIDString;
                    if (_boardIDString != null)
                    {
                        // Element 6 is used when the array has more than six entries. The text
                        // after the last '-' is taken, and its final character picks Rsns. For
                        // example, a suffix ending in 'B' gives "50.0e-6". Any other letter leaves
                        // Rsns unchanged.
                        var devIDString = _boardIDString.Length > 6 ? _boardIDString[6] : "";
                        var statusRevision = string.IsNullOrWhiteSpace(devIDString) ? "" : devIDString.Split('-').Last();
                        if (!string.IsNullOrWhiteSpace(statusRevision))
                        {
                            var SNSVariant = statusRevision[statusRevision.Length - 1];
                            switch (SNSVariant)
                            {
                                case 'A':
                                    mainOpCtrl.Rsns = "100.0e-6";
                                    break;
                                case 'B':
                                    mainOpCtrl.Rsns = "50.0e-6";
                                    break;
                                case 'C':
                                    mainOpCtrl.Rsns = "200.0e-6";
                                    break;
                            }
                        }

                    }
                }
            }

            // The main control always stays enabled, and only its device controls follow the
            // connection state. Setup is offered only while disconnected.
            mainOpCtrl.Enabled = true;
            mainOpCtrl.DeviceControlsEnabled = enable;
            mainOpCtrl.IsConnected = enable;
            autoUpdateToolStripMenuItem.Enabled = enable;
            setupToolStripMenuItem.Enabled = !enable;
            // The ARA settings below apply only to the OBDEREN2947.
            if (_obderen294X.Derivate != OBDEREN2947_8_9.Derivates.OBDEREN2947) return;

            // ARA is enabled only over I2C. In SPI mode a note is written instead.
            var ara = _testbench.ComB.DeviceSerial == ComBase.SerMode.I2C;
            mainOpCtrl.AraEnable = ara;
            if (!ara) mainOpCtrl.AraResponse = "Ara not available in SPI mode";
        }

        #endregion

        #region Expert

        /// <summary>
        /// Creates the expert console once. Later calls return at once.
        /// </summary>
        private void InitExpert()
        {
            if (_expertConsole != null) return; // if already initialized, return

            // Lets the console register and unregister its own subscriptions in _compDisp, so they
            // are disposed along with the form's subscriptions.
            Action<IDisposable, bool> addRemove = (disposable, add) =>
            {
                if (add) _compDisp.Add(disposable);
                else _compDisp.Remove(disposable);
            };
            _expertConsole = new Console(_testbench, addRemove);
            _expertConsole.DockExpertControls = AdvancedCommandsToMainWindow;
            // This Tag text is what EnableExpert compares against the View menu entries to avoid
            // adding duplicates.
            _expertConsole.ConsoleLayoutControl.Tag = "Expert console";
        }
        
        private void EnableExpert(bool doLayout, bool resumeLayout = true)
        {
            // The testbench flag makes repeated calls return at once. Note that this return also
            // skips ResumeLayout.
            if (_testbench.EnableExpert) return; // already enabled
            var ctrl = _expertConsole.ConsoleLayoutControl;
            // The console is placed in flowLayoutPanel1 only if it is not already hosted in a tool
            // window.
            if (!_controlsInsideToolWindows.ContainsKey(ctrl))
            {
                flowLayoutPanel1.Controls.Add(ctrl);
            }

            // The console subscribes to every observable value only once, and that subscription is
            // tracked in _compDisp.
            if (_expertConsole.SubscrAll == null)
            {
                _expertConsole.SubscrAll = _allObservable.Subscribe(_expertConsole.ExpertConsoleWriter);
                _compDisp.Add(_expertConsole.SubscrAll);
            }
            // unblock the testbench
            _testbench.BlockAllMsg = false;
            _testbench.EnableExpert = true;

            // With doLayout false, the method stops after unblocking the testbench and does not
            // touch the dock layout or menus.
            if (!doLayout) return;
            // complete the GUI

            //Layout
            FillDockPanel();

            // allow the switch back
            var dropDownItems = ToolWindow.CreateDropDownMenu(_controlsInsideToolWindows.Values, ctrl);
            // If a View menu entry already has the console's Tag text, the drop-down items are not
            // added a second time.
            var contains = viewToolStripMenuItem.DropDownItems.Cast<ToolStripItem>().Any(dropDownItem => dropDownItem.Text == (string)ctrl.Tag);
            if (!contains)
                viewToolStripMenuItem.DropDownItems.AddRange(dropDownItems);

            // The console's tool window is looked up in _controlsInsideToolWindows, shown on the
            // dock panel and restored from any hidden state.
            var consoleHolder = _controlsInsideToolWindows[ctrl];
            consoleHolder.Show(_dockPanel);
            consoleHolder.DockState = consoleHolder.VisibleState; // bring it out of the hidden state

            consoleHolder.BringToFront(); // need to bring to front, then active if forward, otherwise will stay behind
            consoleHolder.Activate();
            // add the OBDEREN2949 alert response commands to advanced commands
            if (_obderen294X.Derivate == OBDEREN2947_8_9.Derivates.OBDEREN2949 && _defaultExpertCommands == null)
            {
                // These commands are loaded only for the 2949 and only once, because
                // _defaultExpertCommands stays non-null afterwards.
                _defaultExpertCommands = new StringReader(Resources2947_8_9.CellMonitors);
                _expertConsole.AddCommands(_defaultExpertCommands);
            }
            _expertConsole.DockAdvancedCommands();

            // done, go to old state
            if(resumeLayout) ResumeLayout(true);

            // Passes whether ENABLE_EXPERT_DEFAULT_NO_FILTER is defined on the testbench.
            _expertConsole.EnableExpert(_testbench.IsDefined("ENABLE_EXPERT_DEFAULT_NO_FILTER"));
            
        }

        #endregion

    }
}
