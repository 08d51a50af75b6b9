using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using OBDEREN.Common.Utils;
using OBDEREN.Controls;
using OBDEREN.Controls.Multimeter;
using OBDEREN.Controls.Plots;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Messaging;
using OBDEREN.Testbench;
using WeifenLuo.WinFormsUI.Docking;
using static OBDEREN.MixedSignalDevices.OBDEREN2947_8_9;

namespace OBDEREN2947_8_9_GUI
{
    /// <summary>
    /// What InitDockpanelLayout does with the default layout.
    /// </summary>
    public enum DefaultLayoutAction { Save, Load, Reset }

    public partial class FormMain
    {
        /// <summary>
        /// Charge, energy and time of one accumulator channel; Flags collects which of them arrived.
        /// </summary>
        struct ValueEc
        {
            public BaseObsVal[] Tscetb;
            public double[] Cetb;
            public int Flags;
            public int FlagsFull;
            public string CKey;
            public string EKey;
            public bool AllFlags => (Flags & FlagsFull) == FlagsFull;
        }

        struct ChannelIndex
        {
            public int Channel;
            public int Index;
        }

        private class histoObsVal
        {
            public BaseObsVal obsVal;
            public int index;
        }

        // Histogram x axes and channels per slot; both slots count on one y axis.
        readonly string[] _histoXKey = { "HistoX0", "HistoX1" };
        readonly string[] _histoYKey = { "HistoN", "HistoN" };
        readonly string[] _histoChannelStr = { "Histo0", "Histo1" };

        /// <param name="testbench">Bench that is not initialised yet; Load initialises it.</param>
        /// <param name="strDev">Derivative, e.g. OBDEREN2949.</param>
        /// <param name="icNameArray">The program's name split at '.' and '-'; [1] is the variant.</param>
        public FormMain(TbBase testbench, string strDev, string[] icNameArray)
        {
            _testbench = testbench;
            _strDev = strDev;
            _icNameArray = icNameArray;
            _compDisp = new CompositeDisposable();
            _infoBox = new InfoBox();
            _toolStripAutoUpdateDict = new Dictionary<ToolStripMenuItem, AutoUpdateGroups>();
            _controlsInsideToolWindows = new Dictionary<Control, ToolWindow>();
            _dockPanelTheme = new VS2012LightTheme();
            _progressDialogConnect = new ProgressForm();
            _otherFasts = new[] { AutoUpdateGroups.FastAux, AutoUpdateGroups.FastBAT, AutoUpdateGroups.FastI2, AutoUpdateGroups.FastI1 };
            for (int i = 0; i < _histoChannelCount; i++) _histoChannelObj.Add(null);
            InitializeComponent();
            _context = SynchronizationContext.Current;
            // Load waits for the exec file run in the background; Mono lets InvokeRequired tell
            // the threads apart only once the form's handle exists, which it otherwise creates
            // after Load.
            CreateHandle();
            toolStripTextBoxNum.Text = _fifoReadsPerSlowChannel.ToString();
            // FinalizeLayout resumes the layout.
            SuspendLayout();
            ResetDockPanel();
        }

        /// <summary>
        /// Arguments a restart item chose (empty: the current ones), or null when no restart was chosen.
        /// </summary>
        public ObjectContainerStr<string>[] RestartArgs => _restartArgs;

        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            AutoUpdate(false, false);
            _compDisp.Dispose();
        }

        private void MenuItemAboutClick(object sender, EventArgs e)
        {
            MessageBox.Show(this, string.Format("{0}{1}Version {2}{1}Device: {3} {4}{1}Testbench: {5}", Text, Environment.NewLine,
                    Assembly.GetExecutingAssembly().GetName().Version, _strDev, _obderen294X?.DeviceVariant, _testbench.GetType().Name),
                "About", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void setupToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (_setupForm == null) _setupForm = new SetupForm();
            if (_setupForm.ShowDialog(this) != DialogResult.OK) return;
            _testbench.BackgrWorker.EnqueueActionRun(() =>
                ConnectComPort(_setupForm.AutoDetectComPort ? "" : _setupForm.Comport, _setupForm.Eser, _setupForm.SlaveAddress));
            // Closed by ComBase_ConnectedChangedEvent once the connect succeeded or failed.
            _progressDialogConnect.ShowDialog(this);
            if (_progressDialogConnect.IsCancellationPending) _testbench.BackgrWorker.ClearQueueCancelAsync();
        }

        private void tBCCalculatorToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (_tbcForm == null || _tbcForm.IsDisposed) _tbcForm = new TBCForm(_obderen294X.CalcPreDiv);
            _tbcForm.Show(this);
            _tbcForm.Activate();
        }

        /// <summary>
        /// Writes the time base control; a positive external clock frequency is taken over first.
        /// </summary>
        private void SetTbc(byte div, byte pre, double extClk)
        {
            if (extClk > 0) _obderen294X.ExternalClock = extClk;
            _testbench.BackgrWorker.EnqueueRun(() => _obderen294X.SetTbc(div, pre));
            // Read back, so the time base control shows what the device holds.
            _obderen294X.AsyncDeviceReader(mainOpCtrl.TbCtlAddr);
        }

        #region Auto update menu

        void autoUpdateMenuPreventClosing_MouseDown(object sender, MouseEventArgs e)
        {
            _autoUpdateMenuAllowClose = false;
        }

        /// <summary>
        /// A click on a group or on Enable leaves the menu open. When it closes, the period is
        /// taken over and auto update follows Enable; a period that can't be taken keeps it open.
        /// </summary>
        void autoUpdateMenuDropDowns_Closing(object sender, ToolStripDropDownClosingEventArgs e)
        {
            if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked && !_autoUpdateMenuAllowClose)
            {
                e.Cancel = true;
                _autoUpdateMenuAllowClose = true;
                return;
            }
            if (!UpdateTimeParse())
            {
                e.Cancel = true;
                return;
            }
            // Mono closes the menu before the clicked item's Click: Enable is read after it.
            BeginInvoke(new Action(() => AutoUpdate(enableToolStripMenuItem.Checked)));
        }

        void toolStripTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            AutoUpdateNumKeyPress(sender, e);
        }

        /// <summary>
        /// Number of FIFO reads per slow channel read: Enter takes it over, only digits can be typed.
        /// </summary>
        void AutoUpdateNumKeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Enter)
            {
                FifoReadsParse((ToolStripTextBox)sender);
                e.Handled = true;
                return;
            }
            e.Handled = !char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar);
        }

        void AutoUpdateNumKeyDown(object sender, KeyEventArgs e)
        {
            // Escape brings back the number in use.
            if (e.KeyCode == Keys.Escape) ((ToolStripTextBox)sender).Text = _fifoReadsPerSlowChannel.ToString();
        }

        void AutoUpdateNumLeave(object sender, EventArgs e)
        {
            FifoReadsParse((ToolStripTextBox)sender);
        }

        void AutoUpdateNumMouseDown(object sender, MouseEventArgs e)
        {
            autoUpdateMenuPreventClosing_MouseDown(sender, e);
        }

        bool FifoReadsParse(ToolStripTextBox textBox)
        {
            if (!int.TryParse(textBox.Text, out int reads))
            {
                textBox.SelectAll();
                return false;
            }
            _fifoReadsPerSlowChannel = _obderen294X.FifoReadsPerSlowChannel = Math.Max(1, reads);
            textBox.Text = _fifoReadsPerSlowChannel.ToString();
            return true;
        }

        #endregion

        #region Views

        /// <summary>
        /// Fills the alerts view with each status register and its mask register (the bit type
        /// named like the status type plus "M") and keeps it updated from the register values.
        /// </summary>
        private void InitStatusAlert()
        {
            alerts.DeviceAccess = _obderen294X;
            var bitMasks = _obderen294X.BitMasks;
            foreach (var alert in bitMasks)
            {
                var mask = bitMasks.FirstOrDefault(m => m.Value.Name == alert.Value.Name + "M");
                if (mask.Value == null) continue;
                _obderen294X.BitMasksDescriptions.TryGetValue(mask.Value, out string[] maskDescriptions);
                _obderen294X.BitMasksDescriptions.TryGetValue(alert.Value, out string[] alertDescriptions);
                alerts.PopulateGrid(Enum.ToObject(_obderen294X.tRegDevice, mask.Key), Enum.ToObject(_obderen294X.tRegDevice, alert.Key),
                    mask.Value.Name, alert.Value.Name, mask.Value, alert.Value, maskDescriptions, alertDescriptions);
            }
            var d = _allObservable.Cast<BaseObsVal>()
                .Where(obsval => obsval.NameType == _obderen294X.tRegDevice && obsval.OVal is byte)
                .ObserveOn(_context).Subscribe(x => alerts.UpdateBits(x.OName, (byte)x.OVal, true));
            _compDisp.Add(d);
        }

        /// <summary>
        /// Puts a meter for each shown value into the multimeter views (atom value names, the ones
        /// a derivative lacks are left out), with its Max/Min trackers where the chip has them, and
        /// the fast channel meters (OBDEREN2949).
        /// </summary>
        private void InitMultimeter()
        {
            var is2949 = _obderen294X.Derivate == Derivates.OBDEREN2949;
            var meters = is2949
                ? new[]
                {
                    Tuple.Create(multimeterIVP0, "Current 1", "I1Phy"), Tuple.Create(multimeterIVP0, "Power 1", "P1Phy"),
                    Tuple.Create(multimeterIVP0, "Current 2", "I2Phy"), Tuple.Create(multimeterIVP0, "Power 2", "P2Phy"),
                    Tuple.Create(multimeterIVP0, "Battery", "BATPhy"),
                    Tuple.Create(multimeterSlots, "Slot 1", "SLOT1Phy"), Tuple.Create(multimeterSlots, "Slot 2", "SLOT2Phy"),
                    Tuple.Create(multimeterCET1, "Charge 1", "C1Phy"), Tuple.Create(multimeterCET1, "Energy 1", "E1Phy"), Tuple.Create(multimeterCET1, "Time 1", "TB1Phy"),
                    Tuple.Create(multimeterCET2, "Charge 2", "C2Phy"), Tuple.Create(multimeterCET2, "Energy 2", "E2Phy"), Tuple.Create(multimeterCET2, "Time 2", "TB2Phy"),
                    Tuple.Create(multimeterT, "Temperature", "TEMPPhy"), Tuple.Create(multimeterT, "VCC", "VCCPhy"),
                }
                : new[]
                {
                    Tuple.Create(multimeterIVP0, "Current", "IPhy"), Tuple.Create(multimeterIVP0, "Voltage", "VPhy"), Tuple.Create(multimeterIVP0, "Power", "PPhy"),
                    Tuple.Create(multimeterCET1, "Charge 1", "C1Phy"), Tuple.Create(multimeterCET1, "Energy 1", "E1Phy"), Tuple.Create(multimeterCET1, "Time 1", "TB1Phy"),
                    Tuple.Create(multimeterCET2, "Charge 2", "C2Phy"), Tuple.Create(multimeterCET2, "Energy 2", "E2Phy"), Tuple.Create(multimeterCET2, "Time 2", "TB2Phy"),
                    Tuple.Create(multimeterT, "Temperature", "TEMPPhy"), Tuple.Create(multimeterT, "Supply", "VDVCCPhy"),
                };
            var dmms = new Dictionary<object, Action<double>>();
            foreach (var meter in meters)
            {
                if (!meter.Item3.TryParseEnum(new[] { _obderen294X.tAtomValues }, out object name, false)) continue;
                // Max and Min from the chip's tracker registers where the value has them (I1Phy: I1MAXPhy, I1MINPhy).
                var hasMinMax = meter.Item3.Replace("Phy", "MAXPhy").TryParseEnum(new[] { _obderen294X.tAtomValues }, out object max, false)
                                & meter.Item3.Replace("Phy", "MINPhy").TryParseEnum(new[] { _obderen294X.tAtomValues }, out object min, false);
                var dmm = meter.Item1.GetMultimeter(meter.Item1.AddMultimeter(meter.Item2, !hasMinMax));
                if (_obderen294X.AtomUnit.TryGetValue((int)name, out string unit)) dmm.SetUnit(0, unit);
                dmms[name] = v => dmm.Value = v;
                if (!hasMinMax) continue;
                dmms[max] = v => dmm.Max = v;
                dmms[min] = v => dmm.Min = v;
            }
            if (is2949)
            {
                _fastMultimeterI1 = AddFastMultimeter("Fast I1", "A");
                _fastMultimeterI2 = AddFastMultimeter("Fast I2", "A");
                _fastMultimeterPasV = AddFastMultimeter("Fast BAT", "V");
                _fastMultimeterAux = AddFastMultimeter("Fast Aux", "V");
            }
            else
            {
                // Slots and the fast channel are OBDEREN2949 only.
                flowLayoutPanel1.Controls.Remove(multimeterSlots);
                flowLayoutPanel1.Controls.Remove(multimetersFast);
            }
            var d = _allObservable.Cast<BaseObsVal>()
                .Where(obsval => obsval.NameType == _obderen294X.tAtomValues && obsval.OVal is double && dmms.ContainsKey(obsval.OName))
                .ObserveOn(_context).Subscribe(x => dmms[x.OName]((double)x.OVal));
            _compDisp.Add(d);
        }

        private Multimeter AddFastMultimeter(string title, string unit)
        {
            var dmm = multimetersFast.GetMultimeter(multimetersFast.AddMultimeter(title, true));
            dmm.SetUnit(0, unit);
            return dmm;
        }

        /// <summary>
        /// Current, voltage, power, temperature and slot values of the OBDEREN2949 over time, with
        /// the averages of the fast channel reads.
        /// </summary>
        private void MakePlotsIvpt2949()
        {
            var values = new[]
            {
                Mem2949.AtomValues.I1Phy, Mem2949.AtomValues.I2Phy, Mem2949.AtomValues.P1Phy, Mem2949.AtomValues.P2Phy,
                Mem2949.AtomValues.BATPhy, Mem2949.AtomValues.TEMPPhy, Mem2949.AtomValues.VCCPhy, Mem2949.AtomValues.SLOT1Phy, Mem2949.AtomValues.SLOT2Phy
            };
            var names = new[] { "Current 1", "Current 2", "Power 1", "Power 2", "Battery", "Temperature", "VCC", "Slot 1", "Slot 2" };
            var axes = new[] { "I", "I", "P", "P", "V", "T", "V", "T", "T" };
            var tracks = new[]
            {
                Tuple.Create(Mem2949.AtomValues.I1MAXPhy, Mem2949.AtomValues.I1MINPhy), Tuple.Create(Mem2949.AtomValues.I2MAXPhy, Mem2949.AtomValues.I2MINPhy),
                Tuple.Create(Mem2949.AtomValues.P1MAXPhy, Mem2949.AtomValues.P1MINPhy), Tuple.Create(Mem2949.AtomValues.P2MAXPhy, Mem2949.AtomValues.P2MINPhy),
                Tuple.Create(Mem2949.AtomValues.BATMAXPhy, Mem2949.AtomValues.BATMINPhy), Tuple.Create(Mem2949.AtomValues.TEMPMAXPhy, Mem2949.AtomValues.TEMPMINPhy),
                Tuple.Create(Mem2949.AtomValues.VCCMAXPhy, Mem2949.AtomValues.VCCMINPhy), Tuple.Create(Mem2949.AtomValues.SLOT1MAXPhy, Mem2949.AtomValues.SLOT1MINPhy),
                Tuple.Create(Mem2949.AtomValues.SLOT2MAXPhy, Mem2949.AtomValues.SLOT2MINPhy)
            };
            var thresholds = new[]
            {
                Tuple.Create(Mem2949.AtomValues.I1THPhy, Mem2949.AtomValues.I1TLPhy), Tuple.Create(Mem2949.AtomValues.I2THPhy, Mem2949.AtomValues.I2TLPhy),
                Tuple.Create(Mem2949.AtomValues.P1THPhy, Mem2949.AtomValues.P1TLPhy), Tuple.Create(Mem2949.AtomValues.P2THPhy, Mem2949.AtomValues.P2TLPhy),
                Tuple.Create(Mem2949.AtomValues.BATTHPhy, Mem2949.AtomValues.BATTLPhy), Tuple.Create(Mem2949.AtomValues.TEMPTHPhy, Mem2949.AtomValues.TEMPTLPhy),
                Tuple.Create(Mem2949.AtomValues.VCCTHPhy, Mem2949.AtomValues.VCCTLPhy), Tuple.Create(Mem2949.AtomValues.SLOT1THPhy, Mem2949.AtomValues.SLOT1TLPhy),
                Tuple.Create(Mem2949.AtomValues.SLOT2THPhy, Mem2949.AtomValues.SLOT2TLPhy)
            };

            var plot = _plotIvpt.PlotControl;
            plot.SetOrAddAxis("Time", "s", "t", "Bottom", PlotCtrl.AxisType.Linear);
            plot.SetOrAddAxis("Current", _obderen294X.AtomUnit[(int)Mem2949.AtomValues.I1Phy], "I", "Left", PlotCtrl.AxisType.Linear);
            plot.SetOrAddAxis("Voltage", _obderen294X.AtomUnit[(int)Mem2949.AtomValues.BATPhy], "V", "Right", PlotCtrl.AxisType.Linear);
            plot.SetOrAddAxis("Power", _obderen294X.AtomUnit[(int)Mem2949.AtomValues.P1Phy], "P", "Left", PlotCtrl.AxisType.Linear);
            plot.SetOrAddAxis("Temperature", _obderen294X.AtomUnit[(int)Mem2949.AtomValues.TEMPPhy], "T", "Right", PlotCtrl.AxisType.Linear);
            for (int i = 0; i < values.Length; i++)
            {
                var key = values[i].ToString();
                plot.SetOrAddChannel(names[i], key, axes[i], "t", PlotCtrl.LineSeriesType.Circular);
                plot.SetXAxisPan(key, true);
                plot.SetYAxisPan(key, true);
                plot.SetOrAddTrack(key, tracks[i].Item1.ToString(), tracks[i].Item2.ToString());
                plot.SetOrAddThreshold(key, thresholds[i].Item1.ToString(), thresholds[i].Item2.ToString(), PlotCtrl.ThreshSel.Both);
            }
            // Averages of the fast channel reads (UpdatePlotFifos).
            var fifoAxes = new[] { "I", "I", "V", "V" };
            for (int i = 0; i < fifoAxes.Length; i++)
            {
                var key = _fifoChaStrings[i] + "Avg";
                plot.SetOrAddChannel(key, key, fifoAxes[i], "t", PlotCtrl.LineSeriesType.Circular);
                plot.SetXAxisPan(key, true);
                plot.SetYAxisPan(key, true);
            }
            plot.EnableAutoRefresh = true;
            plot.CSVExportKeyManipulation = key => key.Replace("_m", "_");

            var trackThresh = tracks.Concat(thresholds).SelectMany(t => new[] { t.Item1, t.Item2 }).ToList();
            var d = _allObservable.Cast<BaseObsVal>()
                .Where(obsval => obsval.NameType == _obderen294X.tAtomValues && obsval.OVal is double)
                .ObserveOn(_context).Subscribe(x =>
                {
                    var value = (Mem2949.AtomValues)x.OName;
                    if (values.Contains(value)) UpdatePlotIvpt(x);
                    else if (trackThresh.Contains(value)) plot.UpdateTrackThreshold(value.ToString(), (double)x.OVal);
                });
            _compDisp.Add(d);
            plot.ThresholdUpdateEvent += PlotControl_ThresholdUpdateEvent;
            plot.AddExportAllContextMenuEntry();
        }

        /// <summary>
        /// Fast channel samples (FIFO reads and fast single shots) of the OBDEREN2949 over time.
        /// </summary>
        private void MakePlotFifos2949()
        {
            var plot = _plotFifos.PlotControl;
            plot.SetOrAddAxis("Time", "s", "t", "Bottom", PlotCtrl.AxisType.Linear);
            plot.SetOrAddAxis("Current", "A", "I", "Left", PlotCtrl.AxisType.Linear);
            plot.SetOrAddAxis("Voltage", "V", "V", "Right", PlotCtrl.AxisType.Linear);
            var names = new[] { "Fast I1", "Fast I2", "Fast BAT", "Fast Aux" };
            var axes = new[] { "I", "I", "V", "V" };
            for (int i = 0; i < names.Length; i++)
            {
                plot.SetOrAddChannel(names[i], _fifoChaStrings[i], axes[i], "t", PlotCtrl.LineSeriesType.Circular);
                plot.SetXAxisPan(_fifoChaStrings[i], true);
                plot.SetYAxisPan(_fifoChaStrings[i], true);
            }
            plot.EnableAutoRefresh = true;
            plot.CSVExportKeyManipulation = key => key.Replace("_m", "_");
            // The device publishes the samples it reads from the FIFOs only when asked to.
            _obderen294X.AutoPublishFifoSamples = true;
            var d = _allObservable.Cast<BaseObsVal>()
                .Where(obsval => obsval.OVal is FastSSHTSet || obsval.NameType == _obderen294X.tSpecialRegs && _fifoChaStrings.Contains(obsval.OName.ToString()))
                .ObserveOn(_context).Subscribe(UpdatePlotFifos);
            _compDisp.Add(d);
            plot.AddExportAllContextMenuEntry();
        }

        #endregion
    }
}
