/*
 * Plots a scope capture with PlotCtrl and, once a file is loaded, shows a decoded isoSPI report in
 * a PlotTable next to the plot. LoadPlotTable reads float samples through IsoSpiTools and derives
 * signed-byte samples, piecewise-linear points, pulses and a decoded report, all kept in fields.
 * ShowPlotTable must then run on the UI thread. It sets up axes and channels, plots the whole byte
 * trace and a window of raw voltage, then binds and groups the report. Selecting a table row
 * centres the plot on that row's time and reloads raw voltage for the new window. ToString and
 * SetVisibilityFromString save and restore channel, tracker and threshold visibility as one keyed
 * string.
 */
using OBDEREN.Common;
using OBDEREN.Common.Misc;
using OBDEREN.Common.Utils;
using OBDEREN.Controls.Extensions;
using OxyPlot;
using OxyPlot.Series;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using OBDEREN.Controls.Plots.isoSpiDecoderStuff;
using OxyPlot.WindowsForms;
using System.Collections.Generic;

namespace OBDEREN.Controls.Plots
{
    public sealed class Scope : UserControl
    {
        private readonly PlotCtrl _plotCtrl;
        private readonly Plot _plot;
        /// <summary>
        /// Created by TableInit on the first ShowPlotTable and null before that.
        /// </summary>
        public PlotTable PltTbl;

        /// <summary>
        /// Parameter holds the text parsed for one key between the parse and apply steps of
        /// SetVisibilityFromString.
        /// </summary>
        public class GetSetFuncStruct
        {
            public Func<string[]> GetFunc;
            public Action<string> SetFunc;
            public string Parameter;
        }

        private readonly Dictionary<string, GetSetFuncStruct> _strFuncDict;

        public PlotCtrl.ZoomFitDelegate ZoomFitAllPlotsDlgt
        {
            set { _plotCtrl.ZoomFitAllPlotsDlgt = value; }
        }

        private const double Iampl = 5.1;
        private const double UAmpl = 10.5;
        private double _time = DateTime.Now.Millisecond;
        private double _per = 20.0;
        private double _maxI = double.MinValue;
        private double _maxV = double.MinValue;
        private double _minI = double.MaxValue;
        private double _minV = double.MaxValue;

        /// <summary>
        /// Assigned when channels are first set up in ShowPlotTable and used as keys for the
        /// voltage and byte channels.
        /// </summary>
        private string chaVoltKey;
        private string chaByteKey;
        
        /// <summary>
        /// Seconds per sample, replaced from IsoSpiTools.SampleTime on load; plot times are seconds
        /// multiplied by timeScale, which is 1000 for ms.
        /// </summary>
        private float sampleTime = 1E-9f;
        private int downSampleFactor = 1;
        private string timeUnit = "ms";
        private double timeScale = 1000;

        private float[] floatSamples;
        /// <summary>
        /// Kept false while the table is rebuilt, so selection events raised during binding do not
        /// move the plot.
        /// </summary>
        private bool EnableTablePlotLink = false;

        IEnumerable<object[]> decodedReport;
        IsoSpiTools.PwlPoint[] pwlByteSamples;
        IsoSpiTools.PwlIsoSpiPulse[] pwlIsoSpiPulses;

        public void TableInit()
        {
            if (PltTbl != null)
                return;

            PltTbl = new PlotTable();
            PanelPlot.Controls.Add(PltTbl);
            // Adding _plot here moves it out of PanelPlot, because a WinForms control has only one
            // parent.
            PltTbl.PlotTableSplit.Panel1.Controls.Add(_plot);
            PltTbl.Dock = DockStyle.Fill;
            PltTbl.Table.SelectionChanged += new EventHandler(Table_SelectionChanged);
            PltTbl.ParentScope = this;
        }

        private void Table_SelectionChanged(object sender, EventArgs e)
        {
            if (!EnableTablePlotLink)
                return;

            var cells = PltTbl.Table.SelectedCells;
            if (cells.Count < 1)
                return;
            
            // A group header row is replaced by its first data row, so it still yields a time.
            var item = cells[0].OwningRow.DataBoundItem;
            var gr = item as Subro.Controls.GroupRow;
            if (gr != null)
            {
                item = gr.FirstRow;
            }
            double t = PltTbl.GetTimeDlgt(item);

            double t1, t2;
            // SetXAxisCenter returns the new visible range in plot units, and the raw voltage for
            // that range is then reloaded.
            _plotCtrl.SetXAxisCenter(chaByteKey, t * timeScale, out t1, out t2);

            RefreshRealScopeData(t1, t2);
        }

        /// <summary>
        /// Converts plot times back to seconds and then to sample indices. With sampleTime 1e-9 and
        /// timeScale 1000, t1 = 0.002 ms becomes 2e-6 s, which is about sample 2000.
        /// </summary>
        public void RefreshRealScopeData(double t1, double t2)
        {
            t1 /= timeScale;
            t2 /= timeScale;

            double delta = sampleTime * downSampleFactor * timeScale;

            int i1 = Math.Max((int)(t1 / sampleTime), 0);
            // make it even
            if (i1 % 2 != 0)
                i1++;

            int i2 = (int)(t2 / sampleTime);
            // Caps the span at DefaultMaxDataPoints * downSampleFactor samples, so at most
            // DefaultMaxDataPoints points are drawn. The next line clamps it to the array length,
            // and if t2 falls before t1 the loop draws nothing.
            if (i2 - i1 + 1 > _plotCtrl.DefaultMaxDataPoints * downSampleFactor)
                i2 = i1 + _plotCtrl.DefaultMaxDataPoints * downSampleFactor;
            i2 = Math.Min(i2, floatSamples.Length);

            // Starting from i1 keeps the plotted points on the sample grid; each step advances by
            // one stride in plot units.
            double time = i1 * sampleTime * timeScale;

            _plotCtrl.Clear(chaVoltKey);
            for (int i = i1; i < i2; i += downSampleFactor)
            {
                float f = floatSamples[i];
                _plotCtrl.UpdateChannel(chaVoltKey, f, time);
                time += delta;
            }
        }

        /// <summary>
        /// Returns true only if every stage, from raw samples to decoded report, produced at least
        /// one item; PlotTable shows the table only in that case.
        /// </summary>
        public bool LoadPlotTable(string path)
        {
            sampleTime = IsoSpiTools.SampleTime;
            floatSamples = IsoSpiTools.ReadSamplesFloat(path);

            sbyte[] sbys = IsoSpiTools.ConvertSamplesFloatToSByte(floatSamples);

            pwlByteSamples = IsoSpiTools.SBytesToPwl(sbys);
            pwlIsoSpiPulses = IsoSpiTools.PwlToIsoSpi(pwlByteSamples);
            decodedReport = IsoSpiTools.IsoSpiDecodeReport(pwlIsoSpiPulses);

            return floatSamples.Any() && sbys.Any() && pwlByteSamples.Any() && pwlIsoSpiPulses.Any() && decodedReport.Any();
        }

        public void ShowPlotTable()
        {
            EnableTablePlotLink = false;
            TableInit();
            _plotCtrl.ClearAll();

            if (!_plotCtrl.GetAllChannels(true).Contains(chaVoltKey))
            {
                // Sets the point budget to the number of samples in 20 µs: with 1e-9 s per sample
                // and a factor of 1, that is 20000.
                _plotCtrl.DefaultMaxDataPoints = (int) (20e-6 / sampleTime / downSampleFactor);

                chaByteKey = "ChBKey";
                chaVoltKey = "ChVKey";
                // The axis keys TKey, VKey and BKey link each channel below to its axes.
                _plotCtrl.SetOrAddAxis("Time", timeUnit, "TKey", "Bottom", PlotCtrl.AxisType.Linear, "F2");
                _plotCtrl.SetOrAddAxis("Voltage", "V", "VKey", "Left", PlotCtrl.AxisType.Linear, "F3");
                _plotCtrl.SetOrAddAxis("Filtered", @"-1/0/1", "BKey", "Right", PlotCtrl.AxisType.Linear, "F1");
                _plotCtrl.SetOrAddChannel("ScopeV", chaVoltKey, "VKey", "TKey", PlotCtrl.LineSeriesType.StairStep);
                _plotCtrl.SetOrAddChannel("ScopeB", chaByteKey, "BKey", "TKey", PlotCtrl.LineSeriesType.StairStep);
            }

            _plotCtrl.EnableAutoRefresh = false;

            // With no pulses the method returns here, before anything is plotted or bound.
            int len = pwlIsoSpiPulses == null ? 0 : pwlIsoSpiPulses.Length;
            if (len == 0)
                return;

            int end = len - 1;
            // The first window covers the last 13 pulses; with only 5 pulses, start is clamped to
            // 0 and the window covers pulses 0 to 4.
            int start = len - 1 - 12;
            if (start < 0)
                start = 0;

            double t1 = pwlIsoSpiPulses[start].Time2 * timeScale;
            double t2 = pwlIsoSpiPulses[end].Time2 * timeScale;

            // Auto refresh is off while the whole byte trace is added point by point, and it is
            // turned back on afterwards.
            foreach (var p in pwlByteSamples)
            {
                _plotCtrl.UpdateChannel(chaByteKey, p.Level, p.Time3 * timeScale);
            }

            _plotCtrl.EnableAutoRefresh = true;

            RefreshRealScopeData(t1, t2);

            // DataSource is cleared first because a WinForms grid throws if Rows.Clear is called
            // while it is data-bound.
            PltTbl.Table.DataSource = null;
            PltTbl.Table.Rows.Clear();
            PltTbl.Table.Columns.Clear();

            // One format string per report column; columns 3 and 4 are shown as hex, so 26 appears
            // as 0x1A.
            var sarr = new string[7];
            for (int i = 0; i < 7; i++)
                sarr[i] = "{0}";
            sarr[3] = "0x{0:X}";
            sarr[4] = "0x{0:X}";

            var bl = IsoSpiTools.CreateTableSource(decodedReport, true, sarr);
            // Assumes each bound row is a TestData; its Time text is parsed with the current
            // culture and later multiplied by timeScale, the same as pulse times.
            PltTbl.GetTimeDlgt = o => double.Parse(((IsoSpiTools.TestData) o).Time);
            PltTbl.Table.DataSource = bl;

            var first = decodedReport.First();
            var last = first.Last();
            // Groups on the last column, using the first report row's length as the column count.
            PltTbl.Group(first.Length - 1);


            // initial state
            RefreshPlot(true);
            // Re-enabled only after binding and grouping are done, so later user selections drive
            // the plot.
            EnableTablePlotLink = true;
        }

        private void GrouperOnDisplayGroup(object sender, Subro.Controls.GroupDisplayEventArgs e)
        {
        }

        public Scope()
        {
            InitializeComponent();
            // Double buffering is turned off in remote desktop sessions.
            DoubleBuffered = !SystemInformation.TerminalServerSession;

            _plotCtrl = new PlotCtrl();
            _plot = _plotCtrl.ThePlot;
            PanelPlot.Controls.Add(_plot);
            _plot.Dock = DockStyle.Fill;

            // dict of things to store when the window is closed and restore when it is openend again
            _strFuncDict = new Dictionary<string, GetSetFuncStruct>
            {
                {"EnabledChannels=", new GetSetFuncStruct {
                    GetFunc = () => _plotCtrl.GetAllChannels(true),
                    SetFunc = cha => _plotCtrl.SetChannelVisibility(cha, true)
                }},
                {"DisabledChannels=", new GetSetFuncStruct {
                    GetFunc = () => _plotCtrl.GetAllChannels(false),
                    SetFunc = cha => _plotCtrl.SetChannelVisibility(cha, false),
                }},
                {"EnabledTrackers=", new GetSetFuncStruct {
                    GetFunc = () => _plotCtrl.GetAllTrackers(true),
                    SetFunc = cha => _plotCtrl.SetTrackThresholdVis(cha, false, true, true)
                }},
                {"EnabledThresholds=", new GetSetFuncStruct {
                    GetFunc = () => _plotCtrl.GetAllThresholds(true),
                    SetFunc = cha => _plotCtrl.SetTrackThresholdVis(cha, true, true, true)
                }},
                {"DisabledTrackers=", new GetSetFuncStruct {
                    GetFunc = () => _plotCtrl.GetAllTrackers(false),
                    SetFunc = cha => _plotCtrl.SetTrackThresholdVis(cha, false, false, true),
                }},
                {"DisabledThresholds=", new GetSetFuncStruct {
                    GetFunc = () => _plotCtrl.GetAllThresholds(false),
                    SetFunc = cha => _plotCtrl.SetTrackThresholdVis(cha, true, false, true)
                }}
            };
        }

        public void RefreshPlot(bool updateData)
        {
            PlotControl.ThePlot.RefreshPlot(updateData);
        }

        public void UpdatePlotModel()
        {
            ((IPlotModel)PlotControl.ThePlotModel).Update(true);
        }

        public void AutoPanZoomAll()
        {
            PlotControl.AutoPanZoomAll();
        }

        public override string ToString()
        {
            string s = base.ToString() + ":";
            // Produces the base text, a colon, and then each key followed by its comma-terminated
            // values, for example "EnabledChannels=a,b,DisabledChannels=c,".
            return _strFuncDict.Aggregate(s, (current, getSetFuncStruct) => current + (getSetFuncStruct.Key + getSetFuncStruct.Value.GetFunc().Aggregate("", (current0, next0) => current0 + (next0 + ","))));
        }

        /// <summary>
        /// Each key must appear exactly once, which gives keys + 1 parts. Keys are sorted by their
        /// position in the string, so their order there need not match the dictionary. The text
        /// before the first key is skipped, and each later part goes to the key that precedes it.
        /// </summary>
        public bool SetVisibilityFromString(string str)
        {
            string s = str.Replace(base.ToString() + ":", "");

            var arr = _strFuncDict.Keys.ToArray();
            string[] sl = s.Split(arr, StringSplitOptions.None);

            if (sl.Length != arr.Length + 1)
                return false;

            SortedDictionary<int, string> sd = new SortedDictionary<int, string>();
            foreach (string s0 in arr)
            {
                sd.Add(s.IndexOf(s0, StringComparison.InvariantCulture), s0);
            }

            using (var enumSl = ((IEnumerable<string>)sl).GetEnumerator())
            using (var sEnum = sd.GetEnumerator())
            {
                if (!enumSl.MoveNext())
                    return false;
                while (enumSl.MoveNext() && sEnum.MoveNext())
                {
                    _strFuncDict[sEnum.Current.Value].Parameter = enumSl.Current;
                }
            }

            var ams = _strFuncDict.Select(getSetFuncStruct => getSetFuncStruct.Value);
            foreach (var amss in ams)
            {
                // Each SetFunc receives its whole comma-terminated list, such as "a,b,", as a
                // single string.
                amss.SetFunc(amss.Parameter);
            }
            return true;
        }

        public PlotCtrl PlotControl => _plotCtrl;

        /// <summary>
        /// PanelPlot fills the control; the plot, or later the PlotTable, is added into it.
        /// </summary>
        private void InitializeComponent()
        {
           
            this.PanelPlot = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // PanelPlot
            // 
            this.PanelPlot.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.PanelPlot.Dock = System.Windows.Forms.DockStyle.Fill;
            this.PanelPlot.Location = new System.Drawing.Point(0, 0);
            this.PanelPlot.Name = "PanelPlot";
            this.PanelPlot.Size = new System.Drawing.Size(594, 442);
            this.PanelPlot.TabIndex = 3;
            // 
            // Scope
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.Controls.Add(this.PanelPlot);
            this.Name = "Scope";
            this.Size = new System.Drawing.Size(594, 442);
            this.ResumeLayout(false);

        }

        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.Panel PanelPlot;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
