using System.Drawing;
using System.Windows.Forms;

namespace OBDEREN.Controls
{
    /// <summary>
    /// Floating window for an undocked GroupBox or Panel; closing it puts the control back into
    /// its old container at its old position.
    /// </summary>
    public class ToolBoxForm : Form
    {
        private readonly Control.ControlCollection _origin;
        private readonly Control _ctrl;
        private readonly int _index;
        private readonly Point _location;

        public ToolBoxForm(Control.ControlCollection origin, Control ctrl)
        {
            _origin = origin;
            _ctrl = ctrl;
            _index = origin.GetChildIndex(ctrl);
            _location = ctrl.Location;
            Text = ctrl.Text;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Location = ctrl.PointToScreen(Point.Empty);
            ClientSize = ctrl.Size;
            // Adding moves the control out of its old container.
            Controls.Add(ctrl);
            ctrl.Location = Point.Empty;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _ctrl.Location = _location;
            _origin.Add(_ctrl);
            _origin.SetChildIndex(_ctrl, _index);
            base.OnFormClosed(e);
        }
    }
}
