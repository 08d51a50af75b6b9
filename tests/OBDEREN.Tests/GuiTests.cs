/*
 * Tests the program's startup helpers, then runs the main window end to end against a DemoBoard
 * serial port. Each window test builds the board with a register script inside a using block, and
 * Start creates the bench and form and connects them. The test then drives controls by raising
 * their protected event methods and reading private fields through reflection. WaitFor pumps the
 * message loop until the expected change shows up, and results are checked against the device's
 * own register and physical values. Close always runs in a finally block, so it comes before the
 * board is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using OBDEREN.Common.Utils;
using OBDEREN.Controls.Grids;
using OBDEREN.Controls.Multimeter;
using OBDEREN.Controls.Plots;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Testbench;
using OBDEREN2947_8_9_GUI;
using WeifenLuo.WinFormsUI.Docking;
using Xunit;

namespace OBDEREN.Tests
{
    /// <summary>
    /// The main window: start arguments and program name, and the window itself started on a
    /// bench against the demo board stand-in (needs a display and LD_PRELOAD=stubs/board/ptyshim.so).
    /// </summary>
    [Collection("Views")]
    public class GuiTests
    {
        /// <summary>
        /// Reaches private instance fields of FormMain and protected raisers such as
        /// Control.OnClick, which the tests call directly instead of simulating mouse or keyboard
        /// input.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// NameParts works on a path or a bare file name, and directory and extension do not show
        /// up in the result.
        /// </summary>
        [Fact]
        public void ProgramNameSelectsDerivativeAndVariant()
        {
            // A hyphen splits the derivative from the variant; with no hyphen the result has a
            // single element.
            Assert.Equal(new[] { "OBDEREN2947", "65" }, Program.NameParts("/opt/gui/OBDEREN2947-65.exe"));
            Assert.Equal(new[] { "OBDEREN2949" }, Program.NameParts("OBDEREN2949.exe"));
        }

        /// <summary>
        /// With no TestbenchType argument, BenchArguments picks the DC590 bench class of the
        /// derivative.
        /// </summary>
        [Fact]
        public void WithoutTestbenchTypeTheDc590BenchOfTheDerivativeIsCreated()
        {
            Assert.Equal("TbDC590OBDEREN2949", TbBase.Create(Program.BenchArguments("OBDEREN2949", new string[0])).GetType().Name);
            // Derivative OBDEREN2947 maps to the shared OBDEREN2947_8_9 bench class, not a class
            // of its own.
            Assert.Equal("TbDC590OBDEREN2947_8_9", TbBase.Create(Program.BenchArguments("OBDEREN2947", new string[0])).GetType().Name);
            // An explicit TestbenchType argument overrides the derivative's default, and the other
            // arguments, such as EnableExpert, still reach the created bench.
            var args = Program.BenchArguments("OBDEREN2949", new[] { "TestbenchType=\"Tba<OBDEREN2947_8_9, ComMunduinoBinIF, DC2732A_OBDEREN2949>\"", "EnableExpert=true" });
            var tb = TbBase.Create(args);
            Assert.Equal("TbMundBinIFLTC2949", tb.GetType().Name);
            Assert.True(tb.EnableExpert);
        }

        /// <summary>
        /// RestartArguments combines the current command line with the parameter containers of a
        /// restart request.
        /// </summary>
        [Fact]
        public void RestartReplacesTheArgumentsOfItsParameters()
        {
            // With an empty container list, the current arguments come back unchanged, element for
            // element.
            var current = new[] { "TestbenchType=TbDC590OBDEREN2949", "LogFile=/tmp/x.log" };
            // Current configuration: the same arguments.
            Assert.Equal(current, Program.RestartArguments(current, new ObjectContainerStr<string>[0]));
            // Expert restart: bench kept, generic attributes dropped.
            var expert = new[]
            {
                new ObjectContainerStr<string>(TbBase.Parameters.EXEC.ToString(), "Exec=\"Tb.AutoConnect=false;\""),
                new ObjectContainerStr<string>(TbBase.Parameters.ENABLEEXPERT.ToString(), "EnableExpert=true"),
                new ObjectContainerStr<string>(TbBase.Parameters.GENERICATRIBUTES.ToString(), "")
            };
            // Expected result: the bench argument is kept first, then the two non-empty new
            // arguments in the order given; the empty GENERICATRIBUTES entry adds nothing, and the
            // LogFile argument is not in the result.
            Assert.Equal(new[] { "TestbenchType=TbDC590OBDEREN2949", "Exec=\"Tb.AutoConnect=false;\"", "EnableExpert=true" },
                Program.RestartArguments(current, expert));
        }

        /// <summary>
        /// Only refusal is checked: null, empty, whitespace and a plain word all return false.
        /// </summary>
        [Fact]
        public void NoTypedTextUnlocksTheExtendedModes()
        {
            // Null is included on purpose, so the check must not throw on a missing string.
            foreach (var text in new[] { null, "", " ", "expert" })
                Assert.False(FormMain.CheckExtendedModeEnableString(text));
        }

        #region main window on the stand-in

        /// <summary>
        /// Starts the main window as Program.Main does, with auto connect off so the progress dialog
        /// closes once the (missing) exec file is done, then connects as Setup does.
        /// </summary>
        private static FormMain Start(string chip, DemoBoard board, out TbBase tb)
        {
            // Installs a WinForms context on the test thread, so work posted to the current
            // context is delivered through this thread's message queue, which WaitFor pumps with
            // DoEvents.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The Exec argument switches the bench's auto connect off, so the only connection is
            // the explicit one made to the board's port below.
            tb = TbBase.Create(Program.BenchArguments(chip, new[] { "Exec=\"Tb.AutoConnect=false;\"" }));
            // The chip name is passed both as the derivative and as the only entry of the list
            // argument.
            var form = new FormMain(tb, chip, new[] { chip });
            // Showing the form creates its handles, which the connect call and later Visible
            // checks on child controls depend on.
            form.Show();
            // Calls the form's private connect method with the board's port; an exception inside
            // it reaches the test wrapped in a TargetInvocationException.
            typeof(FormMain).GetMethod("ConnectComPort", Private).Invoke(form, new object[] { board.Port, "Auto", (byte)0 });
            return form;
        }

        /// <summary>
        /// Called from every test's finally block, so a failed assertion still releases the bench
        /// before the using block disposes the board.
        /// </summary>
        private static void Close(FormMain form, TbBase tb)
        {
            // The form is closed and disposed first; the bench is cleaned up last.
            form.Close();
            form.Dispose();
            tb.CleanUp();
        }

        /// <summary>
        /// Reads a private field by name; a wrong name makes GetField return null and this throw
        /// NullReferenceException, and a wrong T throws InvalidCastException.
        /// </summary>
        private static T Field<T>(FormMain form, string name) => (T)typeof(FormMain).GetField(name, Private).GetValue(form);

        /// <summary>
        /// Polls for up to 20 seconds in 50 ms steps and returns false on timeout, so callers wrap
        /// it in Assert.True.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            // The deadline uses wall-clock time, so slow test machines get the same 20 seconds
            // regardless of how many rounds run.
            for (var end = DateTime.Now.AddSeconds(20); DateTime.Now < end; Thread.Sleep(50))
            {
                // Pumping first lets timers, posted callbacks and view updates run before each
                // check; without it the UI thread would never refresh while the test waits.
                Application.DoEvents();
                // A condition that is already true returns after one pump, without sleeping.
                if (condition()) return true;
            }
            return false;
        }

        [Theory]
        [InlineData("OBDEREN2949", "Current 1", "I1")]
        [InlineData("OBDEREN2947", "Current", "I")]
        public void MainWindowConnectsAndItsMultimeterShowsTheCurrent(string chip, string meter, string atom)
        {
            // The script line gives the board a nonzero current register, so a shown value can be
            // told apart from the meter's initial zero.
            using (var board = new DemoBoard(chip, "dc590", "0x90 00 27 10\n"))
            {
                var form = Start(chip, board, out var tb);
                try
                {
                    // Uses the status label's field name exactly as it stands in the form.
                    Assert.StartsWith("Connected via " + board.Port, Field<ToolStripStatusLabel>(form, "lableConnected").Text);
                    var dmm = Field<MultimeterView>(form, "multimeterIVP0").GetMultimeter(meter);
                    // Waits for the first nonzero reading instead of a fixed delay, since readings
                    // arrive asynchronously.
                    Assert.True(WaitFor(() => dmm.Value != 0));
                    // The expected value comes from the device's own conversion of the register,
                    // so the test checks that the view shows what the device computed.
                    var expected = ((OBDEREN2947_8_9)tb.DeviceB).GetDictPhyValue(atom);
                    Assert.NotEqual(0, expected);
                    // Compared to 9 decimal places.
                    Assert.Equal(expected, dmm.Value, 9);
                }
                finally
                {
                    Close(form, tb);
                }
            }
        }

        [Fact]
        public void MultimeterMaxAndMinShowTheTrackerRegisters()
        {
            // The script presets the tracker registers and the current register, so Max and Min
            // have nonzero values to show.
            using (var board = new DemoBoard("OBDEREN2949", "dc590", "0x40 10 00 F0 00\n0x90 00 4E 20\n"))
            {
                var form = Start("OBDEREN2949", board, out var tb);
                try
                {
                    var dev = (OBDEREN2947_8_9)tb.DeviceB;
                    // Turns on continuous measurement and the TrackersMinMax auto update group;
                    // without that group the meter's Max and Min would stay at zero.
                    MeasureContinuously(form, dev, OBDEREN2947_8_9.AutoUpdateGroups.TrackersMinMax);
                    var dmm = Field<MultimeterView>(form, "multimeterIVP0").GetMultimeter("Current 1");
                    // Both values must be nonzero before comparing, since they may arrive in
                    // separate updates.
                    Assert.True(WaitFor(() => dmm.Max != 0 && dmm.Min != 0));
                    // Max and Min must match the device's I1MAX and I1MIN physical values, in that
                    // order.
                    Assert.Equal(new[] { dev.GetDictPhyValue("I1MAX"), dev.GetDictPhyValue("I1MIN") }, new[] { dmm.Max, dmm.Min });
                    // Find throws unless exactly one control inside the meter has the text "Max:".
                    Assert.True(Find<Label>(dmm, "Max:").Visible);
                    // Charge has no tracker registers: its meter shows no Max/Min.
                    Assert.False(Find<Label>(Field<MultimeterView>(form, "multimeterCET1").GetMultimeter("Charge 1"), "Max:").Visible);
                }
                finally
                {
                    Close(form, tb);
                }
            }
        }

        [Fact]
        public void ContinuousButtonWritesTheContinuousBit()
        {
            // An empty script suffices: only the written bit is checked.
            using (var board = new DemoBoard("OBDEREN2949", "dc590", ""))
            {
                var form = Start("OBDEREN2949", board, out var tb);
                try
                {
                    var dev = (OBDEREN2947_8_9)tb.DeviceB;
                    // Searching the whole panel, the button appearance tells this check box apart
                    // from the fast channel group's "Continuous" check box; Single throws if
                    // either filter leaves anything but one match.
                    var cont = All(Field<MainCtrl>(form, "mainOpCtrl")).OfType<CheckBox>().Single(c => c.Text == "Continuous" && c.Appearance == Appearance.Button);
                    // A click checks the button and writes the bit.
                    typeof(Control).GetMethod("OnClick", Private).Invoke(cont, new object[] { EventArgs.Empty });
                    // GetDictCNTBit is the device's cached value and changes once the click
                    // handler has written the bit.
                    Assert.True(WaitFor(() => dev.GetDictCNTBit));
                    // Reads register 0xF0 back from the board and masks bit 3, so the test checks
                    // the bit reached the board, not only the cache.
                    Assert.Equal(0x08, dev.ReadReg(0xF0) & 0x08);
                }
                finally
                {
                    Close(form, tb);
                }
            }
        }

        [Fact]
        public void DefaultLayoutIsSetGotAndReset()
        {
            // An empty script is enough, since only window layout is checked.
            using (var board = new DemoBoard("OBDEREN2949", "dc590", ""))
            {
                var form = Start("OBDEREN2949", board, out var tb);
                try
                {
                    // Values is a live view of the form's map from hosted controls to their tool
                    // windows.
                    var windows = Field<Dictionary<Control, ToolWindow>>(form, "_controlsInsideToolWindows").Values;
                    var alerts = windows.Single(w => w.Text == "Alerts");
                    // Stores the current layout, with the Alerts window visible, as the default.
                    Field<ToolStripMenuItem>(form, "setDefaultLayoutToolStripMenuItem").PerformClick();
                    // Hiding Alerts changes the layout, so that restoring the default has
                    // something to undo.
                    alerts.Hide();
                    Assert.True(alerts.IsHidden);
                    // Restoring the stored default must bring Alerts back.
                    Field<ToolStripMenuItem>(form, "getDefaultLayoutToolStripMenuItem").PerformClick();
                    // The window is looked up again instead of reusing the earlier reference.
                    Assert.False(windows.Single(w => w.Text == "Alerts").IsHidden);
                    // Reset takes the built-in layout: the multimeters docked left, the plots as documents.
                    Field<ToolStripMenuItem>(form, "resetDefaultLayoutToolStripMenuItem").PerformClick();
                    // After reset, the slot multimeters are docked left and the histogram is a
                    // document, regardless of the layout stored before.
                    Assert.Equal(DockState.DockLeft, windows.Single(w => w.Text == "Multimeter: Slots").DockState);
                    Assert.Equal(DockState.Document, windows.Single(w => w.Text == "Histogram").DockState);
                }
                finally
                {
                    Close(form, tb);
                }
            }
        }

        #region measurement jobs

        /// <summary>
        /// Raises the protected OnClick directly, which runs the control's click handlers even when
        /// it has no focus; for a check box with AutoCheck set it also toggles Checked.
        /// </summary>
        private static void Click(Control control) => typeof(Control).GetMethod("OnClick", Private).Invoke(control, new object[] { EventArgs.Empty });

        /// <summary>
        /// Searches depth first through all nested controls; Single throws when the text is missing
        /// or appears more than once.
        /// </summary>
        private static T Find<T>(Control parent, string text) where T : Control => All(parent).OfType<T>().Single(c => c.Text == text);

        /// <summary>The controls of one group of the main operation panel.</summary>
        private static Control Group(FormMain form, string text) => Find<GroupBox>(Field<MainCtrl>(form, "mainOpCtrl"), text);

        /// <summary>
        /// Reverse lookup in the form's map from menu items to auto update groups; Single requires
        /// exactly one menu item per group.
        /// </summary>
        private static ToolStripMenuItem AutoUpdateGroup(FormMain form, OBDEREN2947_8_9.AutoUpdateGroups group) =>
            Field<Dictionary<ToolStripMenuItem, OBDEREN2947_8_9.AutoUpdateGroups>>(form, "_toolStripAutoUpdateDict").Single(p => p.Value == group).Key;

        /// <summary>Continuous measurement on, then the auto update loop (the panel's check box) with the given groups.</summary>
        private static void MeasureContinuously(FormMain form, OBDEREN2947_8_9 dev, params OBDEREN2947_8_9.AutoUpdateGroups[] groups)
        {
            // Continuous measurement must be on before auto update, so each loop round reads fresh
            // conversions.
            Click(Find<CheckBox>(Group(form, "Measurement"), "Continuous"));
            // Waits for the bit to reach the device before touching the auto update settings.
            Assert.True(WaitFor(() => dev.GetDictCNTBit));
            // Clicks the menu item of each requested group; with no groups given, the loop is
            // skipped and the form's current selection is used.
            foreach (var group in groups)
                AutoUpdateGroup(form, group).PerformClick();
            // Lets the handlers of the menu clicks finish before the running flag is read.
            Application.DoEvents();
            // The check box toggles on each click, so it is clicked only when the loop is not
            // already running; clicking a running loop would stop it.
            if (!Field<bool>(form, "_autoUpdateRunning"))
                Click(Find<CheckBox>(Group(form, "Connection"), "Auto update"));
            // Fails right away if auto update did not start, instead of timing out in a later
            // wait.
            Assert.True(Field<bool>(form, "_autoUpdateRunning"));
        }

        /// <summary>
        /// Reads a Scope field of the form by name; callers use its PlotControl.
        /// </summary>
        private static Scope Plot(FormMain form, string name) => Field<Scope>(form, name);

        [Fact]
        public void AutoUpdateMenuTakesAValidPeriodAndTheFifoReadsAndRefusesOthers()
        {
            using (var board = new DemoBoard("OBDEREN2949", "dc590", ""))
            {
                var form = Start("OBDEREN2949", board, out var tb);
                try
                {
                    // Both drop-downs are opened in turn, outermost first, so the hosted text
                    // boxes are shown inside their menu.
                    var tools = Field<ToolStripMenuItem>(form, "MenuTools");
                    var menu = Field<ToolStripMenuItem>(form, "autoUpdateToolStripMenuItem");
                    var period = Field<ToolStripTextBox>(form, "updateTimeToolStripTextBox");
                    var fifoReads = Field<ToolStripTextBox>(form, "toolStripTextBoxNum");
                    tools.ShowDropDown();
                    menu.ShowDropDown();
                    // Both text boxes sit in the drop-down.
                    Assert.Same(menu.DropDown, period.Control.Parent);
                    Assert.Same(menu.DropDown, fifoReads.Control.Parent);

                    // The FIFO read count is committed with Enter, not by closing the menu.
                    fifoReads.Text = "5";
                    // KeyPress with a carriage return is how the text box sees Enter.
                    typeof(Control).GetMethod("OnKeyPress", Private).Invoke(fifoReads.Control, new object[] { new KeyPressEventArgs('\r') });
                    // The count reaches the device's setting for FIFO reads per slow channel.
                    Assert.Equal(5, ((OBDEREN2947_8_9)tb.DeviceB).FifoReadsPerSlowChannel);

                    // Out of range (1 ms to 10 s) or empty: the menu stays open and the period is kept.
                    foreach (var refused in new[] { "20 s", "" })
                    {
                        // Each refused text is tried with the menu open from the previous step.
                        period.Text = refused;
                        // Closing the drop-down is where the period text is checked; a refused
                        // text cancels the close.
                        menu.DropDown.Close();
                        // Lets the close request, and any cancel, be processed before visibility
                        // is read.
                        Application.DoEvents();
                        // The drop-down stays visible because the close was cancelled.
                        Assert.True(menu.DropDown.Visible);
                    }
                    // 0.5 seconds is the period the form had at start and is kept through both
                    // refusals.
                    Assert.Equal(0.5, Field<double>(form, "_autoUpdateTime"));

                    // "2 s" lies in the accepted range of 1 ms to 10 s.
                    period.Text = "2 s";
                    // This close is accepted and applies the period.
                    menu.DropDown.Close();
                    // Closing applies the period and switches auto update as Enable says (on).
                    Assert.True(WaitFor(() => Field<bool>(form, "_autoUpdateRunning")));
                    // Unlike the refused texts, this close is not cancelled.
                    Assert.False(menu.DropDown.Visible);
                    // The stored period is in seconds: "2 s" becomes 2.0.
                    Assert.Equal(2.0, Field<double>(form, "_autoUpdateTime"));
                    // The panel's check box follows the running loop, so menu and panel agree.
                    Assert.True(Find<CheckBox>(Group(form, "Connection"), "Auto update").Checked);
                    // An open menu of a closed window would take the next window's clicks.
                    tools.DropDown.Close();
                }
                finally
                {
                    Close(form, tb);
                }
            }
        }

        [Fact]
        public void FifoSamplesFillTheFastChannelPlotAndMeter()
        {
            // The script feeds 300 FIFO samples of raw value 4000 for I1, so every plotted point
            // has the same expected value.
            using (var board = new DemoBoard("OBDEREN2949", "dc590", "fifo I1 " + string.Join(" ", Enumerable.Repeat("4000", 300)) + "\n"))
            {
                var form = Start("OBDEREN2949", board, out var tb);
                try
                {
                    var dev = (OBDEREN2947_8_9)tb.DeviceB;
                    // The fast channel I1 converting continuously (FACTRL), read through its FIFO.
                    var fast = Group(form, "Fast channel");
                    // Setting Checked directly raises CheckedChanged, which the fast channel
                    // settings react to without a click.
                    Find<CheckBox>(fast, "I1").Checked = true;
                    // This is the fast channel's own Continuous check box, not the measurement
                    // one.
                    Find<CheckBox>(fast, "Continuous").Checked = true;
                    // The FastI1 group makes the auto update loop read the I1 FIFO.
                    MeasureContinuously(form, dev, OBDEREN2947_8_9.AutoUpdateGroups.FastI1);
                    // Waits for the device's cached fast I1 enable to be set.
                    Assert.True(WaitFor(() => dev.GetDictFastI1Enabled));

                    // The FIFO plot is a Scope field of the form, reached through its PlotControl.
                    var plot = Plot(form, "_plotFifos").PlotControl;
                    // Waits until at least one FIFO point has been plotted.
                    Assert.True(WaitFor(() => plot.GetChannelData("FIFOI1").Count > 0));
                    // Expected physical value: raw 4000 times the LSB the device reports for
                    // register 0xF7.
                    var expected = 4000 * dev.GetPhyLsb(0xF7);
                    // Every point is checked, so no sample may be scaled differently.
                    Assert.All(plot.GetChannelData("FIFOI1"), p => Assert.Equal(expected, p.Y, 9));
                    // The fast multimeter must show the same scaled value as the plot.
                    Assert.Equal(expected, Field<Multimeter>(form, "_fastMultimeterI1").Value, 9);
                }
                finally
                {
                    Close(form, tb);
                }
            }
        }

        [Fact]
        public void HistogramCountsTheRegisterValuesWithItsStatistics()
        {
            // The script sets the current register to raw 10000, which the histogram's slot 0
            // counts.
            using (var board = new DemoBoard("OBDEREN2949", "dc590", "0x90 00 27 10\n"))
            {
                var form = Start("OBDEREN2949", board, out var tb);
                try
                {
                    // No extra groups are selected; only measurement and the auto update loop are
                    // started.
                    MeasureContinuously(form, (OBDEREN2947_8_9)tb.DeviceB);
                    // Slot 0 counts I1 (raw 10000); the statistics text is the last line of its export.
                    var histo = form.HistoPlot.PlotControl;
                    // The last line of the CSV export holds the statistics; waiting for mean 10000
                    // means the raw values have been counted.
                    Assert.True(WaitFor(() => histo.ChannelDataToCSV("Histo0").Last().StartsWith("Mean = 10000, StdDev = ")));
                    var csv = histo.ChannelDataToCSV("Histo0");
                    // Substring(6) drops the 6 characters of "10000," and leaves that bin's count.
                    var n = int.Parse(csv.Single(l => l.StartsWith("10000,")).Substring(6));
                    Assert.True(n > 0);
                    // The statistics' N must equal the count of the 10000 bin, so no sample landed
                    // in any other bin.
                    Assert.Contains($"N = {n}", csv.Last());
                }
                finally
                {
                    Close(form, tb);
                }
            }
        }

        [Fact]
        public void RegisterGridShowsTheRegistersAndItsEditWritesTheRegister()
        {
            // The script sets register 0x90 to 10000, which the grid must show.
            using (var board = new DemoBoard("OBDEREN2949", "dc590", "0x90 00 27 10\n"))
            {
                var form = Start("OBDEREN2949", board, out var tb);
                try
                {
                    var dev = (OBDEREN2947_8_9)tb.DeviceB;
                    // Reads the register grid from a private form field.
                    var grid = Field<SourceGrid.Grid>(form, "_atomRegGrid");
                    // Collects every register cell of the grid, row by row.
                    var cells = Enumerable.Range(0, grid.RowsCount).SelectMany(r => Enumerable.Range(0, grid.ColumnsCount).Select(c => grid[r, c])).OfType<CellReg>().ToList();
                    // Cell values are boxed longs, and Equals on a boxed long is false for an int
                    // argument, hence 10000L.
                    Assert.True(WaitFor(() => 10000L.Equals(cells.Single(c => c.Info.Addr == 0x90).Value)));

                    // I1MAX (0x40, 2 bytes) edited in place.
                    var cell = cells.Single(c => c.Info.Addr == 0x40);
                    // The cell's editor is a SourceGrid text box; the cast throws if the cell uses
                    // another editor.
                    var editor = (SourceGrid.Cells.Editors.TextBox)cell.Editor;
                    // Starts editing through a cell context, as a click on the cell would.
                    new SourceGrid.CellContext(grid, new SourceGrid.Position(cell.Row.Index, cell.Column.Index), cell).StartEdit();
                    editor.Control.Text = "1234";
                    // PreviewKeyDown and KeyDown are both raised, in the order the keyboard would
                    // send them, to commit the edit with Enter.
                    typeof(Control).GetMethod("OnPreviewKeyDown", Private).Invoke(editor.Control, new object[] { new PreviewKeyDownEventArgs(Keys.Enter) });
                    typeof(Control).GetMethod("OnKeyDown", Private).Invoke(editor.Control, new object[] { new KeyEventArgs(Keys.Enter) });
                    // 1234 is 0x04D2, so the two bytes are 0x04 then 0xD2; waiting until the
                    // background worker is idle ensures the write finished before reading back.
                    Assert.True(WaitFor(() => dev.GetDictRegs(0x40, 2).SequenceEqual(new byte[] { 0x04, 0xD2 }) && !tb.BackgrWorker.IsBusy));
                    // Reading from the chip, not the cache, confirms the bytes reached the board.
                    Assert.Equal(new byte[] { 0x04, 0xD2 }, dev.ReadRegs(0x40, 2));
                }
                finally
                {
                    Close(form, tb);
                }
            }
        }

        [Fact]
        public void ThresholdMovedOnThePlotIsWrittenToTheChip()
        {
            // An empty script: the register starts clear, so any nonzero byte proves a write.
            using (var board = new DemoBoard("OBDEREN2949", "dc590", ""))
            {
                var form = Start("OBDEREN2949", board, out var tb);
                try
                {
                    // Used below to read the written bytes and convert them back.
                    var dev = (OBDEREN2947_8_9)tb.DeviceB;
                    // What a dragged threshold line reports (the drag itself: ViewTests).
                    var plot = Plot(form, "_plotIvpt").PlotControl;
                    // Raises the plot's private threshold event with the channel name and new
                    // value, as a finished drag would.
                    typeof(PlotCtrl).GetMethod("RaiseThresholdUpdateEvent", Private).Invoke(plot, new object[] { "I2TLPhy", 61.0 });
                    // Waits for a nonzero byte at 0x18A and for the background worker to go idle.
                    Assert.True(WaitFor(() => dev.GetDictRegs(0x18A, 2).Any(b => b != 0) && !tb.BackgrWorker.IsBusy));
                    // Refreshes the cached bytes from the chip before converting them.
                    dev.ReadRegs(0x18A, 2);
                    // Compared to 0 decimal places, so register quantization of the written value
                    // is tolerated.
                    Assert.Equal(61.0, dev.GetDictPhyValue("I2TL"), 0);
                }
                finally
                {
                    Close(form, tb);
                }
            }
        }

        [Fact]
        public void ZoomFitReachesAllPlotsAndAPlotExportsItsValues()
        {
            // Two registers are preset: I1 becomes 95 in physical units and I2 becomes negative,
            // so the fitted axis has to span both signs.
            using (var board = new DemoBoard("OBDEREN2949", "dc590", "0x90 00 27 10\n0x96 FF EC 78\n"))
            {
                var form = Start("OBDEREN2949", board, out var tb);
                try
                {
                    // Only the default measurement and auto update are started.
                    MeasureContinuously(form, (OBDEREN2947_8_9)tb.DeviceB);
                    var ivpt = Plot(form, "_plotIvpt").PlotControl;
                    // Both currents must be plotted before zooming, or the fit would cover only
                    // one of them.
                    Assert.True(WaitFor(() => ivpt.GetChannelData("I1Phy").Count > 0 && ivpt.GetChannelData("I2Phy").Count > 0));

                    // "Zoom fit all" of another plot's menu fits this one too.
                    var menu = Plot(form, "_plotEc").PlotControl.ThePlot.ContextMenuStrip;
                    // The command is taken from the charge and energy plot's context menu, but the
                    // test checks the current plot.
                    menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Zoom All Plots").DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == "Zoom fit all").PerformClick();
                    // Reads the current plot's "I" axis.
                    var axis = ivpt.GetAxis("I");
                    // The fitted axis must reach down to -47.5 and up to 95.
                    Assert.True(WaitFor(() => axis.ActualMinimum <= -47.5 && axis.ActualMaximum >= 95));
                    // 142.5 is the data span, 95 minus -47.5; the axis may not be twice that wide,
                    // which rules out an unfitted default range.
                    Assert.True(axis.ActualMaximum - axis.ActualMinimum < 2 * 142.5);

                    // The export of one channel is a header line followed by one line per point.
                    var csv = ivpt.ChannelDataToCSV("I1Phy");
                    // The header names the time column and the channel.
                    Assert.Equal("time,I1Phy", csv[0]);
                    // Each data line ends with I1's value 95.
                    Assert.All(csv.Skip(1), l => Assert.EndsWith(",95", l));
                }
                finally
                {
                    Close(form, tb);
                }
            }
        }

        [Fact]
        public void CellMonitorCommandAddsTheCellViews()
        {
            // An empty script, since only windows and meters are checked.
            using (var board = new DemoBoard("OBDEREN2949", "dc590", ""))
            {
                var form = Start("OBDEREN2949", board, out var tb);
                try
                {
                    // Keeps the live map so the wait below sees windows added later.
                    var windows = Field<Dictionary<Control, ToolWindow>>(form, "_controlsInsideToolWindows");
                    // The button lives in the expert commands tool window.
                    var commands = windows.Values.Single(w => w.Text == "Expert Commands");
                    Click(Find<Button>(commands, "Add cell monitors"));
                    // The plot window appears asynchronously after the click.
                    Assert.True(WaitFor(() => windows.Values.Any(w => w.Text == "IC1 Cells Plot")));
                    // The cell voltages window is added together with the plot.
                    Assert.Contains(windows.Values, w => w.Text == "IC1 Cell Voltages");
                    // The command sets the device's daisy chain length to one IC.
                    Assert.Equal(1, ((OBDEREN2947_8_9)tb.DeviceB).IsoDaisyChainLength68xx);
                    // A multimeter named IC0C0 exists once the cell views are added.
                    Assert.NotNull(form.GetMultimeter("IC0C0"));
                }
                finally
                {
                    Close(form, tb);
                }
            }
        }

        /// <summary>Types a line into the expert console and presses Enter.</summary>
        private static void Type(FormMain form, string command)
        {
            // Single throws unless exactly one window is titled "Expert console".
            var console = Field<Dictionary<Control, ToolWindow>>(form, "_controlsInsideToolWindows").Values.Single(w => w.Text == "Expert console");
            // The console is expected to hold exactly one text box, the command line.
            var commandLine = All(console).OfType<TextBox>().Single();
            // The whole line is set at once, not typed key by key.
            commandLine.Text = command;
            // Enter through the protected OnKeyDown runs the line, as the keyboard would.
            typeof(Control).GetMethod("OnKeyDown", Private).Invoke(commandLine, new object[] { new KeyEventArgs(Keys.Enter) });
        }

        [Fact]
        public void SpareMultimeterAndPlotTypedInTheConsoleShowPublishedValues()
        {
            using (var board = new DemoBoard("OBDEREN2949", "dc590", ""))
            {
                var form = Start("OBDEREN2949", board, out var tb);
                try
                {
                    // Four commands on one line, separated by semicolons: a meter view and one
                    // meter, then a plot view and one channel, both named dmm1.
                    Type(form, "GUI.AddMultimeterView(dmmViewName:\"Spare\", dmmViewTitle:\"Spare meters\"); GUI.AddMultimeter(dmmViewName:\"Spare\", dmmName:\"dmm1\", dmmTitle:\"DMM 1\");"
                               + " GUI.AddPlotView(plotViewName:\"SpareP\", plotViewTitle:\"Spare plot\"); GUI.AddPlotChannel(plotViewName:\"SpareP\", plotName:\"dmm1\", plotTitle:\"DMM 1\");");
                    // The channel is created last, so once it exists the earlier commands have
                    // run.
                    Assert.True(WaitFor(() => form.HasPlotChannel("dmm1")));
                    var windows = Field<Dictionary<Control, ToolWindow>>(form, "_controlsInsideToolWindows").Values;
                    // The view titles given in the commands become the tool window titles.
                    Assert.Contains(windows, w => w.Text == "Spare meters");
                    Assert.Contains(windows, w => w.Text == "Spare plot");

                    // A message published under dmm1 feeds both the meter and the plot channel of
                    // that name.
                    tb.PublishMessage("dmm1", 2.5);
                    // The meter is found by name on the form.
                    Assert.True(WaitFor(() => form.GetMultimeter("dmm1").Value == 2.5));
                    // Spare plots are kept in a private map keyed by channel name.
                    var plot = Field<Dictionary<string, Scope>>(form, "_sparePlots")["dmm1"].PlotControl;
                    // Waits for a plotted point at 2.5.
                    Assert.True(WaitFor(() => plot.GetChannelData("dmm1").Any(p => p.Y == 2.5)));
                }
                finally
                {
                    Close(form, tb);
                }
            }
        }

        [Fact]
        public void IsoSpiToolsAndMathNumFitAnswerTypedCommands()
        {
            using (var board = new DemoBoard("OBDEREN2949", "dc590", ""))
            {
                var form = Start("OBDEREN2949", board, out var tb);
                // Lines reported through the bench's observable are collected here; every access
                // is locked, since the subscription callback may run on another thread.
                var said = new List<string>();
                try
                {
                    // Disposing the subscription at the end of the block stops collection before
                    // the form is closed.
                    using (tb.Observable.Subscribe(m => { lock (said) said.Add(m.OVal?.ToString()); }))
                    {
                        // Both commands run from one console line.
                        Type(form, "IsoSpiTools.ReportCfgTiming(); MathNumFit.Line(x:1, x:2, x:3, y:3, y:5, y:7);");
                        // y = 1 + 2 x
                        Assert.True(WaitFor(() => { lock (said) return said.Any(t => t != null && t.EndsWith("(1, 2)")); }));
                        // The timing report includes a de-glitch time line.
                        lock (said) Assert.Contains(said, t => t != null && t.Contains("De-glitch time:30.0"));
                    }
                }
                finally
                {
                    Close(form, tb);
                }
            }
        }

        [Fact]
        public void TimeBaseSetWritesTheTbcAndTheCalculatorShowsIt()
        {
            using (var board = new DemoBoard("OBDEREN2949", "dc590", ""))
            {
                var form = Start("OBDEREN2949", board, out var tb);
                try
                {
                    // Finds the time base group box in the main panel.
                    var timeBase = Group(form, "Time base");
                    // The frequency is entered in Hz in the group's only text box.
                    All(timeBase).OfType<TextBox>().Single().Text = "4e6";
                    // PerformClick raises the button's Click event.
                    Find<Button>(timeBase, "Set").PerformClick();
                    // 4 MHz: PRE 2, DIV 30, read back from the chip.
                    Assert.True(WaitFor(() => All(timeBase).OfType<Label>().Any(l => l.Text == "PRE 2, DIV 30") && !tb.BackgrWorker.IsBusy));
                    // The register value is read back from the chip, not from the cache.
                    Assert.Equal(0xF2, ((OBDEREN2947_8_9)tb.DeviceB).ReadReg(0xE9));

                    // Opens the time base calculator from the menu.
                    Field<ToolStripMenuItem>(form, "tBCCalculatorToolStripMenuItem").PerformClick();
                    // The calculator form is held in a private field.
                    var calculator = Field<TBCForm>(form, "_tbcForm");
                    // The calculator shows the same PRE and DIV and the resulting time base.
                    Assert.Contains(All(calculator).OfType<Label>(), l => l.Text == "PRE = 2, DIV = 30, time base = 3.1E-05 s");
                    // The calculator is its own form, so it is closed here.
                    calculator.Close();
                }
                finally
                {
                    Close(form, tb);
                }
            }
        }

        [Fact]
        public void ShuntNtcAndMuxSettingsReachTheChip()
        {
            using (var board = new DemoBoard("OBDEREN2949", "dc590", "0x90 00 27 10\n"))
            {
                var form = Start("OBDEREN2949", board, out var tb);
                try
                {
                    // Used below to read registers back and to start measuring.
                    var dev = (OBDEREN2947_8_9)tb.DeviceB;
                    // Setting SelectedItem from code does not raise SelectionChangeCommitted, so
                    // the event is raised explicitly, as a user's choice would.
                    void Commit(ComboBox box, string item)
                    {
                        // Items are matched by displayed text; Single throws when no item or more
                        // than one item shows that text.
                        box.SelectedItem = box.Items.Cast<object>().Single(i => box.GetItemText(i) == item);
                        typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", Private).Invoke(box, new object[] { EventArgs.Empty });
                    }

                    // The multiplexer group's first combo box is set to V3.
                    Commit(All(Group(form, "Multiplexer")).OfType<ComboBox>().First(), "V3");
                    // V3 is expected to write 3 to register 0xEB.
                    Assert.True(WaitFor(() => dev.GetDictRegs(0xEB, 1)[0] == 3 && !tb.BackgrWorker.IsBusy));
                    // Reads 0xEB back from the chip.
                    Assert.Equal(3, dev.ReadReg(0xEB));

                    // Picking an NTC type fills in its coefficients.
                    var ntc = Group(form, "NTC");
                    // The NTC type is picked by its displayed name.
                    Commit(All(ntc).OfType<ComboBox>().First(), "NTCALUG01A104F/TDK");
                    // The labels show the NTC coefficient and the reference resistor.
                    Assert.True(WaitFor(() => All(ntc).OfType<Label>().Any(l => l.Text.Contains("NTC1 A = 0.000985") && l.Text.Contains("RREF1 = 100000"))));

                    // Twice the board's 100 uOhm: half the current at the next read.
                    var rsns = Group(form, "Sense resistor / Ohm");
                    // Twice the resistance halves the computed current: the 95 A shown at 100 µΩ
                    // becomes 47.5 A.
                    All(rsns).OfType<TextBox>().Single().Text = "200e-6";
                    // The Set button applies the new sense resistor.
                    Find<Button>(rsns, "Set").PerformClick();
                    // Measurement starts after the resistor change, so the first reading already
                    // uses 200 µΩ.
                    MeasureContinuously(form, dev);
                    var current = Field<MultimeterView>(form, "multimeterIVP0").GetMultimeter("Current 1");
                    // Compared with a 1e-6 tolerance, since the value comes from a floating-point
                    // division.
                    Assert.True(WaitFor(() => Math.Abs(current.Value - 47.5) < 1e-6));
                }
                finally
                {
                    Close(form, tb);
                }
            }
        }

        [Fact]
        public void AlertsViewShowsTheStatusBitsOfTheChip()
        {
            // The script sets the status register 0x81.
            using (var board = new DemoBoard("OBDEREN2949", "dc590", "0x81 02\n"))
            {
                var form = Start("OBDEREN2949", board, out var tb);
                try
                {
                    // The device's bit mask map decides how grid cells are tagged.
                    var dev = (OBDEREN2947_8_9)tb.DeviceB;
                    // The alerts control holds exactly one grid.
                    var grid = All(Field<OBDEREN.Controls.Alerts.Alerts>(form, "alerts")).OfType<SourceGrid.Grid>().Single();
                    // Returns the cells tagged with the given bit of register 0x81, ordered by
                    // column.
                    SourceGrid.Cells.ICell[] Bit(int bit)
                    {
                        // Enum.ToObject converts the bit value to the enum type the device uses
                        // for 0x81, since the cell tags compare equal only as that type.
                        var tag = Enum.ToObject(dev.BitMasks[0x81], bit);
                        return Enumerable.Range(0, grid.RowsCount).SelectMany(r => Enumerable.Range(0, grid.ColumnsCount).Select(c => grid[r, c]))
                            .Where(c => c != null && tag.Equals(c.Tag)).OrderBy(c => c.Column.Index).ToArray();
                    }
                    // STATVT: BATL (bit 1) set, BATH (bit 0) not.
                    Assert.True(WaitFor(() => true.Equals(Bit(0x02)[0].Value)));
                    // Assert.Equal on the boxed value needs an exact false, not a null or missing
                    // value.
                    Assert.Equal(false, Bit(0x01)[0].Value);
                }
                finally
                {
                    Close(form, tb);
                }
            }
        }

        /// <summary>
        /// Runs once per derivative.
        /// </summary>
        [Theory]
        [InlineData("OBDEREN2949")]
        [InlineData("OBDEREN2947")]
        public void ChargeAndEnergyShowInTheMetersAndThePlot(string chip)
        {
            // One script line writes consecutive bytes from register 0x00; the test only checks
            // that charge, energy and time base come out nonzero.
            using (var board = new DemoBoard(chip, "dc590", "0x00 00 00 00 01 E2 40 00 00 00 00 10 00 00 00 03 E8\n"))
            {
                var form = Start(chip, board, out var tb);
                try
                {
                    var dev = (OBDEREN2947_8_9)tb.DeviceB;
                    // The ChargeEnergyTb1 group makes auto update read charge, energy and time
                    // base 1.
                    MeasureContinuously(form, dev, OBDEREN2947_8_9.AutoUpdateGroups.ChargeEnergyTb1);
                    var plot = Plot(form, "_plotEc").PlotControl;
                    // Waits until both channels have at least one point.
                    Assert.True(WaitFor(() => plot.GetChannelData("C1Phy").Count > 0 && plot.GetChannelData("E1Phy").Count > 0));
                    var c1 = dev.GetDictPhyValue("C1");
                    var e1 = dev.GetDictPhyValue("E1");
                    var tb1 = dev.GetDictPhyValue("TB1");
                    // A zero product means one of the three values is zero, which would make the
                    // equality checks below pass trivially.
                    Assert.NotEqual(0, c1 * e1 * tb1);
                    // Charge and energy over the channel's own time base.
                    Assert.Equal(new[] { tb1, c1 }, new[] { plot.GetChannelData("C1Phy")[0].X, plot.GetChannelData("C1Phy")[0].Y });
                    // The energy point uses the same time base as its X.
                    Assert.Equal(new[] { tb1, e1 }, new[] { plot.GetChannelData("E1Phy")[0].X, plot.GetChannelData("E1Phy")[0].Y });
                    var meters = Field<MultimeterView>(form, "multimeterCET1");
                    // Compared exactly, since the meter shows the device's value unchanged.
                    Assert.Equal(c1, meters.GetMultimeter("Charge 1").Value);
                    // The energy meter shows the same value as the plot.
                    Assert.Equal(e1, meters.GetMultimeter("Energy 1").Value);
                }
                finally
                {
                    Close(form, tb);
                }
            }
        }

        #endregion

        /// <summary>
        /// Depth-first, pre-order and lazy: each control is yielded before its children, and child
        /// collections are read only while the sequence is being enumerated.
        /// </summary>
        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (var d in All(c)) yield return d;
            }
        }

        #endregion
    }
}
