// Stand-in for Subro.Controls (the library is not served): a drop-down to pick the column the
// grouper groups on, or "(none)" to remove the grouping.
using System;
using System.Linq;
using System.Windows.Forms;

namespace Subro.Controls
{
    public class DataGridViewGrouperControl : UserControl
    {
        private const string NoGrouping = "(none)";
        private readonly ComboBox _combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        private DataGridViewGrouper _grouper;

        public DataGridViewGrouperControl()
        {
            Size = new System.Drawing.Size(150, 23);
            Controls.Add(_combo);
            _combo.DropDown += (s, e) => FillItems();
            _combo.SelectionChangeCommitted += Combo_SelectionChangeCommitted;
        }

        public DataGridViewGrouper Grouper
        {
            get { return _grouper; }
            set
            {
                if (_grouper != null)
                    _grouper.GroupingChanged -= Grouper_GroupingChanged;
                _grouper = value;
                if (_grouper != null)
                    _grouper.GroupingChanged += Grouper_GroupingChanged;
                Grouper_GroupingChanged(this, EventArgs.Empty);
            }
        }

        private void FillItems()
        {
            _combo.Items.Clear();
            _combo.Items.Add(NoGrouping);
            if (_grouper != null)
                _combo.Items.AddRange(_grouper.Grid.Columns.Cast<DataGridViewColumn>().Select(c => (object)c.Name).ToArray());
            _combo.SelectedItem = _grouper?.GroupOn ?? NoGrouping;
        }

        private void Grouper_GroupingChanged(object sender, EventArgs e)
        {
            FillItems();
        }

        private void Combo_SelectionChangeCommitted(object sender, EventArgs e)
        {
            if (_grouper == null)
                return;
            string name = _combo.SelectedItem as string;
            if (name == null || name == NoGrouping)
            {
                _grouper.RemoveGrouping();
                return;
            }
            DataGridViewColumn column = _grouper.Grid.Columns[name];
            if (column != null)
                _grouper.SetGroupOn(column);
        }
    }
}
