using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using OBDEREN.Common.Utils;
using OBDEREN.Controls.Multimeter;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Testbench;
using OBDEREN2947_8_9_GUI;
using WeifenLuo.WinFormsUI.Docking;
using Xunit;

namespace OBDEREN.Tests
{
    /// <summary>
    /// The main window (016): start arguments and program name, and the window itself started on a
    /// bench against the demo board stand-in (needs a display and LD_PRELOAD=stubs/board/ptyshim.so).
    /// </summary>
    [Collection("Views")]
    public class GuiTests
    {
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        [Fact]
        public void ProgramNameSelectsDerivativeAndVariant()
        {
            Assert.Equal(new[] { "OBDEREN2947", "65" }, Program.NameParts("/opt/gui/OBDEREN2947-65.exe"));
            Assert.Equal(new[] { "OBDEREN2949" }, Program.NameParts("OBDEREN2949.exe"));
        }

        [Fact]
        public void WithoutTestbenchTypeTheDc590BenchOfTheDerivativeIsCreated()
        {
            Assert.Equal("TbDC590OBDEREN2949", TbBase.Create(Program.BenchArguments("OBDEREN2949", new string[0])).GetType().Name);
            Assert.Equal("TbDC590OBDEREN2947_8_9", TbBase.Create(Program.BenchArguments("OBDEREN2947", new string[0])).GetType().Name);
            var args = Program.BenchArguments("OBDEREN2949", new[] { "TestbenchType=\"Tba<OBDEREN2947_8_9, ComMunduinoBinIF, DC2732A_OBDEREN2949>\"", "EnableExpert=true" });
            var tb = TbBase.Create(args);
            Assert.Equal("TbMundBinIFLTC2949", tb.GetType().Name);
            Assert.True(tb.EnableExpert);
        }

        [Fact]
        public void RestartReplacesTheArgumentsOfItsParameters()
        {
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
            Assert.Equal(new[] { "TestbenchType=TbDC590OBDEREN2949", "Exec=\"Tb.AutoConnect=false;\"", "EnableExpert=true" },
                Program.RestartArguments(current, expert));
        }

        [Fact]
        public void NoTypedTextUnlocksTheExtendedModes()
        {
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
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            tb = TbBase.Create(Program.BenchArguments(chip, new[] { "Exec=\"Tb.AutoConnect=false;\"" }));
            var form = new FormMain(tb, chip, new[] { chip });
            form.Show();
            typeof(FormMain).GetMethod("ConnectComPort", Private).Invoke(form, new object[] { board.Port, "Auto", (byte)0 });
            return form;
        }

        private static void Close(FormMain form, TbBase tb)
        {
            form.Close();
            form.Dispose();
            tb.CleanUp();
        }

        private static T Field<T>(FormMain form, string name) => (T)typeof(FormMain).GetField(name, Private).GetValue(form);

        private static bool WaitFor(Func<bool> condition)
        {
            for (var end = DateTime.Now.AddSeconds(20); DateTime.Now < end; Thread.Sleep(50))
            {
                Application.DoEvents();
                if (condition()) return true;
            }
            return false;
        }

        [Theory]
        [InlineData("OBDEREN2949", "Current 1", "I1")]
        [InlineData("OBDEREN2947", "Current", "I")]
        public void MainWindowConnectsAndItsMultimeterShowsTheCurrent(string chip, string meter, string atom)
        {
            using (var board = new DemoBoard(chip, "dc590", "0x90 00 27 10\n"))
            {
                var form = Start(chip, board, out var tb);
                try
                {
                    Assert.StartsWith("Connected via " + board.Port, Field<ToolStripStatusLabel>(form, "lableConnected").Text);
                    var dmm = Field<MultimeterView>(form, "multimeterIVP0").GetMultimeter(meter);
                    Assert.True(WaitFor(() => dmm.Value != 0));
                    var expected = ((OBDEREN2947_8_9)tb.DeviceB).GetDictPhyValue(atom);
                    Assert.NotEqual(0, expected);
                    Assert.Equal(expected, dmm.Value, 9);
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
            using (var board = new DemoBoard("OBDEREN2949", "dc590", ""))
            {
                var form = Start("OBDEREN2949", board, out var tb);
                try
                {
                    var dev = (OBDEREN2947_8_9)tb.DeviceB;
                    var cont = All(Field<MainCtrl>(form, "mainOpCtrl")).OfType<CheckBox>().Single(c => c.Text == "Continuous" && c.Appearance == Appearance.Button);
                    // A click checks the button and writes the bit.
                    typeof(Control).GetMethod("OnClick", Private).Invoke(cont, new object[] { EventArgs.Empty });
                    Assert.True(WaitFor(() => dev.GetDictCNTBit));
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
            using (var board = new DemoBoard("OBDEREN2949", "dc590", ""))
            {
                var form = Start("OBDEREN2949", board, out var tb);
                try
                {
                    var windows = Field<Dictionary<Control, ToolWindow>>(form, "_controlsInsideToolWindows").Values;
                    var alerts = windows.Single(w => w.Text == "Alerts");
                    Field<ToolStripMenuItem>(form, "setDefaultLayoutToolStripMenuItem").PerformClick();
                    alerts.Hide();
                    Assert.True(alerts.IsHidden);
                    Field<ToolStripMenuItem>(form, "getDefaultLayoutToolStripMenuItem").PerformClick();
                    Assert.False(windows.Single(w => w.Text == "Alerts").IsHidden);
                    // Reset takes the built-in layout: the multimeters docked left, the plots as documents.
                    Field<ToolStripMenuItem>(form, "resetDefaultLayoutToolStripMenuItem").PerformClick();
                    Assert.Equal(DockState.DockLeft, windows.Single(w => w.Text == "Multimeter: Slots").DockState);
                    Assert.Equal(DockState.Document, windows.Single(w => w.Text == "Histogram").DockState);
                }
                finally
                {
                    Close(form, tb);
                }
            }
        }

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
