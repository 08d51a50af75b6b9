/*
 * Hosts a read-only grid, a grouping control and Open and Settings buttons in the second panel of
 * a split container; Scope places its plot in the first panel. Init must run before either button
 * is used: it registers IsoSpiTools with the shared background worker and loads the config text
 * from a file in the app folder, or from a built-in default. Open and the settings form's check
 * both go through Execute, which queues the config on the worker together with a callback that
 * receives a bool result. When that result is true and the text differs from the last saved text,
 * the callback saves it. It then either reports the check result or has ParentScope load and show
 * the chosen file. Grouping on a column hides that column and expands groups that hold fewer than
 * two rows.
 */
using OBDEREN.Common.Misc;
using OBDEREN.Controls.Plots.isoSpiDecoderStuff;
using OBDEREN.Observables.Background;
using Subro.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OBDEREN.Common.Utils;

namespace OBDEREN.Controls.Plots
{
    public class PlotTable : UserControl
    {
        public DataGridViewGrouper Grouper => _grouper;
        private readonly Subro.Controls.DataGridViewGrouperControl _grouperControl = new Subro.Controls.DataGridViewGrouperControl();
        private readonly DataGridViewGrouper _grouper;

        /// <summary>
        /// The constructor puts the designer-built columns here and nulls their fields, so they are
        /// still held after Scope clears Table.Columns to bind its report.
        /// </summary>
        public readonly List<DataGridViewTextBoxColumn> TableColumns = new List<DataGridViewTextBoxColumn>();

        /// <summary>
        /// Maps a bound row object to its time; Scope sets it just before binding, so it is null
        /// until a file has been shown.
        /// </summary>
        public Func<object, double> GetTimeDlgt;
        
        public Scope ParentScope { get; set; }

        /// <summary>
        /// Group sets this and the grouping handler clears it, so Group can tell whether SetGroupOn
        /// already raised GroupingChanged and run the handler itself only if it did not.
        /// </summary>
        private bool _groupingChanged;
        private DataGridViewColumn _headerName;
        private int _headerId;

        public readonly DradeNex.SettingsForm _settingsForm = new DradeNex.SettingsForm();
        private Button _openButton;
        private Button _settingsButton;
        public readonly ProgressForm _progressDialogConnect = new ProgressForm { Text = @"DradeNex" };
        private QueuedBackgroundWorker _backgroundWorker;
        public readonly OpenFileDialog _openFileDialog = new OpenFileDialog
        {
            CheckPathExists = true,
            RestoreDirectory = true,
            FilterIndex = 1,
            InitialDirectory = Application.ExecutablePath,
            Filter = @"Scope binary files (*.bin)|*.bin|All files (*.*)|*.*"
        };
        /// <summary>
        /// Last config text written to or read from disk; UpdateConfigFile compares against it to
        /// skip writing unchanged text.
        /// </summary>
        public string _configText;
        public string _appFolder = "";
        public string _configTextFilePath = "";
        public const string _configTextFilename = "DradeNexConfig.cs";

        public void Init(QueuedBackgroundWorker bw)
        {
            _backgroundWorker = bw;

            // Registers IsoSpiTools only if the worker does not already have it, so a second Init
            // on the same worker does not add it twice.
            if (!_backgroundWorker.ContainsExecutionObject("IsoSpiTools"))
                _backgroundWorker.AddExecutionObject("IsoSpiTools", typeof(IsoSpiTools));

            // The settings form passes its text to Check, which runs a config-only pass with no
            // file.
            _settingsForm.ParseConfig = Check;

            _appFolder = _backgroundWorker.GetBestAppFolder();
            _configTextFilePath = Path.Combine(_appFolder, _configTextFilename);

            // A saved config in the app folder takes precedence over the built-in default text.
            if (File.Exists(_configTextFilePath))
                _configText = File.ReadAllText(_configTextFilePath);
            else
                _configText = isoSpiDecoderConfig.DradeNexConfig;

            _settingsForm.SettingsTextBox.Text = _configText;
            _progressDialogConnect.HeadlineLable.Text = @"Reading file";
        }

        public void settingsButton_Click(object sender, EventArgs e)
        {
            // Only one settings window exists: a hidden one is shown with this control as owner,
            // and a visible one is just focused.
            if (!_settingsForm.Visible)
            {
                _settingsForm.Show(this);
                return;
            }
            _settingsForm.Focus();
        }
        
        public void openButton_Click(object sender, EventArgs e)
        {
            if (_openFileDialog.ShowDialog() != DialogResult.OK)
                return;
            // Uses the text currently in the settings box, so edits that are not yet saved take
            // effect and get saved if the run succeeds.
            Execute(_settingsForm.SettingsTextBox.Text, _openFileDialog.FileName);
        }

        private void Check(string config)
        {
            Execute(config, null);
        }

        private void Execute(string config, string file)
        {
            // Default callback for a config-only check; it is replaced below when a file name is
            // given.
            Func<bool, bool> action = (res) =>
            {
                UpdateConfigFile(res, config);
                return ConfigOnlyAction(res);
            };

            if (!string.IsNullOrWhiteSpace(file))
            {
                action = (b) =>
                {
                    UpdateConfigFile(b, config);
                    return LoadFileAction(b, file);
                };
            }

            // The callbacks check InvokeRequired before touching UI because they may run off the
            // UI thread.
            _backgroundWorker.EnqueueRunFromFile(config, true, null, action, false);

            // The modal progress dialog is shown only for file loads and blocks here until
            // LoadFileAction closes it with CloseOK.
            if (!string.IsNullOrWhiteSpace(file)) 
                _progressDialogConnect.ShowDialog(this);
        }

        private void UpdateConfigFile(bool res, string config)
        {
            // A failed run or unchanged text writes nothing, so a config that fails the check is
            // never saved.
            if (!res || config == _configText) 
                return;
            File.WriteAllText(_configTextFilePath, config);
            _configText = config;
        }

        private bool ConfigOnlyAction(bool res)
        {
            Action action = () =>
            {
                MessageBox.Show($"Check {(res ? "passed" : "failed")}, IsoSpiTools.AllowPosReturnPulse = {IsoSpiTools.AllowPosReturnPulse}");
            };
            if (InvokeRequired)
                Invoke(action);
            else
                action();

            // Returns true even when the message reports that the check failed.
            return true;
        }

        private bool LoadFileAction(bool res, string file)
        {
            bool b = false;
            // When the config run fails, a "Check failed" message is shown and false is returned
            // without reading the file.
            if (!res)
            {
                ConfigOnlyAction(false);
            }
            else
            {
                // ParentScope must already be set; Scope.TableInit sets it when it creates this
                // control.
                b = ParentScope.LoadPlotTable(file);
                if (b)
                {
                    if (InvokeRequired)
                        Invoke(new Action(ParentScope.ShowPlotTable));
                    else
                        ParentScope.ShowPlotTable();
                }
            }

            // Closes the progress dialog on both paths, so the ShowDialog call in Execute always
            // returns.
            if (InvokeRequired)
                Invoke(new Action(_progressDialogConnect.CloseOK));
            else
                _progressDialogConnect.CloseOK();
            return b;
        }

        public PlotTable()
        {
            InitializeComponent();

            TableColumns.Add(Time);
            TableColumns.Add(IsoPulse);
            // move disposable objects from designer....
            Time = null;
            IsoPulse = null;

            Dock = DockStyle.Fill;

            // Groups start collapsed, without names or counts, in the order rows arrive.
            _grouper = new DataGridViewGrouper(Table)
            {
                Options =
                {
                    GroupSortOrder = SortOrder.None,
                    ShowGroupName = false,
                    StartCollapsed = true,
                    ShowCount = false,
                    AlwaysGroupOnText = false
                }
            };
            _grouper.GroupingChanged += _grouper_GroupingChanged;
            _grouperControl.Grouper = _grouper;
            PlotTableSplit.Panel2.Controls.Add(_grouperControl);
            _grouperControl.Location = new System.Drawing.Point(0, 0);

            // The buttons sit in a row to the right of the grouper control, each 5 pixels after
            // the previous control's right edge.
            _openButton = new Button { Text = @"Open..." };
            var pt = _grouperControl.Location;
            pt.X += _grouperControl.Width + 5;
            _openButton.Location = pt;
            PlotTableSplit.Panel2.Controls.Add(_openButton);

            _settingsButton = new Button {Text = @"Settings..."};
            pt = _openButton.Location;
            pt.X += _openButton.Width + 5;
            _settingsButton.Location = pt;
            PlotTableSplit.Panel2.Controls.Add(_settingsButton);
            _settingsButton.Click += settingsButton_Click;
            _openButton.Click += openButton_Click;
        }

        /// <summary>
        /// Expands groups with fewer than two rows, then hides only the grouped column. With no
        /// grouping, s is "", so every column with a non-empty name is shown.
        /// </summary>
        private void _grouper_GroupingChanged(object sender, EventArgs e)
        {
            if (_grouper.Groups != null)
                foreach (var gr in _grouper.Groups)
                {
                    if (gr.Count < 2)
                        gr.Collapsed = false;
                }

            string s = ((object)_grouper.GroupOn ?? "").ToString();

            foreach (DataGridViewColumn dgvc in Table.Columns)
            {
                dgvc.Visible = s != dgvc.Name;
            }
            _groupingChanged = false;
        }

        /// <summary>
        /// col is a column index into Table.Columns; the handler runs once whether or not
        /// SetGroupOn raises GroupingChanged.
        /// </summary>
        public void Group(int col)
        {
            _groupingChanged = true;

            _headerName = Table.Columns[col];
            _headerId = col;
            _grouper.SetGroupOn(_headerName);

            object colName = _grouper.GroupOn;

            if (_groupingChanged)
                _grouper_GroupingChanged(null, null);
        }

        public void UnGroup()
        {
            _grouper.RemoveGrouping();
        }

        public ToolStripMenuItem GetGroupToolStripMenuItem()
        {
            return null;
        }

        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.DataGridViewTextBoxColumn Time;
        private System.Windows.Forms.DataGridViewTextBoxColumn IsoPulse;
        public System.Windows.Forms.DataGridView Table;
        public System.Windows.Forms.SplitContainer PlotTableSplit;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Table is anchored on all sides inside the second split panel, with the Time column
        /// frozen so it stays visible when scrolling sideways.
        /// </summary>
        private void InitializeComponent()
        {
            this.Table = new System.Windows.Forms.DataGridView();
            this.Time = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.IsoPulse = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.PlotTableSplit = new System.Windows.Forms.SplitContainer();
            ((System.ComponentModel.ISupportInitialize)(this.Table)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.PlotTableSplit)).BeginInit();
            this.PlotTableSplit.Panel2.SuspendLayout();
            this.PlotTableSplit.SuspendLayout();
            this.SuspendLayout();
            // 
            // Table
            // 
            this.Table.AllowUserToAddRows = false;
            this.Table.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom
                | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.Table.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.AllCells;
            this.Table.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCells;
            this.Table.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.Table.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Time,
            this.IsoPulse});
            this.Table.Location = new System.Drawing.Point(3, 35);
            this.Table.Name = "Table";
            this.Table.ReadOnly = true;
            this.Table.Size = new System.Drawing.Size(361, 744);
            this.Table.TabIndex = 0;
            // 
            // Time
            // 
            this.Time.Frozen = true;
            this.Time.HeaderText = "Time";
            this.Time.Name = "Time";
            this.Time.ReadOnly = true;
            this.Time.Width = 55;
            // 
            // IsoPulse
            // 
            this.IsoPulse.HeaderText = "IsoPulse";
            this.IsoPulse.Name = "IsoPulse";
            this.IsoPulse.ReadOnly = true;
            this.IsoPulse.Width = 72;
            // 
            // PlotTableSplit
            // 
            this.PlotTableSplit.Dock = System.Windows.Forms.DockStyle.Fill;
            this.PlotTableSplit.Location = new System.Drawing.Point(0, 0);
            this.PlotTableSplit.Name = "PlotTableSplit";
            this.PlotTableSplit.Panel2.Controls.Add(this.Table);
            this.PlotTableSplit.Size = new System.Drawing.Size(1016, 782);
            this.PlotTableSplit.SplitterDistance = 645;
            this.PlotTableSplit.TabIndex = 1;
            // 
            // PlotTable
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.PlotTableSplit);
            this.Name = "PlotTable";
            this.Size = new System.Drawing.Size(1016, 782);
            ((System.ComponentModel.ISupportInitialize)(this.Table)).EndInit();
            this.PlotTableSplit.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.PlotTableSplit)).EndInit();
            this.PlotTableSplit.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
