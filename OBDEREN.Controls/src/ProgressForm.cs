using System;
using System.Drawing;
using System.Windows.Forms;

namespace OBDEREN.Controls
{
    /// <summary>
    /// Modal busy dialog with a headline, a running bar and a Cancel button. Cancel (or closing
    /// the window) sets IsCancellationPending, which stays readable after ShowDialog returned
    /// until the dialog is shown again. CloseOK may be called from any thread, also before the
    /// dialog is shown; ShowDialog then returns as soon as the window is up.
    /// </summary>
    public class ProgressForm : Form
    {
        private readonly Label _headlineLable;
        private volatile bool _closeRequested;
        private volatile bool _cancellationPending;
        private readonly Timer _timer;

        public ProgressForm()
        {
            _headlineLable = new Label { Location = new Point(12, 12), Size = new Size(296, 20), Text = "Please wait..." };
            var progressBar = new ProgressBar { Location = new Point(12, 38), Size = new Size(296, 20) };
            // Mono paints no marquee bar, so a timer keeps the bar running while the dialog is up.
            _timer = new Timer { Interval = 100 };
            _timer.Tick += (s, e) => progressBar.Value = (progressBar.Value + 5) % (progressBar.Maximum + 1);
            var cancelButton = new Button { Location = new Point(233, 68), Size = new Size(75, 23), Text = "Cancel", DialogResult = DialogResult.Cancel };
            Controls.Add(_headlineLable);
            Controls.Add(progressBar);
            Controls.Add(cancelButton);
            CancelButton = cancelButton;
            ClientSize = new Size(320, 100);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
        }

        public Label HeadlineLable
        {
            get { return _headlineLable; }
        }

        public bool IsCancellationPending
        {
            get { return _cancellationPending; }
        }

        public void CloseOK()
        {
            _closeRequested = true;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(CloseIfRequested));
                return;
            }
            CloseIfRequested();
        }

        private void CloseIfRequested()
        {
            if (!_closeRequested || !Visible) return;
            _closeRequested = false;
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Shown fires only on the first show, so a CloseOK that came early is served here.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            _timer.Enabled = Visible;
            if (!Visible) return;
            _cancellationPending = false;
            BeginInvoke(new Action(CloseIfRequested));
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (DialogResult != DialogResult.OK) _cancellationPending = true;
            base.OnFormClosing(e);
        }
    }
}
