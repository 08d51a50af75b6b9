// Stand-in for the SourceGrid cell types (cells, controllers, editors, models); not the real library.
// It has only the members that OBDEREN.Controls.Alerts, OBDEREN.Controls.Grids and the GUI call.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using SourceGrid.Cells.Controllers;
using SourceGrid.Cells.Editors;
using SourceGrid.Cells.Models;
using SourceGrid.Cells.Views;

namespace SourceGrid.Cells
{
    public interface ICellVirtual
    {
        EditorBase Editor { get; set; }
        IView View { get; set; }
        ControllerBase FindController(Type type);
    }

    public interface ICell : ICellVirtual
    {
        GridVirtual Grid { get; }
        LineInfo Row { get; }
        LineInfo Column { get; }
        object Value { get; set; }
        object Tag { get; set; }
        string ToolTipText { get; set; }
        string DisplayText { get; }
        int RowSpan { get; }
        int ColumnSpan { get; }
        void SetSpan(int rowSpan, int columnSpan);
        void AddController(ControllerBase controller);
    }

    /// <summary>
    /// A cell with a value, a view that paints it, an optional editor, controllers and models.
    /// </summary>
    public class Cell : ICell
    {
        private object _value;
        private IView _view;
        private int _row = -1;
        private int _col = -1;
        internal readonly List<ControllerBase> Controllers = new List<ControllerBase>();

        public Cell(object value)
        {
            _value = value;
            _view = Views.Cell.Default;
        }

        public GridVirtual Grid { get; private set; }
        public LineInfo Row => Grid == null ? null : new LineInfo(_row);
        public LineInfo Column => Grid == null ? null : new LineInfo(_col);
        public ModelContainer Model { get; } = new ModelContainer();
        public EditorBase Editor { get; set; }
        public object Tag { get; set; }
        public string ToolTipText { get; set; }
        public int RowSpan { get; private set; } = 1;
        public int ColumnSpan { get; private set; } = 1;

        public IView View
        {
            get { return _view; }
            set
            {
                _view = value;
                Invalidate();
            }
        }

        public object Value
        {
            get { return _value; }
            set
            {
                _value = value;
                Invalidate();
            }
        }

        public virtual string DisplayText => _value == null ? string.Empty : _value.ToString();

        public void SetSpan(int rowSpan, int columnSpan)
        {
            RowSpan = Math.Max(1, rowSpan);
            ColumnSpan = Math.Max(1, columnSpan);
            (Grid as Grid)?.SpansChanged();
        }

        public void AddController(ControllerBase controller)
        {
            if (!Controllers.Contains(controller))
            {
                Controllers.Add(controller);
            }
        }

        public ControllerBase FindController(Type type)
        {
            return Controllers.Find(type.IsInstanceOfType);
        }

        public CellContext GetContext()
        {
            return new CellContext(Grid, new Position(_row, _col), this);
        }

        public override string ToString()
        {
            return DisplayText;
        }

        internal void Attach(GridVirtual grid, int row, int col)
        {
            Grid = grid;
            _row = row;
            _col = col;
        }

        internal void Detach()
        {
            Grid = null;
            _row = -1;
            _col = -1;
        }

        private void Invalidate()
        {
            if (Grid != null)
            {
                GetContext().Invalidate();
            }
        }
    }

    /// <summary>
    /// Check box with a caption; Value is the bool? check state. A click toggles it through the
    /// CheckBox controller.
    /// </summary>
    public class CheckBox : Cell
    {
        public CheckBox(string caption, bool? checkValue) : base(checkValue)
        {
            Caption = caption;
            View = Views.CheckBox.Default;
        }

        public string Caption { get; set; }

        public bool? Checked
        {
            get { return Value as bool?; }
            set { Value = value; }
        }

        public override string DisplayText => Caption ?? string.Empty;
    }

    public class Button : Cell
    {
        public Button(object value) : base(value)
        {
            View = Views.Button.Default;
        }
    }

    /// <summary>
    /// Header cell; the stand-in never sorts.
    /// </summary>
    public class ColumnHeader : Cell
    {
        public ColumnHeader() : this(null)
        {
        }

        public ColumnHeader(object value) : base(value)
        {
            View = Views.ColumnHeader.Default;
        }

        public bool AutomaticSortEnabled { get; set; }
    }

    public class RowHeader : Cell
    {
        public RowHeader(object value) : base(value)
        {
            View = Views.RowHeader.Default;
        }
    }
}

namespace SourceGrid.Cells.Controllers
{
    /// <summary>
    /// Receives the mouse events of the cells it was added to.
    /// </summary>
    public class ControllerBase
    {
        public virtual void OnMouseUp(CellContext sender, MouseEventArgs e)
        {
        }

        public virtual void OnMouseEnter(CellContext sender, EventArgs e)
        {
        }

        public virtual void OnMouseLeave(CellContext sender, EventArgs e)
        {
        }

        /// <summary>
        /// A left button press and release on the same cell.
        /// </summary>
        public virtual void OnClick(CellContext sender, EventArgs e)
        {
        }
    }

    /// <summary>
    /// Shows the cell's ToolTipText after the mouse has rested on the cell, hides it on leave.
    /// </summary>
    public class ToolTipText : ControllerBase
    {
        private readonly ToolTip _toolTip = new ToolTip();
        private readonly Timer _timer = new Timer { Interval = 500 };
        private CellContext _context;

        public ToolTipText()
        {
            _timer.Tick += (s, e) =>
            {
                _timer.Stop();
                var grid = _context.Grid;
                var text = (_context.Cell as ICell)?.ToolTipText;
                if (grid == null || !grid.IsHandleCreated || string.IsNullOrEmpty(text))
                {
                    return;
                }

                var p = grid.PointToClient(Cursor.Position);
                _toolTip.Show(text, grid, p.X + 12, p.Y + 18, 15000);
            };
        }

        public bool IsBalloon
        {
            get { return _toolTip.IsBalloon; }
            set { _toolTip.IsBalloon = value; }
        }

        public override void OnMouseEnter(CellContext sender, EventArgs e)
        {
            _context = sender;
            _timer.Stop();
            _timer.Start();
        }

        public override void OnMouseLeave(CellContext sender, EventArgs e)
        {
            _timer.Stop();
            if (sender.Grid != null)
            {
                _toolTip.Hide(sender.Grid);
            }
        }
    }

    /// <summary>
    /// Toggles a CheckBox cell on click, unless its editor disables editing, then raises CheckedChanged.
    /// </summary>
    public class CheckBox : ControllerBase
    {
        public event EventHandler CheckedChanged;

        public override void OnClick(CellContext sender, EventArgs e)
        {
            var cell = sender.Cell as Cells.CheckBox;
            if (cell == null || (cell.Editor != null && !cell.Editor.EnableEdit))
            {
                return;
            }

            cell.Checked = cell.Checked != true;
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Raises Executed when its cell is clicked.
    /// </summary>
    public class Button : ControllerBase
    {
        public event EventHandler Executed;

        public override void OnClick(CellContext sender, EventArgs e)
        {
            Executed?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace SourceGrid.Cells.Editors
{
    /// <summary>
    /// Editor settings of a cell. This base has no edit control; check boxes only read EnableEdit.
    /// valueType matters only to the TextBox editor, which converts its text to it.
    /// </summary>
    public class EditorBase
    {
        public EditorBase(Type valueType)
        {
        }

        /// <summary>
        /// Which user actions start the edit.
        /// </summary>
        public EditableMode EditableMode { get; set; } = EditableMode.F2 | EditableMode.DoubleClick | EditableMode.AnyKey;

        public bool EnableEdit { get; set; } = true;

        /// <summary>
        /// The cell being edited, null when no edit is open.
        /// </summary>
        public ICellVirtual EditCell { get; protected set; }

        /// <summary>
        /// Key presses in the edit control; Handled drops the character.
        /// </summary>
        public event KeyPressEventHandler KeyPress;

        protected void OnKeyPress(KeyPressEventArgs e)
        {
            KeyPress?.Invoke(this, e);
        }

        internal virtual void BeginEdit(CellContext context, Rectangle bounds, char? firstChar)
        {
        }
    }

    /// <summary>
    /// Edits a cell in a text box laid over it. Enter or focus loss stores the typed value in the cell
    /// and raises the text box's Validated; ESC restores the old value and raises Validated too, so the
    /// owner sees every edit end. Text that does not convert keeps the edit open on Enter and is dropped
    /// on focus loss.
    /// </summary>
    public class TextBox : EditorBase
    {
        private CellContext _context;
        private object _oldValue;
        private bool _ending;

        public TextBox(Type valueType) : base(valueType)
        {
            Control = new DevAge.Windows.Forms.DevAgeTextBox(this, valueType) { Visible = false, BorderStyle = BorderStyle.None };
            Control.KeyPress += (s, e) => OnKeyPress(e);
            Control.KeyDown += ControlKeyDown;
            Control.LostFocus += (s, e) => EndEdit(false, false);
        }

        public DevAge.Windows.Forms.DevAgeTextBox Control { get; }

        private void ControlKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                EndEdit(false, true);
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                EndEdit(true, true);
            }
        }

        internal override void BeginEdit(CellContext context, Rectangle bounds, char? firstChar)
        {
            if (EditCell != null)
            {
                EndEdit(false, false);
            }

            var grid = context.Grid;
            if (Control.Parent != grid)
            {
                grid.Controls.Add(Control);
            }

            _context = context;
            _oldValue = context.Value;
            EditCell = context.Cell;
            Control.Value = _oldValue;
            Control.Bounds = bounds;
            Control.Visible = true;
            Control.BringToFront();
            Control.Focus();
            Control.SelectAll();
            if (firstChar.HasValue)
            {
                var e = new KeyPressEventArgs(firstChar.Value);
                OnKeyPress(e);
                if (!e.Handled)
                {
                    Control.Text = firstChar.Value.ToString();
                    Control.SelectionStart = Control.TextLength;
                }
            }
        }

        private void EndEdit(bool cancel, bool byKey)
        {
            if (EditCell == null || _ending)
            {
                return;
            }

            var value = Control.Value;
            bool valid = value != null;
            if (!cancel && !valid && byKey)
            {
                return;
            }

            _ending = true;
            try
            {
                if (cancel || !valid)
                {
                    Control.Value = _oldValue;
                }
                else
                {
                    ((ICell)EditCell).Value = value;
                }

                if (byKey)
                {
                    _context.Grid.Focus();
                }

                if (cancel || valid)
                {
                    Control.RaiseValidated();
                }
            }
            finally
            {
                EditCell = null;
                Control.Visible = false;
                _ending = false;
            }
        }
    }
}

namespace SourceGrid.Cells.Models
{
    public interface IModel
    {
    }

    /// <summary>
    /// Supplies the picture a view draws for a cell.
    /// </summary>
    public interface IImage : IModel
    {
        System.Drawing.Image GetImage(CellContext cellContext);
    }

    /// <summary>
    /// Image model that shows the cell's value when it is a picture.
    /// </summary>
    public class Image : IImage
    {
        public System.Drawing.Image GetImage(CellContext cellContext)
        {
            return cellContext.Value as System.Drawing.Image;
        }
    }

    public class ModelContainer
    {
        private readonly List<IModel> _models = new List<IModel>();

        public IModel FindModel(Type type)
        {
            return _models.Find(type.IsInstanceOfType);
        }

        public void AddModel(IModel model)
        {
            _models.Add(model);
        }

        public void RemoveModel(IModel model)
        {
            _models.Remove(model);
        }
    }
}
