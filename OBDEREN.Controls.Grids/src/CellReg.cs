/*
 * A grid cell bound to one device register. It builds a RegInfo at construction, shows the
 * register's raw value in decimal, and records edits that did not reach the device in the owning
 * GridCtrl's shared ChangedCellRegs list, swapping between two views to match. The Editor property
 * keeps whichever editor is assigned but only hands it to the grid when the register is writable.
 */
using System;
using System.Drawing;
using OBDEREN.MixedSignalDevices;
using SourceGrid.Cells;
using SourceGrid.Cells.Editors;
using SourceGrid.Cells.Views;

namespace OBDEREN.Controls.Grids
{
    public sealed class CellReg : SourceGrid.Cells.Cell
    {
        public readonly IAsyncDeviceAccess DeviceAccess;

        public readonly GridCtrl GridControl;

        public IView ViewChanged { get; set; }
        public IView ViewUnChanged { get; set; }

        /// <summary>
        /// Membership in GridCtrl.ChangedCellRegs is the state, and the setter never adds a cell
        /// twice; the view swap and repaint happen only when the state actually flips.
        /// </summary>
        public bool Changed
        {
            get { return GridControl.ChangedCellRegs.Contains(this); }
            set
            {
                var ch = Changed;
                if (value && !ch)
                {
                    GridControl.ChangedCellRegs.Add(this);
                }
                else if (!value & ch)
                {
                    GridControl.ChangedCellRegs.Remove(this);
                }

                if (value != ch)
                {
                    View = value ? ViewChanged : ViewUnChanged;
                    GetContext().Invalidate();
                }
            }
        }

        public RegInfo Info { get; private set; }

        /// <summary>
        /// Pixel coordinates come from the grid's absolute row and column positions, so this is
        /// only meaningful once the cell has been placed in a grid.
        /// </summary>
        public Point LocationUpperLeft
        {
            get
            {
                var a = Grid.Columns.GetAbsoluteLeft(Column.Index);
                var b = Grid.Rows.GetAbsoluteTop(Row.Index);
                return new Point(a, b);
            }
        }

        public Point LocationLowerRight
        {
            get
            {
                var a = Grid.Columns.GetAbsoluteRight(Column.Index);
                var b = Grid.Rows.GetAbsoluteBottom(Row.Index);
                return new Point(a, b);
            }
        }

        private EditorBase _editor;
        /// <summary>
        /// Info must already be set, as the constructor does, because the setter reads Info.RW.
        /// Read-only cells get no grid editor, yet this getter still returns the assigned one,
        /// which the hover handler compares against.
        /// </summary>
        public new EditorBase Editor
        {
            get { return _editor; }
            set
            {
                _editor = value;
                base.Editor = Info.RW ? value : null;
            }
        }

        /// <summary>
        /// Value changes only when Info can render the input in its current CellFormat; on failure
        /// the displayed value stays as it was.
        /// </summary>
        public bool UpdateCell(object value)
        {
            object r;
            var success = Info.ConvertToCellFormat(value, out r);
            if (success)
            {
                Value = r;
            }
            return success;
        }

        public CellReg(GridCtrl gridCtrl, int addr, bool rw, bool physical, Type bitMaskEnumType, string[] bitMasksDescriptions, byte atomSize = 0, bool atomSigned = false, bool atomFloat24 = false, string atomUnit = null) : base(null)
        {
            DeviceAccess = gridCtrl.DeviceAccess;
            GridControl = gridCtrl;
            Info = new RegInfo(gridCtrl.DeviceAccess, addr, rw, physical, bitMaskEnumType, bitMasksDescriptions, atomSize, atomSigned, atomFloat24, atomUnit) { CellFormat = RegInfo.Format.Dec };
            ToolTipText = Info.RAWDataTooltip;
            Value = Info.ReadRaw();
        }
    }
}
