/*
 * Adds a right-click menu and a bit-detail popup to the register cells of a SourceGrid grid.
 * OnMouseUp picks the clicked cell, or for a column header the cell below it. It stores that cell
 * in _selectedCell and _cellContext, sets the selection and the menu state, and then shows the
 * menu. The menu handlers work either on that stored cell or on the current grid selection. Format
 * items swap cells among up to four editors passed in by the caller, Write/Read send each selected
 * register's address to its device access, Details and Confirm edit a value bit by bit, and Export
 * copies the grid as comma-separated text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using OBDEREN.Common.Utils;
using SourceGrid;
using SourceGrid.Cells;
using SourceGrid.Cells.Controllers;
using SourceGrid.Cells.Editors;
using Control = System.Windows.Forms.Control;
using TextBox = SourceGrid.Cells.Editors.TextBox;
using Button = System.Windows.Forms.Button;
using Label = System.Windows.Forms.Label;
using ColumnHeader = SourceGrid.Cells.ColumnHeader;

namespace OBDEREN.Controls.Grids
{
    public class PopupMenu : ControllerBase
    {
        /// <summary>
        /// Placeholder bit descriptions passed with DefaultBitMask to fill the bit list at
        /// construction, before any cell supplies its own enum.
        /// </summary>
        private static readonly string[] DefaultBitMaskDescr =
        {
            "BIT0 Description",
            "BIT1 Description",
            "BIT2 Description",
            "BIT3 Description",
            "BIT4 Description",
            "BIT5 Description",
            "BIT6 Description",
            "BIT7 Description"
        };

        /// <summary>
        /// Each member is a single bit, from BIT0 = 1 up to BIT7 = 128, so one byte value covers
        /// eight check boxes.
        /// </summary>
        private enum DefaultBitMask : byte
        {
            BIT0 = 0b0000_0001,
            BIT1 = 0b0000_0010,
            BIT2 = 0b0000_0100,
            BIT3 = 0b0000_1000,
            BIT4 = 0b0001_0000,
            BIT5 = 0b0010_0000,
            BIT6 = 0b0100_0000,
            BIT7 = 0b1000_0000
        }


        /// <summary>
        /// Context of the last right-clicked register cell; UpdateCell starts editing through it.
        /// </summary>
        private SourceGrid.CellContext _cellContext;
        private readonly ContextMenu _cellContextMenu;
        private readonly ContextMenuStrip _cellStripContextMenu;
        private readonly CheckedListBox _clbBits;
        private readonly ToolTip _clbToolTip;
        private readonly ToolStripCustom _tsBits;
        private readonly ToolStripCustom _tsiDescr;
        private readonly ToolStripCustom _tsiConfirm;
        /// <summary>
        /// Index i here matches index i of _editors (hex, dec, bin, phy); the constructor,
        /// OnMouseUp and MenuFormatItem_Click all rely on that pairing, and index 3 is re-enabled
        /// or disabled per cell.
        /// </summary>
        private readonly MenuItem[] _menuItemsFormat = {
            new MenuItem(@"Hexadecimal"),
            new MenuItem(@"Decimal"),
            new MenuItem(@"Binary"),
            new MenuItem(@"Physical")
        };
        private readonly TextBox _hexEditor, _decEditor, _binEditor, _phyEditor;
        private readonly TextBox[] _editors;
        private CellReg _selectedCell;
        private readonly GridVirtual _theGrid;
        /// <summary>
        /// Index of the bit item under the mouse; -1 means none and suppresses the tooltip.
        /// </summary>
        private int _ttIndex = -1;

        public PopupMenu(GridVirtual grid, TextBox hexEditor = null, TextBox decEditor = null,
            TextBox binEditor = null, TextBox phyEditor = null)
        {
            _theGrid = grid;
            _hexEditor = hexEditor;
            _decEditor = decEditor;
            _binEditor = binEditor;
            _phyEditor = phyEditor;
            _editors = new[]{_hexEditor, _decEditor,_binEditor,_phyEditor};
            for (var i = 0; i < _menuItemsFormat.Length; i++)
            {
                // Items start enabled, so a format item gets the Click handler exactly when its
                // editor was supplied; a null editor leaves it disabled with no handler.
                if (_editors[i] == null) _menuItemsFormat[i].Enabled = false;
                if (_menuItemsFormat[i].Enabled) _menuItemsFormat[i].Click += MenuFormatItem_Click;
            }

            var miCm=new MenuItem[]
            {
                new MenuItem(@"Format", _menuItemsFormat),
                new MenuItem(@"Details"),
                new MenuItem(@"Write"),
                new MenuItem(@"Read"),
                new MenuItem(@"-"),
                new MenuItem(@"Select All"),
                new MenuItem(@"Export All to Clipboard")
            };
            // Indices follow miCm: 1 Details, 2 Write, 3 Read, 5 Select All, 6 Export; 4 is the
            // separator and Format only opens its submenu. OnMouseUp toggles MenuItems[1] by the
            // same index.
            miCm[1].Click +=MenuDetails_Click;
            miCm[2].Click += MenuWrite_Click;
            miCm[3].Click += MenuRead_Click;
            miCm[5].Click += MenuSelectAll_Click;
            miCm[6].Click += MenuExport_Click;
            _cellContextMenu = new ContextMenu(miCm);
            
            _clbToolTip = new ToolTip();
            var cmbClear = new Button
            {
                Text = @"Confirm changes",
                AutoSize = true
            };
            // The strip hosts the confirm button; Enter pressed in the strip or the bit list
            // clicks it through DetailsViewKeyPress.
            _tsiConfirm = new ToolStripCustom(cmbClear) { AutoSize = true };
            _tsiConfirm.ConfirmButton.Click +=ConfirmChangesClicked;
            var label = new Label
            {
                Text = @"Description",
                AutoSize = true,
                BackColor = Color.Transparent
            };
            _tsiDescr = new ToolStripCustom(label) {AutoSize = true};
            _clbBits = new CheckedListBox {FormattingEnabled = true, Name = "RegBitMap"};
            // Filled with the default bits here; MenuDetails_Click clears and refills the list for
            // each cell.
            FormControlUtils.PopulateClb(_clbBits, typeof(DefaultBitMask), DefaultBitMaskDescr);
            _clbBits.MouseHover += clbBits_MouseHover;
            _clbBits.MouseMove += clbBits_MouseMove;
            _tsBits = new ToolStripCustom(_clbBits) { AutoSize = true};
            _tsBits.KeyPress +=DetailsViewKeyPress;
            // AutoSize is off because MenuDetails_Click computes the strip size itself.
            _cellStripContextMenu = new ContextMenuStrip{AutoSize = false};
            
            _cellStripContextMenu.Items.Add(_tsiDescr);
            _cellStripContextMenu.Items.Add(_tsBits);
            _cellStripContextMenu.Items.Add(_tsiConfirm);
            _cellStripContextMenu.KeyPress += DetailsViewKeyPress;
        }

        private void MenuExport_Click(object sender, EventArgs e)
        {
            // Positions of every cell in the grid's complete range, visited in the order they come
            // back.
            var column = _theGrid.CompleteRange.GetCellsPositions();
            // The array has one slot per grid row, indexed by row number; rows never visited stay
            // null and print as blank lines.
            var stringBuilders = new string[_theGrid.Rows.Count];
            var prev = "";
            var prevCol =string.Empty;
            string[] prevRow = {};
            foreach (var position in column)
            {
                var currentRow = position.Row;
                var currentCol = position.Column;
                // At column 0 of a row, the previous row's text is split back into fields so odd
                // rows can check whether the cell above was left blank.
                if (currentRow>0)if(currentCol==0) prevRow = stringBuilders[currentRow - 1].Split(',');
                var c = _theGrid.GetCell(position);
                var currentStr = prev;
                // prev carries the previous cell's text across iterations; currentStr holds it for
                // comparing with the current cell to collapse repeated values.
                var current = prev = c == null ? "" : c.ToString();
                if (stringBuilders[currentRow] == null)
                {
                    // A row's first cell is blanked when it equals the first cell of the previous
                    // row and the row index is above 2; for example, two rows beginning "CTRL"
                    // give the second one an empty first field.
                    stringBuilders[currentRow] =string.Equals(current,prevCol) && currentRow>2? "":current;
                    prevCol = current;
                }
                else if (currentRow % 2 == 0 && string.Equals(current,currentStr))
                {
                    // On even rows a cell equal to its left neighbour adds only an empty field, so
                    // "A","A","B" becomes "A,,B".
                    stringBuilders[currentRow] +="," ;
                }
                else if (currentRow % 2 == 1 && string.Equals(current,currentStr)&& prevRow.Length>currentCol && string.IsNullOrEmpty(prevRow[currentCol]))
                {
                    // On odd rows a repeat is blanked only if the same column in the row above is
                    // blank, so repeats stay visible unless the row above collapsed there too.
                    stringBuilders[currentRow] +="," ;
                }
                else
                {
                    stringBuilders[currentRow] +="," + current ;
                }
            }

            var str = "";
            foreach (var sb in stringBuilders)
            {
                // Null slots concatenate as empty text, giving a blank line for that row.
                str += sb+Environment.NewLine;
            }
            Clipboard.SetText(str);
        }

        private void MenuWrite_Click(object sender, EventArgs e)
        {
            // Adjacent positions that return the same CellReg object, such as one cell covering
            // several positions, are written only once through last.
            var c = GetSelectedCellRegEnum();
            CellReg last=null;

            foreach (var cellReg in c)
            {
                if (last == cellReg) continue;
                last = cellReg;
                var addr = cellReg.Info.Addr;
                string s;
                object o;
                // Turns the displayed value into a raw object using the cell's current format; on
                // failure b stays false and an error box is shown.
                var b = cellReg.Info.ConvertFromCellFormat(cellReg.Value, out s, out o);
                if (b)
                {
                    b = cellReg.DeviceAccess.AsyncDeviceWriter(addr, o);
                }
                else
                {
                    MessageBox.Show(@"Format error!", @"Format error!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // Changed stays set when conversion or the write call fails, and is cleared only
                // when the writer returns true.
                cellReg.Changed = !b;
            }
        }

        private IEnumerable<CellReg> GetSelectedCellRegEnum()
        {
            // Deferred query: positions with no cell or a non-register cell are dropped, and it is
            // re-evaluated each time it is enumerated.
            var c = _theGrid.Selection.GetSelectionRegion().GetCellsPositions()
                .Select(p => new { p, cell = _theGrid.GetCell(p) as CellReg }).Where(a => a.cell != null)
                .Select(a => a.cell);
            return c;
        }

        private void MenuRead_Click(object sender, EventArgs e)
        {
            var c = GetSelectedCellRegEnum();
            CellReg last = null;
            foreach (var cellReg in c)
            {
                if (last == cellReg) continue;
                last = cellReg;
                var addr = cellReg.Info.Addr;
                var b = cellReg.DeviceAccess.AsyncDeviceReader(addr);
                // Changed is cleared only when the reader returns true.
                cellReg.Changed = !b;
            }
        }

        private void DetailsViewKeyPress(object sender, KeyPressEventArgs e)
        {
            // Enter (carriage return) acts as the Confirm button.
            if (e.KeyChar == '\r')
                _tsiConfirm.ConfirmButton.PerformClick();
        }

        private void ConfirmChangesClicked(object so, EventArgs eva)
        {
            // Read-only registers ignore confirmation.
            if (!_selectedCell.Info.RW)
                return;
            // The checked bits become the value converted and written by UpdateCell.
            var bv = FormControlUtils.GetSelectValue(_clbBits);
            UpdateCell(_selectedCell, bv);
            if (!(_selectedCell.Editor is TextBox eTextBox))
                return;
            _selectedCell.Editor.EnableEdit = true;
            var tb = eTextBox.Control;
            var p = new Point(tb.Width / 2, tb.Height / 2);
            var screenPos = tb.PointToScreen(p);
            // Moves the mouse pointer to the centre of the now-editing text box.
            Cursor.Position = screenPos;
        }

        private void clbBits_MouseMove(object sender, MouseEventArgs e)
        {
            // IndexFromPoint gives -1 away from any item; the tooltip is refreshed only when the
            // index changes, not on every move.
            var i=_clbBits.IndexFromPoint(e.Location);
            if (_ttIndex == i)
                return;
            _ttIndex = i;
            ShowToolTip();
        }

        private void clbBits_MouseHover(object sender, EventArgs e)
        {
            ShowToolTip();
        }

        private void ShowToolTip()
        {
            if (_ttIndex <= -1)
                return;
            var s = _clbBits.Items[_ttIndex];

            _clbToolTip.ToolTipTitle = s.ToString();
            // Uses the item's Tag when it is an ObjectContainerStr<object>, otherwise a generic
            // text.
            _clbToolTip.SetToolTip(_clbBits, s is ObjectContainerStr<object> oc ? oc.Tag : "bit description");
        }


        /// <summary>
        /// Any mouse button on a column header redirects to the cell below it: header (0,2) becomes
        /// (1,2), returning if that row does not exist or holds no cell. Otherwise only the right
        /// button continues.
        /// </summary>
        public override void OnMouseUp(CellContext sender, MouseEventArgs e)
        {
            base.OnMouseUp(sender, e);

            GridVirtual grid = sender.Grid;
            Position pos = sender.Position;
            ICellVirtual cell = grid.GetCell(pos);
            if (cell is ColumnHeader)
            {
                var p = new Position(pos.Row + 1, pos.Column);
                if (grid.Rows.Count <= p.Row)
                    return;
                cell = grid.GetCell(p);
                if (cell == null)
                    return;
                sender = new CellContext(grid, p, cell);
                pos = p;
            }
            else if (e.Button != MouseButtons.Right)
            {
                return;
            }

            // Hides any open cell tooltip before the menu appears.
            if (cell.FindController(typeof(ToolTipText)) is ToolTipText toolTextController)
                toolTextController.OnMouseLeave(sender, new EventArgs());

            _cellContext = sender;
            // A non-register cell leaves _selectedCell null, so no menu is shown.
            _selectedCell = cell as CellReg;

            if (_selectedCell == null)
                return;

            // Checked before the selection changes: right-clicking inside a selection keeps it for
            // Write/Read/Format; outside, it is replaced by this single cell.
            var isPosIn = grid.Selection.GetSelectionRegion().Contains(pos);
            if (_phyEditor != null && _selectedCell.Info.IsPhysical)
            {
                _menuItemsFormat[3].Enabled = true;
            }
            else
            {
                _menuItemsFormat[3].Enabled = false;
            }
            for (var i = 0; i < _menuItemsFormat.Length; i++)
            {
                // Check marks the format whose editor the cell uses now; none are checked if it
                // uses another editor.
                _menuItemsFormat[i].Checked = _editors[i]== _selectedCell.Editor;
            }

            // Details is available only when the register has a bitmask enum.
            _cellContextMenu.MenuItems[1].Enabled = _selectedCell.Info.BitMaskEnumType!=null;
            if (!isPosIn)
            {
                grid.Selection.ResetSelection(false);
                grid.Selection.SelectCell(pos, true);
            }


            _cellContextMenu.Show(sender.Grid, new Point(e.X, e.Y));
        }

        private void MenuDetails_Click(object sender, EventArgs e)
        {
            if (_selectedCell == null)
                return;
            var id=_selectedCell.Row.Index; 
            var idx=_selectedCell.Column.Index;
            // The column header is taken from the row directly above the cell; its tooltip text
            // becomes the strip's description label.
            var p = new Position(id - 1,idx);
            var colHeader = (ColumnHeader) _theGrid.GetCell(p);
            if (_selectedCell.Info.BitMaskEnumType == null)
                return;
            _clbBits.Items.Clear();
            FormControlUtils.PopulateClb(_clbBits, _selectedCell.Info.BitMaskEnumType,
                _selectedCell.Info.BitMasksDescriptions);
            // Sets the check boxes from the cell's current byte, parsed by GetByteFromCell.
            FormControlUtils.Update(_clbBits, GetByteFromCell(_selectedCell));
            _tsiDescr.Text = colHeader.ToolTipText;
            _tsBits.Enabled = true;
            // The confirm button is hidden for read-only registers.
            _tsiConfirm.Visible = _selectedCell.Info.RW;
            var maxWidth = 0;
            var totalHeight = 0;
            // Width is the widest item and height the sum of preferred heights. With items 120x20,
            // 150x80 and 130x25 and padding 2 on each side, the size is 158 by 137.
            foreach (var o in _cellStripContextMenu.Items)
            {
                if (!(o is ToolStripItem tsi)) continue;
                tsi.AutoSize = true;
                var o1 = tsi.GetPreferredSize(new Size(0, 0));
                maxWidth = o1.Width > maxWidth ? o1.Width : maxWidth;
                totalHeight += o1.Height;
            }

            var actualWH = new Size(maxWidth, totalHeight);
            actualWH.Width += _cellStripContextMenu.Padding.Horizontal * 2;
            actualWH.Height += _cellStripContextMenu.Padding.Vertical * _cellStripContextMenu.Items.Count;
            _cellStripContextMenu.Size = actualWH;

            // Opens at the mouse pointer's screen position, not relative to the grid.
            _cellStripContextMenu.Show(Cursor.Position);
        }

        private void MenuSelectAll_Click(object sender, EventArgs e)
        {
            // Starts after the fixed rows and columns, so header cells are not selected.
            var range = new Range(_theGrid.FixedRows, _theGrid.FixedColumns,
                _theGrid.Rows.Count - 1, _theGrid.Columns.Count - 1);
            _theGrid.Selection.SelectRange(range, true);
        }

        private void MenuFormatItem_Click(object sender, EventArgs e)
        {
            
            PositionCollection selectionRegion = _theGrid.Selection.GetSelectionRegion().GetCellsPositions();
            TextBox editor = null;
            for (var i = 0; i < _menuItemsFormat.Length; i++)
            {
                // The clicked item is matched by reference to find its editor index.
                if (sender != _menuItemsFormat[i]) continue;
                editor = _editors[i];
                break;
            }
            if (editor == null)
                return;
            foreach (var p in selectionRegion)
                {
                    var cell = _theGrid.GetCell(p);
                    ChangeEditor(editor, cell);
                }
        }

        private byte GetByteFromCell(CellReg cell)
        {
            // Parses the value by the cell's current editor: hex string, decimal value limited to
            // byte, or binary string. Any other editor, such as the physical one, yields 0, so
            // Details then shows no bits checked.
            if (cell.Editor == _hexEditor)
            {
                return (byte) ((string) cell.Value).HexTo(typeof(byte));
            }
            if(cell.Editor == _decEditor)
            {
                return (byte) cell.Value.ChangeTypeLimit(typeof(byte));
            }
            if (cell.Editor == _binEditor)
            {
                var s = (string) cell.Value;
                return (byte) (StringExtension.BinStringTo(typeof(byte), s));
            }
            return 0;
        }

        private void ChangeEditor(TextBox toEditor, ICellVirtual iCellVirtual)
        {
            CellReg cell = null;
            if(iCellVirtual!=null)
                cell= iCellVirtual as CellReg;
            if (cell == null)
                return;
            if (cell.Editor == toEditor)
                return;
            // The physical branch sets its own tooltip and returns early, so the raw-data tooltip
            // below applies only to hex, decimal and binary.
            if (toEditor == _phyEditor)
            {
                if (!cell.Info.IsPhysical)
                    return;
                cell.ToolTipText = cell.Info.PhysicalValueTooltip;
                var phy = cell.Info.ReadPhy();
                cell.Changed = false;
                cell.Value = phy;
                cell.Editor = _phyEditor;
                cell.Info.CellFormat = RegInfo.Format.Phy;
                return;
            }

            else if (toEditor == _hexEditor)
            {
                // Raw formats reload the value through ReadRaw and clear Changed. Hex and binary
                // are rendered as "0x"/"0b" strings sized by AtomSize, while decimal stores the
                // raw value itself.
                cell.Value = "0x" + cell.Info.ReadRaw().ToHexString(cell.Info.AtomSize);
                cell.Changed = false;
                cell.Editor = _hexEditor;
                cell.Info.CellFormat = RegInfo.Format.Hex;
            }
            else if (toEditor == _decEditor)
            {
                cell.Value = cell.Info.ReadRaw();
                cell.Changed = false;
                cell.Editor = _decEditor;
                cell.Info.CellFormat = RegInfo.Format.Dec;
            }
            else if (toEditor == _binEditor)
            {
                cell.Value = "0b" + cell.Info.ReadRaw().ToBinString(cell.Info.AtomSize);
                cell.Changed = false;
                cell.Editor = _binEditor;
                cell.Info.CellFormat = RegInfo.Format.Bin;
            }
            else return;
            // With a bitmask enum the existing tooltip is kept; otherwise the raw-data tooltip is
            // set.
            if (cell.Info.BitMaskEnumType == null)
            {
                cell.ToolTipText = cell.Info.RAWDataTooltip;
            }
        }

        private void UpdateCell(CellReg cell, object value)
        {
            if (cell == null)
                return;
            object o;

            // If conversion to the cell's format fails, nothing is edited.
            if (!cell.Info.ConvertToCellFormat(value, out o))
                return;
            // Editing starts on the stored right-click context, and the converted value goes into
            // the open text box editor's control rather than into cell.Value; for other editors,
            // editing starts but no value is set.
            _cellContext.StartEdit();
            if (!(cell.Editor is TextBox))
                return;
            ((TextBox) cell.Editor).Control.Value = o;
        }
    }
}
