/*
 * A modal filter dialog that shows a caller-supplied CheckedListBox filling its panel. It has
 * buttons to check or uncheck every item, and two check boxes that are read back through
 * SetDefault and Verbose.
 */
using System;
using System.Windows.Forms;

namespace OBDEREN.Controls.Console
{
    public partial class FilterBox : Form
    {
        public CheckedListBox FilterClb
        {
            get { return _filterClb; }
            set
            {
                // Assigning the same list again does nothing, while a new list replaces whatever
                // the panel held.
                if (_filterClb == value)
                    return;
                _filterClb = value;
                panelFilter.Controls.Clear();
                panelFilter.Controls.Add(_filterClb);
                _filterClb.Dock = DockStyle.Fill;
                _filterClb.CheckOnClick = true;
            }
        }

        public bool SetDefault { get { return cbSetDefault.Checked; } set { cbSetDefault.Checked = value; } }
        public bool Verbose { get { return cbVerbose.Checked; } set { cbVerbose.Checked = value; } }

        public FilterBox(CheckedListBox clbFilter)
        {
            InitializeComponent();
            FilterClb = clbFilter;
        }

        private void btn_Click(object sender, EventArgs e)
        {
            // Only the OK button is wired to this handler, which gives DialogResult.OK; any other
            // sender would give No.
            DialogResult = (sender == btnOK) ? DialogResult.OK : DialogResult.No;
            Close();
        }

        private void FilterBox_Load(object sender, EventArgs e)
        {

        }

        private void btnClr_Click(object sender, EventArgs e)
        {
            foreach(int index in _filterClb.CheckedIndices)
            {
                _filterClb.SetItemChecked(index, false);
            }
        }

        private void btnSet_Click(object sender, EventArgs e)
        {
            // Checks every item by index, and an empty list leaves nothing to do.
            for (int i=0;i<_filterClb.Items.Count;i++)
            {
                _filterClb.SetItemChecked(i, true);
            }        }
    }
}
