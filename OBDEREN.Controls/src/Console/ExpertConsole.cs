using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reactive;
using System.Windows.Forms;
using OBDEREN.Observables.Messaging;
using OBDEREN.Testbench;

namespace OBDEREN.Controls.Console
{
    /// <summary>
    /// The expert console: the message stream in a ConsoleControl, filtered by message kind
    /// (FilterBox), a command line whose text runs through the testbench's background worker like
    /// a command file, and the ExpertControls command buttons.
    /// </summary>
    public class ExpertConsole
    {
        private readonly TbBase _testbench;
        private readonly ConsoleControl _console;
        private readonly TextBox _commandLine;
        private readonly ExpertControls _expertControls;

        /// <summary>
        /// Shown state per message kind (see FilterKey); guarded by locking it, because messages
        /// arrive on any thread.
        /// </summary>
        private readonly Dictionary<string, bool> _filter = new Dictionary<string, bool>();
        private Dictionary<string, bool> _defaultFilter;
        private volatile bool _noFilter;
        private volatile bool _verbose;

        public ExpertConsole(TbBase testbench, Action<IDisposable, bool> addRemove)
        {
            _testbench = testbench;
            _console = new ConsoleControl { Dock = DockStyle.Fill };
            _commandLine = new TextBox { Dock = DockStyle.Fill };
            _commandLine.KeyDown += CommandLine_KeyDown;
            var clearButton = new Button { Dock = DockStyle.Right, Text = "Clear", AutoSize = true };
            clearButton.Click += (s, e) => _console.ClearOutput();
            var filterButton = new Button { Dock = DockStyle.Right, Text = "Filter...", AutoSize = true };
            filterButton.Click += (s, e) => ShowFilter();
            var commandsButton = new Button { Dock = DockStyle.Right, Text = "Commands...", AutoSize = true };
            commandsButton.Click += (s, e) => _expertControls.Show();
            var commandPanel = new Panel { Dock = DockStyle.Bottom, Height = _commandLine.Height + 4 };
            commandPanel.Controls.Add(_commandLine);
            commandPanel.Controls.Add(commandsButton);
            commandPanel.Controls.Add(filterButton);
            commandPanel.Controls.Add(clearButton);
            var layout = new Panel { Name = "ExpertConsole", Size = new Size(640, 320) };
            layout.Controls.Add(_console);
            layout.Controls.Add(commandPanel);
            ConsoleLayoutControl = layout;

            _expertControls = new ExpertControls(new OpenFileDialog()) { ExecCmd = RunCommand };

            _defaultFilter = new Dictionary<string, bool>();
            foreach (MsgType t in Enum.GetValues(typeof(MsgType)))
            {
                _defaultFilter[t.ToString()] = t <= MsgType.Wrapped && t != MsgType.Verbose;
            }
            // Console output of scripts and commands is published under the name "S".
            _defaultFilter["S"] = true;
            EnableExpert(false);

            ExpertConsoleWriter = Observer.Create<ObsVal<object, object>>(Write,
                ex => Write(new ObsVal<object, object>(this, MsgType.Error, ex.Message)));

            // The handle ties the console to the creating (UI) thread, so writes from other
            // threads are marshalled even before the console is shown.
            layout.CreateControl();
            layout.Disposed += (s, e) =>
            {
                if (SubscrAll != null)
                {
                    addRemove(SubscrAll, false);
                    SubscrAll.Dispose();
                    SubscrAll = null;
                }
                _expertControls.Dispose();
            };
        }

        public Control ConsoleLayoutControl { get; private set; }

        /// <summary>
        /// The host's subscription of ExpertConsoleWriter to the message stream.
        /// </summary>
        public IDisposable SubscrAll { get; set; }

        public IObserver<ObsVal<object, object>> ExpertConsoleWriter { get; private set; }

        public Action<Control> DockExpertControls
        {
            get { return _expertControls.DockExpertControls; }
            set { _expertControls.DockExpertControls = value; }
        }

        public void AddCommands(StringReader commands)
        {
            _expertControls.AddCommand(commands);
        }

        public void DockAdvancedCommands()
        {
            _expertControls.DockAdvancedCommands();
        }

        /// <summary>
        /// Restores the default filter, or shows every message kind with noFilter, and enables the
        /// command line.
        /// </summary>
        public void EnableExpert(bool noFilter)
        {
            lock (_filter)
            {
                _noFilter = noFilter;
                _filter.Clear();
                foreach (var kv in _defaultFilter)
                {
                    _filter.Add(kv.Key, noFilter || kv.Value);
                }
            }
            _commandLine.Enabled = true;
        }

        public void DisableExpert()
        {
            _commandLine.Enabled = false;
            _expertControls.Hide();
        }

        /// <summary>
        /// A MsgType or a string name is its own kind; any other name (register, atom, value
        /// enums) is grouped by its type.
        /// </summary>
        private static string FilterKey(object name)
        {
            if (name == null) return "";
            return name is MsgType || name is string ? name.ToString() : name.GetType().Name;
        }

        private static Color ColorOf(object name)
        {
            if (!(name is MsgType)) return Color.LightGray;
            switch ((MsgType)name)
            {
                case MsgType.Error:
                case MsgType.Failure:
                    return Color.Red;
                case MsgType.Warning:
                    return Color.Yellow;
                case MsgType.Info:
                    return Color.White;
                case MsgType.Cmd:
                    return Color.Cyan;
                case MsgType.Ret:
                    return Color.LightGreen;
                default:
                    return Color.Gray;
            }
        }

        private void Write(ObsVal<object, object> msg)
        {
            string key = FilterKey(msg.OName);
            bool shown;
            lock (_filter)
            {
                // Kinds met for the first time are shown only while nothing is filtered.
                if (!_filter.TryGetValue(key, out shown))
                {
                    shown = _noFilter;
                    _filter.Add(key, shown);
                }
            }
            if (!shown || _console.IsDisposed) return;
            var format = _verbose
                ? BaseObsVal.StringFormat.TimeStamp | BaseObsVal.StringFormat.Name | BaseObsVal.StringFormat.SenderType
                : BaseObsVal.StringFormat.Name;
            _console.WriteLine(msg.ToString(format), ColorOf(msg.OName));
        }

        /// <summary>
        /// Verbose adds time stamp and sender to each line; "Set as default" makes the choice the
        /// filter EnableExpert restores.
        /// </summary>
        private void ShowFilter()
        {
            var clb = new CheckedListBox();
            lock (_filter)
            {
                foreach (var kv in _filter)
                {
                    clb.Items.Add(kv.Key, kv.Value);
                }
            }
            using (var filterBox = new FilterBox(clb) { Verbose = _verbose })
            {
                if (filterBox.ShowDialog(ConsoleLayoutControl) != DialogResult.OK) return;
                lock (_filter)
                {
                    for (int i = 0; i < clb.Items.Count; i++)
                    {
                        _filter[(string)clb.Items[i]] = clb.GetItemChecked(i);
                    }
                    if (filterBox.SetDefault) _defaultFilter = new Dictionary<string, bool>(_filter);
                }
                _verbose = filterBox.Verbose;
            }
        }

        private void CommandLine_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            RunCommand(_commandLine.Text);
            _commandLine.Clear();
        }

        /// <summary>
        /// The text runs as a command string through the worker's queue. While a running command
        /// waits for user input, the text (even an empty one) is that input instead.
        /// </summary>
        private void RunCommand(string command)
        {
            var worker = _testbench.BackgrWorker;
            if (string.IsNullOrWhiteSpace(command) && !worker.WaitingForUserInput) return;
            worker.EnqueueRunFromFile(command, true);
        }
    }
}
