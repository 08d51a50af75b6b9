/*
 * Builds a grid-based editor for device alert registers. Each PopulateGrid call adds an embedded
 * block headed by a cell spanning three columns, with one row per bit holding a mask checkbox, a
 * current alert cell and a latched alert icon, and it moves to the next group of four columns once
 * MaximumRows would be exceeded. Header tags carry the mask and alert register selectors plus a
 * byte[3] of the last mask, alert and latched values, and _dictTagToRow maps each selector to its
 * header row. UpdateBits pushes register values into these cells and latches alerts, while
 * ReadAll, WriteAll and mask toggles go through DeviceAccess. A context menu switches among four
 * icon designs, hides the raw alert column and resets the latched icons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using SourceGrid.Cells;
using SourceGrid.Cells.Controllers;
using SourceGrid.Cells.Editors;
using SourceGrid.Cells.Views;
using SourceGrid;
using SG = SourceGrid.Cells;
using OBDEREN.Common.Utils;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Common;
using System.ComponentModel;
using Button = SourceGrid.Cells.Button;
using CheckBox = SourceGrid.Cells.CheckBox;
using Cell = SourceGrid.Cells.Views.Cell;
using ColumnHeader = SourceGrid.Cells.ColumnHeader;
using Label = System.Windows.Forms.Label;
using OBDEREN.Common.Resources;
using System.Linq;
using SourceGrid.Cells.Virtual;

namespace OBDEREN.Controls.Alerts
{
    /// <summary>
    /// UserControl for designing alarms GUI for devices.
    /// <remarks>Windows Forms doesn't provide good support for GUI design. There are some helper alignment features 
    /// but with very limited functionality, no row or column spanning, etc.. 
    /// SourceGrid is optimized for showing a large number of dynamically added information in a grid while
    /// still providing the needed GUI design features and the need of customized controls.
    /// </remarks>
    /// </summary>
    public sealed partial class Alerts : UserControl
    {
        /// <summary>
        /// Attached to the grid in InitGrid; holds the Design submenu, the persistent-only toggle
        /// and the reset entry.
        /// </summary>
        private readonly ContextMenu _cm;
        /// <summary>
        /// One item per icon design; ApplyLayout leaves only the item of the applied design
        /// checked.
        /// </summary>
        private readonly MenuItem[] _cmMenuItems;
        /// <summary>
        /// Sizes _cmMenuItems and bounds the index ApplyLayout accepts, so both image tables need
        /// this many rows.
        /// </summary>
        private const int NoOfLayouts = 4;
        /// <summary>
        /// Per design, icons for the latched states in the order of _chkTristate: unchecked,
        /// indeterminate (occurred in the past), checked.
        /// </summary>
        private readonly Image[][] _imagesTristate;
        /// <summary>
        /// Per design, icons for the current alert in the order of _chkBinary: false, then true.
        /// </summary>
        private readonly Image[][] _imagesBinary;
        /// <summary>
        /// Its Checked state is set to the hide flag by ShowHideAlertRAW, so it tells whether the
        /// raw alert column is hidden.
        /// </summary>
        private readonly MenuItem _persOnlyMi = new MenuItem("Persistent only");
        /// <summary>
        /// Calls ResetLatchedAlerts from the context menu, which is still reachable after
        /// RemoveButtons hides the bottom panel.
        /// </summary>
        private readonly MenuItem _resetBtnReplacement = new MenuItem("Reset icons");
        private readonly Bitmap _icoWarningModern = new Icon(Resources.icoWarningModern, 16, 16).ToBitmap();
        private readonly Bitmap _icoSemaphGreen = new Icon(Resources.icoSemaphGreen, 16, 16).ToBitmap();
        private readonly Bitmap _icoSemaphOrange = new Icon(Resources.icoSemaphOrange, 16, 16).ToBitmap();
        private readonly Bitmap _icoSemaphRed = new Icon(Resources.icoSemaphRed, 16, 16).ToBitmap();
        private readonly Bitmap _icoError = new Icon(Resources.icoError, 16, 16).ToBitmap();
        private readonly Bitmap _icoCheckedBig = new Icon(Resources.icoCheckedBig, 16, 16).ToBitmap();
        private readonly Bitmap _icoGreenPlus = new Icon(Resources.icoGreenPlus, 16, 16).ToBitmap();
        private readonly Bitmap _icoCheck = new Icon(Resources.icoCheck, 16, 16).ToBitmap();
        /// <summary>
        /// Empty 16x16 bitmap used as the "no alert" icon of design 3.
        /// </summary>
        private readonly Bitmap _icoBlank = new Bitmap(16, 16);
        /// <summary>
        /// Keys of the latched image map; key k selects image k of the active design row.
        /// </summary>
        private readonly object[] _chkTristate = { CheckState.Unchecked, CheckState.Indeterminate, CheckState.Checked };
        /// <summary>
        /// Keys of the current-alert image map, paired with the two icons of a design row.
        /// </summary>
        private readonly object[] _chkBinary = { false, true };
        /// <summary>
        /// Passed to each image alert cell at creation; ApplyLayout swaps the images in this map
        /// and redraws the grid instead of touching the cells.
        /// </summary>
        private readonly ImageCaptionBoundImg _alertImageMap;
        /// <summary>
        /// Passed to each latched cell at creation and refilled by ApplyLayout or
        /// SetLatchedAlertIcons.
        /// </summary>
        private readonly ImageCaptionBoundImg _latchedAlertImageMap;

        // for checking only the allowed mask of each alert event 
        private EditorBase _alertEditor;

        // indexes column where the next device register cells will be set
        private int _currentEmbColumn = 0;
        /// <summary>
        /// Selector set through EmulatedAlertStatus; the cell carrying it as tag shows a status
        /// computed by UpdateBits from mask and alert bits.
        /// </summary>
        private object _emulatedAlertStatus;
        /// <summary>
        /// Selector set through GlobalAlertEnable; its cell locates the block whose header supplies
        /// _alertValues and _alertBCtlAddr.
        /// </summary>
        private object _globalAlertEnable;

        /// <summary>
        /// Null when the property value was null or no mask or alert cell has it as tag; UpdateBits
        /// updates the emulated cells only when both have values.
        /// </summary>
        private Position? _emulatedAlertStatusCellPosNullable;
        private Position? _globalAlertEnableCellPosNullable;
        /// <summary>
        /// Last positions found; a later failed search leaves these at their previous value.
        /// </summary>
        private Position _emulatedAlertStatusCellPos;
        private Position _globalAlertEnableCellPos;
        /// <summary>
        /// Latched cell next to the emulated status cell, at column - AlertIndex +
        /// LatchedAlertIndex, one column to its right.
        /// </summary>
        private Position _emulatedLAlertStatusCellPos;

        // keeps values to mask bits, status bits and latched bits
        private byte[] _alertValues;
        /// <summary>
        /// Mask selector of the header above the global-enable cell, as an int; AlertGEDeviceDict
        /// reads its raw dictionary value.
        /// </summary>
        private int _alertBCtlAddr;
        /// <summary>
        /// Header view for blocks that have an alert register; blocks with only a mask register get
        /// the bold variant.
        /// </summary>
        private Cell _pageHeaderView;
        private Cell _pageHeaderBoldView;
        /// <summary>
        /// Shared by every row-0 column header made by CreateColumnHeader.
        /// </summary>
        private SG.Views.ColumnHeader _colHeaderView;
        /// <summary>
        /// Controller added to every cell that has a tooltip, so one instance serves the whole
        /// grid.
        /// </summary>
        private ToolTipText _toolTipCtl;
        /// <summary>
        /// Its CheckedChanged writes the toggled mask bit to the device through
        /// cbCtr_CheckedChanged.
        /// </summary>
        private SG.Controllers.CheckBox _cbCtr;
        /// <summary>
        /// Its Executed event runs the Action stored in a button cell's tag.
        /// </summary>
        private SG.Controllers.Button _btnCtrl;

        // where to add next 
        private int _currentRowIndex = 1;
        /// <summary>
        /// Shared by all mask cells, with the box to the right of the caption.
        /// </summary>
        private SourceGrid.Cells.Views.CheckBox _maskView;
        private SG.Views.Button _buttonView;

        // reuse is faster than always recreate
        private IView _latchedAlertView;
        /// <summary>
        /// Replaced by a checkbox view when AlertAsCheckBox is set; in image mode it takes the view
        /// of the first alert cell created.
        /// </summary>
        private IView _alertView;
        /// <summary>
        /// Editor with EditableMode.None shared by all mask cells.
        /// </summary>
        private EditorBase _maskEditor;
        /// <summary>
        /// Offsets inside a block of four columns: mask at 0, alert at 1, latched alert at 2, and
        /// the fourth column left empty as spacing. The same numbers index the byte[3] in each
        /// header tag.
        /// </summary>
        private const int LatchedAlertIndex = 2;
        private const int AlertIndex = LatchedAlertIndex - 1;
        private const int MaskIndex = LatchedAlertIndex - 2;

        /// <summary>
        /// Keeps, what know of the device's register selectors and which matches the corresponding
        /// grid's row index.
        /// </summary>
        private readonly Dictionary<object, int> _dictTagToRow = new Dictionary<object, int>();
        /// <summary>
        /// Base class for designing alerts GUI for any device.
        /// </summary>
        public Alerts()
        {
            InitializeComponent();

            // Layout is suspended while grid, menus and buttons are built, and resumed at the end
            // of the constructor.
            SuspendLayout();

            // Defaults read later by PopulateGrid and CreateAlertCell, so a caller sets them
            // before adding the first block.
            ShowMaskNameInHeader = false;
            MaximumRows = MAXIMUM_ROWS;
            AlertAsCheckBox = false;

            // Both maps start empty; ApplyLayout(1) below fills them.
            _latchedAlertImageMap = new ImageCaptionBoundImg(null, null, defaultImageIndex: 0);
            _alertImageMap = new ImageCaptionBoundImg(null, null, defaultImageIndex: 0);

            // Each row is one design; image k in a row pairs with _chkTristate[k].
            _imagesTristate = new[] {
                new[] {_icoGreenPlus, _icoWarningModern, _icoError},

                new[] {_icoSemaphGreen, _icoWarningModern, _icoError},
                new[] {_icoSemaphGreen, _icoSemaphOrange, _icoSemaphRed},
                new[] {_icoCheckedBig, _icoWarningModern, _icoError}
            };

            _imagesBinary = new[] {
                new[] {_icoSemaphGreen, _icoError},
                new[] {_icoSemaphGreen, _icoSemaphRed},
                new[] {_icoCheck, _icoError},
                new[] {_icoBlank, _icoError}
            };

            // Builds "Design 0" to "Design 3"; all items share miLayout_Click, which finds the
            // design index by reference.
            _cmMenuItems = new MenuItem[NoOfLayouts];
            for (byte i = 0; i < NoOfLayouts; i++)
            {
                _cmMenuItems[i] = new MenuItem("Design " + i);
                _cmMenuItems[i].Click += miLayout_Click;
            }

            MenuItem miLayout = new MenuItem(
                "Design",
                _cmMenuItems);

            MenuItem[] cmMenuItems = { miLayout, _persOnlyMi, _resetBtnReplacement };
            _cm = new ContextMenu(cmMenuItems);

            // The item does not check itself: ShowHideAlertRAW sets Checked, and the click handler
            // passes the inverse to toggle it.
            _persOnlyMi.Click += PersistantOnly_Click;
            _resetBtnReplacement.Click += delegate { ResetLatchedAlerts(); };

            // lays out buttons horizontal
            System.Windows.Forms.Button[] buttons = { ButtonRead, ButtonWrite, ButtonReset };
            // Buttons go left to right with a 3-pixel gap. With the designer's 60-pixel widths,
            // Read lands at X=3, Write at 66 and Reset at 129.
            Point loc = new Point(3, 3);
            for (int i = 0; i < buttons.Length; i++)
            {
                if (i != 0)
                {
                    loc.X = loc.X + buttons[i - 1].Size.Width + 3;
                }

                buttons[i].Location = loc;
                buttons[i].Enabled = true;
            }

            // The X past the last button becomes both minimum width and height: 129 + 60 + 3 =
            // 192, so 192x192.
            loc.X = loc.X + buttons[buttons.Length - 1].Size.Width + 3;
            MinimumSize = new Size(loc.X, loc.X);

            // The parent gets a larger minimum size whenever this control is placed in one.
            ParentChanged += Alerts_ParentChanged;
            // Order matters: InitGrid attaches _cm and creates the views and controllers that
            // PopulateGrid uses, ApplyLayout fills the image maps and checks design 1, and
            // ShowHideAlertRAW(true) starts with the raw alert column hidden.
            InitGrid();
            ApplyLayout(1);
            ShowHideAlertRAW(true);

            ResumeLayout();
        }

        /// <summary>
        /// Removes all buttons after having been initialized.
        /// </summary>
        public void RemoveButtons()
        {
            // The bottom buttons are replaced by grid button cells placed under the last block, in
            // the current column block.
            BottomPanel.Hide();

            // Needs one blank row and two rows per button; 5 rows are added when fewer than 5
            // remain past the current row.
            if (_currentRowIndex + 5 > AlertsGrid.RowsCount)
            {
                AlertsGrid.Redim(AlertsGrid.RowsCount + 5, AlertsGrid.ColumnsCount);
            }

            // Leaves one empty row between the last block and the buttons.
            _currentRowIndex++;

            // btnCtrl_Executed runs this Action; grid scans in UpdateBits, GlobalAlertEnable,
            // ReadAll, WriteAll and ResetLatchedAlerts skip cells whose tag is an Action.
            ButtonReset.Tag = new Action(() => Button_Click(ButtonReset, null));
            var buttonCell = CreateButtonCell(ButtonReset, "Resets all icons to the default");
            // Spans 2 rows and 3 columns, the width of one block.
            buttonCell.SetSpan(2, 3);
            AlertsGrid[_currentRowIndex, _currentEmbColumn] = buttonCell;
            _currentRowIndex += 2;

            ButtonRead.Tag = new Action(() => Button_Click(ButtonRead, null));
            var buttonCell1 = CreateButtonCell(ButtonRead, "Read Status, Alert and Mask Registers");
            buttonCell1.SetSpan(2, 3);
            AlertsGrid[_currentRowIndex, _currentEmbColumn] = buttonCell1;
            _currentRowIndex += 2;
        }

        /// <summary>
        /// Toggles the hide state: a checked item shows the raw alert column again, an unchecked
        /// one hides it.
        /// </summary>
        private void PersistantOnly_Click(object sender, EventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem == null)
            {
                return;
            }

            ShowHideAlertRAW(!menuItem.Checked);
        }

        /// <summary>
        /// Hides or shows column 1 (raw alert) of every four-column block, keeps the latched
        /// captions in step and resizes cells. The constructor, the menu and PopulateGrid call it,
        /// so each new block follows the current setting.
        /// </summary>
        private void ShowHideAlertRAW(bool hide)
        {
            _persOnlyMi.Checked = hide;

            for (int i = 0; i < AlertsGrid.ColumnsCount; i += 4)
            {
                if (hide)
                {
                    AlertsGrid.Columns.HideColumn(i + 1);
                }
                else
                {
                    AlertsGrid.Columns.ShowColumn(i + 1);
                }

                UpdateCaptionAtColumn(i, hide);
            }

            AlertsGrid.AutoSizeCells();
        }

        /// <summary>
        /// With the raw alert hidden, latched cells take the alert cell's caption so the bit name
        /// stays visible; with it shown, latched captions are cleared.
        /// </summary>
        private void UpdateCaptionAtColumn(int embColumn, bool hide)
        {
            var cellsAtColumn = AlertsGrid.GetCellsAtColumn(embColumn + LatchedAlertIndex);
            foreach (var cell in cellsAtColumn)
            {
                var cellAtColumn = cell as ImageCaptionCell;
                if (cellAtColumn == null)
                {
                    continue;
                }

                if (hide)
                {
                    // An existing caption is kept, so hiding again does not overwrite it.
                    if (string.IsNullOrWhiteSpace(cellAtColumn.Caption))
                    {
                        var srcCell = AlertsGrid[cellAtColumn.Row.Index, embColumn + AlertIndex] as ImageCaptionCell;
                        if (srcCell != null)
                        {
                            cellAtColumn.Caption = srcCell.Caption;
                        }
                    }
                }
                else
                {
                    cellAtColumn.Caption = null;
                }
            }
        }

        /// <summary>
        /// Indexes outside 0 to NoOfLayouts-1 are ignored and leave the design and menu checks
        /// unchanged.
        /// </summary>
        private void ApplyLayout(int i)
        {
            if (i < 0 || i >= NoOfLayouts)
            {
                return;
            }

            // Design i takes row i of both icon tables.
            _latchedAlertImageMap.SetValueImageDict(_chkTristate, _imagesTristate[i], defaultImageIndex: 0);
            _alertImageMap.SetValueImageDict(_chkBinary, _imagesBinary[i], defaultImageIndex: 0);

            // Leaves only the applied design checked in the submenu.
            for (int j = 0; j < NoOfLayouts; j++)
            {
                _cmMenuItems[j].Checked = false;
            }

            _cmMenuItems[i].Checked = true;
            AlertsGrid.AutoSizeCells();
            AlertsGrid.Invalidate();
        }

        /// <summary>
        /// Maps the clicked item back to its design index by reference; a sender not in
        /// _cmMenuItems does nothing.
        /// </summary>
        private void miLayout_Click(object sender, EventArgs e)
        {
            var menuItem = sender as MenuItem;
            for (int i = 0; i < NoOfLayouts; i++)
            {
                if (ReferenceEquals(menuItem, _cmMenuItems[i]))
                {
                    ApplyLayout(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Gives the parent 30 pixels more width and 40 more height than this control's minimum,
        /// e.g. 222x232 for the 192x192 minimum. A null parent is skipped.
        /// </summary>
        private void Alerts_ParentChanged(object sender, EventArgs e)
        {
            if (Parent != null)
            {
                Parent.MinimumSize = new Size(MinimumSize.Width + 30, MinimumSize.Height + 40);
            }
        }

        /// <summary>
        /// Replaces the current-alert icons until the next ApplyLayout call overwrites them.
        /// </summary>
        public void SetAlertIcons(object[] values, Image[] images, int defaultImageIndex)
        {
            _alertImageMap.SetValueImageDict(values, images, defaultImageIndex);
        }

        /// <summary>
        /// Replaces the latched icons until the next ApplyLayout call overwrites them.
        /// </summary>
        public void SetLatchedAlertIcons(object[] values, Image[] images, int defaultImageIndex)
        {
            _latchedAlertImageMap.SetValueImageDict(values, images, defaultImageIndex);
        }

        /// <summary>
        /// Allow for directly accessing device register where the Tags of each cell point to.
        /// </summary>
        public IAsyncDeviceAccess DeviceAccess { get; set; }

        /// <summary>
        /// Live view of every mask and alert selector registered by PopulateGrid.
        /// </summary>
        public Dictionary<object, int>.KeyCollection Tags => _dictTagToRow.Keys;

        /// <summary>
        /// Enables alert to be edited with the mouse. Using true is better to understand the "rich gui".
        /// </summary>
        public bool AlertAsCheckBox { get; set; }

        /// <summary>
        /// Default for MaximumRows: rows per column block, row 0 included, before PopulateGrid
        /// starts a new block.
        /// </summary>
        const int MAXIMUM_ROWS = 12;
        public int MaximumRows { get; set; }

        /// <summary>
        /// Shows a register value in the block whose header carries this selector. Without
        /// checkIfContained, an unknown selector makes the dictionary lookup throw
        /// KeyNotFoundException.
        /// </summary>
        public void UpdateBits(object regEnumVal, byte value, bool checkIfContained = false)
        {
            if (checkIfContained && !_dictTagToRow.ContainsKey(regEnumVal))
            {
                return;
            }

            // Only the row is stored, so every fourth column is tried to find the block header
            // with this selector.
            int rowIndex = _dictTagToRow[regEnumVal];

            for (int j = 0; j < AlertsGrid.ColumnsCount; j += 4)
            {
                object[] tag = null;
                var cellVal = AlertsGrid[rowIndex, j];
                if (cellVal != null)
                {
                    tag = cellVal.Tag as object[];
                }

                if (tag == null)
                {
                    continue;
                }

                int headerIndex;
                bool isStatus = false;
                // tag[0] is the mask selector and fills offset 0; tag[1] is the alert selector and
                // fills offset AlertIndex, with latching.
                if (tag[0].Equals(regEnumVal))
                {
                    headerIndex = 0;
                }
                else if (regEnumVal.Equals(tag[1]))
                {
                    headerIndex = AlertIndex;
                    isStatus = true;
                }
                else
                {
                    continue;
                }

                // Walks the bit rows below the header until the next ColumnHeader in the mask
                // column, which starts the next block.
                rowIndex++;
                for (; rowIndex < AlertsGrid.RowsCount; rowIndex++)
                {
                    var cell = AlertsGrid[rowIndex, j];
                    if (cell != null)
                    {
                        if (cell.GetType() == typeof(ColumnHeader))
                        {
                            break;
                        }
                    }

                    cell = AlertsGrid[rowIndex, headerIndex + j];

                    // Rows with only an alert have no mask cell, and mask-only rows have no alert
                    // cell; missing cells are skipped.
                    if (cell == null)
                    {
                        continue;
                    }

                    // Button cells from RemoveButtons carry an Action, not a bit.
                    if (cell.Tag is Action)
                    {
                        continue;
                    }

                    // The tag is the bit's enum value, so the unboxing cast needs a byte-backed
                    // enum. A cell is set when its bit is in value: 0x05 sets the 0x01 and 0x04
                    // cells.
                    byte cellBit = (byte)cell.Tag;
                    bool isChecked = (value & cellBit) != 0;
                    // Cells built by this control hold bool; a CheckState value is set to Checked
                    // or Unchecked instead.
                    if (cell.Value.GetType() == typeof(CheckState))
                    {
                        cell.Value = isChecked ? CheckState.Checked : CheckState.Unchecked;
                    }
                    else
                    {
                        cell.Value = isChecked;
                    }

                    // Latching: a set alert turns the latched cell Checked; a cleared alert turns
                    // a Checked latch into Indeterminate and leaves Unchecked or Indeterminate as
                    // they are, until ResetLatchedAlerts clears them.
                    if (isStatus)
                    {
                        cell = AlertsGrid[rowIndex, LatchedAlertIndex + j];
                        if (isChecked)
                        {
                            cell.Value = CheckState.Checked;
                        }
                        else
                        {
                            if ((CheckState)cell.Value == CheckState.Checked)
                            {
                                cell.Value = CheckState.Indeterminate;
                            }
                        }
                    }
                }

                // Keeps the value in the header's byte[3]: slot 0 mask, slot 1 alert. For alerts,
                // slot 2 collects every bit seen set, e.g. 0x01 then 0x04 give 0x05, until
                // ResetLatchedAlerts zeroes it.
                byte[] cells = (byte[])tag[2];
                cells[headerIndex] = value;
                if (isStatus)
                {
                    // save the alert also, usefull for updating _emulatedAlertStatus
                    cells[2] |= value;
                }

                // The emulated status needs both EmulatedAlertStatus and GlobalAlertEnable to have
                // matched a cell.
                if (!_emulatedAlertStatusCellPosNullable.HasValue || !_globalAlertEnableCellPosNullable.HasValue)
                {
                    break;
                }

                // True when the device-dictionary global enable is on and this header has an
                // unmasked alert bit: mask 0x01 and alert 0x03 give ~0x01 & 0x03 = 0x02, so true.
                bool isChecked2 = AlertGEDeviceDict && ((~cells[MaskIndex] & cells[AlertIndex]) != 0);

                AlertsGrid[_emulatedAlertStatusCellPos].Value = isChecked2;

                // The emulated latch follows the same Checked or Indeterminate rule as the per-bit
                // latches.
                if (isChecked2)
                {
                    AlertsGrid[_emulatedLAlertStatusCellPos].Value = CheckState.Checked;
                }
                else
                {
                    if ((CheckState)AlertsGrid[_emulatedLAlertStatusCellPos].Value == CheckState.Checked)
                    {
                        AlertsGrid[_emulatedLAlertStatusCellPos].Value = CheckState.Indeterminate;
                    }
                }

                // Stops after the first block whose header matched.
                break;
            }
        }

        public bool ShowMaskNameInHeader { get; set; }

        public void AddLegend()
        {
        }

        /// <summary>
        /// Simple vs. rich grid. Emulates device alert field without use of device register.
        /// </summary>
        public object EmulatedAlertStatus
        {
            get { return _emulatedAlertStatus; }
            set
            {
                _emulatedAlertStatus = value;

                // Searches the tags of mask and alert cells; a miss leaves the earlier position in
                // place.
                _emulatedAlertStatusCellPosNullable = FindObjectInCells(value);

                try
                {
                    if (_emulatedAlertStatusCellPosNullable.HasValue)
                    {
                        _emulatedAlertStatusCellPos = _emulatedAlertStatusCellPosNullable.Value;
                    }

                    // The latched cell is in the same row, one column right. Exceptions in this
                    // block are swallowed.
                    _emulatedLAlertStatusCellPos = new Position(_emulatedAlertStatusCellPos.Row,
                        _emulatedAlertStatusCellPos.Column - AlertIndex + LatchedAlertIndex);
                }
                catch (Exception)
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Can be true/false when using a checkBox to enable or disable the alert or can be a RegEnumVal.
        /// </summary>
        public object GlobalAlertEnable
        {
            get
            {
                return _globalAlertEnable;
            }
            set
            {
                _globalAlertEnable = value;

                // Holds a bool for a checkbox or a register selector; either is matched against
                // cell tags.
                _globalAlertEnableCellPosNullable = FindObjectInCells(value);

                try
                {
                    if (_globalAlertEnableCellPosNullable.HasValue)
                    {
                        _globalAlertEnableCellPos = _globalAlertEnableCellPosNullable.Value;
                    }

                    // Cleared first, so it stays null if no header is found above, which makes
                    // AlertGE and AlertGEDeviceDict false.
                    _alertValues = null;
                    // search the upper rows for the embedded header
                    for (int i = _globalAlertEnableCellPos.Row-1; i >0 ;i--)
                    {
                        // Scans upward in the same column, stopping before row 0 because of i > 0.
                        // Empty cells and button cells are passed over.
                        var cell = AlertsGrid[i, _globalAlertEnableCellPos.Column];
                        if (cell == null || cell.Tag is Action)
                        {
                            continue;
                        }

                        // if not set entirely it won't find it
                        if (cell.ColumnSpan > 1 )
                        {
                            // The first spanning cell above is taken as the block header. Its byte
                            // array is kept by reference, so later UpdateBits calls on that header
                            // change what AlertGE reads.
                            var tag = (object[])cell.Tag;
                            // on the embedded header, there is also the alert binary ctrl address
                            _alertValues = (byte[])tag[2];
                            _alertBCtlAddr = (int)tag[0];
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    // ignored
                }
            }
        }

        #region grid global/individual alert controls
        /// <summary>
        /// The unboxing cast needs a bool value in the global-enable cell.
        /// </summary>
        private bool AlertGECheckBox => (bool)AlertsGrid[_globalAlertEnableCellPos].Value;

        /// <summary>
        /// True if global alert enable was also enabled after having read registers.
        /// </summary>
        private bool AlertGE => (_alertValues != null) && (_alertValues[MaskIndex] != 0);

        /// <summary>
        /// Checks the global alert enable in the device object register 
        /// which may not coincide with the read register's one.
        /// </summary>
        private bool AlertGEDeviceDict
        {
            get
            {
                // Without a located header there is no register address; otherwise DeviceAccess
                // has to be set, since its raw value is read directly.
                if (_alertValues == null)
                {
                    return false;
                }

                // Any raw value other than 0 counts as enabled.
                object val = DeviceAccess.GetDictRawValue(_alertBCtlAddr);
                return !val.Equals(0);
            }
        }
        #endregion

        /// <summary>
        /// Returns the first cell whose tag equals val, going through blocks left to right and,
        /// within each, the mask column before the alert column. Null val or no match gives null.
        /// </summary>
        private Position? FindObjectInCells(object val)
        {
            if (val == null)
            {
                return null;
            }

            for (int i = 0; i < AlertsGrid.ColumnsCount; i += 4)
            {
                foreach (var cells in new[] { AlertsGrid.GetCellsAtColumn(i), AlertsGrid.GetCellsAtColumn(i + 1) })
                {
                    // AlertsGrid.GetCellsAtColumn(i + AlertIndex): alerts, AlertsGrid.GetCellsAtColumn(i): masks

                    foreach (var cell in cells)
                    {
                        var theCell = cell as ICell;
                        if (theCell == null)
                        {
                            continue;
                        }

                        // Rebuilds the position from the cell's row and column so the grid indexer
                        // can read its tag.
                        Position pos = new Position(theCell.Row.Index, theCell.Column.Index);
                        if (val.Equals(AlertsGrid[pos].Tag))
                        {
                            return pos;
                        }
                    }
                }
            }

            return null;
        }

        public void AddGlobalAlertStatCtrl()
        {

        }

        /// <summary>
        /// Adds an empty grid cell to host this micro GUI for mask, alert and alert latch of any device. 
        /// After changing the type or length of the bit masks enums, the method has to be called as many times
        /// as alert GUIs were created once before.
        /// </summary>
        /// <param name="maskRegEnumVal">Mask's register selectorda.</param>
        /// <param name="alertRegEnumVal">Alert's register selector.</param>
        /// <param name="maskDescr">Mask categorical description.</param>
        /// <param name="alertDescr">Alert categorical description/</param>
        /// <param name="maskBitsEnumType">Bits selector used to centralize access to mask bits</param>
        /// <param name="alertBitsEnumType">Bits selector to alert bits</param>
        /// <param name="bitMaskDescriptions">Optional array of comments describing each mask</param>
        /// <param name="bitDescriptions">Optional array of comments describing each alert bit</param>
        public void PopulateGrid(object maskRegEnumVal, object alertRegEnumVal, string maskDescr, string alertDescr,
            Type maskBitsEnumType, Type alertBitsEnumType, string[] bitMaskDescriptions, string[] bitDescriptions)
        {
            // Block height is the larger of the two bit counts; with the header and one spare row,
            // it decides whether the block fits in the current column.
            var maskEnums = Enum.GetValues(maskBitsEnumType);
            var alertEnums = Enum.GetValues(alertBitsEnumType);
            List<object> enumsList = new List<object>(alertEnums.OfType<object>());

            var noOfCells = maskEnums.Length;
            if (noOfCells < alertEnums.Length)
            {
                noOfCells = alertEnums.Length;
            }

            // add new columns if needed before setting the header cell
            // add new bit rows and cells with new masks; overwirte the old ones
            if (_currentRowIndex + noOfCells + 1 > MaximumRows)
            {
                // Starts the next column block. With MaximumRows 12, an 8-bit first block leaves
                // _currentRowIndex at 10, and 10 + 8 + 1 = 19 > 12 sends the next block to column
                // 4, row 1.
                _currentEmbColumn += 4;

                // fix the number of columns if not a modulues of 4
                int arg = (4 - AlertsGrid.ColumnsCount) % 4;

                // add a new embedded alert
                AlertsGrid.Redim(AlertsGrid.RowsCount, AlertsGrid.ColumnsCount + arg + 4);

                // The width is rounded down to a multiple of 4 first, as C# % keeps the sign: 6
                // columns give arg -2 and a new width of 8. Row-0 captions and tooltips are then
                // copied from the previous block; an empty source gets blank headers in both
                // places.
                for (int i = _currentEmbColumn; i < AlertsGrid.ColumnsCount; i++)
                {
                    var cell = AlertsGrid[0, i - 4];

                    if (cell == null)
                    {
                        AlertsGrid[0, i - 4] = CreateColumnHeader(null, null);
                        AlertsGrid[0, i] = CreateColumnHeader(null, null);
                    }
                    else
                    {
                        ColumnHeader auxCol = CreateColumnHeader(cell.DisplayText, cell.ToolTipText);
                        AlertsGrid[0, i] = auxCol;
                    }
                }

                // The new block starts just under the fixed header row.
                _currentRowIndex = 1;
            }

            // Grows rows so the header and all bit rows fit, e.g. a block at row 1 with 8 bits
            // needs 10 rows.
            if (_currentRowIndex + noOfCells + 1 > AlertsGrid.RowsCount)
            {
                AlertsGrid.Redim(_currentRowIndex + noOfCells + 1, AlertsGrid.ColumnsCount);
            }

            // Header tooltip: the alert selector (or the alert enum type name if there is none)
            // with its description, then the mask selector with its description.
            string desc = (alertRegEnumVal == null ? alertBitsEnumType.Name : alertRegEnumVal.ToString()) + ": " +
                          alertDescr + Environment.NewLine +
                          (maskRegEnumVal != null ? maskRegEnumVal.ToString() : null) + ": " + maskDescr +
                          Environment.NewLine;

            // Caption is the alert selector, else the mask selector; one of them has to be
            // non-null.
            string name = alertRegEnumVal == null ? maskRegEnumVal.ToString() : alertRegEnumVal.ToString();
            // Prefixed with the mask name, or marked "(M)" when an alert register exists.
            if (ShowMaskNameInHeader)
            {
                name = (maskRegEnumVal != null ? maskRegEnumVal.ToString() : null) + ", " + name;
            }
            else
            {
                if (alertRegEnumVal != null)
                {
                    name += "(M)";
                }
            }

            // overview header (GE, IE)
            ColumnHeader colHeader = new SourceGrid.Cells.ColumnHeader(name)
            {
                AutomaticSortEnabled = false,
                ToolTipText = desc
            };
            // UpdateBits, ReadAll, WriteAll, ResetLatchedAlerts and GlobalAlertEnable rely on this
            // tag layout: mask selector, alert selector, then the byte[3] of last mask, alert and
            // latched values.
            colHeader.AddController(_toolTipCtl);
            colHeader.Tag = new Object[] { maskRegEnumVal, alertRegEnumVal, new byte[3] };
            colHeader.View = alertRegEnumVal != null ? _pageHeaderView : _pageHeaderBoldView;
            // Spanning 3 columns marks it as a block header; other scans test ColumnSpan > 1 to
            // find it.
            colHeader.SetSpan(1, 3);
            AlertsGrid[_currentRowIndex, _currentEmbColumn] = colHeader;

            // Both selectors point at the header row. The mask selector is a dictionary key and so
            // cannot be null; a selector reused later points at the newer row.
            _dictTagToRow[maskRegEnumVal] = _currentRowIndex;
            if (alertRegEnumVal != null)
            {
                _dictTagToRow[alertRegEnumVal] = _currentRowIndex;
            }

            _currentRowIndex++;

            // iterate through each mask bit
            foreach (var en in maskEnums)
            {
                // Log2 of the bit value indexes the description array; an index past its end gives
                // an empty tooltip.
                byte b = NumericExtensions.Log2((byte)en);
                string desc1 = (bitMaskDescriptions != null) && (b < bitMaskDescriptions.Length) ?
                    bitMaskDescriptions[b] : string.Empty;

                CheckBox cbCell = CreateMaskCell(en, desc1);
                AlertsGrid[_currentRowIndex, _currentEmbColumn] = cbCell;

                // search if alert has a mask corresponding to
                // the mask just added
                object enAlert = null;
                // Pairs the mask bit with an alert bit of equal byte value; removing it from
                // enumsList keeps each alert from being placed twice and leaves the unmatched ones
                // for below.
                foreach (var en2 in enumsList)
                {
                    if ((byte)en2 != (byte)en)
                    {
                        continue;
                    }

                    enAlert = en2;
                    break;
                }

                // A mask bit without a matching alert gets no alert or latched cell in its row.
                if (enAlert != null)
                {
                    b = NumericExtensions.Log2((byte)enAlert);
                    desc1 = (bitDescriptions != null) && (b < bitDescriptions.Length) ?
                        bitDescriptions[b] : string.Empty;

                    enumsList.Remove(enAlert);
                    AlertsGrid[_currentRowIndex, _currentEmbColumn + AlertIndex] = CreateAlertCell(enAlert, desc1);

                    // latched alert
                    AlertsGrid[_currentRowIndex, _currentEmbColumn + LatchedAlertIndex] = CreateLatchedAlertCell(enAlert, desc1);
                }

                _currentRowIndex++;
            }

            // add the remaining alerts
            var noOfExtraAlerts = enumsList.Count;
            // Unmatched alert bits get rows of their own under the masks, without a mask cell, so
            // the block can be taller than noOfCells and rows are grown again.
            if (noOfExtraAlerts > 0)
            {
                if (_currentRowIndex + noOfExtraAlerts > AlertsGrid.RowsCount)
                {
                    AlertsGrid.Redim(_currentRowIndex + noOfExtraAlerts, AlertsGrid.ColumnsCount);
                }

                foreach (var en in enumsList)
                {
                    byte b = NumericExtensions.Log2((byte)en);
                    string desc1 = (bitDescriptions != null) && (b < bitDescriptions.Length) ?
                        bitDescriptions[b] : string.Empty;

                    AlertsGrid[_currentRowIndex, _currentEmbColumn + AlertIndex] = CreateAlertCell(en, desc1);

                    AlertsGrid[_currentRowIndex, _currentEmbColumn + LatchedAlertIndex] = CreateLatchedAlertCell(en, desc1);

                    _currentRowIndex++;
                }
            }

            // Applies the current hide setting to the new block, latched captions included.
            ShowHideAlertRAW(_persOnlyMi.Checked);
            AlertsGrid.AutoSizeCells();
        }

        /// <summary>
        /// Unchecked mask checkbox captioned with the bit name; its tag is the bit value used by
        /// UpdateBits, WriteAll and cbCtr_CheckedChanged.
        /// </summary>
        private CheckBox CreateMaskCell(object en, string toolTipText)
        {
            var cbCell = new CheckBox(en.ToString(), false)
            {
                ToolTipText = toolTipText,
                View = _maskView,
                Tag = en,
                Editor = _maskEditor
            };
            cbCell.AddController(_toolTipCtl);
            cbCell.AddController(_cbCtr);
            return cbCell;
        }

        /// <summary>
        /// Grid button taking the caption and Action tag of a form button, which _btnCtrl runs on
        /// click. The alignment is set on the shared _buttonView.
        /// </summary>
        private Button CreateButtonCell(System.Windows.Forms.Button en, string toolTipText)
        {
            var cell = new Button(en.Text)
            {
                ToolTipText = toolTipText,
                View = _buttonView,
                Tag = en.Tag
            };
            cell.View.TextAlignment = DevAge.Drawing.ContentAlignment.MiddleCenter;
            cell.AddController(_btnCtrl);
            cell.AddController(_toolTipCtl);
            return cell;
        }
        
        /// <summary>
        /// Creates an alert cell based on a read-only checkbox or a picture.
        /// </summary>
        /// <param name="enAlert">Enum to encapsulate as an alert's tag.</param>
        ///<param name="toolTipText">Tooltip as comment.</param> 
        /// <returns>A cell to be added at the embedded header.</returns>
        private ICell CreateAlertCell(object enAlert, string toolTipText)
        {
            ICell alertCell;

            // we need our own editor to ensure it is not right clickable
            if (AlertAsCheckBox)
            {
                // The shared view is replaced when it is not a checkbox view, e.g. after an image
                // cell set it earlier.
                if (!(_alertView is SourceGrid.Cells.Views.CheckBox))
                {
                    _alertView = new SourceGrid.Cells.Views.CheckBox(SourceGrid.Cells.Views.CheckBox.MiddleLeftAlign) {CheckBoxAlignment = DevAge.Drawing.ContentAlignment.MiddleRight};
                }

                // Created once and shared, with EditableMode.None so clicks do not change the
                // alert.
                if (_alertEditor == null)
                {
                    _alertEditor = new EditorBase(typeof(bool)) { EditableMode = SourceGrid.EditableMode.None };
                }

                alertCell = new CheckBox(enAlert.ToString(), false)
                {
                    View = _alertView,
                    Editor = _alertEditor
                };
            }
            else
            {
                // Image cell with value false, drawn through _alertImageMap.
                alertCell = new ImageCaptionCell(enAlert.ToString(), false, _alertImageMap);
            }

            alertCell.Tag = enAlert;
            alertCell.ToolTipText = toolTipText;
            alertCell.AddController(_toolTipCtl);

            // In image mode, the first cell's view is cached.
            if (_alertView == null)
            {
                _alertView = alertCell.View;
            }

            // ReSharper disable once RedundantCast
            ((ICellVirtual)alertCell).Editor.EnableEdit = false;

            return alertCell;
        }

        /// <summary>
        /// Latched cell starts Unchecked with no caption; UpdateCaptionAtColumn gives it one while
        /// the raw column is hidden.
        /// </summary>
        private ImageCaptionCell CreateLatchedAlertCell(object enAlert, string toolTipText)
        {
            var eCell2 = new ImageCaptionCell(null, CheckState.Unchecked, _latchedAlertImageMap)
            {
                Tag = enAlert,
                ToolTipText = toolTipText + " (latched by GUI)"
            };

            eCell2.AddController(_toolTipCtl);

            if (_latchedAlertView == null)
            {
                _latchedAlertView = eCell2.View;
            }

            return eCell2;
        }

        /// <summary>
        /// Initializes grid with the required number of rows and columns.
        /// </summary>
        private void InitGrid()
        {
            // The grid starts with the fixed header row and one block of four columns.
            AlertsGrid.ContextMenu = _cm;
            AlertsGrid.Redim(1, 4);

            // Captions and tooltips for the four row-0 headers; the fourth column gets an empty
            // header.
            string[] s1 = { "Mask", "Alert", "Alert*", null };
            string[] s2 =
            {
                "Mask disables (checked) or enables (unchecked) the alert",
                "Current status of the alert bit within corresponding status register",
                "Current status of the alert bit within corresponding status register." + Environment.NewLine +
                "*: Warning symbol is shown if alert occurred in the past.", null
            };

            AlertsGrid.ToolTipText = "Alerts";
            AlertsGrid.FixedColumns = 0;
            AlertsGrid.FixedRows = 1;
            _maskEditor = new EditorBase(typeof(bool)) { EditableMode = SourceGrid.EditableMode.None };
            AlertsGrid.BorderStyle = BorderStyle.FixedSingle;
            _maskView = new SourceGrid.Cells.Views.CheckBox(SourceGrid.Cells.Views.CheckBox.MiddleLeftAlign)
            {
                CheckBoxAlignment = DevAge.Drawing.ContentAlignment.MiddleRight
            };

            _pageHeaderView = new Cell
            {
                BackColor = Color.DeepSkyBlue,
                ForeColor = Color.White,
                TextAlignment = DevAge.Drawing.ContentAlignment.MiddleLeft
            };
            // Bold variant of the control's current font, used by block headers without an alert
            // register.
            var boldFont = new Font(Font, FontStyle.Bold);
            _pageHeaderBoldView = new Cell
            {
                BackColor = Color.Blue,
                ForeColor = Color.White,
                TextAlignment = DevAge.Drawing.ContentAlignment.MiddleLeft,
                Border = DevAge.Drawing.RectangleBorder.RectangleBlack1Width,
                Font = boldFont
            };
            _colHeaderView = new SG.Views.ColumnHeader
            {
                TextAlignment = DevAge.Drawing.ContentAlignment.MiddleCenter
            };

            _toolTipCtl = new ToolTipText
            {
                IsBalloon = false
            };

            // to override the default behavior, we need our own button view
            _buttonView = new SG.Views.Button();

            // Executed runs the Action stored in a button cell's tag.
            _btnCtrl = new SG.Controllers.Button();
            _btnCtrl.Executed += btnCtrl_Executed;

            _cbCtr = new SG.Controllers.CheckBox();
            _cbCtr.CheckedChanged += cbCtr_CheckedChanged;
            // Columns.Count is 4 after Redim(1, 4), matching the length of s1 and s2.
            for (int k = 0; k < AlertsGrid.Columns.Count; k++)
            {
                string s11 = s1[k];
                string s21 = s2[k];
                var auxColHeader = CreateColumnHeader(s11, s21);
                AlertsGrid[0, k] = auxColHeader;
            }

            AlertsGrid.AutoSizeCells();
        }

        /// <summary>
        /// Finds the button through the grid's active position, so it relies on the clicked cell
        /// being active; a cell without an Action tag does nothing.
        /// </summary>
        private void btnCtrl_Executed(object sender, EventArgs e)
        {
            var pos = AlertsGrid.Selection.ActivePosition;
            var buttonCell = AlertsGrid.GetCell(pos) as Button;
            if (buttonCell == null)
            {
                return;
            }

            var action = buttonCell.Tag as Action;
            if (action == null)
            {
                return;
            }

            action();
        }

        /// <summary>
        /// Writes a toggled mask bit to the device; the indeterminate (null) state is ignored.
        /// </summary>
        private void cbCtr_CheckedChanged(object sender, EventArgs e)
        {
            if (!(sender is SG.Controllers.CheckBox))
            {
                return;
            }

            var pos = AlertsGrid.Selection.ActivePosition;
            var cell = AlertsGrid.GetCell(pos) as CheckBox;
            if (cell == null)
            {
                return;
            }

            if (cell.Checked == null)
            {
                return;
            }

            // The tag holds the bit value; the cast needs a byte-backed enum.
            var byteVal = (byte)cell.Tag;
            int icol = pos.Column;
            int irow = pos.Row;
            ColumnHeader header;
            // Walks up the mask column to the nearest ColumnHeader: the block header, or else the
            // row-0 header, whose missing tag ends the handler at the null check.
            do
            {
                irow--;
                header = AlertsGrid.GetCell(irow, icol) as ColumnHeader;
            } while ((header == null) && (irow >= 0));

            if (header == null)
            {
                return;
            }

            var tag = (header.Tag as object[]);
            if (tag == null)
            {
                return;
            }

            object maskEnVal = tag[0];

            // The mask selector is unboxed to int and used as the register address, so it has to
            // be an int-backed enum.
            int maskVal = (int)maskEnVal;
            // The new mask starts from the device dictionary's raw value, so the register's other
            // bits are kept and only this cell's bit changes. A checked box is a set mask bit, as
            // UpdateBits shows it and WriteAll writes it. The (byte) cast keeps the low 8 bits.
            // Example: raw 0x05, bit 0x02 and Checked true write 0x07. The grid itself is not
            // updated here.
            int dictVal = (int)Convert.ChangeType(DeviceAccess.GetDictRawValue(maskVal), typeof(int));
            if (cell.Checked == true)
            {
                dictVal |= byteVal;
            }
            else
            {
                dictVal &= ~byteVal;
            }

            // DeviceAccess is used here without a null check, so it has to be set before mask
            // cells are toggled.
            DeviceAccess.AsyncDeviceWriter(maskVal, (byte)dictVal);
        }

        /// <summary>
        /// A null caption uses the parameterless constructor; the tooltip controller is added only
        /// when a tooltip is given.
        /// </summary>
        private ColumnHeader CreateColumnHeader(string caption, string toolTipTxt)
        {
            ColumnHeader auxCh;
            if (caption == null)
            {
                auxCh = new ColumnHeader { AutomaticSortEnabled = false };
            }
            else
            {
                auxCh = new ColumnHeader(caption) { AutomaticSortEnabled = false };
            }

            auxCh.View = _colHeaderView;
            if (toolTipTxt != null)
            {
                auxCh.ToolTipText = toolTipTxt;
                auxCh.AddController(_toolTipCtl);
            }

            return auxCh;
        }

        /// <summary>
        /// Sets every latched icon to Unchecked, then zeroes slot 2 of each block header's byte
        /// array, so UpdateBits starts collecting again. Headers are found by span &gt; 1; button
        /// cells are skipped by their Action tag.
        /// </summary>
        public void ResetLatchedAlerts()
        {
            for (int col = 0; col < AlertsGrid.ColumnsCount; col += 4)
            {
                var cells = AlertsGrid.GetCellsAtColumn(col + LatchedAlertIndex);
                foreach (var cell in cells)
                {
                    var icCell = cell as ImageCaptionCell;
                    if (icCell == null)
                    {
                        continue;
                    }

                    icCell.Value = CheckState.Unchecked;
                }
            }

            for (int col = 0; col < AlertsGrid.ColumnsCount; col += 4)
            {
                var cells = AlertsGrid.GetCellsAtColumn(col);
                foreach (var cell in cells)
                {
                    var headCell = cell as ICell;
                    if (headCell == null)
                    {
                        continue;
                    }

                    if (headCell.ColumnSpan <= 1 || headCell.Tag is Action)
                    {
                        continue;
                    }

                    var tag = (object[])headCell.Tag;
                    var array = (byte[])tag[2];
                    array[LatchedAlertIndex] = 0;
                }
            }
        }

        /// <summary>
        /// Reads device registers and update alert icons.
        /// </summary>
        public void ReadAll()
        {
            // Scans the mask columns for block headers, i.e. spanning ColumnHeaders with an array
            // tag, and requests asynchronous reads of the alert register and then the mask
            // register. Nothing is requested when DeviceAccess is null.
            for (int col = 0; col < AlertsGrid.ColumnsCount; col += 4)
            {
                var cells = AlertsGrid.GetCellsAtColumn(col);
                foreach (var cell in cells)
                {
                    var headCell = cell as ICell;
                    if (headCell != null)
                    {
                        if (headCell.Tag is Action)
                        {
                            continue;
                        }
                    }

                    var headCell2 = headCell as ColumnHeader;
                    if ((headCell2 == null) || (headCell2.ColumnSpan <= 1))
                    {
                        continue;
                    }

                    var tag = headCell.Tag as object[];
                    if (tag == null)
                    {
                        continue;
                    }

                    object alertEn = tag[1];
                    object val = tag[0];

                    if (DeviceAccess != null)
                    {
                        // BaseType == Enum holds for any enum value; the (int) unboxing needs an
                        // int-backed enum.
                        if (alertEn != null && (alertEn.GetType().BaseType == typeof(Enum)))
                        {
                            DeviceAccess.AsyncDeviceReader((int)alertEn);
                        }

                        if (val != null && (val.GetType().BaseType == typeof(Enum)))
                        {
                            DeviceAccess.AsyncDeviceReader((int)val);
                        }
                    }
                }
            }
        }

        // Writes the checked mask bits below each embedded header to the device.
        public void WriteAll()
        {
            for (int col = 0; col < AlertsGrid.ColumnsCount; col += 4)
            {
                var cells = AlertsGrid.GetCellsAtColumn(col);
                foreach (var cell in cells)
                {
                    var headCell = cell as ICell;
                    if (headCell != null)
                    {
                        if (headCell.Tag is Action)
                        {
                            continue;
                        }
                    }

                    var headCell2 = headCell as ColumnHeader;
                    if ((headCell2 == null) || (headCell2.ColumnSpan <= 1))
                    {
                        continue;
                    }

                    var tag = headCell.Tag as object[];
                    if (tag == null)
                    {
                        continue;
                    }

                    object val = tag[0];

                    // Starts at 0, so each unchecked mask bit is written as 0; e.g. checked bits
                    // 0x01 and 0x04 give 0x05.
                    byte bVal = 0;
                    // Stops at the next ColumnHeader, which starts the following block in this
                    // column.
                    for (int row = headCell.Row.Index + 1; row < AlertsGrid.RowsCount; row++)
                    {
                        if (AlertsGrid[row, col] != null)
                        {
                            if (AlertsGrid[row, col].GetType() == typeof(ColumnHeader))
                            {
                                break;
                            }

                            var c = AlertsGrid[row, col];
                            // Values that are not bool, such as a button caption, count as
                            // unchecked.
                            var value = c.Value as bool?;
                            if (value == true)
                            {
                                // ReSharper disable once PossibleInvalidCastException
                                bVal |= (byte)c.Tag;
                            }
                        }
                    }

                    if (DeviceAccess != null)
                    {
                        // The mask selector is unboxed to int as the register address, so it needs
                        // an int-backed enum.
                        DeviceAccess.AsyncDeviceWriter((int)val, bVal);
                    }
                }
            }
        }

        /// <summary>
        /// Shared click handler of the three form buttons, also reached from grid button cells
        /// through their Action tags.
        /// </summary>
        private void Button_Click(object sender, EventArgs e)
        {
            if (sender == ButtonReset)
            {
                ResetLatchedAlerts();
                return;
            }

            if (sender == ButtonRead)
            {
                ReadAll();
            }
            else if (sender == ButtonWrite)
            {
                WriteAll();
            }
        }
    }
}
