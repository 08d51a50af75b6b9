/*
 * Builds a SourceGrid view of a device register map and wires cell editing back to the device.
 * MakeGrid lays out two 256-address pages, each with a title row, a nibble header row and 16 row
 * pairs whose upper row names a register and whose lower row holds its CellReg value. It also
 * returns a delegate that pushes fresh values into cells by address. Four shared text editors, one
 * per display format, filter keystrokes and, on validation, convert the text through the cell's
 * RegInfo and write it asynchronously, marking the cell changed when the write reports failure.
 * Escape is tracked between the key-down and validation handlers so that a dismissed edit is not
 * sent.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DevAge.Drawing;
using OBDEREN.Common.Utils;
using OBDEREN.MixedSignalDevices;
using SourceGrid;
using SourceGrid.Cells.Editors;
using SourceGrid.Cells.Views;
using ColumnHeader = SourceGrid.Cells.ColumnHeader;
using RowHeader = SourceGrid.Cells.RowHeader;
using TextBox = SourceGrid.Cells.Editors.TextBox;
using Panel = System.Windows.Forms.Panel;


namespace OBDEREN.Controls.Grids
{
    public class GridCtrl
    {
        public readonly IAsyncDeviceAccess DeviceAccess;
        /// <summary>
        /// The key-down handler sets this on every key, so it is true only if Escape was the last
        /// key before validation; the validation handler clears it after each use.
        /// </summary>
        bool _escPressed = false;
        private readonly IMemDerivate _memDerivate;
        /// <summary>
        /// One editor instance per format is shared by every cell in every grid this object builds;
        /// the hex and binary editors work on strings, decimal on long and physical on double.
        /// </summary>
        private readonly TextBox _hexEditor = new TextBox(typeof(string));
        private readonly TextBox _binEditor = new TextBox(typeof(string));
        private readonly TextBox _decEditor = new TextBox(typeof(long));
        private readonly TextBox _phyEditor = new TextBox(typeof(double));

        public GridCtrl(IMemDerivate memDerivate, IAsyncDeviceAccess deviceAccess)
        {
            DeviceAccess = deviceAccess;
            ChangedCellRegs = new List<CellReg>();
            _memDerivate = memDerivate;

            _hexEditor.Control.FormatValue = true;
            _binEditor.Control.FormatValue = true;
            _decEditor.Control.FormatValue = true;
            _phyEditor.Control.FormatValue = true;

            // Only the hex and binary editors get the character filter; all four share the Escape
            // tracking and the send-on-validate handler.
            _hexEditor.Control.PreviewKeyDown += OnEditPreviewKeyDown;
            _hexEditor.KeyPress += OnEditKeyPress;
            _hexEditor.Control.Validated += OnEditValidated;

            _binEditor.Control.PreviewKeyDown += OnEditPreviewKeyDown;
            _binEditor.KeyPress += OnEditKeyPress;
            _binEditor.Control.Validated += OnEditValidated;

            _decEditor.Control.PreviewKeyDown += OnEditPreviewKeyDown;
            _decEditor.Control.Validated += OnEditValidated;

            _phyEditor.Control.PreviewKeyDown += OnEditPreviewKeyDown;
            _phyEditor.Control.Validated += OnEditValidated;
        }

        /// <summary>
        /// Tooltips are set on hover. Cells using the physical editor with physical info show the
        /// unit and LSB, cells without a bit-mask enum type show the raw tooltip, and bit-mask
        /// cells keep the bit list set in MakeGrid.
        /// </summary>
        private void ControlOnMouseHover(object sender, EventArgs eventArgs)
        {
            var grid = sender as Grid;
            if (grid == null)
            {
                return;
            }
            var p = grid.MouseCellPosition;
            var cell = grid.GetCell(p) as CellReg;
            if (cell == null)
            {
                return;
            }
            // ReSharper disable once UnusedVariable
            var addr = cell.Info.Addr;
            // ReSharper disable once UnusedVariable
            var rw = cell.Info.RW;

            // ReSharper disable once UnusedVariable
            var editor = cell.Editor;
            // ReSharper disable once UnusedVariable
            var hexEditor = _hexEditor;
            // ReSharper disable once UnusedVariable
            var binEditor = _binEditor;
            // ReSharper disable once UnusedVariable
            var decEditor = _decEditor;

            var isPhyEditor = cell.Editor == _phyEditor;
            var isPhy = cell.Info.IsPhysical;
            var isBitMask = cell.Info.BitMaskEnumType == null;

            if (isPhyEditor)
            {
                if (isPhy)
                {
                    cell.ToolTipText = cell.Info.PhysicalValueTooltip;
                }
            }
            else if (isBitMask)
            {
                cell.ToolTipText = cell.Info.RAWDataTooltip;
            }
        }

        #region CellReg changed
        /// <summary>
        /// Shared with every CellReg built by this object, which adds and removes itself through
        /// CellReg.Changed, so a non-empty list means at least one edit did not reach the device.
        /// </summary>
        public List<CellReg> ChangedCellRegs { get; set; }
        public bool Changed
        {
            get { return ChangedCellRegs.Count > 0; }
        }


        private void OnEditPreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            // detect if ESC was pressed to dismiss cell edit
            _escPressed = e.KeyCode == Keys.Escape;
        }

        /// <summary>
        /// Returning without setting Handled lets backspace through in every editor, while Handled
        /// = true swallows the character. The hex editor accepts hex digits plus an 'x' typed right
        /// after a lone 0, allowing e.g. "0x1F"; the binary editor likewise accepts 0, 1 and a 'b'
        /// after a lone 0. Keys for other editors pass.
        /// </summary>
        private void OnEditKeyPress(object sender, KeyPressEventArgs keyArgs)
        {
            var pass = true;
            // any editor
            // check for back space
            if (keyArgs.KeyChar == '\b')
            {
                return;
            }

            if (sender == _hexEditor)
            {
                pass = Uri.IsHexDigit(keyArgs.KeyChar);
                if (pass == false)
                {
                    var te = (TextBox)sender;
                    // ReSharper disable once ArrangeRedundantParentheses
                    if (te.Control.Value != null && te.Control.Value.ToString() == "0" && keyArgs.KeyChar == 'x')
                    {
                        pass = true;
                    }
                }
            }
            else if (sender == _binEditor && (keyArgs.KeyChar != '0' && keyArgs.KeyChar != '1'))
            {
                pass = false;
                var te = (TextBox)sender;
                // ReSharper disable once ArrangeRedundantParentheses
                if (te.Control.Value != null && te.Control.Value.ToString() == "0" && keyArgs.KeyChar == 'b')
                {
                    pass = true;
                }
            }

            keyArgs.Handled = !pass;
        }

        /// <summary>
        /// Runs after an editor control validates. It walks from the DevAge text box to its
        /// SourceGrid editor and then to the edited CellReg, and it ignores anything that does not
        /// fit that chain.
        /// </summary>
        private void OnEditValidated(object sender, EventArgs e)
        {
            var devAgeTextBox = sender as DevAge.Windows.Forms.DevAgeTextBox;
            if (devAgeTextBox == null)
            {
                return;
            }
            var textBox = devAgeTextBox.Validator as TextBox;
            if (textBox == null)
            {
                return;
            }

            var cell = textBox.EditCell as CellReg;
            if (cell == null)
            {
                return;
            }

            var addr = cell.Info.Addr;
            var rw = cell.Info.RW;

            object val;
            string reformatedValue;
            // Conversion uses the cell's current CellFormat, so the editor's value type must match
            // it: string for hex and binary, long for decimal, double for physical.
            var result = cell.Info.ConvertFromCellFormat(devAgeTextBox.Value, out reformatedValue, out val);

            // A bad format shows an error and leaves the cell's changed state untouched; the
            // Escape flag is cleared here because the reset at the end is skipped.
            if (result == false)
            {
                _escPressed = false;
                MessageBox.Show(@"Format error!", @"Format error!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // send the reg
            if (rw && !_escPressed)
            {
                // Read-only cells and edits dismissed with Escape are not written, so result keeps
                // the successful conversion value and the cell ends up unchanged.
                result = DeviceAccess.AsyncDeviceWriter(addr, val);
            }

            // mark the cell as changed if sending failed
            cell.Changed = result == false;

            // Cleared after every validation so that an Escape in one edit cannot suppress the
            // next.
            _escPressed = false;
        }
        #endregion

        /// <summary>
        /// The returned grid uses this object's editors and handlers. Each call to updateCell maps
        /// a register address, such as 0x112 (page 1, offset 0x12), to its value cell.
        /// </summary>
        public Grid MakeGrid(out Action<int, object> updateCell)
        {
            int i;
            var grid = new Grid();
            grid.MouseHover += ControlOnMouseHover;
            grid.Dock = DockStyle.Fill;
            grid.AllowDrop = false;
            grid.EnableSort = false;
            // The grid has 68 rows (two pages of 34) and 17 columns (a row-header column plus one
            // column per low address nibble). SourceGrid indexes as grid[row, column], so below, j
            // is a row and s is a column.
            grid.Redim(68, 17);
            grid.ToolTipText = "Device register overview";
            // Rows 0 and 1 are page 0's title and nibble header; page 1's equivalents at rows 34
            // and 35 scroll with the data.
            grid.FixedColumns = 1;
            grid.FixedRows = 2;
            var tooltip = new ToolTip();

            tooltip.SetToolTip(_hexEditor.Control, "Enter or leave cell editor to send, ESC to discard.");
            tooltip.SetToolTip(_decEditor.Control, "Enter or leave cell editor to send, ESC to discard.");
            tooltip.SetToolTip(_binEditor.Control, "Enter or leave cell editor to send, ESC to discard.");
            tooltip.SetToolTip(_phyEditor.Control, "Enter or leave cell editor to send, ESC to discard.");

            // A single context-menu controller with access to all four editors is attached to
            // every name and value cell.
            var popupMenu = new PopupMenu(grid, _hexEditor, _decEditor, _binEditor, _phyEditor);

            grid.BorderStyle = BorderStyle.FixedSingle;

            const int pageWidth = 34;
            const int rowsCount = 16;

            var viewSelectedPageHeader = new Cell
            {
                BackColor = System.Drawing.Color.DeepSkyBlue,
                ForeColor = System.Drawing.Color.White,
                TextAlignment = ContentAlignment.MiddleCenter
            };

            var viewHeader = new Cell
            {
                TextAlignment = ContentAlignment.MiddleCenter
            };

            var viewCell = new Cell
            {
                TextAlignment = ContentAlignment.MiddleCenter,
                BackColor = System.Drawing.Color.Red
            };

            var colHeaderLeft = new SourceGrid.Cells.Views.ColumnHeader
            {
                TextAlignment = ContentAlignment.MiddleCenter
            };

            var colHeaderLeftInverse = new SourceGrid.Cells.Views.ColumnHeader
            {
                TextAlignment = ContentAlignment.MiddleCenter
            };

            var rowHeader = new SourceGrid.Cells.Views.RowHeader
            {
                TextAlignment = ContentAlignment.MiddleCenter
            };

            var toolTipHeader = new SourceGrid.Cells.Controllers.ToolTipText
            {
                IsBalloon = false
            };

            // Row p*34+1, column 0: the blank corner to the left of each page's nibble header row.
            for (var p = 0; p < 2; p++)
            {
                var s = p * pageWidth + 1;
                grid[s, 0] = new ColumnHeader { AutomaticSortEnabled = false };
            }

            var pagesHeaders = new ColumnHeader[2];
            // Row p*34 carries the page title, spanning all 17 columns.
            for (var p = 0; p < 2; p++)
            {
                var c = p * pageWidth;
                pagesHeaders[p] = new ColumnHeader("PAGE " + p) { AutomaticSortEnabled = false };
                grid[c, 0] = pagesHeaders[p];
                grid[c, 0].View = viewSelectedPageHeader;
                grid[c, 0].SetSpan(1, 17);
            }
            // Nibble headers 0x0 to 0xF fill columns 1 to 16, so column s shows addresses ending
            // in s-1.
            for (int p = 0; p < 2; p++)
            {
                i = 0;
                var start = p * pageWidth + 1;
                for (var j = 1; j < rowsCount + 1; j++)
                {
                    grid[start, j] = new ColumnHeader("0x" + i.ToString("X")) { AutomaticSortEnabled = false, View = colHeaderLeftInverse };
                    i++;
                }

            }
            // Sixteen two-row headers per page, labelled 0x0, 0x10 ... 0xF0, each covering a name
            // row and the value row beneath it.
            for (var p = 0; p < 2; p++)
            {
                i = 0;
                var start = p * pageWidth + 2;
                for (var j = start; j < start + pageWidth - 2; j += 2)
                {
                    grid[j, 0] = new RowHeader("0x" + i.ToString("X")) { View = rowHeader };
                    grid[j, 0].SetSpan(2, 1);
                    i += 16;
                }
            }

            // Counter i runs from 0 to 511 across both pages. dictAddrToCellReg feeds the
            // updateCell delegate, and lastRwCell is the last address covered by the most recent
            // atom.
            var dictAddrToCellReg = new Dictionary<int, CellReg>();
            var lastRwCell = -1;
            i = 0;
            for (var p = 0; p < 2; p++)
            {
                var start = p * pageWidth + 2;
                for (var j = start; j < start + pageWidth - 2; j += 2)
                {
                    // ReSharper disable once ForCanBeConvertedToForeach
                    for (var s = 1; s < rowsCount + 1; s++)
                    {
                        // Page-relative address for the tooltip, e.g. i = 0x112 gives 0x12 on page
                        // 1.
                        var ij = i % 256;
                        // Atom registers take precedence and may span several bytes. For an atom
                        // at 0x12 with size 2, lastRwCell becomes 0x13, so a plain register
                        // defined at 0x13 gets no cell of its own.
                        if (Enum.IsDefined(_memDerivate.tAtomRegs, i))
                        {
                            byte size;
                            bool signed;
                            bool unusedFlag;
                            bool isFloat24;
                            _memDerivate.GetAtomFormatSize(i, out size, out signed, out unusedFlag, out isFloat24);

                            var enumAtomReg = Enum.ToObject(_memDerivate.tAtomRegs, i);

                            string stringRegSign;
                            if (isFloat24)
                            {
                                stringRegSign = " (" + size + " bytes float24)";
                            }
                            else
                            {
                                stringRegSign = " (" + size + " bytes" + (signed ? " signed)" : " unsigned)");
                            }

                            var stringEnumAtomReg = enumAtomReg.ToString();

                            var regDetails = "Addr: " + "0x" + ij.ToString("X") + " (Page " + p + ")" + stringRegSign;
                            if (_memDerivate.RegDescriptions.ContainsKey(i))
                            {
                                regDetails += Environment.NewLine + _memDerivate.RegDescriptions[i];
                            }


                            grid[j, s] = new ColumnHeader(stringEnumAtomReg)
                            {
                                ToolTipText = regDetails,
                                View = colHeaderLeft,
                                Editor = null
                            };

                            // Spans size columns, one per byte of the atom, in both the name row
                            // and the value row below.
                            grid[j, s].SetSpan(1, size);
                            grid[j, s].AddController(toolTipHeader);
                            grid[j, s].AddController(popupMenu);
                            // Writability comes from membership in the read/write enum;
                            // non-writable cells get no grid editor through CellReg.Editor.
                            var rw = Enum.IsDefined(_memDerivate.tRegRwDevice, i);
                            string atomUnit2;
                            if (!_memDerivate.AtomUnit.TryGetValue(i, out atomUnit2))
                            {
                                atomUnit2 = null;
                            }
                            #region make editor
                            // Atom cells are physical and start in decimal; the nested Info
                            // initializer and the following assignment both set Dec, matching the
                            // constructor's default.
                            var cellRegAtom = new CellReg(this, i, rw, true, null, null, size, signed, isFloat24, atomUnit2)
                            {
                                Editor = _decEditor,
                                Info = { CellFormat = RegInfo.Format.Dec }
                            };
                            cellRegAtom.Info.CellFormat = RegInfo.Format.Dec;
                            cellRegAtom.ViewChanged = viewCell;
                            cellRegAtom.ViewUnChanged = viewHeader;

                            // The value cell goes in the row directly under its name and starts
                            // with the unchanged view.
                            grid[j + 1, s] = cellRegAtom;
                            grid[j + 1, s].View = viewHeader;
                            grid[j + 1, s].SetSpan(1, size);
                            grid[j + 1, s].AddController(popupMenu);
                            grid[j + 1, s].AddController(toolTipHeader);

                            #endregion

                            dictAddrToCellReg.Add(i, cellRegAtom);
                            lastRwCell = i + size - 1;
                        }
                        else if (i > lastRwCell && Enum.IsDefined(_memDerivate.tRegDevice, i))
                        {
                            // A plain one-byte register, created only when its address is not
                            // inside a preceding atom's span.
                            var enumReg = Enum.ToObject(_memDerivate.tRegDevice, i);

                            var regDetails = "Addr: " + "0x" + ij.ToString("X") + " (Page " + p + ")";
                            if (_memDerivate.RegDescriptions.ContainsKey(i))
                            {
                                regDetails += Environment.NewLine + _memDerivate.RegDescriptions[i];
                            }

                            grid[j, s] = new ColumnHeader(enumReg.ToString())
                            {
                                ToolTipText = regDetails,

                                View = colHeaderLeft,
                                Editor = null
                            };
                            grid[j, s].AddController(toolTipHeader);
                            grid[j, s].AddController(popupMenu);

                            var rw = Enum.IsDefined(_memDerivate.tRegRwDevice, i);
                            var isBitmask = _memDerivate.BitMasks.ContainsKey(i);
                            Type bitMasksEnum = null;
                            string[] bitMasksDesc = null;
                            if (isBitmask)
                            {
                                bitMasksEnum = _memDerivate.BitMasks[i];
                                if (_memDerivate.BitMasksDescriptions.ContainsKey(bitMasksEnum))
                                {
                                    bitMasksDesc = _memDerivate.BitMasksDescriptions[bitMasksEnum];
                                }
                            }

                            // Bit-mask registers pass their enum type and optional descriptions;
                            // registers without masks pass null for both.
                            var cellReg = new CellReg(this, i, rw, false, bitMasksEnum, bitMasksDesc)
                            {
                                Editor = _decEditor,
                                Info = { CellFormat = RegInfo.Format.Dec },
                                ViewChanged = viewCell,
                                ViewUnChanged = viewHeader
                            };
                            grid[j + 1, s] = cellReg;
                            grid[j + 1, s].View = viewHeader;
                            grid[j + 1, s].AddController(popupMenu);

                            if (isBitmask)
                            {
                                var vals = Enum.GetValues(_memDerivate.BitMasks[i]);
                                var idx = "";
                                // Builds one tooltip line per enum member in the form "[n]:Name",
                                // where n is the Log2 of the member's value cast to byte.
                                foreach (var enumRegMask in vals)
                                {
                                    // ReSharper disable once SuggestVarOrType_SimpleTypes
                                    byte r = ((byte)enumRegMask).Log2();
                                    // ReSharper disable once AssignNullToNotNullAttribute
                                    idx += "[" + r + "]:" + enumRegMask + Environment.NewLine;
                                }

                                grid[j + 1, s].ToolTipText = idx;
                                grid[j + 1, s].AddController(toolTipHeader);
                            }

                            dictAddrToCellReg.Add(i, cellReg);
                        }
                        i++;
                    }
                }
            }
            // Clipboard copy and paste are enabled, and AutoSizeCells runs once after every cell
            // is placed so spans and header text are measured.
            grid.ClipboardMode = ClipboardMode.Copy | ClipboardMode.Paste;
            grid.AutoSizeCells();

            // Addresses without a value cell, such as gaps or bytes inside an atom span, are
            // ignored.
            updateCell = (a, val) =>
            {
                if (dictAddrToCellReg.ContainsKey(a) == false)
                {
                    return;
                }
                var cell = dictAddrToCellReg[a];
                WriteToCell(cell, val);
            };


            return grid;
        }

        /// <summary>
        /// Multi-byte atoms accept a long only when not in physical format and a double only in
        /// physical format, and drop any other pairing. Single-byte cells pass every value to
        /// UpdateCell, which rejects what the current format cannot show.
        /// </summary>
        private void WriteToCell(CellReg cell, object value)
        {
            if (cell.Info.AtomSize > 1)
            {
                if (value is long && cell.Info.CellFormat != RegInfo.Format.Phy)
                {
                    cell.UpdateCell(value);
                }
                else if (value is double && cell.Info.CellFormat == RegInfo.Format.Phy)
                {
                    cell.UpdateCell(value);
                }
            }
            else
            {
                cell.UpdateCell(value);
            }
        }
    }
}
