/*
 * Builds the main form's views and drives the register auto-update loop for the device and
 * testbench. View controls go into flowLayoutPanel1, then FillDockPanel runs and each control's
 * window is looked up in _controlsInsideToolWindows, docked, and given View-menu entries that
 * match on the control's Tag. The register grid is fed from the shared _allObservable stream,
 * marshalled onto _context. _toolStripAutoUpdateDict maps each Auto Update menu item to its device
 * group: the click handler keeps the menu, the device and the Enable item in step, and AutoUpdate
 * uses the checks to enqueue a repeating read on the background worker at the period
 * UpdateTimeParse sets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;

using OBDEREN.ComInterfaces;
using OBDEREN.Observables.Messaging;
using OBDEREN.Common.Utils;
using UnitsNet;

using OBDEREN.Controls;
using OBDEREN.Controls.Console;
using OBDEREN.Controls.Grids;
using OBDEREN.Controls.Multimeter;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Testbench;
using OBDEREN.Testbench.TbOBDEREN2947_8_9;

using WeifenLuo.WinFormsUI.Docking;

using static OBDEREN.ComInterfaces.ComBase;
using static OBDEREN.MixedSignalDevices.OBDEREN2947_8_9;
using static System.ObservableExtensions;

namespace OBDEREN2947_8_9_GUI {
    public partial class FormMain : Form {
        /// <summary>
        /// Adds the control to the flow panel only while it has no tool window yet. After
        /// FillDockPanel, its window is read with the dictionary indexer, so FillDockPanel must
        /// have registered ctrl by then.
        /// </summary>
        void AdvancedCommandsToMainWindow(Control advancedCommandsControl) {
            Control ctrl = advancedCommandsControl;
            if (!_controlsInsideToolWindows.ContainsKey(ctrl)) {
                flowLayoutPanel1.Controls.Add(ctrl);
            }
            FillDockPanel();
            ToolStripItem[] menus = ToolWindow.CreateDropDownMenu(_controlsInsideToolWindows.Values, ctrl);

            // The menus built above are added only when no View item's Text equals the control's
            // Tag, so calling this again for the same control does not duplicate entries.
            if (!viewToolStripMenuItem.DropDownItems.Cast<ToolStripItem>().Any(dropDownItem => dropDownItem.Text == (string)ctrl.Tag)) {
                viewToolStripMenuItem.DropDownItems.AddRange(menus);
            }
            ToolWindow win = _controlsInsideToolWindows[ctrl];
            win.Show(_dockPanel);
            // Setting DockState to VisibleState puts back on display a window that was hidden,
            // such as the expert console after DisableExpert set it to DockState.Hidden.
            win.DockState = win.VisibleState;
            win.BringToFront();
            win.Activate();
            this.ResumeLayout(true);
        }

        /// <summary>
        /// Returns at once when expert mode is already off, so repeated calls do nothing. Once it
        /// is off, messages are blocked only when no log file is set; for example, an empty or
        /// whitespace LogFile gives BlockAllMsg true.
        /// </summary>
        void DisableExpert() {
            if (!_testbench.EnableExpert) {
                return;
            }

            _testbench.EnableExpert = false;
            _testbench.BlockAllMsg = string.IsNullOrWhiteSpace(_testbench.LogFile);
            if (_expertConsole == null) {
                return;
            }
            Control ctrl = _expertConsole.ConsoleLayoutControl;
            // FirstOrDefault on the dictionary yields a default pair with a null Value when ctrl
            // has no window, and the null check below relies on that.
            var pair = _controlsInsideToolWindows.FirstOrDefault(x => x.Key == ctrl);
            if (pair.Value != null) {
                ToolStripItem tsi = viewToolStripMenuItem.DropDownItems.Cast<ToolStripItem>().FirstOrDefault(dropDownItem => dropDownItem.Text == (string)ctrl.Tag);
                if (tsi != null) {
                    viewToolStripMenuItem.DropDownItems.Remove(tsi);
                }
                pair.Value.DockState = DockState.Hidden;
                ctrl.Hide();
            }
            // Setting SubscrAll to null after disposal means a later call skips this block instead
            // of removing and disposing the same subscription again.
            if (_expertConsole.SubscrAll != null) {
                _compDisp.Remove(_expertConsole.SubscrAll);
                _expertConsole.SubscrAll.Dispose();
                _expertConsole.SubscrAll = null;
            }
            _expertConsole.DisableExpert();
        }

        void AsyncUpdateAll() {
            _obderen294X.AsyncUpdateAll();
        }

        /// <summary>
        /// While connecting, BlockAllMsg is false and every message on _allObservable is appended
        /// to _sb as one line. An eser of "I2C", "SPI" or "Auto" sets the default serial mode
        /// ("Auto" maps to SerMode.None); null or any other string leaves it unchanged.
        /// </summary>
        void ConnectComPort(string comport, string eser, byte slAddr) {
            _testbench.BlockAllMsg = false;
            _sb = new StringBuilder();
            IDisposable sbLog = _allObservable.Subscribe(obsv => _sb.AppendLine(obsv.ToString()));
            if (eser != null) {
                switch (eser) {
                    case "I2C": _testbench.ComB.DefaultSerMode = SerMode.I2C; break;
                    case "SPI": _testbench.ComB.DefaultSerMode = SerMode.SPI; break;
                    case "Auto": _testbench.ComB.DefaultSerMode = SerMode.None; break;
                    default: break;
                }
            }
            _testbench.ComB.DefaultSlaveAddress = slAddr;
            // Cancellation is checked both before Connect and after it succeeds, so a cancel
            // during Connect still ends in CleanUp. The connected event with true and the first
            // AsyncUpdateAll come only after InitDefault succeeds; a failed Connect raises no
            // event here.
            if (!_progressDialogConnect.IsCancellationPending && _testbench.Connect(comport)) {
                if (_progressDialogConnect.IsCancellationPending) {
                    _testbench.CleanUp();
                } else {
                    if (!_testbench.InitDefault()) {
                        _testbench.CleanUp();
                        ComBase_ConnectedChangedEvent(this, false, "Unable to connect!");
                    } else {
                        ComBase_ConnectedChangedEvent(this, true, null);
                        AsyncUpdateAll();
                    }
                }
            }
            sbLog.Dispose();
            // Afterwards, messages stay blocked only when expert mode is off and there is no log
            // file; with expert mode on, BlockAllMsg ends up false.
            _testbench.BlockAllMsg = !_testbench.EnableExpert && string.IsNullOrWhiteSpace(_testbench.LogFile);
            _sb = null;
        }

        /// <summary>
        /// The Tag holds the view's title; elsewhere in this file a control's Tag is compared with
        /// the View menu item texts.
        /// </summary>
        void MakeFastMultimeter() {
            multimetersFast = new MultimeterView();
            flowLayoutPanel1.Controls.Add(multimetersFast);
            multimetersFast.Name = "multimetersFast";
            multimetersFast.Tag = "Fast Channel";
        }

        void MakeSlotMultimeter() {
            multimeterSlots = new MultimeterView();
            flowLayoutPanel1.Controls.Add(multimeterSlots);
            multimeterSlots.Name = "multimeterSlots";
            multimeterSlots.Tag = "Slot 1/2";
        }


        /// <summary>
        /// MakeGrid returns updateCell, which writes one value into the grid by register index. The
        /// subscription is added to _compDisp so it is disposed together with the form's other
        /// subscriptions.
        /// </summary>
        void MakeGridRegView() {
            _gridControl = new GridCtrl(_obderen294X, _obderen294X);
            _atomRegGrid = _gridControl.MakeGrid(out Action<int, dynamic> updateCell);
            flowLayoutPanel1.Controls.Add(_atomRegGrid);
            _atomRegGrid.Tag = "Register Map";
            // Only values sent by a DeviceBase pass. Since && binds tighter than ||, the
            // AtomRegMembers exclusion applies only to tRegDevice names; tAtomRegs and tAtomValues
            // always pass. ObserveOn(_context) makes updateCell run on that context.
            var subsc = _allObservable.Cast<BaseObsVal>()
                .Where(obsval => obsval.SenderBaseType == typeof(DeviceBase))
                .Where(obsval => obsval.NameType == _obderen294X.tAtomRegs || obsval.NameType == _obderen294X.tAtomValues ||
                                 obsval.NameType == _obderen294X.tRegDevice && !_obderen294X.AtomRegMembers.Contains((int)obsval.OName) )
               .ObserveOn(_context)
               .Subscribe(x => updateCell((int)x.OName, x.OVal));
            _compDisp.Add(subsc);
        }

        /// <summary>
        /// The first call copies the designer's drop-down items into _defaultAutoUpdateMenuItems,
        /// so later rebuilds start from that original set and not from a list that has already been
        /// rebuilt. The new order is: one item per device group, the default separators, the
        /// OBDEREN2947 FIFO text box, and then the remaining default items.
        /// </summary>
        void MakeAutoUpdateMenu() {
            if (_defaultAutoUpdateMenuItems == null) {
                int cnt = autoUpdateToolStripMenuItem.DropDownItems.Count;
                _defaultAutoUpdateMenuItems = new ToolStripItem[cnt];
                autoUpdateToolStripMenuItem.DropDownItems.CopyTo(_defaultAutoUpdateMenuItems, 0);
            }
            autoUpdateToolStripMenuItem.DropDownItems.Clear();
            _toolStripAutoUpdateDict.Clear();
            foreach (var pair in _obderen294X.AutoUpdateGroupsEnum) {
                AutoUpdateGroups group = pair.Key;
                var menu = new ToolStripMenuItem(pair.Value);
                menu.Click += autoUpdateGroupsToolStripMenuItem_Click;
                menu.MouseDown += autoUpdateMenuPreventClosing_MouseDown;
                autoUpdateToolStripMenuItem.DropDownItems.Add(menu);
                // Add throws on a duplicate key. Menu items are created fresh on each call, and
                // the dictionary is cleared above.
                _toolStripAutoUpdateDict.Add(menu, group);
            }
            autoUpdateToolStripMenuItem.DropDownItems.AddRange( _defaultAutoUpdateMenuItems.Where(o => (o is ToolStripSeparator )).ToArray() );
            // Only OBDEREN2947 gets the FIFO-reads text box, which is created fresh on each
            // rebuild. Its starting value is also copied into _fifoReadsPerSlowChannel, so the
            // field and the box agree.
            if (_obderen294X.Derivate == Derivates.OBDEREN2947) {
                toolStripTextBoxNum = new ToolStripTextBox();
                toolStripTextBoxNum.Text = _obderen294X.FifoReadsPerSlowChannel.ToString();
                _fifoReadsPerSlowChannel = _obderen294X.FifoReadsPerSlowChannel;
                toolStripTextBoxNum.KeyPress += toolStripTextBox_KeyPress;
                toolStripTextBoxNum.ToolTipText = "Number of FIFO reads per slow channel reads";
                autoUpdateToolStripMenuItem.DropDownItems.Add(toolStripTextBoxNum);
            }

            autoUpdateToolStripMenuItem.DropDownItems.AddRange(_defaultAutoUpdateMenuItems.Where(o => !(o is ToolStripSeparator)).ToArray());
            // Mono takes the text boxes out of the drop-down on Clear and does not put them back.
            foreach (var host in _defaultAutoUpdateMenuItems.OfType<ToolStripControlHost>().Where(h => h.Control.Parent == null))
                autoUpdateToolStripMenuItem.DropDown.Controls.Add(host.Control);
            // Removing each handler before adding it keeps a single subscription per event,
            // however often the menu is rebuilt.
            autoUpdateToolStripMenuItem.DropDown.Closing -= autoUpdateMenuDropDowns_Closing;
            autoUpdateToolStripMenuItem.DropDown.Closing += autoUpdateMenuDropDowns_Closing;
            autoUpdateToolStripMenuItem.DropDown.Opening -= autoUpdateMenuDropDowns_Opening;
            autoUpdateToolStripMenuItem.DropDown.Opening += autoUpdateMenuDropDowns_Opening;
            enableToolStripMenuItem.MouseDown -= autoUpdateMenuPreventClosing_MouseDown;
            enableToolStripMenuItem.MouseDown += autoUpdateMenuPreventClosing_MouseDown;
            enableToolStripMenuItem.Click -= autoUpdateGroupsToolStripMenuItem_Click;
            enableToolStripMenuItem.Click += autoUpdateGroupsToolStripMenuItem_Click;
        }
        /// <summary>
        /// Acts only on OBDEREN2949 and only when an "All" group item exists. While the fast
        /// setting is enabled, "All" is forced on through the click handler, so the device is told
        /// as well. Enable is then set back to its earlier state, so merely opening the menu does
        /// not show auto-update as on. The item is relabelled "Fast all" and the _otherFasts groups
        /// are greyed out; otherwise the name returns and those groups are enabled again.
        /// </summary>
        void autoUpdateMenuDropDowns_Opening(object sender, CancelEventArgs e) {
            var pairFastAll = _toolStripAutoUpdateDict.FirstOrDefault(x => x.Value == AutoUpdateGroups.All);
            if (pairFastAll.Key != null && _obderen294X.Derivate == Derivates.OBDEREN2949) {
                var fastOthers = _toolStripAutoUpdateDict.Where(x => _otherFasts.Contains(x.Value));
                if (_obderen294X.GetDictFastSSHTEnabled) {
                    if (!pairFastAll.Key.Checked) {
                        bool enState = enableToolStripMenuItem.Checked;
                        autoUpdateGroupsToolStripMenuItem_Click(pairFastAll.Key, null);
                        enableToolStripMenuItem.Checked = enState;
                    }
                    pairFastAll.Key.Text = "Fast all";
                } else {
                    pairFastAll.Key.Text = _obderen294X.GetAutoUpdateGroupName(AutoUpdateGroups.All);
                }
                foreach (var pair in fastOthers) {
                    var uiCtrl = pair.Key;
                    uiCtrl.Enabled = !_obderen294X.GetDictFastSSHTEnabled;
                }
            }
        }
        /// <summary>
        /// Every clicked item toggles, but only items in the dictionary (group items, not Enable)
        /// send AutoUpdateChange to the device. Checking a group also checks Enable; unchecking
        /// clears Enable only when no other menu item is still checked.
        /// </summary>
        void autoUpdateGroupsToolStripMenuItem_Click(object sender, EventArgs e) {
            var m = sender as ToolStripMenuItem;
            if (m == null) {
                return;
            }
            m.Checked = !m.Checked;
            if (!_toolStripAutoUpdateDict.ContainsKey(m)) {
                return;
            }
            _obderen294X.AutoUpdateChange(_toolStripAutoUpdateDict[m], m.Checked);
            if (m.Checked) {
                enableToolStripMenuItem.Checked = true;
            } else {
                bool o = false;
                // The scan stops at the first checked item. For example, with group A unchecked
                // and group B checked, o becomes true and Enable stays checked.
                foreach (var ctrl in autoUpdateToolStripMenuItem.DropDownItems) {
                    var men = ctrl as ToolStripMenuItem;
                    if (men != null && men != enableToolStripMenuItem) {
                        o |= men.Checked;
                        if (o) {
                            break;
                        }
                    }
                }
                if (!o) {
                    enableToolStripMenuItem.Checked = false;
                }
            }
        }

        /// <summary>
        /// Does nothing unless the loop is running; otherwise it stops the loop before showing the
        /// notice.
        /// </summary>
        void AutoUpdateStop() {
            if (!_autoUpdateRunning) {
                return;
            }
            AutoUpdate(false);
            MessageBox.Show(this, "Device was put in shutdown mode. Any serial transaction will wake it up again. To prevent immediate wake-up Register Auto Read was disabled.", "Shutdown", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Multimeters are read only when enabling and at least one spare multimeter exists; a null
        /// or empty list gives false.
        /// </summary>
        private void AutoUpdate(bool en) {
            bool enDMM = en && _spareMultimeters != null && _spareMultimeters.Count > 0;
            AutoUpdate(en, enDMM);
        }

        private void AutoUpdate(bool en, bool includeDMMs) {
            if (en) {
                // The FIFO sample count follows the period, and the cast truncates: for a period
                // of 0.1 s, (0.1 + 0.2) / 0.000782 ≈ 383.6, which becomes 383.
                _obderen294X.AutoUpdateDefaultFifoReadSamples = (int)((_autoUpdateTime + 0.2) / 0.000782);
                // When the loop is already running, only the worker's idle time changes; no new
                // run is queued and the group checks below are skipped.
                if (_autoUpdateRunning) {
                    _testbench.BackgrWorker.ChangeCurrentIdleTime(_autoUpdateTime);
                    return;
                }

                Func<bool> method;
                // On OBDEREN2949, while the fast-channel setting reports enabled, the "All" group has
                // to be checked. The click handler is called rather than setting Checked, so the
                // device also receives the AutoUpdateChange.
                if (_obderen294X.Derivate == Derivates.OBDEREN2949 && _obderen294X.GetDictFastSSHTEnabled) {
                    var fastPair = _toolStripAutoUpdateDict.FirstOrDefault(x => x.Value == AutoUpdateGroups.All);
                    if (fastPair.Key != null) {
                        if (!fastPair.Key.Checked) {
                            autoUpdateGroupsToolStripMenuItem_Click(fastPair.Key, null);
                        }
                    }
                }

                // When no group is checked, the device's default group is clicked on. If that
                // group has no menu item, the last dictionary entry is used instead.
                if (!_toolStripAutoUpdateDict.Any(x => x.Key.Checked)) {
                    KeyValuePair<ToolStripMenuItem, AutoUpdateGroups> defPair = _toolStripAutoUpdateDict.FirstOrDefault(x => x.Value == _obderen294X.AutoUpdateDefaultGroup);
                    if (defPair.Key == null) {
                        defPair = _toolStripAutoUpdateDict.Last();
                    }
                    if (defPair.Key == null) {
                        return;
                    }
                    autoUpdateGroupsToolStripMenuItem_Click(defPair.Key, null);
                }

                if (_obderen294X.GetDictSleep) {
                    _obderen294X.AsyncChkSleepWakeUp();
                }
                // With multimeters, each run reads all instruments first; in both cases the worker
                // receives the bool returned by the device's AutoUpdate.
                method = includeDMMs ?
                    new Func<bool>(() => { _testbench.ReadAllInstruments(); return _obderen294X.AutoUpdate(); }) :
                    new Func<bool>(() => _obderen294X.AutoUpdate());
                _autoUpdateRunning = true;
                _testbench.BackgrWorker.EnqueueRun(method, TimeSpan.FromSeconds(_autoUpdateTime));
            } else {
                // The worker queue is cleared only if a loop was running, but the flag is reset
                // either way.
                if (_autoUpdateRunning) {
                    _testbench.BackgrWorker.ClearQueueCancelAsync();
                }
                _autoUpdateRunning = false;
            }
            // Reached only after a start or a stop; both early returns above leave the Enable
            // check and mainOpCtrl unchanged.
            enableToolStripMenuItem.Checked = en;
            mainOpCtrl.AutoUpdateState = _autoUpdateRunning;
        }

        /// <summary>
        /// Parses text with units through UnitsNet, so "500 ms" becomes 0.5 s. The value is stored
        /// only when IsBetweenII passes against AutoUpdateTimeMin and AutoUpdateTimeMax. A parse
        /// failure or an out-of-range value selects the text for re-entry, keeps the old
        /// _autoUpdateTime and returns false.
        /// </summary>
        bool UpdateTimeParse() {
            Duration time;
            try {
                time = Duration.Parse(updateTimeToolStripTextBox.Text);
            } catch (Exception ) {
                updateTimeToolStripTextBox.SelectAll();
                return false;
            }
            double val = time.As(UnitsNet.Units.DurationUnit.Second);
            if (val.IsBetweenII(AutoUpdateTimeMin, AutoUpdateTimeMax)) {
                _autoUpdateTime = val;
                return true;
            }
            updateTimeToolStripTextBox.SelectAll();
            return false;
        }
    }
}
