// Stand-in for Subro.Controls (the library is not served): groups the rows of a bound DataGridView
// on one column. The grid is rebound to a list of group header rows (GroupRow) each followed by
// its data rows; a header row is painted across the row, and clicking it collapses or expands its
// group.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Subro.Controls
{
    public class DataGridViewGrouper
    {
        private readonly DataGridView _grid;
        private IList _source;
        private GroupingSource _groupingSource;
        private List<GroupRow> _groups;

        public DataGridViewGrouper(DataGridView grid)
        {
            _grid = grid;
            _grid.CellClick += Grid_CellClick;
            _grid.RowPostPaint += Grid_RowPostPaint;
        }

        public GroupingOptions Options { get; } = new GroupingOptions();

        public event EventHandler GroupingChanged;

        /// <summary>
        /// Name of the grouped column, null while not grouped.
        /// </summary>
        public string GroupOn { get; private set; }

        public IEnumerable<GroupRow> Groups => _groups;

        internal DataGridView Grid => _grid;

        public void SetGroupOn(DataGridViewColumn column)
        {
            if (_grid.DataSource != _groupingSource || _source == null)
                _source = _grid.DataSource as IList;
            if (_source == null)
                return;

            string property = string.IsNullOrEmpty(column.DataPropertyName) ? column.Name : column.DataPropertyName;
            PropertyDescriptorCollection props = ListBindingHelper.GetListItemProperties(_source);
            PropertyDescriptor groupProp = props.Find(property, false);
            if (groupProp == null)
                return;

            var groups = new List<GroupRow>();
            var byKey = new Dictionary<object, GroupRow>();
            var nullKey = new object();
            foreach (object item in _source)
            {
                object value = groupProp.GetValue(item);
                object key = Options.AlwaysGroupOnText ? value?.ToString() : value;
                GroupRow gr;
                if (!byKey.TryGetValue(key ?? nullKey, out gr))
                {
                    gr = new GroupRow(this, value, Options.StartCollapsed);
                    byKey.Add(key ?? nullKey, gr);
                    groups.Add(gr);
                }
                gr.Rows.Add(item);
            }
            if (Options.GroupSortOrder != SortOrder.None)
            {
                groups.Sort((a, b) => Comparer.Default.Compare(a.Value, b.Value));
                if (Options.GroupSortOrder == SortOrder.Descending)
                    groups.Reverse();
            }
            foreach (GroupRow gr in groups)
                gr.Text = (gr.Collapsed ? "+ " : "- ") + (Options.ShowGroupName ? column.Name + ": " : "") + gr.Value
                    + (Options.ShowCount ? " (" + gr.Count + ")" : "");

            _groups = groups;
            GroupOn = column.Name;
            _groupingSource = new GroupingSource(props);
            _groupingSource.Fill(groups);
            _grid.DataSource = _groupingSource;
            GroupingChanged?.Invoke(this, EventArgs.Empty);
        }

        public void RemoveGrouping()
        {
            if (GroupOn == null)
                return;
            GroupOn = null;
            _groups = null;
            if (_grid.DataSource == _groupingSource)
                _grid.DataSource = _source;
            _groupingSource = null;
            GroupingChanged?.Invoke(this, EventArgs.Empty);
        }

        internal void OnCollapsedChanged(GroupRow gr)
        {
            gr.Text = (gr.Collapsed ? "+ " : "- ") + gr.Text.Substring(2);
            if (_groupingSource == null)
                return;
            int index = _groupingSource.IndexOf(gr);
            if (index < 0)
                return;
            _groupingSource.ResetItem(index);
            if (gr.Collapsed)
            {
                for (int i = 0; i < gr.Count; i++)
                    _groupingSource.RemoveAt(index + 1);
            }
            else
            {
                for (int i = 0; i < gr.Count; i++)
                    _groupingSource.Insert(index + 1 + i, gr.Rows[i]);
            }
        }

        private void Grid_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count)
                return;
            var gr = _grid.Rows[e.RowIndex].DataBoundItem as GroupRow;
            if (gr != null)
                gr.Collapsed = !gr.Collapsed;
        }

        private void Grid_RowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count)
                return;
            var gr = _grid.Rows[e.RowIndex].DataBoundItem as GroupRow;
            if (gr == null)
                return;
            int left = e.RowBounds.Left + (_grid.RowHeadersVisible ? _grid.RowHeadersWidth : 0);
            var rect = new Rectangle(left, e.RowBounds.Top, Math.Max(_grid.DisplayRectangle.Width - left, 0), e.RowBounds.Height - 1);
            bool selected = _grid.Rows[e.RowIndex].Selected || _grid.Rows[e.RowIndex].Cells.Cast<DataGridViewCell>().Any(c => c.Selected);
            using (var back = new SolidBrush(selected ? SystemColors.Highlight : Color.Lavender))
                e.Graphics.FillRectangle(back, rect);
            TextRenderer.DrawText(e.Graphics, gr.Text, _grid.Font, rect, selected ? SystemColors.HighlightText : SystemColors.ControlText,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        /// <summary>
        /// The list the grid is bound to while grouped. It offers the data rows' properties; the
        /// cells of a group header row are empty (RowPostPaint draws the header).
        /// </summary>
        private sealed class GroupingSource : BindingList<object>, ITypedList
        {
            private readonly PropertyDescriptorCollection _props;

            public GroupingSource(PropertyDescriptorCollection props)
            {
                _props = new PropertyDescriptorCollection(props.Cast<PropertyDescriptor>()
                    .Select(p => (PropertyDescriptor)new GroupedPropertyDescriptor(p)).ToArray());
            }

            public void Fill(IEnumerable<GroupRow> groups)
            {
                RaiseListChangedEvents = false;
                foreach (GroupRow gr in groups)
                {
                    Add(gr);
                    if (!gr.Collapsed)
                        foreach (object row in gr.Rows)
                            Add(row);
                }
                RaiseListChangedEvents = true;
            }

            public PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors)
            {
                return _props;
            }

            public string GetListName(PropertyDescriptor[] listAccessors)
            {
                return "";
            }
        }

        private sealed class GroupedPropertyDescriptor : PropertyDescriptor
        {
            private readonly PropertyDescriptor _inner;

            public GroupedPropertyDescriptor(PropertyDescriptor inner) : base(inner)
            {
                _inner = inner;
            }

            public override object GetValue(object component)
            {
                return component is GroupRow ? null : _inner.GetValue(component);
            }

            public override void SetValue(object component, object value)
            {
                if (!(component is GroupRow))
                    _inner.SetValue(component, value);
            }

            public override Type ComponentType => _inner.ComponentType;
            public override bool IsReadOnly => _inner.IsReadOnly;
            public override Type PropertyType => _inner.PropertyType;
            public override bool CanResetValue(object component) => false;
            public override void ResetValue(object component) { }
            public override bool ShouldSerializeValue(object component) => false;
        }
    }

    public class GroupingOptions
    {
        public SortOrder GroupSortOrder { get; set; }
        public bool ShowGroupName { get; set; }
        public bool StartCollapsed { get; set; }
        public bool ShowCount { get; set; }
        /// <summary>
        /// Groups on the values' text instead of the values.
        /// </summary>
        public bool AlwaysGroupOnText { get; set; }
    }

    /// <summary>
    /// A group: the header row in the grid and the data rows it holds.
    /// </summary>
    public class GroupRow
    {
        private readonly DataGridViewGrouper _owner;
        private bool _collapsed;

        internal GroupRow(DataGridViewGrouper owner, object value, bool collapsed)
        {
            _owner = owner;
            Value = value;
            _collapsed = collapsed;
        }

        internal readonly List<object> Rows = new List<object>();
        internal string Text;

        public object Value { get; }
        public int Count => Rows.Count;
        public object FirstRow => Rows.Count > 0 ? Rows[0] : null;

        public bool Collapsed
        {
            get { return _collapsed; }
            set
            {
                if (_collapsed == value)
                    return;
                _collapsed = value;
                _owner.OnCollapsedChanged(this);
            }
        }

        public override string ToString()
        {
            return Text;
        }
    }

    public class GroupDisplayEventArgs : EventArgs
    {
    }
}
