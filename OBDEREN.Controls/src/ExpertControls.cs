/*
 * A tool window that turns text command definitions into buttons grouped on tabs; clicking a
 * button fills its template with the values typed into its input boxes and passes the result to
 * ExecCmd. Definitions come from the template box, a StringReader or files picked in the shared
 * open-file dialog, and all of them go through the line parser, which calls the single-command
 * AddCommand for each complete block. The offsets map keeps, per tab, where the next command goes.
 * On first display the tab control is handed to DockExpertControls, and a user close only hides
 * the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;

namespace OBDEREN.Controls
{
    public partial class ExpertControls : Form
    {
        private OpenFileDialog _openFileDialog;

        /// <summary>
        /// The window title is kept in Tag so DockAdvancedCommands can copy it onto the tab control
        /// it hands over.
        /// </summary>
        public ExpertControls(OpenFileDialog openFileDialog)
        {
            _openFileDialog = openFileDialog;
            InitializeComponent();
            offsets.Clear();
            ToolTip tt = new ToolTip();
            tt.SetToolTip(tbTmpl, "Command template, use {0} for 1st parameter, {1} for 2nd...");
            this.Tag = this.Text; // to store the name and then remove the entry after attaching it
        }

    /// <summary>
    /// An event which is fired once a button is clicked.
    /// Passes the command template fit with the input parameter values as text
    /// </summary>
        public Action<string> ExecCmd
        {
            // Must be assigned before any command button is clicked, since the click handler calls
            // it directly.
            get; set;
        }

        /// <summary>
        /// Gap in pixels above a tab's first command and below each command row.
        /// </summary>
        int vSpacing = 8;

        /// <summary>
        /// Per tab, the top-left point for the next command's description label; a tab with no
        /// entry starts at (0, vSpacing).
        /// </summary>
        Dictionary<TabPage, Point> offsets = new Dictionary<TabPage, Point>();

        /// <summary>
        /// Clear all commands in all tabs
        /// </summary>
        public void clearAll()
        {
            // Tabs are collected first and removed in a second pass, so the collection being
            // enumerated is not changed mid-loop. Clearing offsets lets recreated tabs lay out
            // from the top.
            offsets.Clear();
            List<TabPage> tabsToRemove = new List<TabPage>();
            foreach (TabPage curTab in tabControl1.TabPages)
            {
                tabsToRemove.Add(curTab);
                curTab.Controls.Clear();
            }
            foreach (TabPage curTab in tabsToRemove)
            {
                tabControl1.TabPages.Remove(curTab);
                curTab.Dispose();
            }
        }
        /// <summary>
        /// Add a single command with parameters
        /// </summary>
        /// <param name="name">Button title</param>
        /// <param name="descr">Task description</param>
        /// <param name="tmpl">Command template, use {0} for 1st parameter, {1} for 2nd...</param>
        /// <param name="inputNames">Parametert names (for Text bopx labels)</param>
        /// <param name="inputDefaults">Text box input defaults</param>
        /// <param name="tabName">The tab's title to add the command to.  All settings are kept for the first command added to a new tab</param>
        public void AddCommand(string name, string descr, string tmpl, string[] inputNames, string[] inputDefaults, string tabName)
        {
            TabPage tab;
            // A blank name goes to the first tab if there is one; otherwise the tab whose Name
            // matches is reused; otherwise a new tab is made, named Main when the name is blank.
            if(String.IsNullOrWhiteSpace(tabName) && tabControl1.TabPages.Count>0)
            {
                tab = tabControl1.TabPages[0];
            }
            else if (tabControl1.TabPages.ContainsKey(tabName))
            {
                tab = tabControl1.TabPages[tabName];
            }
            else
            {
                if (String.IsNullOrWhiteSpace(tabName))
                {
                    tabName = "Main";
                }
                // Create tab page
                tab = new TabPage(tabName)
                {
                    Location = new Point(4, 22),
                    Name = tabName,
                    Padding = new Padding(3),
                    TabIndex = 0,
                    Text = tabName,
                    UseVisualStyleBackColor = true,
                    AutoScroll = true
                };
                tabControl1.TabPages.Add(tab);
            }
            // A zero height in MaximumSize leaves the height unlimited, so long descriptions wrap
            // at 635 pixels and grow downward.
            Label lb = new Label()
            {
                Text = descr, AutoSize = true, MaximumSize = new Size(635,0)
            };
            Button b = new Button()
            {
                Text = name,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
            };
            tab.Controls.Add(lb);
            tab.Controls.Add(b);
            Point p;
            if( !offsets.TryGetValue(tab,out p))
            {
                p = new Point(0, vSpacing);
            }
            // Trace from (0, 8): the label sits at (0, 8); if it is 13 high, the button goes at
            // (0, 21). If the button is 75 by 23, inputs start at x 75 on that row, and the next
            // command starts at (0, 21 + 23 + 8 = 52).
            lb.Location = p;
            p.Y += lb.Height;
            b.Location = p;
            p.X += b.Width;
            // Also, add input boxes
            List<Control> inputCtrls = new List<Control>();
            for (int i = 0; i < inputNames.Length; i++)
            {
                string rn = inputNames[i];
                Label curLb = new Label
                {
                    Text = rn,
                    AutoSize = true
                };
                TextBox curTb = new TextBox
                {
                    AutoSize = true,
                    Width = 50
                };
                // Defaults pair with inputs by position, so missing ones leave a box empty and
                // extra ones are ignored. A default measuring 80 pixels widens its box to 80.
                if (i < inputDefaults.Length)
                {
                    curTb.Text = inputDefaults[i];
                    Size tbsz = TextRenderer.MeasureText(curTb.Text, curTb.Font);
                    if (tbsz.Width > 50)
                    {
                        curTb.Width = tbsz.Width;
                    }
                }
                tab.Controls.Add(curLb);
                tab.Controls.Add(curTb);
                inputCtrls.Add(curTb);
                curLb.Location = p;
                p.X += curLb.Width;
                curTb.Location = p;
                p.X += curTb.Width;
            }
            p.Y += b.Height + vSpacing;
            p.X = 0;
            offsets[tab] = p;

            // Values are read at click time. With inputs, String.Format fills {0}, {1}... in order
            // and throws if the template names an index past the last input; with no inputs, the
            // template passes unchanged.
            b.Click += (s, e) =>
            {
                string[] prms = inputCtrls.Select(c => c.Text).ToArray();
                if (prms.Length > 0)
                {
                    string cmd = String.Format(tmpl, prms);
                    ExecCmd(cmd);
                }
                else
                {
                    ExecCmd(tmpl);
                }
            };

        }

        public void AddScript(string script)
        {
        }

        private void ExpertControls_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason != System.Windows.Forms.CloseReason.UserClosing)
            {
                // If the form is closing due to the application closing, 
                // dont cancel the close, and just let normal close behavior take place
                return;
            }
            e.Cancel = true;        // Cancel actual closing
            this.Hide();            // Just hide it instead
        }

        /// <summary>
        /// The template box uses the same tagged format as a command file.
        /// </summary>
        private void btnAdd_Click(object sender, EventArgs e)
        {
            string[] input = tbTmpl.Lines;
            AddCommand(input);
        }

        public void AddCommand(StringReader sr)
        {
            List<string> lines = new List<string>();
            while (true)
            {
                string curLn = sr.ReadLine();
                if (curLn == null) break;
                lines.Add(curLn);
            }
            AddCommand(lines);
        }

        /// <summary>
        /// A line containing &lt;COMMAND&gt; opens a block whose next four lines are the name,
        /// description, comma-separated input names and comma-separated defaults, each trimmed of
        /// dashes, spaces and tabs; every later line up to &lt;/COMMAND&gt; joins the template with
        /// a newline. Outside a block, lines after &lt;TAB&gt; set the tab name, the last one
        /// winning, and it holds for later blocks in this call. Tags match anywhere in a line.
        /// </summary>
        public void AddCommand(IEnumerable<string> lines)
        {
            tabControl1.SuspendLayout();
            const string COMMAND = "<COMMAND>";
            const string ENDCOMMAND = "</COMMAND>";
            const string TAB = "<TAB>";
            const string ENDTAB = "</TAB>";
            string name = null,
                   descr = null,
                   defaults = null,
                   inputs = null;
            string cmd = "";
            bool cmdFound = false;
            bool tabFound = false;
            string tabName = null;

            foreach(string ln in lines)
            {
                if (ln.Contains(TAB))
                {
                    tabFound = true;
                    continue;
                }
                if (ln.Contains(ENDTAB))
                {
                    tabFound = false;
                    continue;
                }
                if (ln.Contains(COMMAND))
                {
                    name = null;
                    descr = null;
                    defaults = null;
                    inputs = null;
                    cmd = "";
                    cmdFound = true;
                    continue;
                }
                if (ln.Contains(ENDCOMMAND))
                {
                    // An incomplete block is dropped silently. Example: name Read, description
                    // Reads a value, inputs addr, defaults 10 and template line read {0} give a
                    // button that sends read 10 followed by a newline.
                    if (name != null && descr != null && defaults != null && inputs != null && !String.IsNullOrEmpty(cmd))
                    {
                        string[] inputParams;
                        if (String.IsNullOrEmpty(inputs))
                        {
                            inputParams = new string[0];
                        }
                        else
                        {
                            inputParams = inputs.Split(',');
                        }
                        string[] inputDefaults;
                        // The template itself is cmd.
                        if (String.IsNullOrEmpty(defaults))
                        {
                            inputDefaults = new string[0];
                        }
                        else
                        {
                            inputDefaults = defaults.Split(',');
                        }
                        AddCommand(name, descr, cmd, inputParams, inputDefaults, tabName);
                    }
                    name = null;
                    descr = null;
                    defaults = null;
                    inputs = null;
                    cmd = "";
                    cmdFound = false;
                    continue;
                }
                if (cmdFound)
                {
                    if (name == null)
                        name = ln.Trim('-', ' ', '\t');
                    else if (descr == null)
                        descr = ln.Trim('-', ' ', '\t');
                    else if (inputs == null)
                        inputs = ln.Trim('-', ' ', '\t');
                    else if (defaults == null)
                        defaults = ln.Trim('-', ' ', '\t');
                    else
                        cmd += ln + Environment.NewLine;
                }
                else if (tabFound)
                {
                    tabName = ln.Trim();
                }
            }
            // After each batch every tab is reinserted in order of its title, so tabs appear
            // alphabetically.
            SortedDictionary<string, TabPage> tabs = new SortedDictionary<string, TabPage>();
            foreach (TabPage curTab in tabControl1.TabPages)
            {
                tabs.Add(curTab.Text, curTab);
            }
            tabControl1.TabPages.Clear();
            tabControl1.TabPages.AddRange(tabs.Values.ToArray());
            tabControl1.ResumeLayout();
        }

        /// <summary>
        /// Paths from the last confirmed file selection, which Reload last reads again.
        /// </summary>
        private string[] _lastFileList = new string[0];

        /// <summary>
        /// Each file is parsed in its own call, so a tab name set in one file does not carry into
        /// the next. A read failure throws out of the loop, and the earlier files stay loaded.
        /// </summary>
        private void addLastFileList()
        {
            foreach (string curFileName in _lastFileList)
            {
                string[] lines;
                lines = File.ReadAllLines(curFileName);
                AddCommand(lines);
            }
        }

        private void btnFile_Click(object sender, EventArgs e)
        {
            // The dialog belongs to the caller, so its Multiselect setting is restored afterwards;
            // a cancelled dialog leaves the last file list as it was.
            bool ms = _openFileDialog.Multiselect;
            _openFileDialog.Multiselect = true;
            if (_openFileDialog.ShowDialog() == DialogResult.OK)
            {
                _lastFileList = _openFileDialog.FileNames.ToArray();
                addLastFileList();
            }
            _openFileDialog.Multiselect = ms;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            clearAll();
        }

        public Action<Control> DockExpertControls
        {
            get; set;
        }

        private void buttonDock_Click(object sender, EventArgs e)
        {
            DockAdvancedCommands();
        }

        private void tabControl1_ControlAdded(object sender, ControlEventArgs e)
        {
            Control c = e.Control;
            Point p = c.Location;
            Size cs = c.Size;
            Size ts = tabControl1.Size;
            Size ns = ts;
            ns.Height = p.Y + cs.Height + 50;
            ns.Width = p.X + cs.Width;
            if (ns.Height > ts.Height || ns.Width>ts.Width)
            {
                tabControl1.Size = ns;
                tabControl1.MinimumSize = ns;
                tabControl1.MaximumSize = ns;
            }
        }

        public void DockAdvancedCommands()
        {
            // The first guard makes this run only once, since later calls return after the tab
            // control has left this form. Tag is set before the handover so the receiver can read
            // the title, and the fill dock and size cap are applied afterwards.
            if (!Controls.Contains(tabControl1)) return;    // Already undocked
            if (DockExpertControls==null) return;           // No parent event
            // Take the object away
            tabControl1.Tag = this.Tag;
            this.Controls.Remove(tabControl1);
            DockExpertControls(tabControl1);
            tabControl1.Anchor = AnchorStyles.None;
            tabControl1.Dock = DockStyle.Fill;
            tabControl1.AutoSize = true;
            tabControl1.MaximumSize = new Size(2048, 2048);
        }
        /// <summary>
        /// Shown is raised only on first display; after that, the Dock button makes the same call.
        /// </summary>
        private void ExpertControls_Shown(object sender, EventArgs e)
        {
            DockAdvancedCommands();
        }

        /// <summary>
        /// Clears every tab, then rereads the same files so that any edits to them are picked up.
        /// </summary>
        private void rldLast_Click(object sender, EventArgs e)
        {
            clearAll();
            addLastFileList();
        }
    }
}
