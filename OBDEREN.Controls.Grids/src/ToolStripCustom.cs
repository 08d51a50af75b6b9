/*
 * Hosts any control in a tool strip; each typed accessor returns null unless the hosted control is
 * that type.
 */
using System.Windows.Forms;

namespace OBDEREN.Controls.Grids
{
    public class ToolStripCustom : ToolStripControlHost
    {
        public ToolStripCustom(Control clb) : base(clb)
        {
        }

        public CheckedListBox BitMasksControl => Control as CheckedListBox;

        public Label DescriptionLabel => Control as Label;

        public Button ConfirmButton => Control as Button;
    }
}
