/*
 * WinForms tests for the expert console, the progress form, the info box, the tool box form and
 * one Win32 message import. All walks a control tree so a test can find a nested control by its
 * type; ConsoleText uses it to read the console's rich text box. ConsoleBench is a testbench with
 * no device, communicator or board, which is enough for the console's message stream and
 * background worker. Modal forms are closed from their Shown event or from another thread, so each
 * test ends without user input.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using OBDEREN.ComInterfaces;
using OBDEREN.Controls;
using OBDEREN.Controls.Console;
using OBDEREN.Controls.Import;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Messaging;
using OBDEREN.Testbench;
using Xunit;

namespace OBDEREN.Tests
{
    /// <summary>A bench without device, communicator and board; the console needs only its messages and worker.</summary>
    public class ConsoleBench : TbBase
    {
        public override ComBase ComB => null;
        public override DeviceBase DeviceB => null;
        public override void Init() { }
        /// <summary>
        /// Connect always fails and CleanUp returns its argument, so no hardware is involved.
        /// </summary>
        public override bool Connect(string port) => false;
        public override bool CleanUp(bool tbResult) => tbResult;
    }

    /// <summary>The WinForms controls of OBDEREN.Controls; they need a display (xvfb-run).</summary>
    public class ControlsTests
    {
        /// <summary>
        /// Yields each child before its own descendants, recursing into every nested container.
        /// </summary>
        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (var d in All(c)) yield return d;
            }
        }

        private static string ConsoleText(ExpertConsole console)
        {
            // Single throws unless the layout holds exactly one ConsoleControl.
            return All(console.ConsoleLayoutControl).OfType<ConsoleControl>().Single().InternalRichTextBox.Text;
        }

        [Fact]
        public void ExpertConsoleShowsMessagesItsFilterLetsThrough()
        {
            var tb = new ConsoleBench();
            // The callback does nothing; these tests use only what the console displays.
            var console = new ExpertConsole(tb, (d, add) => { });
            // Guid texts cannot match anything else already in the console.
            string error = Guid.NewGuid().ToString(), verbose = Guid.NewGuid().ToString(), register = Guid.NewGuid().ToString();
            using (tb.Observable.Subscribe(console.ExpertConsoleWriter))
            {
                tb.PublishMessage(MsgType.Error, error);
                tb.PublishMessage(MsgType.Verbose, verbose);
                // A DayOfWeek value is a message type outside MsgType; the default filter hides
                // it, as it hides Verbose.
                tb.PublishMessage(DayOfWeek.Monday, register);
                // Shown lines read "<type> | <text>".
                Assert.Contains("Error | " + error, ConsoleText(console));
                Assert.DoesNotContain(verbose, ConsoleText(console));
                Assert.DoesNotContain(register, ConsoleText(console));

                // Expert mode widens the filter. The two messages are published again because the
                // earlier copies were not shown.
                console.EnableExpert(true);
                tb.PublishMessage(MsgType.Verbose, verbose);
                tb.PublishMessage(DayOfWeek.Monday, register);
                Assert.Contains("Verbose | " + verbose, ConsoleText(console));
                Assert.Contains("Monday | " + register, ConsoleText(console));
            }
            // The layout control is disposed by hand; nothing else owns it here.
            console.ConsoleLayoutControl.Dispose();
        }

        [Fact]
        public void ExpertConsoleRunsATypedCommand()
        {
            var counter = new Counter();
            var tb = new ConsoleBench();
            tb.BackgrWorker.AddExecutionObject("Counter", counter);
            var console = new ExpertConsole(tb, (d, add) => { });
            // The console has exactly one TextBox, the command line.
            var commandLine = All(console.ConsoleLayoutControl).OfType<TextBox>().Single();
            commandLine.Text = "Counter.Inc();";
            // OnKeyDown is protected, so reflection raises the Enter key press as typing would.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(commandLine, new object[] { new KeyEventArgs(Keys.Enter) });
            // The command runs on the background worker, so the test polls for up to 30 s.
            Assert.True(SpinWait.SpinUntil(() => counter.Count == 1, 30000), "typed command did not run");
            // The command line must be empty once the command has been sent.
            Assert.Equal("", commandLine.Text);
            console.ConsoleLayoutControl.Dispose();
        }

        [Fact]
        public void ProgressFormClosesOnCloseOKFromAnotherThread()
        {
            using (var progress = new ProgressForm { Text = "busy" })
            {
                // CloseOK comes from a background thread while ShowDialog blocks this one; the
                // test expects the dialog to end with OK.
                new Thread(() => { Thread.Sleep(500); progress.CloseOK(); }) { IsBackground = true }.Start();
                Assert.Equal(DialogResult.OK, progress.ShowDialog());
                // A close through CloseOK must not count as a cancellation.
                Assert.False(progress.IsCancellationPending);
                Assert.False(progress.Visible);
            }
        }

        [Fact]
        public void InfoBoxShowsTitleAndText()
        {
            using (var info = new InfoBox { FixedWidthFont = true })
            {
                string shown = null;
                // The text is read and the box closed inside Shown, because ShowDialog blocks
                // until the form closes.
                info.Shown += (s, e) =>
                {
                    // The form's Text holds the title; its single TextBox holds the body.
                    shown = info.Text + "/" + All(info).OfType<TextBox>().Single().Text;
                    info.Close();
                };
                info.ShowDialog("Register Report", "0x00 OPCTL 0x01");
                Assert.Equal("Register Report/0x00 OPCTL 0x01", shown);
                Assert.True(info.FixedWidthFont);
            }
        }

        [Fact]
        public void WmClearDeletesTheSelection()
        {
            using (var textBox = new TextBox { Text = "hello world" })
            {
                // Selects "hello " (six characters, with the space).
                textBox.Select(0, 6);
                // WM_CLEAR deletes the current selection, which leaves "world".
                WindowsImportExtension.SendMessage(textBox.Handle, WindowsImportExtension.User32Messages.WmClear, 0, IntPtr.Zero);
                Assert.Equal("world", textBox.Text);
            }
        }

        [Fact]
        public void ToolBoxFormReturnsTheControlToItsPlace()
        {
            using (var panel = new FlowLayoutPanel())
            {
                // Three 50 by 50 group boxes in one flow panel.
                var boxes = Enumerable.Range(0, 3).Select(i => new GroupBox { Text = "g" + i, Size = new Size(50, 50) }).ToArray();
                panel.Controls.AddRange(boxes);
                // Taking out the middle box makes the tool box form its parent.
                var toolBox = new ToolBoxForm(panel.Controls, boxes[1]);
                toolBox.Show();
                Assert.Same(toolBox, boxes[1].Parent);
                toolBox.Close();
                // After the close, the box must sit between g0 and g2 again.
                Assert.Equal(boxes.Cast<Control>(), panel.Controls.Cast<Control>());
            }
        }
    }
}
