/*
 * Drives the multimeter, register grid, alerts and plot controls the way a user would, and checks
 * what they show. Each test builds a control, hosts it in a shown form, then acts on it through
 * reflection-invoked protected On* handlers or menu PerformClick. It then asserts on labels, cell
 * values, axes or clipboard text. Helpers find nested controls, map register addresses to grid
 * positions, find the cells tagged with a register bit, and write a synthetic isoSPI capture to a
 * temp file. One test sets the device's worker to null and restores it in finally, and one uses a
 * demo board.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using OBDEREN.Controls.Grids;
using OBDEREN.Controls.Multimeter;
using OBDEREN.Controls.Plots;
using OBDEREN.MixedSignalDevices;
using OxyPlot.Annotations;
using SourceGrid;
using SourceGrid.Cells.Models;
using Xunit;
using AlertsView = OBDEREN.Controls.Alerts.Alerts;
using Meter = OBDEREN.Controls.Multimeter.Multimeter;
using ICell = SourceGrid.Cells.ICell;
using TextEditor = SourceGrid.Cells.Editors.TextBox;

namespace OBDEREN.Tests
{
    /// <summary>
    /// The view tests set the device's (shared) background worker and use the demo board, so they run
    /// alone, after the parallel tests.
    /// </summary>
    [CollectionDefinition("Views", DisableParallelization = true)]
    public class ViewsCollection
    {
    }

    /// <summary>
    /// The multimeter, alerts, register grid and plot controls, created and fed as the main window does
    /// it; they need a display (xvfb-run). User input goes in through the controls' own On* methods.
    /// </summary>
    [Collection("Views")]
    public class ViewTests
    {
        #region helpers

        /// <summary>
        /// Docks the control into a fixed 1200x900 form at the screen origin and shows it. Callers
        /// dispose the form through using, which also closes it.
        /// </summary>
        private static Form Host(Control control)
        {
            var form = new Form { ClientSize = new Size(1200, 900), StartPosition = FormStartPosition.Manual, Location = Point.Empty };
            control.Dock = DockStyle.Fill;
            form.Controls.Add(control);
            form.Show();
            // Pumps the queue once, so the first layout and paint run before a test reads item
            // bounds or axis transforms.
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// A lazy, depth-first, pre-order walk over every descendant, so tests can find a nested
        /// label, group box, grid or button without knowing how it is nested.
        /// </summary>
        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (var d in All(c)) yield return d;
            }
        }

        /// <summary>
        /// Looks up the non-public virtual On* handler on Control, matching the overload to the
        /// runtime type of the event args. Invoke then dispatches to the control's override,
        /// raising the same events real input would. A wrong name or argument type finds no method
        /// and the call fails.
        /// </summary>
        private static void Input(Control control, string on, EventArgs e)
        {
            typeof(Control).GetMethod(on, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null)
                .Invoke(control, new object[] { e });
        }

        private static void Key(Control control, Keys key)
        {
            // PreviewKeyDown comes before KeyDown, in the order a real key press delivers them.
            Input(control, "OnPreviewKeyDown", new PreviewKeyDownEventArgs(key));
            Input(control, "OnKeyDown", new KeyEventArgs(key));
        }

        /// <summary>True when the control drops the typed character.</summary>
        private static bool Dropped(Control control, char c)
        {
            var e = new KeyPressEventArgs(c);
            // The control's KeyPress handling sets Handled to reject the character, so the
            // returned flag is the answer.
            Input(control, "OnKeyPress", e);
            return e.Handled;
        }

        private static void Mouse(Control control, string on, MouseButtons button, double x, double y)
        {
            // MouseEventArgs takes integers, so fractional coordinates (for example from an
            // OxyPlot transform) are truncated toward zero. The click count is 1 and the wheel
            // delta is 0.
            Input(control, on, new MouseEventArgs(button, 1, (int)x, (int)y, 0));
        }

        /// <summary>Moves the mouse onto a shown menu's item and clicks it.</summary>
        private static void Click(ToolStrip menu, ToolStripItem item)
        {
            // The centre of the item's bounds, in the strip's client coordinates. For example, an
            // item at X=2 with width 100 gives x=52.
            var x = item.Bounds.X + item.Bounds.Width / 2;
            var y = item.Bounds.Y + item.Bounds.Height / 2;
            // The move comes first so the strip selects the item under the pointer before the down
            // and up events reach it.
            Mouse(menu, "OnMouseMove", MouseButtons.None, x, y);
            Mouse(menu, "OnMouseDown", MouseButtons.Left, x, y);
            Mouse(menu, "OnMouseUp", MouseButtons.Left, x, y);
        }

        private static ToolStripMenuItem MenuItem(ToolStrip menu, params string[] path)
        {
            // Each step needs exactly one item with that text. Single throws on none or on
            // duplicates, so a renamed menu entry fails the test here.
            var item = menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == path[0]);
            foreach (var text in path.Skip(1))
                item = item.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
            return item;
        }

        private static OBDEREN2947_8_9 Device2947()
        {
            // A fresh device model set to the 2947 derivative and used without a board. Its
            // registers are filled through SetDict.
            var dev = new OBDEREN2947_8_9();
            dev.SetDerivative(OBDEREN2947_8_9.Derivates.OBDEREN2947);
            dev.NormalizePhysicalUnits();
            return dev;
        }

        /// <summary>
        /// The value cell of a register in the grid: per page of 256 addresses a "PAGE" row, a header
        /// row, then a name row and a value row for each 16 addresses, one column per low nibble.
        /// </summary>
        private static Position ValueCell(int addr)
        {
            // Each page takes 34 rows: the PAGE row, the header row, then 16 name/value row pairs,
            // so the first value row is 3. Column 0 is left of the nibble columns. For example,
            // 0x90 (144) gives row 0*34 + 3 + 9*2 = 21 and column 1, while 0x100 (256) gives row
            // 34 + 3 = 37 and column 1.
            return new Position(addr / 256 * 34 + 3 + addr % 256 / 16 * 2, addr % 16 + 1);
        }

        /// <summary>
        /// The Format items (Hexadecimal, Decimal, Binary, Physical) of the menu a right click on a
        /// register opens; that menu is modal, so the tests select the cells and click its items.
        /// </summary>
        private static Dictionary<string, MenuItem> FormatMenu(Grid grid, Position cell)
        {
            // FindController returns the cell's PopupMenu controller. Its private context menu is
            // read by reflection because showing it would block the test.
            var popup = grid[cell].FindController(typeof(PopupMenu));
            var menu = (ContextMenu)typeof(PopupMenu).GetField("_cellContextMenu", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(popup);
            // The first top-level item is the Format submenu. Its items are keyed by text, so
            // duplicate texts would make ToDictionary throw.
            return menu.MenuItems[0].MenuItems.Cast<MenuItem>().ToDictionary(m => m.Text);
        }

        /// <summary>What the main window does when a device is connected (FormMain.InitStatusAlert).</summary>
        private static AlertsView StatusAlerts(OBDEREN2947_8_9 dev)
        {
            var alerts = new AlertsView { DeviceAccess = dev };
            var bitMasks = dev.BitMasks;
            foreach (var alert in bitMasks)
            {
                // The mask of an alert register is the entry named like it with "M" appended, as
                // STATIPM (0x8A) is for STATIP (0x82).
                var mask = bitMasks.FirstOrDefault(m => m.Value.Name == alert.Value.Name + "M");
                // FirstOrDefault on the dictionary yields a default pair with a null Value when
                // there is no mask. Such registers get no block.
                if (mask.Value == null) continue;
                // Missing descriptions leave the arrays null, and they are passed on as null.
                dev.BitMasksDescriptions.TryGetValue(mask.Value, out string[] maskDescriptions);
                dev.BitMasksDescriptions.TryGetValue(alert.Value, out string[] alertDescriptions);
                // Enum.ToObject turns the integer register keys into values of the device's
                // register enum type, which PopulateGrid and UpdateBits are given.
                alerts.PopulateGrid(Enum.ToObject(dev.tRegDevice, mask.Key), Enum.ToObject(dev.tRegDevice, alert.Key),
                    mask.Value.Name, alert.Value.Name, mask.Value, alert.Value, maskDescriptions, alertDescriptions);
            }
            return alerts;
        }

        /// <summary>The cells tagged with a register bit, left to right (mask; or alert, latched alert).</summary>
        private static ICell[] BitCells(Grid grid, OBDEREN2947_8_9 dev, int addr, int bit)
        {
            // The tag is the bit as a value of that register's bit enum. Equals matches on both
            // type and value, so a bit of another register with the same number is not picked up.
            var tag = Enum.ToObject(dev.BitMasks[addr], bit);
            // Scans every cell position and skips empty ones. Ordering by column gives the mask
            // cell, or the current and then the latched alert cell.
            return Enumerable.Range(0, grid.RowsCount).SelectMany(r => Enumerable.Range(0, grid.ColumnsCount).Select(c => grid[r, c]))
                .Where(c => c != null && tag.Equals(c.Tag)).OrderBy(c => c.Column.Index).ToArray();
        }

        private static void Click(Grid grid, ICell cell)
        {
            // The grid draws inside a 1-pixel border.
            var x = grid.Columns.GetAbsoluteLeft(cell.Column.Index) + 4;
            // The 4-pixel offset puts the point inside the cell, past the border and the cell's
            // edge.
            var y = grid.Rows.GetAbsoluteTop(cell.Row.Index) + 4;
            Mouse(grid, "OnMouseDown", MouseButtons.Left, x, y);
            Mouse(grid, "OnMouseUp", MouseButtons.Left, x, y);
        }

        /// <summary>
        /// A differential isoSPI capture as the scope writes it (8 header bytes, little-endian floats,
        /// 1 ns apart): CS falling, one byte MSB first, CS rising, one pulse per microsecond.
        /// </summary>
        private static string IsoSpiCapture(byte mosi)
        {
            // 500 zero samples of idle come before the first pulse. At 1 ns per sample that is 500
            // ns.
            var samples = new List<float>(new float[500]);
            // Each pulse fills exactly 1000 samples (1 µs): halfNs at the given level, halfNs at
            // the opposite level, then zeros.
            void Pulse(float firstHalf, int halfNs)
            {
                samples.AddRange(Enumerable.Repeat(firstHalf, halfNs));
                samples.AddRange(Enumerable.Repeat(-firstHalf, halfNs));
                samples.AddRange(new float[1000 - 2 * halfNs]);
            }
            // CS falling is a long (150 ns half) pulse starting negative. Data bits use 50 ns
            // halves.
            Pulse(-1, 150);
            for (var bit = 7; bit >= 0; bit--)
                Pulse((mosi >> bit & 1) == 1 ? 1 : -1, 50);
            Pulse(1, 150);
            // The total is 500 + 10*1000 + 500 = 11000 samples.
            samples.AddRange(new float[500]);

            // A unique temp name keeps the two captures of a test apart. The caller deletes the
            // files in finally.
            var path = Path.Combine(Path.GetTempPath(), "isospi-" + Guid.NewGuid().ToString("N") + ".bin");
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // Eight zero header bytes come before the samples.
                w.Write(new byte[8]);
                // BinaryWriter writes each float as 4 little-endian bytes.
                foreach (var s in samples) w.Write(s);
            }
            return path;
        }

        #endregion

        #region multimeter

        [Fact]
        public void MultimeterShowsTheValueInTheUnitPickedFromItsMenu()
        {
            var view = new MultimeterView();
            // AddMultimeter returns the key that GetMultimeter resolves. The assert below checks
            // that the name "Current" finds the same instance.
            var dmm = view.GetMultimeter(view.AddMultimeter("Current", false));
            dmm.SetUnit(0, "A", 1, 5, 0.001);
            // The second unit scales by 1000, so 5 A and 0.001 A become 5000 and 1 in mA.
            dmm.SetUnit(1, "mA", 1000, 5000, 1);
            using (Host(view))
            {
                var reading = All(dmm).OfType<Label>().Single(l => l.Name == "LblCurrent");
                var menu = All(dmm).OfType<GroupBox>().Single().ContextMenuStrip;
                dmm.Value = 0.25;
                Assert.Same(dmm, view.GetMultimeter("Current"));
                // The mA unit is the one checked at first, so 0.25 A reads as 250.0 mA.
                Assert.Equal("+250.0 mA", reading.Text);

                // The menu must be shown for its items to have bounds that Click can aim at.
                menu.Show(dmm, Point.Empty);
                Assert.Equal(new[] { "A", "mA" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
                Assert.True(((ToolStripMenuItem)menu.Items[1]).Checked);
                Click(menu, menu.Items[0]);

                // Picking A reformats the current value at once, without a new Value being set.
                Assert.Equal("+0.25 A", reading.Text);
            }
        }

        /// <summary>
        /// The reading shows as many digits as the range and one LSB need; one unit gives no menu.
        /// </summary>
        [Fact]
        public void MultimeterPrecisionFollowsRangeAndLsb()
        {
            var dmm = new Meter();
            dmm.SetUnit(0, "V", 1, 250, 0.001);
            using (Host(dmm))
            {
                var reading = All(dmm).OfType<Label>().Single(l => l.Name == "LblCurrent");
                dmm.Value = 12.34567;
                // The 0.001 step gives three decimals, so 12.34567 rounds to 12.346.
                Assert.Equal("+12.346 V", reading.Text);
                // Only the plus sign is hidden. A negative reading keeps its minus, and -0.5 shows
                // as "-0.5 V".
                dmm.HidePositiveSign = true;
                dmm.Value = -0.5;
                Assert.Equal("-0.5 V", reading.Text);

                var menu = All(dmm).OfType<GroupBox>().Single().ContextMenuStrip;
                menu.Show(dmm, Point.Empty);
                // With a single unit, showing the context menu leaves it invisible.
                Assert.False(menu.Visible);
            }
        }

        #endregion

        #region register grid

        [Fact]
        public void RegisterGridShowsTheDeviceRegistersOnTwoPages()
        {
            var dev = Device2947();
            var grid = new GridCtrl(dev, dev).MakeGrid(out Action<int, object> updateCell);

            // 68 rows are two pages of 34. 17 columns are the leading column plus one per low
            // nibble.
            Assert.Equal(68, grid.RowsCount);
            Assert.Equal(17, grid.ColumnsCount);
            Assert.Equal("PAGE 0", grid[0, 0].Value);
            Assert.Equal("PAGE 1", grid[34, 0].Value);
            var i = ValueCell(0x90);
            Assert.Equal("I", grid[i.Row - 1, i.Column].Value);
            Assert.Equal(3, grid[i.Row, i.Column].ColumnSpan);
            var mask = ValueCell(0x8A);
            Assert.Equal("STATIPM", grid[mask.Row - 1, mask.Column].Value);
            var c1Th = ValueCell(0x100);
            Assert.Equal("C1TH", grid[c1Th.Row - 1, c1Th.Column].Value);

            updateCell(0x8A, (byte)5);
            updateCell(0x90, -1000L);
            updateCell(0x100, 7L);
            Assert.Equal((byte)5, grid[mask].Value);
            Assert.Equal(-1000L, grid[i].Value);
            Assert.Equal(7L, grid[c1Th].Value);
        }

        [Fact]
        public void RegisterEditWritesOnEnterShowsAFailedWriteRedAndEscDiscards()
        {
            var dev = Device2947();
            // SetDict sets the cached register value the grid cell shows, with no board involved.
            dev.SetDict(0x8A, 0x01);
            var gridCtrl = new GridCtrl(dev, dev);
            var grid = gridCtrl.MakeGrid(out _);
            var pos = ValueCell(0x8A);
            var cell = (CellReg)grid[pos];
            var editor = (TextEditor)cell.Editor;
            // The worker is saved because it is shared with the other view tests, and the finally
            // block puts it back even when an assert fails.
            var worker = dev.BackgrWorker;
            // Without a board and its worker the device refuses every write.
            dev.BackgrWorker = null;
            try
            {
                using (Host(grid))
                {
                    // StartEdit through a CellContext opens the cell's TextBox editor, as a user
                    // edit would.
                    new CellContext(grid, pos, cell).StartEdit();
                    editor.Control.Text = "3";
                    // Escape discards the typed text. The cell keeps its byte 1 and the grid
                    // records no change.
                    Key(editor.Control, Keys.Escape);
                    Assert.Equal((byte)1, cell.Value);
                    Assert.False(gridCtrl.Changed);

                    new CellContext(grid, pos, cell).StartEdit();
                    editor.Control.Text = "3";
                    // Enter commits: the parsed decimal text becomes a long 3, and the cell joins
                    // ChangedCellRegs. Its red background marks the write the device refused.
                    Key(editor.Control, Keys.Enter);
                    Assert.Equal(3L, cell.Value);
                    Assert.Equal(new[] { cell }, gridCtrl.ChangedCellRegs);
                    Assert.Equal(Color.Red, ((SourceGrid.Cells.Views.Cell)cell.View).BackColor);

                    // A read-only register (STATIP) opens no editor.
                    var readOnly = ValueCell(0x82);
                    new CellContext(grid, readOnly, grid[readOnly]).StartEdit();
                    // An EditCell that stays null shows that the editor never attached to the
                    // read-only cell.
                    Assert.Null(editor.EditCell);
                }
            }
            finally
            {
                dev.BackgrWorker = worker;
            }
        }

        [Fact]
        public void RegisterPopupMenuSwitchesTheShownFormat()
        {
            var dev = Device2947();
            // 0x2A is 42, which is 0b101010 in binary.
            dev.SetDict(0x8A, 0x2A);
            // I = 1000 LSB
            dev.SetDict(0x90, 0x00);
            dev.SetDict(0x91, 0x03);
            dev.SetDict(0x92, 0xE8);
            var grid = new GridCtrl(dev, dev).MakeGrid(out _);
            var mask = ValueCell(0x8A);
            var i = ValueCell(0x90);
            var format = FormatMenu(grid, mask);
            // The second argument keeps earlier selections, so both cells are selected and one
            // menu click reformats both.
            grid.Selection.SelectCell(mask, true);
            grid.Selection.SelectCell(i, true);

            format["Hexadecimal"].PerformClick();
            // Hex shows no leading zeros: 1000 is "0x3E8", not "0x0003E8".
            Assert.Equal(new object[] { "0x2A", "0x3E8" }, new[] { grid[mask].Value, grid[i].Value });
            format["Binary"].PerformClick();
            Assert.Equal(new object[] { "0b101010", "0b1111101000" }, new[] { grid[mask].Value, grid[i].Value });
            // STATIPM has no physical value and keeps its format.
            format["Physical"].PerformClick();
            Assert.Equal(new object[] { "0b101010", dev.GetDictPhyValue(0x90) }, new[] { grid[mask].Value, grid[i].Value });
            format["Decimal"].PerformClick();
            // Decimal gives back each register's raw type: a byte for the 8-bit mask and a long
            // for the 24-bit I.
            Assert.Equal(new object[] { (byte)0x2A, 1000L }, new[] { grid[mask].Value, grid[i].Value });
        }

        /// <summary>
        /// Hex cells take hex digits, binary cells 0 and 1; a "0x"/"0b" prefix may follow a lone 0.
        /// </summary>
        [Fact]
        public void RegisterHexAndBinaryEditorsTakeOnlyTheirDigits()
        {
            var dev = Device2947();
            dev.SetDict(0x8A, 0x01);
            var grid = new GridCtrl(dev, dev).MakeGrid(out _);
            var mask = ValueCell(0x8A);
            var format = FormatMenu(grid, mask);
            grid.Selection.SelectCell(mask, true);

            format["Hexadecimal"].PerformClick();
            var hex = ((TextEditor)grid[mask].Editor).Control;
            // 0, a and F are kept, G is dropped and backspace passes. Dropped reports the Handled
            // flag of each press.
            Assert.Equal(new[] { false, false, false, true, false }, "0aFG\b".Select(c => Dropped(hex, c)));
            hex.Text = "1";
            // An "x" is only taken after a lone 0, so after "1" it is dropped.
            Assert.True(Dropped(hex, 'x'));
            hex.Text = "0";
            Assert.False(Dropped(hex, 'x'));

            format["Binary"].PerformClick();
            var bin = ((TextEditor)grid[mask].Editor).Control;
            // 0 and 1 pass, while 2 and a are dropped.
            Assert.Equal(new[] { false, false, true, true }, "012a".Select(c => Dropped(bin, c)));
            bin.Text = "0";
            Assert.False(Dropped(bin, 'b'));
        }

        /// <summary>
        /// Edited text becomes the register's raw type: hex and binary strings (prefix optional,
        /// excess digits dropped), decimal numbers saturated, physical values as they are.
        /// </summary>
        [Fact]
        public void RegInfoConvertsBetweenCellTextAndRegisterValues()
        {
            var dev = Device2947();
            var reg = new RegInfo(dev, 0x8A, true, false) { CellFormat = RegInfo.Format.Hex };
            // Text without the prefix is accepted and comes back in the normalized "0x" form.
            Assert.True(reg.ConvertFromCellFormat("2A", out var shown, out var value));
            Assert.Equal("0x2A", shown);
            Assert.Equal((byte)0x2A, value);
            // Digits beyond the register width are dropped: 0x1234 in a byte keeps 0x34. In this
            // case no shown text is returned.
            Assert.True(reg.ConvertFromCellFormat("0x1234", out shown, out value));
            Assert.Null(shown);
            Assert.Equal((byte)0x34, value);

            reg.CellFormat = RegInfo.Format.Bin;
            Assert.True(reg.ConvertFromCellFormat("11", out shown, out value));
            Assert.Equal("0b11", shown);
            Assert.Equal((byte)3, value);

            reg.CellFormat = RegInfo.Format.Dec;
            // 300 is over the byte range and saturates at 255.
            Assert.True(reg.ConvertFromCellFormat(300L, out shown, out value));
            Assert.Equal((byte)255, value);
            // In decimal format the input must already be a number, and a string is rejected.
            Assert.False(reg.ConvertFromCellFormat("12", out shown, out value));

            reg.CellFormat = RegInfo.Format.Phy;
            // The mask register has no physical value, so converting to Phy fails.
            Assert.False(reg.ConvertToCellFormat(1.5, out _));

            // A 3-byte signed atom is held as an int.
            var atom = new RegInfo(dev, 0x90, true, true, atomSize: 3, atomSigned: true, atomUnit: "A") { CellFormat = RegInfo.Format.Hex };
            Assert.Equal(typeof(int), atom.RawType);
            // -1 shows as 24 bits, 0xFFFFFF, the atom's width rather than the 32 bits of an int.
            Assert.True(atom.ConvertToCellFormat(-1, out var text));
            Assert.Equal("0xFFFFFF", text);
            atom.CellFormat = RegInfo.Format.Phy;
            // In Phy format the double passes through unchanged.
            Assert.True(atom.ConvertFromCellFormat(-1.5, out shown, out value));
            Assert.Equal(-1.5, value);

            // A 48-bit unsigned atom: a negative decimal saturates at zero, binary shows its bits.
            var time = new RegInfo(dev, 0x90, true, true, atomSize: 6, atomSigned: false) { CellFormat = RegInfo.Format.Dec };
            Assert.True(time.ConvertFromCellFormat(-1L, out shown, out value));
            // The unsigned 48-bit atom is held as a ulong, and -1 saturates to 0.
            Assert.Equal(0UL, value);
            time.CellFormat = RegInfo.Format.Bin;
            Assert.True(time.ConvertToCellFormat(5UL, out text));
            // Binary drops leading zeros, so 5 is "0b101".
            Assert.Equal("0b101", text);
        }

        #endregion

        #region alerts

        [Fact]
        public void AlertsShowTheStatusBitsAndLatchPastAlertsUntilCleared()
        {
            var dev = Device2947();
            var alerts = StatusAlerts(dev);
            using (Host(alerts))
            {
                var grid = All(alerts).OfType<Grid>().Single();
                // ih and il are bits 0x01 and 0x02 of the status register 0x82. ihMask is bit 0x01
                // of its mask 0x8A.
                var ih = BitCells(grid, dev, 0x82, 0x01);
                var il = BitCells(grid, dev, 0x82, 0x02);
                var ihMask = BitCells(grid, dev, 0x8A, 0x01).Single();

                // 0x05 sets bits 0x01 and 0x04, so ih is on and il is off.
                alerts.UpdateBits(Enum.ToObject(dev.tRegDevice, 0x82), 0x05, true);
                alerts.UpdateBits(Enum.ToObject(dev.tRegDevice, 0x8A), 0x01, true);
                // Each alert bit has two cells: the current state as a bool and the latched state
                // as a CheckState.
                Assert.Equal(new object[] { true, CheckState.Checked }, ih.Select(c => c.Value));
                Assert.Equal(new object[] { false, CheckState.Unchecked }, il.Select(c => c.Value));
                Assert.Equal(true, ((SourceGrid.Cells.CheckBox)ihMask).Checked);
                // The icon comes from the cell's image model, rendered for that cell's position.
                System.Drawing.Image Icon(ICell c) => ((IImage)((SourceGrid.Cells.Cell)c).Model.FindModel(typeof(IImage))).GetImage(new CellContext(grid, new Position(c.Row.Index, c.Column.Index), c));
                Assert.NotSame(Icon(ih[0]), Icon(il[0]));
                Assert.NotSame(Icon(ih[1]), Icon(il[1]));

                // Once the bit clears, the latched cell turns Indeterminate to show a past alert.
                alerts.UpdateBits(Enum.ToObject(dev.tRegDevice, 0x82), 0x00, true);
                Assert.Equal(new object[] { false, CheckState.Indeterminate }, ih.Select(c => c.Value));
                // Clear Icons resets the latched cell to Unchecked.
                All(alerts).OfType<System.Windows.Forms.Button>().Single(b => b.Text == "Clear Icons").PerformClick();
                Assert.Equal(CheckState.Unchecked, ih[1].Value);
            }

            // A header without alert register beside the next block's header on the same row.
            var blocks = new AlertsView { MaximumRows = 6 };
            var status = Enum.ToObject(dev.tRegDevice, 0x82);
            // This block has no alert register, so it is only a header with mask cells.
            // MaximumRows 6 makes the next block start beside it.
            blocks.PopulateGrid(Enum.ToObject(dev.tRegDevice, 0x8A), null, "M", null, dev.BitMasks[0x8A], dev.BitMasks[0x8A], null, null);
            // 0x8B serves as the mask register of this block, with the 0x8A bit enum, and 0x82 is
            // its alert register.
            blocks.PopulateGrid(Enum.ToObject(dev.tRegDevice, 0x8B), status, "M", "A", dev.BitMasks[0x8A], dev.BitMasks[0x82], null, null);
            using (Host(blocks))
            {
                blocks.UpdateBits(status, 0x01, true);
                // The status bit cells of the second block still update as in the first.
                Assert.Equal(new object[] { true, CheckState.Checked }, BitCells(All(blocks).OfType<Grid>().Single(), dev, 0x82, 0x01).Select(c => c.Value));
            }
        }

        [Fact]
        public void AlertsMaskClickWritesTheMaskRegister()
        {
            // The demo board starts with 0x01 in register 0x8A.
            using (var board = new DemoBoard("OBDEREN2947", "dc590", "0x8A 01\n"))
            {
                Assert.True(board.Connect());
                var dev = board.Dev;
                Assert.True(dev.ReadAllPages());
                var alerts = StatusAlerts(dev);
                using (Host(alerts))
                {
                    var grid = All(alerts).OfType<Grid>().Single();
                    // Loads the mask read from the board into the grid: bit 0x01 is checked and
                    // bit 0x02 is not.
                    alerts.UpdateBits(Enum.ToObject(dev.tRegDevice, 0x8A), dev.GetDictRegs(0x8A, 1)[0], true);
                    var ilMask = (SourceGrid.Cells.CheckBox)BitCells(grid, dev, 0x8A, 0x02).Single();
                    Assert.Equal(false, ilMask.Checked);

                    // A click on the unchecked IL mask checkbox toggles it.
                    Click(grid, ilMask);

                    Assert.Equal(true, ilMask.Checked);
                    // The write reaches the cache later, so the test polls for up to 10 s until
                    // 0x01 | 0x02 = 0x03 appears.
                    Assert.True(SpinWait.SpinUntil(() => dev.GetDictRegs(0x8A, 1)[0] == 0x03, 10000), "mask not written");
                    // A read-back from the board confirms that the write reached the device, not
                    // just the cache.
                    Assert.Equal(new byte[] { 0x03 }, dev.ReadRegs(0x8A, 1));
                }
            }
        }

        #endregion

        #region plots

        /// <summary>
        /// Builds a time axis, a current axis, two circular current channels, and high and low
        /// thresholds on channel 1.
        /// </summary>
        private static Scope PlotIvpt()
        {
            // As FormMain.InitPlotCtrl and MakePlotsIvpt2949 set it up.
            var scope = new Scope { BackColor = SystemColors.Control, Name = "PlotIVPT", Tag = "Plot: Curr., Volt., Pwr, Temp." };
            var plot = scope.PlotControl;
            plot.SetOrAddAxis("Time", "s", "t", "Bottom", PlotCtrl.AxisType.Linear);
            plot.SetOrAddAxis("Current", "A", "I", "Left", PlotCtrl.AxisType.Linear);
            plot.SetOrAddChannel("Current 1", "I1Phy", "I", "t", PlotCtrl.LineSeriesType.Circular);
            plot.SetOrAddChannel("Current 2", "I2Phy", "I", "t", PlotCtrl.LineSeriesType.Circular);
            plot.SetOrAddThreshold("I1Phy", "I1THPhy", "I1TLPhy", PlotCtrl.ThreshSel.Both);
            plot.AddExportAllContextMenuEntry();
            return scope;
        }

        [Fact]
        public void PlotChannelFillsZoomsToFitAndExportsItsValues()
        {
            var scope = PlotIvpt();
            var plot = scope.PlotControl;
            using (Host(scope))
            {
                for (var k = 0; k <= 10; k++)
                    plot.UpdateChannel("I1Phy", k * k / 10.0, (double)k);
                Assert.Equal(11, plot.GetChannelData("I1Phy").Count);

                MenuItem(plot.ThePlot.ContextMenuStrip, "Zoom", "Zoom fit all").PerformClick();
                // Data 0..10 plus 10 % on each side.
                Assert.Equal(new[] { -1.0, 11.0 }, new[] { plot.GetAxis("t").ActualMinimum, plot.GetAxis("t").ActualMaximum });
                // The current data also spans 0..10 (10*10/10 at k=10), so it gets the same padded
                // range.
                Assert.Equal(new[] { -1.0, 11.0 }, new[] { plot.GetAxis("I").ActualMinimum, plot.GetAxis("I").ActualMaximum });

                MenuItem(plot.ThePlot.ContextMenuStrip, "Export to Clipboard", "Current 1").PerformClick();
                // The export is CSV text with one time,value pair per line under a header.
                var lines = Clipboard.GetText().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(new[] { "time,I1Phy", "0,0", "1,0.1", "2,0.4" }, lines.Take(4));
                Assert.Equal("10,10", lines.Last());
            }
        }

        /// <summary>
        /// "All Channels" puts the channels side by side; a shorter channel is padded with empty fields.
        /// </summary>
        [Fact]
        public void PlotExportOfAllChannelsPadsTheShorterChannel()
        {
            var scope = PlotIvpt();
            var plot = scope.PlotControl;
            using (Host(scope))
            {
                plot.UpdateChannel("I1Phy", 0.5, 1.0);
                plot.UpdateChannel("I1Phy", 1.5, 2.0);
                plot.UpdateChannel("I2Phy", -2.0, 1.0);

                MenuItem(plot.ThePlot.ContextMenuStrip, "Export to Clipboard", "All Channels").PerformClick();

                var lines = Clipboard.GetText().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                // I2Phy has one point, so the second data row ends with two empty fields.
                Assert.Equal(new[] { "time,I1Phy,time,I2Phy", "1,0.5,1,-2", "2,1.5,," }, lines);
            }
        }

        [Fact]
        public void PlotThresholdDraggedWithTheMouseReportsItsNewValue()
        {
            var scope = PlotIvpt();
            var plot = scope.PlotControl;
            var reported = new List<ThresholdUpdateEventArgs>();
            plot.ThresholdUpdateEvent += (s, e) => reported.Add(e);
            using (Host(scope))
            {
                for (var k = 0; k <= 10; k++)
                    plot.UpdateChannel("I1Phy", k, (double)k);
                // The high threshold sits at 8 and the low one at 2.
                plot.UpdateTrackThreshold("I1THPhy", 8.0);
                plot.UpdateTrackThreshold("I1TLPhy", 2.0);
                // Zoom fit, a refresh and a message pump make the axes hold the final transform
                // before values turn into pixels.
                plot.ZoomFit();
                scope.RefreshPlot(true);
                Application.DoEvents();

                var high = plot.ThePlotModel.Annotations.OfType<LineAnnotation>().Single(a => (string)a.Tag == "I1THPhy");
                var x = plot.ThePlotModel.PlotArea.Center.X;
                // The press lands on the high line: its value 8 in screen pixels, at the plot
                // centre horizontally.
                var y = high.YAxis.Transform(8.0);
                Mouse(plot.ThePlot, "OnMouseDown", MouseButtons.Left, x, y);
                // A drag 40 pixels down lowers the value, because screen y grows downward.
                Mouse(plot.ThePlot, "OnMouseMove", MouseButtons.Left, x, y + 40);
                Mouse(plot.ThePlot, "OnMouseUp", MouseButtons.Left, x, y + 40);

                var e = Assert.Single(reported);
                Assert.Equal("I1THPhy", e.Key);
                // Mouse truncates y+40 to an int, so the expected value uses that same pixel.
                Assert.Equal(high.YAxis.InverseTransform((int)(y + 40)), e.Val, 6);
                Assert.True(e.Val < 8.0);
                // The annotation itself moved to the value it reported.
                Assert.Equal(e.Val, high.Y);
            }
        }

        [Fact]
        public void IsoSpiDecoderDecodesACaptureIntoItsTable()
        {
            // As FormMain.InitPlotCtrl creates the decoder; "isoSPI open..." then loads the file.
            var scope = new Scope { BackColor = SystemColors.Control, Name = "PlotIsoSPIDecoder", TabIndex = 0, Tag = "isoSPI decoder" };
            var capture = IsoSpiCapture(0xA5);
            var second = IsoSpiCapture(0x5A);
            try
            {
                using (Host(scope))
                {
                    // The table is shown once before any load and again after each load.
                    scope.ShowPlotTable();

                    Assert.True(scope.LoadPlotTable(capture));
                    scope.ShowPlotTable();

                    // The frame group is found by its label, with 0xA5 sent on MOSI and 0xFF read
                    // on MISO.
                    var frame = scope.PltTbl.Grouper.Groups.Single(g => g.Value.ToString().Contains("M:0xA5 S:0xFF"));
                    var first = (OBDEREN.Common.Utils.IsoSpiTools.TestData)frame.FirstRow;
                    Assert.Equal(new[] { "0xA5", "0xFF", "Valid" }, new[] { first.Mosi, first.Miso, first.Note });
                    // The first data pulse starts at 1500 ns, as traced in IsoSpiCapture, checked
                    // to 9 decimal places.
                    Assert.Equal(1.5e-6, double.Parse(first.Time), 9);
                    // The grid row is bound to the group object itself.
                    Assert.Contains(scope.PltTbl.Table.Rows.Cast<DataGridViewRow>(), r => r.DataBoundItem == frame);
                    // The level trace: the idle start, then three level changes for each of the 10 pulses.
                    Assert.Equal(31, scope.PlotControl.GetChannelData("ChBKey").Count);

                    // A second capture replaces the first in the bound table.
                    Assert.True(scope.LoadPlotTable(second));
                    scope.ShowPlotTable();
                    // After the second load exactly one 0x5A frame group exists, and no 0xA5 group
                    // is left.
                    Assert.Single(scope.PltTbl.Grouper.Groups, g => g.Value.ToString().Contains("M:0x5A S:0xFF"));
                    Assert.DoesNotContain(scope.PltTbl.Grouper.Groups, g => g.Value.ToString().Contains("M:0xA5"));
                }
            }
            finally
            {
                // The temp captures are deleted even when an assert fails.
                File.Delete(capture);
                File.Delete(second);
            }
        }

        #endregion
    }
}
