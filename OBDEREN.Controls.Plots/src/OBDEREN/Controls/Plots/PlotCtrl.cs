/*
 * Wraps an OxyPlot WinForms plot and its model so that named channels (line, stair-step or
 * integer-histogram series), their axes, tracker and threshold lines, and a context menu can be
 * driven by string keys. Axes are created first with SetOrAddAxis, because SetOrAddChannel and the
 * annotation methods find axes by key; histogram channels also need a category axis under their X
 * key. Data arrives through UpdateChannel and UpdateHisto, which only append and set a refresh
 * flag; the timer tick or an explicit Refresh then updates the model, auto-pans, recomputes
 * histogram statistics and repaints. Dragging a threshold line moves it and raises
 * ThresholdUpdateEvent, and the menu offers zoom, clear, visibility toggles and CSV export.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.WindowsForms;
using OBDEREN.Common.Utils;
using Axis = OxyPlot.Axes.Axis;
using MyScopeAxisPosition = OxyPlot.Axes.AxisPosition;
using MyScopeColumnSeries = OxyPlot.Series.ColumnSeries;
using MyScopePlot = OxyPlot.WindowsForms.Plot;
using MyScopePlotModel = OxyPlot.PlotModel;
using MyScopeSeries = OxyPlot.Series.Series;
using MyScopeDataPoint = OxyPlot.DataPoint;
using MyScopeOxyColor = OxyPlot.OxyColor;
using MyScopeLinearAxis = OxyPlot.Axes.LinearAxis;
using OBDEREN.Common;
// ReSharper disable MemberCanBePrivate.Global

namespace OBDEREN.Controls.Plots
{
    /// <summary>
    /// Not a Control itself: the host places ThePlot on a form, and all state lives in the
    /// dictionaries and menu items below, which are touched only from UI event handlers and the
    /// WinForms timer.
    /// </summary>
    public class PlotCtrl
    {
        /// <summary>
        /// One entry per channel key. XAxis and YAxis hold axis objects rather than keys, so they
        /// stay valid while an axis is out of the model and parked in _spareAxis. LastPoint is
        /// written only by the single-point UpdateChannel for line series and starts at (MinValue,
        /// MinValue).
        /// </summary>
        private sealed class Channel
        {
            public MyScopeSeries Data;
            public MyScopeDataPoint LastPoint;
            public Axis YAxis;
            public Axis XAxis;
            public bool AutoXAxisPan;
            public bool AutoYAxisPan;
        }

        /// <summary>
        /// Pair of horizontal lines for one channel. Trackers fill both members; a threshold may
        /// leave one of them null when ThreshSel asks for only one side, so readers check each for
        /// null.
        /// </summary>
        private sealed class TrackThreshold
        {
            public LineAnnotation MinLow, MaxHigh;
        }

        /// <summary>
        /// Bin shape for HistogramExample; the property names must match the "Label" and "Value"
        /// strings given as LabelField and ValueField, because OxyPlot reads ItemsSource items by
        /// those names.
        /// </summary>
        private sealed class HistogramBin
        {
            public string Label { get; set; }
            public double Value { get; set; }
        }

        private sealed class HistogramBinInt
        {
            public int Label { get; set; }
            public int Value { get; set; }
        }

        /// <summary>
        /// Static, so it is shared by every PlotCtrl. True puts category axes at Bottom or Right
        /// and value axes at Left or Top; false swaps the two sets, and SetOrAddAxis rejects bar
        /// axes placed outside the current set.
        /// </summary>
        public static bool HistoVertical = true;

        /// <summary>
        /// Integer histogram used as the ItemsSource of both a ColumnSeries and its CategoryAxis,
        /// so columns and labels come from the same bin list. Counts are kept per integer key in
        /// ascending order; enumeration and indexing first run PostProcessing, which inserts zero
        /// bins for missing integers so that each category step is exactly one unit. When the bin
        /// count passes MaxBinCount, new keys are dropped and DataValid turns false.
        /// </summary>
        private sealed class MyHistogram : IEnumerable<MyHistogram.HistogramBinValIntLblStr>
        {
            /// <summary>
            /// One bin: a read-only label holding the key in invariant-culture digits, and a
            /// mutable count that Add increments in place.
            /// </summary>
            public sealed class HistogramBinValIntLblStr
            {
                public HistogramBinValIntLblStr(string label, int initValue)
                {
                    _label = label;
                    Value = initValue;
                }

                private readonly string _label;
                public string Label { get { return _label; } }
                public int Value { get; set; }
            }

            /// <summary>
            /// Set by every Add and by Clear, cleared by PostProcessing; gap filling is deferred
            /// until the bins are read rather than done on each insert.
            /// </summary>
            private bool _postProcessingRequired;
            /// <summary>
            /// SortedDictionary keeps Values in ascending key order, which PostProcessing, the
            /// indexer and HistogramStatistics all depend on. Gap-filled zero bins live here too
            /// and count toward the bin limit.
            /// </summary>
            private readonly SortedDictionary<int, HistogramBinValIntLblStr> _myIntReducedDict;
            /// <summary>
            /// Positional snapshot for the indexer; PostProcessing discards it, and the indexer
            /// rebuilds it on first use.
            /// </summary>
            private HistogramBinValIntLblStr[] _myIntReducedValues;


            public MyHistogram()
            {
                _myIntReducedDict = new SortedDictionary<int, HistogramBinValIntLblStr>();
                Clear();
            }

            /// <summary>
            /// Created on demand by PlotCtrl.HistoStatistics and kept across Clear; SetOrAddChannel
            /// only blanks its text when it reuses the histogram.
            /// </summary>
            public TextAnnotation TextAnnotationStatistics;
            private int _maxBinCount = 100;

            public void Clear()
            {
                _myIntReducedDict.Clear();
                _postProcessingRequired = true;
                DataValid = true;
                _myIntReducedValues = null;
            }

            /// <summary>
            /// An existing key gets inc added to its count. A new key is refused, and DataValid
            /// cleared, only when the dictionary already holds more than _maxBinCount keys; with
            /// the default of 100, a dictionary of 101 keys rejects the next distinct value while
            /// counts for keys already present keep growing.
            /// </summary>
            public void Add(int value, int inc = 1)
            {
                _postProcessingRequired = true;
                HistogramBinValIntLblStr hbValLbl;
                if (!_myIntReducedDict.TryGetValue(value, out hbValLbl))
                {
                    if (_myIntReducedDict.Count > _maxBinCount)
                    {
                        DataValid = false;
                        return;
                    }
                    _myIntReducedDict.Add(value, new HistogramBinValIntLblStr(value.ToString(CultureInfo.InvariantCulture), inc));
                    return;
                }
                hbValLbl.Value += inc;
            }

            /// <summary>
            /// Same limit rule as Add(int), applied value by value with an increment of one; a
            /// refused value does not stop the loop, so later values whose keys already exist are
            /// still counted.
            /// </summary>
            public void Add(IEnumerable<int> values)
            {
                _postProcessingRequired = true;
                foreach (int value in values)
                {
                    HistogramBinValIntLblStr hbValLbl;
                    if (!_myIntReducedDict.TryGetValue(value, out hbValLbl))
                    {
                        if (_myIntReducedDict.Count <= _maxBinCount)
                            _myIntReducedDict.Add(value, new HistogramBinValIntLblStr(value.ToString(CultureInfo.InvariantCulture), 1));
                        else
                            DataValid = false;
                    }
                    else
                    {
                        hbValLbl.Value += 1;
                    }
                }
            }

            /// <summary>
            /// Index is a position, not a key. Keys {-4, -1} become bins -4, -3, -2, -1 after gap
            /// filling, so this[0] is the -4 bin and this[3] the -1 bin.
            /// </summary>
            public HistogramBinValIntLblStr this[int index]
            {
                get
                {
                    if (_postProcessingRequired)
                        DataValid = PostProcessing();
                    if (_myIntReducedValues == null)
                        _myIntReducedValues = _myIntReducedDict.Values.ToArray();
                    return _myIntReducedValues[index];
                }
            }

            /// <summary>
            /// Yields (key, count) pairs in ascending key order, skipping zero-count bins such as
            /// those from gap filling; it does not trigger PostProcessing.
            /// </summary>
            public IEnumerable<KeyValuePair<int, int>> GetEnumeratorInternal()
            {
                return _myIntReducedDict.Where(x => x.Value.Value != 0).Select(x => new KeyValuePair<int, int>(x.Key, x.Value.Value));
            }

            /// <summary>
            /// The pairs are copied into an array because the statistics constructor reads them by
            /// position as well as by enumeration.
            /// </summary>
            public HistogramStatistics HistoStatistics()
            {
                return new HistogramStatistics(GetEnumeratorInternal().ToArray());
            }

            /// <summary>
            /// Runs pending gap filling first so OxyPlot sees one bin per integer. The dictionary's
            /// own enumerator is returned, so no new key may be added while a caller is still
            /// enumerating.
            /// </summary>
            public IEnumerator<HistogramBinValIntLblStr> GetEnumerator()
            {
                if (_postProcessingRequired)
                    DataValid = PostProcessing();
                return _myIntReducedDict.Values.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            /// <summary>
            /// Computed in one pass over the non-zero (key, count) pairs sorted by key; every field
            /// stays zero for an empty histogram.
            /// </summary>
            public sealed class HistogramStatistics
            {
                public readonly int TotalCount;
                public readonly double StdDev;
                public readonly double Mean;
                public readonly int Median;

                /// <summary>
                /// MaxBin is the key of the fullest bin, MaxValue its count and MaxBinIndex its
                /// position among the non-zero bins passed in.
                /// </summary>
                public readonly int MaxBin;
                public readonly int MaxValue;
                public readonly int MaxBinIndex;

                public HistogramStatistics(IList<KeyValuePair<int, int>> sortedHistoData)
                {
                    // ex accumulates the sum of key times count and m2 the sum of key squared
                    // times count, enough to derive mean and variance without a second pass.
                    double m2 = 0, ex = 0;
                    int i = 0;
                    foreach (KeyValuePair<int, int> bin in sortedHistoData)
                    {
                        TotalCount += bin.Value;
                        int xTimesC = bin.Key * bin.Value;
                        ex += xTimesC;
                        m2 += (bin.Key) * xTimesC;
                        // Using >= lets a later bin win a tie: counts of 5 at key 1 and 5 at key 3
                        // give MaxBin 3 and MaxBinIndex 1.
                        if (bin.Value >= MaxValue)
                        {
                            MaxValue = bin.Value;
                            MaxBinIndex = i;
                            MaxBin = bin.Key;
                        }
                        i++;
                    }

                    // An empty histogram returns here, leaving Mean, Median and StdDev at zero so
                    // that ToString reports N=0.
                    if (TotalCount == 0) return;

                    // Bins {1:2, 3:2} give ex = 2 + 6 = 8 and TotalCount 4, so Mean is 2.
                    Mean = ex / TotalCount;
                    Median = sortedHistoData[sortedHistoData.Count >> 1].Key;
                    // Sample standard deviation with an n-1 denominator: for bins {1:2, 3:2}, m2 =
                    // 2 + 18 = 20, 20 - 64/4 = 4, 4/3 gives a variance of about 1.333 and StdDev
                    // about 1.1547.
                    StdDev = Math.Sqrt(1.0 / (TotalCount - 1) * (m2 - (ex * ex) / TotalCount));
                }

                public override string ToString()
                {
                    return TotalCount == 0 ? "N=0" : $"Mean = {Mean:G6}, StdDev = {StdDev:G6}, N = {TotalCount}";
                }

                /// <summary>
                /// Two-line text used for the statistics annotation and appended as the last line
                /// of a histogram's CSV export.
                /// </summary>
                public string ToStringExtended()
                {
                    return TotalCount == 0 ? "N=0" : $"{ToString()}{Environment.NewLine}Median = {Median}, MaxBin = {MaxBin}, MaxVal = {MaxValue}";
                }
            }

            /// <summary>
            /// Changing the limit does not touch DataValid or existing bins; it takes effect on the
            /// next Add or PostProcessing.
            /// </summary>
            public int MaxBinCount
            {
                get { return _maxBinCount; }
                set { _maxBinCount = value; }
            }

            /// <summary>
            /// Cleared by Add when a key is refused, overwritten by PostProcessing's result
            /// whenever bins are read, and reset to true only by Clear; PlotCtrl.GetHistogram turns
            /// the columns OrangeRed while it is false.
            /// </summary>
            public bool DataValid { get; private set; }

            /// <summary>
            /// Counts the bins that gap filling would produce and gives up as soon as the total
            /// passes the limit. Keys {-2, 0, 3} start at 3; key 0 adds 1 gap (-1) making 4, key 3
            /// adds 2 gaps (1, 2) making 6, leaving keys -2 through 3. Gaps inserted before an
            /// early false return stay in the dictionary.
            /// </summary>
            private bool PostProcessing()
            {
                _postProcessingRequired = false;
                _myIntReducedValues = null;
                int anzBins = _myIntReducedDict.Count;
                if (anzBins > _maxBinCount)
                    return false;
                if (anzBins <= 1)
                    return true;
                // Keys are copied to an array because the loop inserts gap bins into the
                // dictionary, and enumerating a SortedDictionary while it changes throws.
                int[] allKeys = _myIntReducedDict.Keys.ToArray();
                int xLast = allKeys[0];
                for (int i = 1; i < allKeys.Length; i++)
                {
                    int x = allKeys[i];
                    int binSep = x - xLast;
                    anzBins += (binSep - 1);
                    if (anzBins > _maxBinCount)
                        return false;
                    if (binSep != 1)
                    {
                        for (int j = xLast + 1; j < x; j++)
                        {
                            _myIntReducedDict[j] = new HistogramBinValIntLblStr(j.ToString(CultureInfo.InvariantCulture), 0);
                        }
                    }
                    xLast = x;
                }
                return true;
            }
        }

        /// <summary>
        /// Lets the host fan one zoom request out to several PlotCtrl instances; the "Zoom All
        /// Plots" menu calls it with the chosen ZoomType.
        /// </summary>
        public delegate void ZoomFitDelegate(ZoomType zoomType);

        /// <summary>
        /// Keyed by the caller's channel key; the same key is used as the channel's menu item Tag
        /// and as the key of its tracker and threshold entries.
        /// </summary>
        private readonly Dictionary<string, Channel> _channels;
        private readonly Dictionary<string, TrackThreshold> _tracks;
        private readonly Dictionary<string, TrackThreshold> _thresholds;
        /// <summary>
        /// Keyed by each line's Tag string so that UpdateTrackThreshold(key, val) can move a single
        /// line. Tags must be unique across all trackers and thresholds of this plot, because
        /// Dictionary.Add throws on a duplicate key.
        /// </summary>
        private readonly Dictionary<string, LineAnnotation> _allTracksAndThresholds;
        private readonly MyScopePlot _plot;
        private readonly MyScopePlotModel _scopeModel;
        /// <summary>
        /// A WinForms timer, so ticks and the repaint they trigger run on the UI thread.
        /// </summary>
        private readonly Timer _timer;
        /// <summary>
        /// Set by every data or line update and cleared by Refresh; the timer tick repaints only
        /// while it is set.
        /// </summary>
        private bool _refreshRequired;
        /// <summary>
        /// Each new tracker or threshold line takes the next integer from this counter as its
        /// starting Y until UpdateTrackThreshold or a drag sets a real value.
        /// </summary>
        private int _dummyY;
        /// <summary>
        /// Read only when SetOrAddChannel creates a circular line series, so changing it affects
        /// channels created afterwards, not existing ones.
        /// </summary>
        public int DefaultMaxDataPoints
        {
            get { return _maxDataPoints; }
            set { _maxDataPoints = value; }
        }
        private int _maxDataPoints = 345600;
        /// <summary>
        /// New channels dequeue their color from here and a replaced channel enqueues its color at
        /// the back; once the queue is empty, new series keep their default color.
        /// </summary>
        private readonly Queue<MyScopeOxyColor> _colors = new Queue<MyScopeOxyColor>(new[] { OxyColors.Blue, OxyColors.Red, OxyColors.Green, OxyColors.DarkOrange, OxyColors.Violet, OxyColors.Cyan, OxyColors.Magenta, });

        /// <summary>
        /// Zero point for the DateTime overload of UpdateChannel; ResetTimeOffset and ClearAll move
        /// it to the current time.
        /// </summary>
        public DateTimeOffset TimeOffset { get; set; } = DateTimeOffset.Now;

        /// <summary>
        /// _thresholdChanged records whether the dragged line actually moved, so a plain click
        /// raises no event; _thresholdTouch stays true from mouse down to mouse up and makes
        /// UpdateTrackThreshold ignore outside updates while the user holds a line.
        /// </summary>
        private bool _thresholdChanged;
        private bool _thresholdTouch;

        /// <summary>
        /// Marker keys placed in the Tag array of the "Visible channels with data" export entries
        /// to select the visibility and non-empty filters; a channel using one of these strings as
        /// its key would turn that entry into a single-channel export.
        /// </summary>
        private const string _keyVisible = "_visibleChannels_";
        private const string _keyWithDataOnly = "_ommitEmpty_";

        /// <summary>
        /// Fractions of the visible axis span kept free at the edges during auto-pan; NaN means no
        /// margin.
        /// </summary>
        private double _autoXAxisPanMargin;
        private double _autoYAxisPanMargin;

        private bool _updatePlotModelOnAutoRefresh, _updateStatisticsOnAutoRefresh;

        /// <summary>
        /// When left null, the "Zoom All Plots" entries do nothing.
        /// </summary>
        public ZoomFitDelegate ZoomFitAllPlotsDlgt;
        private readonly ToolStripMenuItem _zoomToFit = new ToolStripMenuItem("Zoom fit all");
        private readonly ToolStripMenuItem _zoomToFitX = new ToolStripMenuItem("Zoom fit X-Axis");
        private readonly ToolStripMenuItem _zoomToFitY = new ToolStripMenuItem("Zoom fit Y-Axis");
        private readonly ToolStripMenuItem _zoomToFitLimits = new ToolStripMenuItem("Zoom fit limits");

        /// <summary>
        /// _mouseDownAssert is true while a button is held over the plot; _blockContextMenu becomes
        /// true once that press turns into a drag, so a right-button pan does not end with the
        /// context menu popping up.
        /// </summary>
        private bool _mouseDownAssert, _blockContextMenu;
        private readonly ToolStripMenuItem _zoomAllPlotsToFit = new ToolStripMenuItem("Zoom fit all");
        private readonly ToolStripMenuItem _zoomAllPlotsToFitX = new ToolStripMenuItem("Zoom fit X-Axis");
        private readonly ToolStripMenuItem _zoomAllPlotsToFitY = new ToolStripMenuItem("Zoom fit Y-Axis");
        private readonly ToolStripMenuItem _zoomAllPlotsToFitLimits = new ToolStripMenuItem("Zoom fit limits");
        /// <summary>
        /// Screen coordinates taken from Cursor.Position, matching the positions compared in
        /// _plot_MouseMove.
        /// </summary>
        private Point _mouseDownPosition;


        private readonly ToolStripMenuItem _clearPlot = new ToolStripMenuItem("Clear All");
        private readonly ToolStripMenuItem _zoomDropDown = new ToolStripMenuItem("Zoom");
        private readonly ToolStripMenuItem _zoomAllPlotsDropDown = new ToolStripMenuItem("Zoom All Plots");
        private readonly ToolStripMenuItem _exportDropDown = new ToolStripMenuItem() { Text = "Export to Clipboard" };
        private readonly ToolStripMenuItem _exportFileDropDown = new ToolStripMenuItem() { Text = "Export to File..." };
        private readonly ToolStripMenuItem _channelsDropDown = new ToolStripMenuItem() { Text = "Channels" };
        private readonly ToolStripMenuItem _trackersDropDown = new ToolStripMenuItem() { Text = "Trackers" };
        private readonly ToolStripMenuItem _thresholdsDropDown = new ToolStripMenuItem() { Text = "Thresholds" };
        /// <summary>
        /// On every menu opening these entries are enabled only if they currently hold sub-items.
        /// </summary>
        private readonly ToolStripMenuItem[] _menuItemsWithVariableDropDowns;
        /// <summary>
        /// Created on the first file export and reused for later ones.
        /// </summary>
        private SaveFileDialog _saveFile;

        /// <summary>
        /// Running tier counter per axis position, reset and refilled by UpdatePositionTiers.
        /// </summary>
        private readonly Dictionary<MyScopeAxisPosition, int> _dictPositionTiers = new Dictionary<MyScopeAxisPosition, int>
        {
            {MyScopeAxisPosition.Left,0},
            {MyScopeAxisPosition.Bottom,0},
            {MyScopeAxisPosition.Top,0},
            {MyScopeAxisPosition.Right,0},
            {MyScopeAxisPosition.None,0},
        };

        /// <summary>
        /// Axes taken out of the model because no visible channel uses them; they are kept here so
        /// GetAxis still finds them by key and UpdateAxesVis can put them back. Created lazily, so
        /// it may be null.
        /// </summary>
        private List<Axis> _spareAxis;


        public PlotCtrl()
        {
            ZoomMarginFactor = 0.1;
            // The timer must exist before RefreshTime and EnableAutoRefresh are set, since both
            // properties write straight to it.
            _timer = new Timer();
            RefreshTime = 100;
            // Auto-refresh starts off: until a caller enables it or calls Refresh, incoming data
            // is stored but not drawn.
            EnableAutoRefresh = false;
            AutoXAxisPanMargin = 0.05;
            AutoYAxisPanMargin = 0.05;
            _timer.Tick += autoRefreshTimer_Tick;
            _plot = new MyScopePlot();
            _scopeModel = new MyScopePlotModel();
            OxyThickness padding = _scopeModel.Padding;
            // Keeps the model's left and right padding and sets top and bottom to 20.
            _scopeModel.Padding = new OxyThickness(padding.Left, 20, padding.Right, 20);
            _plot.Model = _scopeModel;
            PlotIndicator(false);

            _channels = new Dictionary<string, Channel>();
            _tracks = new Dictionary<string, TrackThreshold>();
            _thresholds = new Dictionary<string, TrackThreshold>();

            _allTracksAndThresholds = new Dictionary<string, LineAnnotation>();
            ToolStripItem[] zoomfitItems = {
                _zoomToFit,
                _zoomToFitX,
                _zoomToFitY,
                _zoomToFitLimits,
            };
            ToolStripItem[] zoomAllFitItems = {
                _zoomAllPlotsToFit,
                _zoomAllPlotsToFitX,
                _zoomAllPlotsToFitY,
                _zoomAllPlotsToFitLimits,
            };

            // All eight zoom entries share one handler, which tells them apart by comparing the
            // sender with each field.
            _zoomToFit.Click += zoomToFit_Click;
            _zoomToFitX.Click += zoomToFit_Click;
            _zoomToFitY.Click += zoomToFit_Click;
            _zoomToFitLimits.Click += zoomToFit_Click;
            _zoomAllPlotsToFit.Click += zoomToFit_Click;
            _zoomAllPlotsToFitX.Click += zoomToFit_Click;
            _zoomAllPlotsToFitY.Click += zoomToFit_Click;
            _zoomAllPlotsToFitLimits.Click += zoomToFit_Click;

            _zoomDropDown.DropDownItems.AddRange(zoomfitItems);
            _zoomAllPlotsDropDown.DropDownItems.AddRange(zoomAllFitItems);

            _clearPlot.Click += clearPlot_Click;

            ToolStripItem[] covTsi =
            {
                _clearPlot,
                _zoomDropDown,
                _zoomAllPlotsDropDown,
                _exportDropDown,
                _exportFileDropDown,
                _channelsDropDown,
                _trackersDropDown,
                _thresholdsDropDown,
            };
            _menuItemsWithVariableDropDowns = new[] { _exportDropDown, _exportFileDropDown, _channelsDropDown, _trackersDropDown, _thresholdsDropDown };
            // The built-in entries come first; AddCommand and AddChannelSelectTextBox append below
            // them.
            _plot.ContextMenuStrip = new ContextMenuStrip();
            _plot.ContextMenuStrip.Items.AddRange(covTsi);
            _plot.MouseDown += _plot_MouseDown;
            _plot.MouseUp += _plot_MouseUp;
            _plot.MouseMove += _plot_MouseMove;
            _plot.ContextMenuStrip.Opening += ContextMenuStrip_Opening;

            // Tracker and threshold lists share one opening handler, which receives the matching
            // dictionary.
            _trackersDropDown.DropDownOpening += (s, e) => _trackThresh_DropDownOpening(_trackersDropDown.DropDownItems, _tracks);
            _thresholdsDropDown.DropDownOpening += (s, e) => _trackThresh_DropDownOpening(_thresholdsDropDown.DropDownItems, _thresholds);
            _channelsDropDown.DropDownOpening += _channelsDropDown_DropDownOpening;

            _channelsDropDown.InhibitDropDownClose();
            _trackersDropDown.InhibitDropDownClose();
            _thresholdsDropDown.InhibitDropDownClose();
        }

        /// <summary>
        /// Removes the entry from the menu only; tracker items are still created and updated
        /// internally.
        /// </summary>
        public void RemoveTrackersMenuItem()
        {
            _plot.ContextMenuStrip.Items.Remove(_trackersDropDown);
        }
        public void RemoveChannelsMenuItem()
        {
            _plot.ContextMenuStrip.Items.Remove(_channelsDropDown);
        }
        public void RemoveThreshhMenuItem()
        {
            _plot.ContextMenuStrip.Items.Remove(_thresholdsDropDown);
        }

        /// <summary>
        /// Each call appends another menu item with no check for an existing one of the same text;
        /// cmd runs on the UI thread on click.
        /// </summary>
        public void AddCommand(string text, Action cmd)
        {
                ToolStripMenuItem tsmi = new ToolStripMenuItem(text);
                _plot.ContextMenuStrip.Items.Add(tsmi);
                tsmi.Click += (sender, args) => cmd();
        }

        /// <summary>
        /// Adds an editable text box showing the channel's series title, with autocomplete limited
        /// to allowedValues; an unknown key adds nothing. The Tag container holds a dirty flag and
        /// the last accepted text. When the menu closes after an edit, ChangeChannelDlgt decides:
        /// false restores the previous text, true makes the new text the accepted one. Each call
        /// adds its own Closed handler to the shared menu.
        /// </summary>
        public void AddChannelSelectTextBox(string key, Func<string,bool> ChangeChannelDlgt, string[] allowedValues)
        {
            string key1 = "";
            Channel cha;
            if (!_channels.TryGetValue(key, out cha))
                return;
            key1 = cha.Data.Title;
            var mi = new ToolStripTextBox(key1)
            {
                Text = key1,
                AutoCompleteMode =  AutoCompleteMode.Append,
                AcceptsReturn = false,
                AcceptsTab = false,
                AutoCompleteSource = AutoCompleteSource.CustomSource,
                Tag = new ObjectContainer<bool, string>(false, key1),
            };

            mi.TextChanged += (sender, args) =>
            {
                ((ObjectContainer<bool, string>) mi.Tag).Tag = true;
            };
            mi.AutoCompleteCustomSource.Clear();
            mi.AutoCompleteCustomSource.AddRange(allowedValues); 
            _plot.ContextMenuStrip.Items.Add(mi);
            _plot.ContextMenuStrip.Closed += (sender, args) =>
            {
                ObjectContainer<bool, string> oldVal = (ObjectContainer<bool, string>) mi.Tag;
                if (oldVal.Tag) //checked whether dirty flag is set and value changed
                {
                    if (!ChangeChannelDlgt(mi.Text))
                        mi.Text = oldVal.Obj;
                    else
                        oldVal.Obj = mi.Text;
                }
                oldVal.Tag = false;
            };
        }

        /// <summary>
        /// Demo: 1000 random hits spread over 20 string-labelled bins, bound to a column series and
        /// category axis by the "Label" and "Value" property names.
        /// </summary>
        void HistogramExample()
        {
            HistogramBin[] histogramBins = new HistogramBin[20];
            for (int i = 0; i < histogramBins.Length; i++)
            {
                histogramBins[i] = new HistogramBin { Label = i.ToString(CultureInfo.InvariantCulture) };
            }
            Random rand = new Random();
            for (int i = 0; i < 1000; i++)
            {
                int index = rand.Next(20);
                histogramBins[index].Value++;
            }

            _scopeModel.Series.Add(new MyScopeColumnSeries { ItemsSource = histogramBins, ValueField = "Value" });
            _scopeModel.Axes.Add(new CategoryAxis { Position = CategoryAxisPosition().First(), ItemsSource = histogramBins, LabelField = "Label", GapWidth = 0 });
            _scopeModel.Axes.Add(new LinearAxis { Position = ValueAxisPosition().First(), MinimumPadding = 0, AbsoluteMinimum = 0 });
            ((IPlotModel)_scopeModel).Update(true);
        }

        /// <summary>
        /// Demo of MyHistogram: 64 random values in -4 to 4 (Next(9) gives 0 to 8, minus 4). The
        /// same instance feeds the series and the category axis, so each column lines up with its
        /// label.
        /// </summary>
        public void HistogramExampleInt()
        {
            MyHistogram histogramBins = new MyHistogram();
            Random rand = new Random();
            for (int i = 0; i < 64; i++)
            {
                int index = rand.Next(9) + -4;
                histogramBins.Add(index, 1);
            }

            _scopeModel.Series.Add(new MyScopeColumnSeries { ItemsSource = histogramBins, ValueField = "Value" });
            _scopeModel.Axes.Add(new CategoryAxis { Position = CategoryAxisPosition().First(), ItemsSource = histogramBins, LabelField = "Label", GapWidth = 0, Angle = -90, AxisDistance = 20 });
            _scopeModel.Axes.Add(new LinearAxis { Position = ValueAxisPosition().First(), MinimumPadding = 0, AbsoluteMinimum = 0 });
            ((IPlotModel)_scopeModel).Update(true);
        }

        private static readonly MyScopeAxisPosition[] _CategoryAxisPositionVertical = { MyScopeAxisPosition.Bottom, MyScopeAxisPosition.Right };
        private static readonly MyScopeAxisPosition[] _CategoryAxisPositionHorizontal = { MyScopeAxisPosition.Left, MyScopeAxisPosition.Top };

        /// <summary>
        /// Positions allowed for category axes under the current HistoVertical; ValueAxisPosition
        /// returns the other pair.
        /// </summary>
        static MyScopeAxisPosition[] CategoryAxisPosition()
        {
            return HistoVertical ? _CategoryAxisPositionVertical : _CategoryAxisPositionHorizontal;
        }
        static MyScopeAxisPosition[] ValueAxisPosition()
        {
            return HistoVertical ? _CategoryAxisPositionHorizontal : _CategoryAxisPositionVertical;
        }

        /// <summary>
        /// Runs only while a press is active. A release that arrives as a move with no button
        /// pressed ends the gesture here; otherwise moving the cursor more than 10 pixels from the
        /// press point marks it as a drag.
        /// </summary>
        private void _plot_MouseMove(object sender, MouseEventArgs e)
        {
            if(!_mouseDownAssert)
                return;

            if (e.Button == MouseButtons.None)
            {
                _mouseDownAssert = false;
                _blockContextMenu = false;
                return;
            }
            Point mousePosition = Cursor.Position;

            if (!_blockContextMenu && Math.Abs(mousePosition.X - _mouseDownPosition.X) > 10 ||
                Math.Abs(mousePosition.Y - _mouseDownPosition.Y) > 10)
            {
                _blockContextMenu = true;
            }
        }

        /// <summary>
        /// Clears the drag state on release; the context menu opens on its own event, which reads
        /// _blockContextMenu.
        /// </summary>
        private void _plot_MouseUp(object sender, MouseEventArgs e)
        {
            _mouseDownAssert = false;
            _blockContextMenu = false;
        }

        private void _plot_MouseDown(object sender, MouseEventArgs e)
        {
            _mouseDownAssert = true;
            _mouseDownPosition = Cursor.Position;
        }
        /// <summary>
        /// Cancels the menu after a drag. Otherwise each variable submenu is enabled only if it
        /// holds items, so export, channel, tracker and threshold entries appear greyed out before
        /// the matching objects exist.
        /// </summary>
        private void ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_blockContextMenu)
            {
                e.Cancel = true;
                return;
            }
            foreach (ToolStripMenuItem mi in _menuItemsWithVariableDropDowns)
            {
                mi.Enabled = mi.HasDropDownItems;
            }
        }

        /// <summary>
        /// Syncs check marks with current series visibility each time the list opens; items whose
        /// key has no channel are left as they are.
        /// </summary>
        private void _channelsDropDown_DropDownOpening(object sender, EventArgs e)
        {
            foreach (ToolStripMenuItem item in _channelsDropDown.DropDownItems)
            {
                string key = item.Tag.ToString();
                if (!_channels.ContainsKey(key))
                    continue;
                Channel cha = _channels[key];
                item.Checked = cha.Data.IsVisible;
            }
        }

        /// <summary>
        /// Disables and unchecks entries whose key has no tracker/threshold or no channel. Others
        /// are checked when at least one of their lines is currently in the model, and enabled only
        /// while the channel is visible.
        /// </summary>
        private void _trackThresh_DropDownOpening(System.Collections.IEnumerable tsColl, IDictionary<string, TrackThreshold> dict)
        {
            foreach (ToolStripMenuItem item in tsColl)
            {
                string key = item.Tag.ToString();
                TrackThreshold tr;
                if (!dict.TryGetValue(key, out tr))
                {
                    item.Enabled = false;
                    item.Checked = false;
                    continue;
                }
                Channel cha;
                if (!_channels.TryGetValue(key, out cha))
                {
                    item.Enabled = false;
                    item.Checked = false;
                    continue;
                }
                bool containLow = _scopeModel.Annotations.Contains(tr.MaxHigh), containHigh = _scopeModel.Annotations.Contains(tr.MinLow);
                item.Checked = containLow || containHigh;
                item.Enabled = cha.Data.IsVisible;
            }
        }


        /// <summary>
        /// Keys of channels whose series visibility equals the visible argument.
        /// </summary>
        public string[] GetAllChannels(bool visible)
        {
            return (from channel in _channels where channel.Value.Data.IsVisible == visible select channel.Key).ToArray();
        }

        public string[] GetAllTrackers(bool visible)
        {
            return GetAllTraThr(visible, _tracks);
        }
        public string[] GetAllThresholds(bool visible)
        {
            return GetAllTraThr(visible, _thresholds);
        }

        /// <summary>
        /// Keys whose visibility, as GetTrackThresholdVis reports it, equals the visible argument.
        /// </summary>
        private string[] GetAllTraThr(bool visible, Dictionary<string, TrackThreshold> dict)
        {
            return (from tt in dict where GetTrackThresholdVis(tt.Value) == visible select tt.Key).ToArray();
        }

        private void clearPlot_Click(object sender, EventArgs e)
        {
            ClearAll();
        }

        /// <summary>
        /// Per-plot entries act on this plot only; the "all plots" entries go through
        /// ZoomFitAllPlotsDlgt and are ignored when no delegate is set.
        /// </summary>
        private void zoomToFit_Click(object sender, EventArgs e)
        {
            if (sender == _zoomToFitX)
            {
                ZoomFit(ZoomType.XAxisOnly);
                return;
            }
            if (sender == _zoomToFitY)
            {
                ZoomFit(ZoomType.YAxisOnly);
                return;
            }
            if (sender == _zoomToFitLimits)
            {
                ZoomFit(ZoomType.Limits);
                return;
            }
            if (sender == _zoomToFit)
            {
                ZoomFit();
                return;
            }

            if (ZoomFitAllPlotsDlgt == null)
                return;

            if (sender == _zoomAllPlotsToFitX)
            {
                ZoomFitAllPlotsDlgt(ZoomType.XAxisOnly);
                return;
            }
            if (sender == _zoomAllPlotsToFitY)
            {
                ZoomFitAllPlotsDlgt(ZoomType.YAxisOnly);
                return;
            }
            if (sender == _zoomAllPlotsToFitLimits)
            {
                ZoomFitAllPlotsDlgt(ZoomType.Limits);
                return;
            }
            if (sender == _zoomAllPlotsToFit)
            {
                ZoomFitAllPlotsDlgt(ZoomType.XyAxis);
            }
        }

        public Plot ThePlot{get { return _plot; }}
        public MyScopePlotModel ThePlotModel { get { return _scopeModel; } }

        /// <summary>
        /// Lets a caller that changed the model directly get a repaint on the next timer tick.
        /// </summary>
        public void RequestAutoTimerUpdate()
        {
            _refreshRequired = true;
        }
        /// <summary>
        /// Skipping ticks without changes keeps an idle plot from repainting every interval.
        /// </summary>
        private void autoRefreshTimer_Tick(object sender, EventArgs e)
        {
            if (!_refreshRequired)
                return;
            Refresh();
        }

        /// <summary>
        /// The model update runs before DoAutoPan because auto-pan reads series bounds and axis
        /// ranges that Update(true) recomputes. Statistics are refreshed next so annotation text
        /// matches the new data, then the flag is cleared and the control repainted.
        /// </summary>
        public void Refresh()
        {
            if (_updatePlotModelOnAutoRefresh || AnyAxisAutoPan)
            {
                UpdatePlotModel();
            }
            if (AnyAxisAutoPan)
            {
                DoAutoPan();
            }
            if (_updateStatisticsOnAutoRefresh)
            {
                HistoStatistics(_channels.Keys);
            }
            _refreshRequired = false;
            _plot.Refresh();
        }

        /// <summary>
        /// Unknown or hidden axes are left untouched; otherwise both view ends are passed as NaN,
        /// leaving OxyPlot no fixed view range for the axis.
        /// </summary>
        public void AutoPanZoom(string axisKey)
        {
            Axis ax = GetAxis(axisKey);
            if (ax == null)
                return;
            if (!ax.IsAxisVisible)
                return;
            ax.Zoom(double.NaN, double.NaN);
        }

        /// <summary>
        /// Includes axes referenced only by channels and not in the model, since AxisEnum returns
        /// those as well.
        /// </summary>
        public void AutoPanZoomAll()
        {
            foreach (Axis ax in AxisEnum())
            {
                if(ax.IsAxisVisible)
                    ax.Zoom(double.NaN, double.NaN);
            }
        }

        /// <summary>
        /// axPos must be an AxisPosition name, parsed case-sensitively; Enum.Parse throws on
        /// anything else. Bar axes must sit where CategoryAxisPosition or ValueAxisPosition allows,
        /// and an unknown AxisType returns without change. If the key already exists, the new axis
        /// takes the old one's tier, replaces it in the model and in _spareAxis, and every channel
        /// using the old object is pointed at the new one. Tiers are recomputed only when a new key
        /// is added.
        /// </summary>
        public void SetOrAddAxis(string title, string unit, string key, string axPos, AxisType tp, string stringFormat = "g3")
        {
            var axpos = (MyScopeAxisPosition)Enum.Parse(typeof (MyScopeAxisPosition), axPos);
            Axis axNew;
            switch (tp)
            {
                case AxisType.Linear:
                    // A new linear axis starts with Maximum fixed at 1 and StringFormat "g3"
                    // unless the caller passes another format.
                    axNew = new LinearAxis {Position = axpos, Title = title, Unit =  unit ,Key =key, PositionTier = 0, StringFormat = stringFormat, Maximum = 1};
                    break;
                case AxisType.BarCategory:
                    if (!CategoryAxisPosition().Contains(axpos))
                        throw new Exception(string.Format("Axis pos must be any of {0}", CategoryAxisPosition().EnumerableToString()));
                    axNew = new CategoryAxis {Position = axpos, Title = title, LabelField = "Label", GapWidth = 0, Angle = -90, Key = key, AxisDistance = 10};
                    break;
                case AxisType.BarValue:
                    if (!ValueAxisPosition().Contains(axpos))
                        throw new Exception(string.Format("Axis pos must be any of {0}", ValueAxisPosition().EnumerableToString()));
                    axNew = new LinearAxis { Position = axpos, MinimumPadding = 0, Title = title, Key = key, AbsoluteMinimum = 0};
                    break;
                default:
                    return;
            }
            Axis axOld = GetAxis(key);
            if (axOld != null)
            {
                axNew.PositionTier = axOld.PositionTier;
                _scopeModel.Axes.Remove(axOld);

                if(_spareAxis != null && _spareAxis.Contains(axOld))
                    _spareAxis.Remove(axOld);

                ChannelReplaceAxis(axOld, axNew);
            }

            _scopeModel.Axes.Add(axNew);
            ((IPlotModel)_scopeModel).Update(false);
            if(axOld == null)
                UpdatePositionTiers();
        }

        /// <summary>
        /// Search order: axes in the model, then axes held by channels (which includes parked
        /// ones), then _spareAxis. Returns null when the key is found nowhere; callers such as
        /// SetOrAddChannel store that null as is.
        /// </summary>
        public Axis GetAxis(string key)
        {
            foreach (Axis ax in _scopeModel.Axes.Where(ax => ax.Key == key))
            {
                return ax;
            }
            foreach (KeyValuePair<string, Channel> cha in _channels)
            {
                if (cha.Value.XAxis.Key == key)
                    return cha.Value.XAxis;
                if (cha.Value.YAxis.Key == key)
                    return cha.Value.YAxis;
            }
            foreach(Axis ax in _scopeModel.Axes)
            {
                if (ax.Key == key)
                    return ax;
            }
            return _spareAxis==null ? null : _spareAxis.FirstOrDefault(a => a.Key == key);
        }

        /// <summary>
        /// Model axes followed by channel axes that are not in the model; a parked axis shared by
        /// several channels appears once per channel that uses it.
        /// </summary>
        public IEnumerable<Axis> AxisEnum()
        {
            return _scopeModel.Axes.Concat(_channels.Values.Where(v => !_scopeModel.Axes.Contains(v.XAxis)).Select(v=>v.XAxis)).Concat(_channels.Values.Where(v => !_scopeModel.Axes.Contains(v.YAxis)).Select(v => v.YAxis));
        }


        public int ChannelCount
        {
            get { return _channels == null ? 0 : _channels.Count; }
        }

        /// <summary>
        /// Compares by reference, so only channels holding exactly oldAx are switched.
        /// </summary>
        private void ChannelReplaceAxis(Axis oldAx, Axis newAx)
        {
            foreach (KeyValuePair<string, Channel> cha in _channels)
            {
                if (cha.Value.XAxis == oldAx)
                    cha.Value.XAxis = newAx;
                if (cha.Value.YAxis == oldAx)
                    cha.Value.YAxis = newAx;
            }
        }

        /// <summary>
        /// Creates two horizontal lines titled "Max." and "Min." plus the channel title, on the
        /// channel's axes and in its line color (default(OxyColor) for non-line series). An unknown
        /// key throws from the dictionary indexer. Existing lines for the key are removed from the
        /// model and from the tag lookup first, so re-adding with the same tags does not hit a
        /// duplicate key. The menu entry is replaced and starts checked.
        /// </summary>
        public void SetOrAddTrack(string key, string keyMax, string keyMin)
        {
            Channel cha = _channels[key];
            string xKey = cha.XAxis.Key;
            string yKey = cha.YAxis.Key;
            string title = cha.Data.Title;
            LineSeries lsCha = cha.Data as LineSeries;
            MyScopeOxyColor chadat = lsCha?.Color ?? default(MyScopeOxyColor);

            LineAnnotation aboveMax = new LineAnnotation { ClipByXAxis = false, Type = LineAnnotationType.Horizontal, Color = chadat, Text = "Max. " + title, XAxisKey = xKey, YAxisKey = yKey, Tag = keyMax, Y = _dummyY++ };
            LineAnnotation belowMin = new LineAnnotation { ClipByXAxis = false, Type = LineAnnotationType.Horizontal, Color = chadat, Text = "Min. " + title, XAxisKey = xKey, YAxisKey = yKey, Tag = keyMin, Y = _dummyY++ };
            TrackThreshold tr1;
            if (_tracks.TryGetValue(key, out tr1)) //if there has already been a tracker set, delete it to avoid invisible annotations in the model
            {
                if(tr1.MaxHigh != null)
                {
                    _scopeModel.Annotations.Remove(tr1.MaxHigh);
                    _allTracksAndThresholds.Remove((string)tr1.MaxHigh.Tag);
                }
                if (tr1.MinLow != null)
                {
                    _scopeModel.Annotations.Remove(tr1.MinLow);
                    _allTracksAndThresholds.Remove((string)tr1.MinLow.Tag);
                }
            }
            TrackThreshold tr = new TrackThreshold { MaxHigh = aboveMax, MinLow = belowMin };
            _tracks[key] = tr;
            _scopeModel.Annotations.Add(aboveMax);
            _scopeModel.Annotations.Add(belowMin);
            ((IPlotModel)_scopeModel).Update(false);
            _allTracksAndThresholds.Add((string) aboveMax.Tag, aboveMax);
            _allTracksAndThresholds.Add((string) belowMin.Tag, belowMin);
            AddTrThChaToContextMenu(title, key, TrThCha.Tracker);
        }

        /// <summary>
        /// Recomputed from all channels by each Set*Pan call; Refresh only updates the model and
        /// pans while it is true.
        /// </summary>
        public bool AnyAxisAutoPan { get; private set; }

        /// <summary>
        /// Unknown keys throw from the dictionary indexer, here and in SetXAxisPan and SetYAxisPan.
        /// </summary>
        public void SetXYAxisPan(string key, bool auto)
        {
            Channel cha = _channels[key];
            cha.AutoXAxisPan = cha.AutoYAxisPan = auto;
            AnyAxisAutoPan = _channels.Any(cha1=>cha1.Value.AutoXAxisPan || cha1.Value.AutoYAxisPan);
        }

        public void SetXAxisPan(string key, bool auto)
        {
            _channels[key].AutoXAxisPan = auto;
            AnyAxisAutoPan = _channels.Any(cha1 => cha1.Value.AutoXAxisPan || cha1.Value.AutoYAxisPan);
        }

        public void SetYAxisPan(string key, bool auto)
        {
            _channels[key].AutoYAxisPan = auto;
            AnyAxisAutoPan = _channels.Any(cha1 => cha1.Value.AutoXAxisPan || cha1.Value.AutoYAxisPan);
        }

        /// <summary>
        /// ThreshSel chooses which lines exist: High builds only "TH", Low only "TL", Both the two.
        /// Unlike trackers, threshold lines get mouse handlers so the user can drag them. Old lines
        /// for the key leave the model and the tag lookup before the new ones are added; their
        /// handlers captured only those old objects.
        /// </summary>
        public void SetOrAddThreshold(string key, string keyHigh, string keyLow, ThreshSel threshSel)
        {
            Channel cha = _channels[key];
            string xKey = cha.XAxis.Key;
            string yKey = cha.YAxis.Key;
            string title = cha.Data.Title;
            LineSeries lsCha = cha.Data as LineSeries;
            MyScopeOxyColor chadat = lsCha?.Color ?? default(OxyColor);

            LineAnnotation newThrHigh = !threshSel.HasFlag(ThreshSel.High) ? null : new LineAnnotation { ClipByXAxis = false, Type = LineAnnotationType.Horizontal, Color = chadat, Text = "TH " + title, XAxisKey = xKey, YAxisKey = yKey, Tag = keyHigh, Y = _dummyY++};
            LineAnnotation newThrLow = !threshSel.HasFlag(ThreshSel.Low)  ? null : new LineAnnotation { ClipByXAxis = false, Type = LineAnnotationType.Horizontal, Color = chadat,  Text = "TL " + title, XAxisKey = xKey, YAxisKey = yKey, Tag = keyLow, Y = _dummyY++ };

            TrackThreshold tr;

            if (_thresholds.TryGetValue(key, out tr))//if there has already been a threshold set, delete it to avoid invisible annotations in the model
            {
                if (tr.MaxHigh != null)
                {
                    _scopeModel.Annotations.Remove(tr.MaxHigh);
                    _allTracksAndThresholds.Remove((string)tr.MaxHigh.Tag);
                }
                if (tr.MinLow != null)
                {
                    _scopeModel.Annotations.Remove(tr.MinLow);
                    _allTracksAndThresholds.Remove((string)tr.MinLow.Tag);
                }
            }
            if (newThrHigh != null)
            {
                newThrHigh.MouseDown += (s, e) => Thresholds_MouseDown(e, newThrHigh);
                newThrHigh.MouseMove += (s, e) => Thresholds_MouseMove(e, newThrHigh);
                newThrHigh.MouseUp += (s, e) => Thresholds_MouseUp(e, newThrHigh);
                _scopeModel.Annotations.Add(newThrHigh);
                _allTracksAndThresholds.Add((string)newThrHigh.Tag, newThrHigh);
            }
            if (newThrLow != null)
            {
                newThrLow.MouseDown += (s, e) => Thresholds_MouseDown(e, newThrLow);
                newThrLow.MouseMove += (s, e) => Thresholds_MouseMove(e, newThrLow);
                newThrLow.MouseUp += (s, e) => Thresholds_MouseUp(e, newThrLow);
                _scopeModel.Annotations.Add(newThrLow);
                _allTracksAndThresholds.Add((string)newThrLow.Tag, newThrLow);
            }
            ((IPlotModel)_scopeModel).Update(false);
            TrackThreshold tr1 = new TrackThreshold {MaxHigh = newThrHigh, MinLow = newThrLow };
            _thresholds[key] = tr1;
            AddTrThChaToContextMenu(title, key, TrThCha.Threshold);
        }

        /// <summary>
        /// Undoes the fivefold thickness from Thresholds_MouseDown and reports the line's Tag and
        /// final Y, but only if the line moved during the drag. Both flags are reset so outside
        /// updates are accepted again.
        /// </summary>
        void Thresholds_MouseUp(OxyInputEventArgs e, LineAnnotation la)
        {
            la.StrokeThickness /= 5;
            _plot.Model.InvalidatePlot(false);
            e.Handled = true;
            if (_thresholdChanged)
            {
                RaiseThresholdUpdateEvent((string)la.Tag, la.Y);
            }
            _thresholdChanged = false;
            _thresholdTouch = false;
        }
        /// <summary>
        /// InverseTransform maps the screen position into data coordinates on the line's own axes;
        /// only Y is used because the line is horizontal. Marking the event handled keeps the plot
        /// from also panning with the same drag.
        /// </summary>
        void Thresholds_MouseMove(OxyMouseEventArgs e, LineAnnotation la)
        {
            _thresholdChanged = true;
            la.Y = la.InverseTransform(e.Position).Y;
            _plot.Model.InvalidatePlot(false);
            e.Handled = true;
        }
        /// <summary>
        /// Only the left button starts a drag. Handling the event lets OxyPlot send the following
        /// move and up events to this annotation; the thicker stroke marks the line being held.
        /// </summary>
        void Thresholds_MouseDown(OxyMouseDownEventArgs e, LineAnnotation la)
        {
            if (e.ChangedButton != OxyMouseButton.Left)
                return;
            _thresholdChanged = false;
            _thresholdTouch = true;
            la.StrokeThickness *= 5;
            _plot.Model.InvalidatePlot(false);
            e.Handled = true;
        }
        public event ThresholdUpdateEventHandler ThresholdUpdateEvent;
        /// <summary>
        /// Raised from Thresholds_MouseUp, so subscribers run on the UI thread with the annotation
        /// Tag and its new Y.
        /// </summary>
        protected virtual void RaiseThresholdUpdateEvent(string key, double val)
        {
            if (ThresholdUpdateEvent != null)
            {
                ThresholdUpdateEvent(this, new ThresholdUpdateEventArgs(key, val));
            }
        }

        /// <summary>
        /// Moves a channel to another Y axis by key; unknown channels and unchanged axes return
        /// early. Both the Channel record and the series' YAxisKey are updated, since the Channel
        /// record is what visibility and zoom use. If no channel uses the old axis any more, it is
        /// hidden, removed from the model and parked in _spareAxis.
        /// </summary>
        public void SetChannelYAxis(string key, string yKey)
        {
            Channel cha;
            if (!_channels.TryGetValue(key, out cha))
                return;
            Axis newYAx = GetAxis(yKey);
            if (cha.YAxis == newYAx)
                return;
            Axis oldAxis = cha.YAxis;
            cha.YAxis = newYAx;
            LineSeries ls = cha.Data as LineSeries;
            if (ls != null)
            {
                ls.YAxisKey = yKey;
            }
            else
            {
                ColumnSeries cs = cha.Data as ColumnSeries;
                if (cs != null)
                {
                    cs.YAxisKey = yKey;
                }
                else
                {
                    return;
                }
            }
            UpdateAxisVisibility();
            if (_channels.Any(ch => ch.Value.YAxis == oldAxis))
                return;

            oldAxis.IsAxisVisible = false;
            _scopeModel.Axes.Remove(oldAxis);
            if (_spareAxis == null)
                _spareAxis = new List<Axis>();
            if (!_spareAxis.Contains(oldAxis))
                _spareAxis.Add(oldAxis);
            UpdateAxisVisibility();
        }

        /// <summary>
        /// Replacing a key returns the old series' color to the queue and removes the series. For
        /// Histogram, xKey must name a CategoryAxis: the cast throws otherwise. The axes are looked
        /// up by key when the Channel is built, so they should exist beforehand. Finally the series
        /// joins the model and its channel and export menu entries are replaced.
        /// </summary>
        public void SetOrAddChannel(string name, string key, string yKey, string xKey, LineSeriesType lineSeriesType)
        {
            Channel chaOld;
            if (_channels.TryGetValue(key, out chaOld))
            {
                MyScopeSeries remove = chaOld.Data;
                //Storing the colors in a queue means, 
                //reusing unique channels gives the colors back to index.
                LineSeries remLS = remove as LineSeries;
                ColumnSeries remCS = remove as ColumnSeries;
                StairStepSeries remSS = remove as StairStepSeries;
                if (remLS != null)
                    _colors.Enqueue(remLS.Color);
                else if (remCS != null)
                    _colors.Enqueue(remCS.FillColor);
                else if (remSS != null)
                    _colors.Enqueue(remSS.Color);

                _scopeModel.Series.Remove(remove);
            }
            MyScopeSeries data;
            switch (lineSeriesType)
            {
                case LineSeriesType.Histogram:
                    CategoryAxis catAx = (CategoryAxis)GetAxis(xKey);
                    GetAxis(yKey);
                    // Tag keeps the original fill color so GetHistogram and Clear can restore it
                    // after the OrangeRed over-limit warning.
                    ColumnSeries col = new ColumnSeries { ValueField = "Value", Title = name, XAxisKey = xKey, YAxisKey = yKey, };
                    if (_colors.Count > 0)
                        col.FillColor = _colors.Dequeue();
                    col.Tag = col.FillColor;
                    data = col;
                    // A histogram already bound to the category axis is cleared and reused, so
                    // axis labels and columns keep reading one shared instance.
                    MyHistogram existingHisto = catAx.ItemsSource as MyHistogram;
                    if (existingHisto != null)
                    {
                        existingHisto.Clear();
                        if (existingHisto.TextAnnotationStatistics != null)
                            existingHisto.TextAnnotationStatistics.Text = "";
                        col.ItemsSource = existingHisto;
                    }
                    else
                    {
                        MyHistogram histogramBins = new MyHistogram();
                        col.ItemsSource = histogramBins;
                        catAx.ItemsSource = histogramBins;
                    }
                    catAx.Title = name;

                    break;
                case LineSeriesType.StairStep:
                    StairStepSeries sss = new StairStepSeries
                    {
                        Title = name,
                        YAxisKey = yKey,
                        XAxisKey = xKey,
                    };
                    if (_colors.Count > 0)
                        sss.Color = _colors.Dequeue();
                    data = sss;
                    break;
                case LineSeriesType.Circular:
                default:
                    // The capacity comes from DefaultMaxDataPoints at creation time.
                    LineSeriesCircular lsData = new LineSeriesCircular(_maxDataPoints, 0) {Title = name, YAxisKey = yKey, XAxisKey = xKey};
                    if(_colors.Count > 0)
                        lsData.Color = _colors.Dequeue();
                    data = lsData;
                    break;
            }
            Channel cha = new Channel { XAxis = GetAxis(xKey), YAxis = GetAxis(yKey), Data = data,  LastPoint = new MyScopeDataPoint(double.MinValue, double.MinValue) };
            _channels[key] = cha;
            _scopeModel.Series.Add(data);
            ((IPlotModel)_scopeModel).Update(true);
            AddTrThChaToContextMenu(name, key, TrThCha.Channel);
            AddExportToContextMenu(name, new[] { key }, _exportDropDown, (s, e) => exportMenuItem_Click(s, false));
            AddExportToContextMenu(name, new[] { key }, _exportFileDropDown, (s, e) => exportMenuItem_Click(s, true));
        }

        /// <summary>
        /// "Visible channels with data" carries both marker keys and "All Channels" an empty key
        /// array; neither matches a channel key, so both become filter exports whose Tag is the
        /// array.
        /// </summary>
        public void AddExportAllContextMenuEntry()
        {
            AddExportToContextMenu("Visible channels with data", new[] { _keyVisible, _keyWithDataOnly }, _exportDropDown, (s, e) => exportMenuItem_Click(s, false));
            AddExportToContextMenu("Visible channels with data", new[] { _keyVisible, _keyWithDataOnly }, _exportFileDropDown, (s, e) => exportMenuItem_Click(s, true));
            AddExportToContextMenu("All Channels", new String[] { }, _exportDropDown, (s, e) => exportMenuItem_Click(s, false));
            AddExportToContextMenu("All Channels", new String[] { }, _exportFileDropDown, (s, e) => exportMenuItem_Click(s, true));
        }


        /// <summary>
        /// Removes any earlier item with the same key from the chosen list before adding a new
        /// checked one, so repeated SetOrAdd calls keep a single entry per key.
        /// </summary>
        private void AddTrThChaToContextMenu(string name, string key, TrThCha type)
        {
            ToolStripMenuItem parentItem, tsmi;
            switch (type)
            {
                case TrThCha.Channel:
                    parentItem = _channelsDropDown;
                    break;
                case TrThCha.Tracker:
                    parentItem = _trackersDropDown;
                    break;
                case TrThCha.Threshold:
                    parentItem = _thresholdsDropDown;
                    break;
                default:
                    return;
            }
            foreach (ToolStripItem dropDownItem in parentItem.DropDownItems.Cast<ToolStripItem>().Where(dropDownItem => dropDownItem.Tag.ToString() == key).ToArray())
                parentItem.DropDownItems.Remove(dropDownItem);

            tsmi = new ToolStripMenuItem(name) { Tag = key, Checked = true};
            tsmi.Click += (s, e) => trThChaMenuItem_Click(s, type);
            parentItem.DropDownItems.Add(tsmi);
        }

        /// <summary>
        /// If any key names a channel, the item's Tag is keys[0] as a string and exports that one
        /// channel; otherwise the Tag is the whole array and selects a filtered multi-channel
        /// export. Existing items with the same Tag are removed first.
        /// </summary>
        private void AddExportToContextMenu(string name, string[] keys, ToolStripMenuItem tsmi, EventHandler eh)
        {
            if (_channels.Any(cha => keys.Contains(cha.Key)))
            {
                foreach (ToolStripItem dropDownItem in tsmi.DropDownItems.Cast<ToolStripItem>().Where(dropDownItem => dropDownItem.Tag.ToString() == keys[0]).ToArray())
                    tsmi.DropDownItems.Remove(dropDownItem);
                var tsmic = new ToolStripMenuItem(name) { Tag = keys[0] };
                tsmic.Click += eh;
                tsmi.DropDownItems.Add(tsmic);
            }
            else
            {
                foreach (ToolStripItem dropDownItem in tsmi.DropDownItems.Cast<ToolStripItem>().Where(dropDownItem => (dropDownItem.Tag is string[]) && ((string[]) dropDownItem.Tag).SequenceEqual(keys)).ToArray())
                    tsmi.DropDownItems.Remove(dropDownItem);
                var tsmic = new ToolStripMenuItem(name) { Tag = keys };
                tsmic.Click += eh;
                tsmi.DropDownItems.Add(tsmic);
            }
        }

        /// <summary>
        /// Acts only when the channel's menu item is in the opposite state, and then simulates a
        /// click so the same path as a user toggle runs; an unknown key or an item already in the
        /// requested state does nothing.
        /// </summary>
        public void EnableChannel(string key, bool enabled)
        {
            ToolStripMenuItem tsmi = _channelsDropDown.DropDownItems.Cast<ToolStripMenuItem>().FirstOrDefault(menuItem => (string) (menuItem).Tag == key && menuItem.Checked != enabled);
            if(tsmi != null)
                tsmi.PerformClick();
        }

        /// <summary>
        /// The check mark is flipped before it is used, so the new mark is the visibility applied.
        /// </summary>
        private void trThChaMenuItem_Click(object sender, TrThCha type)
        {
            ToolStripMenuItem tsmi = sender as ToolStripMenuItem;
            if (tsmi == null) return;
            string key = tsmi.Tag as string;
            if (key == null) return;
            tsmi.Checked = !tsmi.Checked;
            switch (type)
            {
                case TrThCha.Channel:
                    SetChannelVisibility(key, tsmi.Checked);
                    break;
                case TrThCha.Tracker:
                    SetTrackThresholdVis(key, false, tsmi.Checked, true);
                    break;
                case TrThCha.Threshold:
                    SetTrackThresholdVis(key, true, tsmi.Checked, true);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Channels qualify when visible (if visibleOnly) and, for line series, non-empty (if
        /// ommitEmpty); histogram series qualify only when backed by a MyHistogram. Other series
        /// types are excluded, while stair-step series pass as line series.
        /// </summary>
        private IEnumerable<string> GetChannelKeys(bool ommitEmpty, bool visibleOnly)
        {
            return _channels.Where(cha =>
            {
                if (!cha.Value.Data.IsVisible & visibleOnly)
                    return false;
                LineSeries lsCha = cha.Value.Data as LineSeries;
                if (lsCha != null)
                {
                    return !ommitEmpty || lsCha.Points.Count > 0;
                }
                ColumnSeries csCha = cha.Value.Data as ColumnSeries;
                if (csCha == null)
                    return false;
                MyHistogram histo = csCha.ItemsSource as MyHistogram;
                return histo != null && (!ommitEmpty || histo.MaxBinCount > 0);
            }).Select(cha => cha.Key);
        }
        
        /// <summary>
        /// A string Tag exports one channel; an array Tag merges the filtered channels side by
        /// side, one channel's columns after another.
        /// </summary>
        private void exportMenuItem_Click(object sender, bool fileNotClipboard)
        {
            ToolStripMenuItem tsmi = sender as ToolStripMenuItem;
            if (tsmi == null)
                return;
            string key = tsmi.Tag as string;
            string[] keys = tsmi.Tag as string[];
            if (key != null)
            {
                ExportChannelDataTo(key, fileNotClipboard);
                return;
            }
            if (keys != null)
            {
                bool omiitEmpty = keys.Contains(_keyWithDataOnly), visibleOnly = keys.Contains(_keyVisible);
                var enumerableChannelCsv = GetChannelKeys(omiitEmpty, visibleOnly) //get all matching channel keys
                    .Select(ChannelDataToCSV)//convert to csv which yields IEnumerable<List<string>>
                    .Select(l => new ObjectContainer<List<string>, int, int, int>(l, 0, l.Count, string.IsNullOrWhiteSpace(l.FirstOrDefault()) ? 0 : l.FirstOrDefault().Count(c => c == ','))).ToArray(); //ObjectContainer<TargetStringList, Index, LineCount, Offset>
                if (enumerableChannelCsv.Length == 0)
                    return;
                // Every list starts with a header line, so at least one row is produced. Say
                // channel A yields "time,A","0,1","1,2" (offset 1) and channel B five lines: from
                // the fourth row A is used up and contributes its one padding comma, plus the
                // separator, giving ",,<B line>" so B stays in the third and fourth columns.
                int maxLines = enumerableChannelCsv.Max(f => f.Obj1);
                List<string> lines = new List<string>();
                int count = 0;
                //for each value container, set a line reading pointer for each list to beginning 
                //next read index/line shall be the content of channel with all lines read yet.
                //if channel contains no data to offer, fill string with empty fields.
                do
                {
                    string line = "";
                    bool first = true;
                    foreach (ObjectContainer<List<string>, int, int, int> cont in enumerableChannelCsv)
                    {
                        if (!first)
                            line += ',';
                        if (cont.Obj0 < cont.Obj1)
                        {
                            line += cont.Tag[cont.Obj0];
                            cont.Obj0++;
                        }
                        else if (cont.Obj2 > 0)
                        {
                            line += new string(',', cont.Obj2);
                        }
                        first = false;
                    }
                    lines.Add(line);
                    count++;
                } while (count < maxLines);

                CSVTo(lines, fileNotClipboard);
            }
        }

        /// <summary>
        /// A value of zero or less is stored as NaN, which DoPanAxis treats as no margin. With 0.05
        /// on an axis from 0 to 100, panning starts once data leaves the band 5 to 95.
        /// </summary>
        public double AutoXAxisPanMargin
        {
            get { return _autoXAxisPanMargin; }
            set { _autoXAxisPanMargin = value > 0 ? value : double.NaN; }
        }

        public double AutoYAxisPanMargin
        {
            get { return _autoYAxisPanMargin; }
            set { _autoYAxisPanMargin = value > 0 ? value : double.NaN; }
        }

        public bool EnableAutoRefresh
        {
            get { return _timer.Enabled; }
            set { _timer.Enabled = value; }
        }

        public bool UpdatePlotModelOnAutoRefresh
        {
            get { return _updatePlotModelOnAutoRefresh; }
            set { _updatePlotModelOnAutoRefresh = value; }
        }

        public bool UpdateStatisticsOnAutoRefresh
        {
            get { return _updateStatisticsOnAutoRefresh; }
            set { _updateStatisticsOnAutoRefresh = value; }
        }

        /// <summary>
        /// Timer interval in milliseconds; the WinForms timer rejects values below 1 with
        /// ArgumentOutOfRangeException.
        /// </summary>
        public int RefreshTime
        {
            get { return _timer.Interval; }
            set { _timer.Interval = value; }
        }

        /// <summary>
        /// Ignored while the user is dragging a threshold. An unknown key throws from the
        /// dictionary indexer; null lines of one-sided thresholds are skipped, and the repaint
        /// waits for the next refresh.
        /// </summary>
        public void UpdateTrackThreshold(string key, bool isThreshold, double minLow, double maxHigh)
        {
            if (_thresholdTouch)
                return;
            TrackThreshold tr =  isThreshold ? _thresholds[key] : _tracks[key];
            bool changed = false;
            if(tr.MinLow != null)
            {
                tr.MinLow.Y = minLow;
                changed = true;
            }               
            if(tr.MaxHigh != null)
            {
                tr.MaxHigh.Y = maxHigh;
                changed = true;
            }
            if(changed)
                _refreshRequired = true;
        }

        /// <summary>
        /// Moves one line found by its Tag; unknown tags and updates during a drag are ignored.
        /// </summary>
        public void UpdateTrackThreshold( string key, double val)
        {
            if(_thresholdTouch)
                return;
            if (!_allTracksAndThresholds.ContainsKey(key))
                return;
            LineAnnotation la = _allTracksAndThresholds[key];
            la.Y = val;
            _refreshRequired = true;
        }

        /// <summary>
        /// Empties the data of every channel but keeps channels, axes and lines; the time origin
        /// restarts at now, the invalid indicator is cleared and the plot redrawn at once.
        /// </summary>
        public void ClearAll()
        {
            foreach (KeyValuePair<string, Channel> cha in _channels)
            {
                Clear(cha.Value.Data);
            }

            ResetTimeOffset();
            PlotIndicator(false);
            UpdatePlotModel();
            Refresh();
        }

        /// <summary>
        /// Line series lose all points; histogram series get their original fill back from Tag and
        /// their bins cleared. Other series types are left as they are.
        /// </summary>
        private void Clear(MyScopeSeries chaData)
        {
            LineSeries ls = chaData as LineSeries;
            if (ls != null)
            {
                ls.Points.Clear();
                return;
            }
            ColumnSeries cs = chaData as ColumnSeries;
            if (cs == null)
                return;
            cs.FillColor = (OxyColor) cs.Tag;
            MyHistogram ctx = cs.ItemsSource as MyHistogram;
            if (ctx != null)
                ctx.Clear();
        }

        /// <summary>
        /// The invalid indicator is cleared even when the key is unknown.
        /// </summary>
        public void Clear(string key)
        {
            PlotIndicator(false);
            if (!_channels.ContainsKey(key))
                return;
            Channel cha = _channels[key];
            Clear(cha.Data);
        }

        /// <summary>
        /// Fits each visible model axis to its data or lines; only Bottom axes count as X, all
        /// other positions as Y. Data ranges come from the raw points of line series with more than
        /// one point.
        /// </summary>
        public void _ZoomFit(ZoomType zoomType = ZoomType.XyAxis)
        {
            foreach (Axis ax in _scopeModel.Axes.Where(x => x.IsAxisVisible))
            {
                double max = double.MinValue, min = double.MaxValue;
                bool found = false;
                bool isXAxis = ax.Position == MyScopeAxisPosition.Bottom;

                if (zoomType == ZoomType.XAxisOnly && !isXAxis)
                    continue;
                if (zoomType == ZoomType.YAxisOnly && isXAxis)
                    continue;

                // With Limits, X axes are skipped and a Y axis is fitted to the Y values of every
                // annotation whose YAxisKey matches it.
                if (zoomType.HasFlag(ZoomType.Limits))
                {
                    //iterate through limits
                    if (isXAxis)
                        continue;
                    foreach (
                        LineAnnotation an in
                            _scopeModel.Annotations.Where(an => an.YAxisKey == ax.Key)
                                .Cast<LineAnnotation>())
                    {
                        found = true;
                        max = Math.Max(max, an.Y);
                        min = Math.Min(min, an.Y);
                    }
                }
                else
                {
                    //iterate over data points of all channels
                    foreach (LineSeries cha in (isXAxis
                        ? _channels.Where(ch => ch.Value.XAxis == ax)
                        : _channels.Where(ch => ch.Value.YAxis == ax)).Select(a => a.Value.Data as LineSeries).Where(cha => cha != null && cha.Points.Count > 1))
                    {
                        found = true;
                        double maxloc = isXAxis ? cha.Points.Max(x => x.X) : cha.Points.Max(x => x.Y);
                        double minloc = isXAxis ? cha.Points.Min(x => x.X) : cha.Points.Min(x => x.Y);
                        max = Math.Max(max, maxloc);
                        min = Math.Min(min, minloc);
                    }
                }
                if (!found)
                    continue;
                // The margin grows the range on both sides: data from 0 to 10 with the default
                // factor of 0.1 zooms to -1 through 11. An axis with nothing to fit keeps its
                // range.
                double margin = max - min;
                margin *= ZoomMarginFactor;
                ax.Zoom(min - margin, max + margin);
            }
            Refresh();
        }

        /// <summary>
        /// Fits axes content on screen.
        /// </summary>
        /// <param name="zoomType">
        /// only scale X or Y axis on screen, or both, or relate to limits instead of all points
        /// </param>
        public void ZoomFit(ZoomType zoomType = ZoomType.XyAxis)
        {
            // As soon as any channel is a histogram, fitting skips all range computation: each
            // selected visible axis is zoomed and panned with NaN, and returns without Refresh.
            // XAxisOnly touches only Bottom axes, YAxisOnly only the others, and any other type
            // all of them.
            if (_channels.Any(a => a.Value.Data is ColumnSeries))
            {
                foreach (Axis ax in _scopeModel.Axes.Where(x => x.IsAxisVisible))
                {
                    bool isXAxis = ax.Position == MyScopeAxisPosition.Bottom;

                    if (zoomType == ZoomType.XAxisOnly && !isXAxis)
                        continue;

                    if (zoomType != ZoomType.YAxisOnly || !isXAxis)
                    {
                        ax.Zoom(double.NaN, double.NaN);
                        ax.Pan(double.NaN);
                    }
                }
                return;
            }
            // Same axis selection and Limits handling as _ZoomFit, but data ranges come from the
            // series' computed bounds.
            foreach (Axis ax in _scopeModel.Axes.Where(x => x.IsAxisVisible))
            {
                double max = double.MinValue, min = double.MaxValue;
                bool found = false;
                bool isXAxis = ax.Position == MyScopeAxisPosition.Bottom;

                if(zoomType == ZoomType.XAxisOnly && !isXAxis)
                    continue;
                if(zoomType == ZoomType.YAxisOnly && isXAxis)
                    continue;

                if (zoomType.HasFlag(ZoomType.Limits))
                {
                    //iterate through limits
                    if(isXAxis)
                        continue;
                    foreach (LineAnnotation an in _scopeModel.Annotations.Where(an => an.YAxisKey == ax.Key).Cast<LineAnnotation>())
                    {
                        found = true;
                        max = Math.Max(max, an.Y);
                        min = Math.Min(min, an.Y);
                    }
                }
                else
                {
                    // The model is updated with data first so MinX/MaxX/MinY/MaxY reflect the
                    // latest points before they are read.
                    var allChannels =
                        _channels.Where(
                            ch => isXAxis ? ch.Value.XAxis == ax : ch.Value.YAxis == ax);
                    ((IPlotModel)_scopeModel).Update(true);
                    //iterate through data

                    foreach (KeyValuePair<string, Channel> cha in allChannels)
                    {
                        // Hidden channels are skipped, so an axis used only by hidden channels
                        // keeps its range.
                        if (cha.Value.Data.IsVisible == false)
                            continue;
                        found = true;
                        XYAxisSeries tcha = cha.Value.Data as XYAxisSeries;
                        if (tcha == null)
                            continue;
                        double maxloc = isXAxis ? tcha.MaxX : tcha.MaxY;
                        double minloc = isXAxis ? tcha.MinX : tcha.MinY;
                        if (minloc < min || double.IsNaN(min))
                            min = minloc;
                        if (maxloc > max || double.IsNaN(max))
                            max = maxloc;
                    }
                }
                if (!found)
                    continue;
                double margin = max - min;
                margin *= ZoomMarginFactor;
                ax.Zoom(min - margin, max + margin);
            }
            Refresh();
        }
        /// <summary>
        /// Fraction of the data span added on each side by the zoom-to-fit methods; the constructor
        /// sets 0.1.
        /// </summary>
        public double ZoomMarginFactor { get; set; }

        /// <summary>
        /// Recomputes series data and bounds from their points or ItemsSource; the methods that
        /// read bounds call it first.
        /// </summary>
        public void UpdatePlotModel()
        {
            ((IPlotModel)_scopeModel).Update(true);
        }

        /// <summary>
        /// Renumbers tiers per position among visible model axes in model order: two visible Left
        /// axes get 0 and 1, and a Right axis gets 0. Hidden axes keep their old tier.
        /// </summary>
        private void UpdatePositionTiers()
        {
            _dictPositionTiers[MyScopeAxisPosition.Left] = 0;
            _dictPositionTiers[MyScopeAxisPosition.Bottom] = 0;
            _dictPositionTiers[MyScopeAxisPosition.Top] = 0;
            _dictPositionTiers[MyScopeAxisPosition.Right] = 0;
            _dictPositionTiers[MyScopeAxisPosition.None] = 0;

            foreach (var ax in _scopeModel.Axes.Where(ax => ax.IsAxisVisible))
            {
                var axPos = ax.Position;
                var axPositionTiersAndIncrement = _dictPositionTiers;

                int newAxPosTier = axPositionTiersAndIncrement[axPos]++;
                ax.PositionTier = newAxPosTier;
            }
        }



        /// <summary>
        /// Index 0 means the channel's X axis and 1 its Y axis, letting UpdateAxesVis treat both
        /// roles in one loop.
        /// </summary>
        private static Axis XyAxisFromIndex(Channel cha, int index)
        {
            return index == 0 ? cha.XAxis : cha.YAxis;
        }

        /// <summary>
        /// For each role, an axis stays when the channel is shown or when any visible channel uses
        /// the same object in that role; otherwise it is hidden, removed from the model and parked.
        /// A needed axis that is out of the model is added back and taken off the spare list.
        /// Update(false) refreshes the model's axis bookkeeping after the collection changes.
        /// </summary>
        private void UpdateAxesVis(Channel cha, bool visible)
        {
            for (int i = 0; i < 2; i++)
            {
                Axis ax = XyAxisFromIndex(cha, i);
                bool axAnyVis = visible;
                if (!axAnyVis)
                {
                    foreach (KeyValuePair<string, Channel> kch in _channels)
                    {
                        Axis checkAx = XyAxisFromIndex(kch.Value, i);
                        axAnyVis = true;
                        if (ax == checkAx && kch.Value.Data.IsVisible)
                            break;
                        axAnyVis = false;
                    }
                }
                if (!axAnyVis)
                {
                    ax.IsAxisVisible = false;
                    _scopeModel.Axes.Remove(ax);
                    if (_spareAxis == null)
                        _spareAxis = new List<Axis>();
                    if (!_spareAxis.Contains(ax))
                        _spareAxis.Add(ax);
                }
                else
                {
                    if (!_scopeModel.Axes.Contains(ax))
                    {
                        _scopeModel.Axes.Add(ax);
                        if(_spareAxis != null && _spareAxis.Contains(ax))
                            _spareAxis.Remove(ax);
                    }
                }
                ((IPlotModel)_scopeModel).Update(false);
                ax.IsAxisVisible = axAnyVis;
            }
        }

        /// <summary>
        /// Reapplies axis membership for every channel, then renumbers tiers and repaints. A hidden
        /// channel's axes are removed only when no visible channel shares them.
        /// </summary>
        public void UpdateAxisVisibility()
        {
            foreach (KeyValuePair<string, Channel> cha in _channels)
            {
                if (cha.Value.Data.IsVisible)
                {
                    UpdateAxesVis(cha.Value, true);
                    cha.Value.Data.IsVisible = true;
                }
                else
                {
                    cha.Value.Data.IsVisible = false;

                    UpdateAxesVis(cha.Value, false);
                }
            }
            UpdatePositionTiers();
            Refresh();
        }

        /// <summary>
        /// No-op when the state already matches. When hiding, the series is marked invisible before
        /// UpdateAxesVis so the channel no longer counts as a user of its own axes; when showing,
        /// the axes are restored first.
        /// </summary>
        private void SetChannelVisibility(Channel cha, bool visible)
        {
            if (cha.Data.IsVisible == visible)
                return;
            if (visible)
            {
                UpdateAxesVis(cha, true);
                cha.Data.IsVisible = true;
            }
            else
            {
                cha.Data.IsVisible = false;
                UpdateAxesVis(cha, false);
            }
            UpdatePositionTiers();
            Refresh();
        }

        /// <summary>
        /// keys is a comma-separated list with empty entries skipped. A histogram's statistics
        /// annotation is added or removed together with its channel; keys without a channel are
        /// ignored.
        /// </summary>
        public void SetChannelVisibility(string keys, bool visible)
        {
            foreach (string key in keys.Split(new []{','}, StringSplitOptions.RemoveEmptyEntries))
            {
                MyHistogram histo = GetHistogram(key);
                if(histo != null && histo.TextAnnotationStatistics != null)
                {
                    if (visible)
                    {
                        if (!ThePlotModel.Annotations.Contains(histo.TextAnnotationStatistics))
                            ThePlotModel.Annotations.Add(histo.TextAnnotationStatistics);
                    }
                    else
                    {
                        if (ThePlotModel.Annotations.Contains(histo.TextAnnotationStatistics))
                            ThePlotModel.Annotations.Remove(histo.TextAnnotationStatistics);
                    }
                }
                Channel cha;
                if (_channels.TryGetValue(key, out cha))
                {
                    SetChannelVisibility(cha, visible);
                }
            }
        }

        /// <summary>
        /// Showing a line also shows its channel, which brings its axes back, so the line is not
        /// drawn against a removed axis. Null lines are skipped, and model update and repaint run
        /// only if something changed.
        /// </summary>
        private void SetTrackThresholdVis(Channel cha, TrackThreshold tr, bool visible)
        {
            if (visible && !cha.Data.IsVisible)
            {
                SetChannelVisibility(cha, true);
            }

            LineAnnotation[] lta = { tr.MinLow, tr.MaxHigh };
            bool changed = false;
            foreach (LineAnnotation ta in lta)
            {
                if (ta == null)
                    continue;
                bool annotationContains = _scopeModel.Annotations.Contains(ta);
                if (visible && !annotationContains)
                {
                    _scopeModel.Annotations.Add(ta);
                    changed = true;
                }
                else if(!visible & annotationContains)
                {
                    _scopeModel.Annotations.Remove(ta);
                    changed = true;
                }
            }
            if(! changed)
                return;
            ((IPlotModel)_scopeModel).Update(false);
            Refresh();
        }

        /// <summary>
        /// True only when both MinLow and MaxHigh are currently annotations of the model; every
        /// other case yields false.
        /// </summary>
        private bool GetTrackThresholdVis(TrackThreshold tr)
        {
            if (_scopeModel.Annotations.Contains(tr.MinLow) && _scopeModel.Annotations.Contains(tr.MaxHigh))
                return true;
            if (!_scopeModel.Annotations.Contains(tr.MinLow))
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// keys is comma-separated; keys lacking an entry in the chosen dictionary or a channel are
        /// skipped.
        /// </summary>
        public void SetTrackThresholdVis(string keys, bool isThreshold, bool visible, bool updateAxisVis)
        {
            string[] ks = keys.Split(new []{','}, StringSplitOptions.RemoveEmptyEntries);
            Dictionary<string, TrackThreshold> dict = isThreshold ? _thresholds : _tracks;
            foreach (string k in ks)
            {
                Channel cha;
                TrackThreshold tr;
                if (!dict.TryGetValue(k, out tr) || !_channels.TryGetValue(k, out cha))
                    continue;
                SetTrackThresholdVis(cha, tr, visible);
            }
        }

        public void ResetTimeOffset()
        {
            TimeOffset = DateTimeOffset.Now;
        }

        /// <summary>
        /// The timestamp is converted to DateTimeOffset and turned into seconds since TimeOffset: a
        /// sample 2.5 s after the last reset lands at x = 2.5.
        /// </summary>
        public void UpdateChannel(string key, double yVal, DateTime timeStamp)
        {
            UpdateChannel(key, yVal, (timeStamp - TimeOffset).TotalSeconds);
        }
        /// <summary>
        /// xy holds X minimum, X maximum, Y minimum and Y maximum; shared axes are zoomed once per
        /// channel with the same values.
        /// </summary>
        public void ZoomAllChannels(double[] xy)
        {
            foreach (var cha in _channels)
            {
                ZoomChannel(cha.Value, xy);
            }
            UpdatePlotModel();
            Refresh();
        }

        /// <summary>
        /// Unknown keys are ignored, and nothing is redrawn here; callers refresh themselves.
        /// </summary>
        public void ZoomChannel(string key, double[] xy, bool updateRefresh = false)
        {
            if (!_channels.ContainsKey(key))
                return;
            Channel cha = _channels[key];
            ZoomChannel(cha, xy);
        }

        /// <summary>
        /// Arrays shorter than four values are ignored.
        /// </summary>
        private void ZoomChannel(Channel cha, double[] xy, bool updateRefresh = false)
        {
            if (xy == null || xy.Length < 4)
                return;
            cha.XAxis.Zoom(xy[0], xy[1]);
            cha.YAxis.Zoom(xy[2], xy[3]);
        }

        private void DoAutoPan()
        {
            foreach (var cha in _channels)
            {
                DoAutoPan(cha.Value); 
            }
        }

        /// <summary>
        /// Only visible line series pan. X passes NaN as the data minimum so only the newest,
        /// largest X pulls the view along; Y follows both ends of the data.
        /// </summary>
        private void DoAutoPan(Channel cha)
        {
            if (!cha.Data.IsVisible)
                return;
            LineSeries lscha = cha.Data as LineSeries;
            if (lscha == null)
                return;
            if (cha.AutoXAxisPan)
                DoPanAxis(cha.XAxis, double.NaN, lscha.MaxX, AutoXAxisPanMargin);
            if (cha.AutoYAxisPan)
                DoPanAxis(cha.YAxis, lscha.MinY, lscha.MaxY, AutoYAxisPanMargin);
        }

        /// <summary>
        /// Pans just enough to bring data back inside the margin band. Axis 0 to 100 with margin
        /// 0.05 gives a band of 5 to 95; dataMax 97 yields dMargin -2, and multiplying by Scale
        /// turns that data distance into the screen distance Pan expects, moving the axis to 2
        /// through 102. When both ends are out, the axis is zoomed exactly to the data with no
        /// margin.
        /// </summary>
        private void DoPanAxis(Axis axis, double dataMin, double dataMax, double margin)
        {
            double axMax = axis.ActualMaximum, axMin = axis.ActualMinimum;
            if (!double.IsNaN(margin))
            {
                double absMargin = ((axMax - axMin) * margin);
                axMax -= absMargin;
                axMin += absMargin;
            }
            var doPanMax = !double.IsNaN(dataMax) && dataMax > axMax;
            var doPanMin = !double.IsNaN(dataMin) && dataMin < axMin;

            if (doPanMin && doPanMax)//make sure both values fit
            {
                axis.Zoom(dataMin, dataMax);
                return;
            }
            if (doPanMin) //adjust lower margin => shift end to lower
            {
                double dMargin = axMin - dataMin;
                axis.Pan(dMargin * axis.Scale);
                return;
            }
            if (doPanMax)//adjust upper margin => shift end to greater
            {                    
                double dMargin = axMax - dataMax;
                axis.Pan(dMargin * axis.Scale);
            }
        }
        /// <summary>
        /// Line series get the point appended and stored as LastPoint; histogram channels ignore
        /// xVal and count yVal. Unknown keys and other series types are ignored.
        /// </summary>
        public void UpdateChannel(string key, double yVal, double xVal)
        {
            if (!_channels.ContainsKey(key))
                return;
            Channel channel = _channels[key];
            var lsData = channel.Data as LineSeries;
            if (lsData != null)
            {
                channel.LastPoint = new MyScopeDataPoint(xVal, yVal);
                lsData.Points.Add(channel.LastPoint);
                _refreshRequired = true;
                return;
            }
            MyHistogram histo = GetHistogram(key);
            if (histo == null)
                return;
            // Histogram values are truncated toward zero to int.
            histo.Add((int) yVal);
            _refreshRequired = true;
        }

        /// <summary>
        /// Only sets the plot area background, grey for invalid and white otherwise; it shows on
        /// the next repaint.
        /// </summary>
        public void PlotIndicator(bool invalid)
        {
            _scopeModel.PlotAreaBackground = invalid ? OxyColors.LightGray : OxyColors.White;
        }

        /// <summary>
        /// Appends evenly spaced samples continuing from the last point: last X 10, ta 0.5 and
        /// three values give X 10.5, 11 and 11.5. An empty series starts from a default point, so
        /// its first sample lands at X = ta.
        /// </summary>
        public void UpdateChannel(string key, IEnumerable<double> yVals, double ta)
        {
            if (!_channels.ContainsKey(key))
                return;
            LineSeries data = _channels[key].Data as LineSeries;
            if (data == null)
                return;
            DataPoint lastPoint = data.Points.Count > 0 ? data.Points[data.Points.Count - 1] : (DataPoint)new MyScopeDataPoint();
            int count = 0;
            double offs = 0;
            foreach (double yVal in yVals)
            {
                count++;
                offs = count * ta;
                data.Points.Add(new MyScopeDataPoint(lastPoint.X + offs, yVal));
            }
            _refreshRequired = true;
        }

        /// <summary>
        /// Counts each value into the channel's histogram; keys without a histogram are ignored.
        /// </summary>
        public void UpdateHisto(string key, IEnumerable<int> yVals)
        {
            MyHistogram histo = GetHistogram(key);
            if(histo == null)
                return;
            histo.Add(yVals);
            _refreshRequired = true;
        }
        public void UpdateHisto(string key, int val)
        {
            MyHistogram histo = GetHistogram(key);
            if (histo == null)
                return;
            histo.Add(val);
            _refreshRequired = true;
        }

        /// <summary>
        /// Besides the lookup, recolors the columns: OrangeRed while the histogram is over its bin
        /// limit, otherwise the original color kept in Tag. So any call that fetches a histogram
        /// also updates that warning.
        /// </summary>
        private MyHistogram GetHistogram(string key)
        {
            if (!_channels.ContainsKey(key))
                return null;
            ColumnSeries colData = _channels[key].Data as ColumnSeries;
            if (colData == null)
                return null;
            MyHistogram histo = colData.ItemsSource as MyHistogram;
            if (histo == null)
                return null;
            if (!histo.DataValid)
                colData.FillColor = OxyColors.OrangeRed;
            else
                colData.FillColor = (OxyColor) colData.Tag;
            return histo;
        }

        public void HistoStatistics(IEnumerable<string> keys)
        {
            foreach (string key in keys)
            {
                HistoStatistics(key);
            }
        }

        /// <summary>
        /// The statistics annotation is created once per histogram on the channel's axes and added
        /// to the model; later calls only change text and position. The text is placed at
        /// MaxBinIndex on the category axis and at half the highest count.
        /// </summary>
        public void HistoStatistics(string key)
        {
            MyHistogram histo = GetHistogram(key);
            if (histo == null)
                return;
            MyHistogram.HistogramStatistics hstat = histo.HistoStatistics();

            if (histo.TextAnnotationStatistics == null)
            {
                histo.TextAnnotationStatistics = new TextAnnotation { Background = OxyColor.FromAColor(90, OxyColors.White), Selectable = true, SelectionMode = OxyPlot.SelectionMode.All, XAxisKey = _channels[key].XAxis.Key, YAxisKey = _channels[key].YAxis.Key, FontSize = 20, FontWeight = 700, TextColor = OxyColors.Black };
                ThePlotModel.Annotations.Add(histo.TextAnnotationStatistics);
            }

            histo.TextAnnotationStatistics.Text = hstat.ToStringExtended();
            histo.TextAnnotationStatistics.TextPosition = new MyScopeDataPoint(hstat.MaxBinIndex, hstat.MaxValue * 0.5);
            _refreshRequired = true;
        }

        /// <summary>
        /// Uses half the span as margin, so the band collapses to the center and any off-center
        /// xVal pans the axis to center it: axis 0 to 10 with xVal 8 gives dMargin -3 and a new
        /// range of 3 to 13. Unknown keys return 0 for both outputs; otherwise the range read after
        /// Refresh is returned.
        /// </summary>
        public void SetXAxisCenter(string key, double xVal, out double t1, out double t2)
        {
            if(!_channels.ContainsKey(key))
            {
                t1 = t2 = 0;
                return;
            }
            Channel cha = _channels[key];

            double max = cha.XAxis.ActualMaximum, min = cha.XAxis.ActualMinimum, margin = (max - min)*0.5;
            max -= margin; min += margin;
            bool doPanMax = xVal > max; 
            bool doPanMin = xVal < min;
            if (doPanMax || doPanMin)
            {
                double dMargin;
                if (doPanMax)
                    dMargin = max - xVal;
                else 
                    dMargin = min - xVal;

                cha.XAxis.Pan(dMargin * cha.XAxis.Scale);
            }
            Refresh();
            t2 = cha.XAxis.ActualMaximum;
            t1 = cha.XAxis.ActualMinimum;
        }

        /// <summary>
        /// An unknown key throws from the dictionary indexer; non-line channels yield null. The
        /// points are copied, so later appends do not change the returned list.
        /// </summary>
        public IList<DataPoint> GetChannelData(string key)
        {
            LineSeries data = _channels[key].Data as LineSeries;
            return data == null ? null : data.Points.ToArray();
        }

        /// <summary>
        /// When set, rewrites the key used in a line channel's CSV header; histogram headers use
        /// the series title instead.
        /// </summary>
        public CSVExportKeyManipulationDelegate CSVExportKeyManipulation { get; set; }

        public void ExportChannelDataTo(string key, bool fileNotClipboard)
        {
            List<string> txt = ChannelDataToCSV(key);

            CSVTo(txt, fileNotClipboard);
        }

        /// <summary>
        /// Builds the full CSV: "time,&lt;key&gt;" followed by invariant-culture "x,y" rows for
        /// line series, or "&lt;title&gt;,Count" followed by one row per bin for histograms.
        /// Reading the bins runs gap filling, so zero bins are exported too, and the statistics
        /// text is appended when it exists. Other series types yield null, and unknown keys throw.
        /// </summary>
        public List<string> ChannelDataToCSV(string key)
        {
            Channel cha = _channels[key];
            MyHistogram histo = null;
            if (CSVExportKeyManipulation != null)
                key = CSVExportKeyManipulation(key);
            IEnumerable<string> csvDataStrings;
            List<string> csvHeader = new List<string>();
            LineSeries ls = cha.Data as LineSeries;
            if (ls != null)
            {
                csvDataStrings = ls.Points.Select(x => x.X.ToString(CultureInfo.InvariantCulture) + "," + x.Y.ToString(CultureInfo.InvariantCulture));
                csvHeader.Add("time," + key);
            }
            else
            {
                ColumnSeries cs = cha.Data as ColumnSeries;
                if (cs == null)
                    return null;

                histo = cs.ItemsSource as MyHistogram;
                if (histo == null)
                    return null;
                csvDataStrings = histo.Select(b => b.Label + "," + b.Value);
                csvHeader.Add(cs.Title + ",Count");
            }
            
            foreach (string header in csvDataStrings)
            {
                csvHeader.Add(header);
            }
            if (histo != null && histo.TextAnnotationStatistics != null)
                csvHeader.Add(histo.TextAnnotationStatistics.Text);
            return csvHeader;
        }
        /// <summary>
        /// The file dialog is created on first use and reused; cancelling writes nothing, and
        /// WriteAllLines replaces an existing file. The clipboard variant joins lines with
        /// Environment.NewLine and, being WinForms clipboard access, needs an STA thread.
        /// </summary>
        public void CSVTo(IEnumerable<string> txt, bool fileNotClipboard)
        {
            if (fileNotClipboard)
            {
                if (_saveFile == null)
                {
                    _saveFile = new SaveFileDialog
                    {
                        RestoreDirectory = true,
                        FilterIndex = 1,
                        InitialDirectory = Application.ExecutablePath,
                        Filter = "Comma seperated vector file (*.csv)|*.csv",
                        Tag = true
                    };
                }
                if (_saveFile.ShowDialog() != DialogResult.OK)
                    return;
                File.WriteAllLines(_saveFile.FileName, txt);
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                foreach (string s in txt)
                {
                    sb.AppendLine(s);
                }
                Clipboard.SetText(sb.ToString());
            }
        }

        /// <summary>
        /// Chooses the axis SetOrAddAxis builds: Linear for line channels, BarCategory and BarValue
        /// for histogram axes with the position limits from HistoVertical.
        /// </summary>
        public enum AxisType
        {
            Linear = 0,
            BarCategory = 1,
            BarValue = 2,
        }

        public delegate string CSVExportKeyManipulationDelegate(string key);

        public enum LableFormat
        {
            MinDashMax = 0,
            MinOnly = 1,
            MaxOnly = 2,
        }

        /// <summary>
        /// Circular is also the fallback for unknown values in SetOrAddChannel.
        /// </summary>
        public enum LineSeriesType
        {
            Circular = 0,
            StairStep = 1,
            Histogram = 2,
        }

        /// <summary>
        /// Both is High | Low; SetOrAddThreshold tests each side with HasFlag.
        /// </summary>
        [Flags]
        public enum ThreshSel
        {
            High = 1,
            Low = 2,
            Both = 3,
        }

        public delegate void ThresholdUpdateEventHandler(object sender, ThresholdUpdateEventArgs e);

        /// <summary>
        /// Chooses which context-menu list an entry goes to and what toggling it changes.
        /// </summary>
        public enum TrThCha
        {
            Tracker = 0,
            Threshold = 1,
            Channel = 2,
        }

        /// <summary>
        /// XyAxis is XAxisOnly | YAxisOnly. The zoom methods compare XAxisOnly and YAxisOnly by
        /// equality but test Limits with HasFlag, so any value containing Limits fits to line
        /// annotations and skips Bottom axes.
        /// </summary>
        [Flags]
        public enum ZoomType
        {
            XAxisOnly = 1,
            YAxisOnly = 2,
            XyAxis = 3,
            Limits = 4,
        }
    }
}
