/*
 * A console-style output pane: each line is appended in a chosen colour to a read-only rich text
 * box, and the oldest lines are dropped once the line cap is passed. WriteLine can be called from
 * any thread because it hands the work to the UI thread before the append runs, while Font and
 * BackColor are passed on to the inner box.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using OBDEREN.Controls.Import;

namespace OBDEREN.Controls.Console
{
    public partial class ConsoleControl : UserControl
    {
        private readonly Action<string, Color> _writeLineAction;

        public ConsoleControl()
        {
            // Built once so that every cross-thread call reuses this delegate.
            _writeLineAction = _writeLine;
            InitializeComponent();
        }

        public void WriteLine(string output, Color color)
        {
            if (InvokeRequired)
            {
                // Invoke blocks the calling thread until the UI thread has written the line.
                Invoke(_writeLineAction, output, color);
                return;
            }
            _writeLine(output, color);
        }
        private int _maxLines = 4095;
        public int MaxLines
        {
            get { return _maxLines; }
            set { _maxLines = value; }
        }

     private void _writeLine(string output, Color color)
        {
            _internalRichTextBox.StopRepaint();

            //** Remove extra lines in case there are so many
            int l = _internalRichTextBox.Lines.Length - _maxLines;
            if (l > 0)
            {
                _internalRichTextBox.ReadOnly = false;
                _internalRichTextBox.Select(0, _internalRichTextBox.GetFirstCharIndexFromLine(l));
                _internalRichTextBox.SelectedText = "";
                _internalRichTextBox.ReadOnly = true;
            }

            //** Add new line
            var startIndex = _internalRichTextBox.TextLength;
            _internalRichTextBox.AppendText(output + Environment.NewLine);
            _internalRichTextBox.SelectionStart = startIndex;
            // Only the output's own characters are coloured, not the appended newline.
            _internalRichTextBox.SelectionLength = output.Length;
            _internalRichTextBox.SelectionColor = color;
            // Collapse the selection to the end, or the new line stays highlighted.
            _internalRichTextBox.Select(_internalRichTextBox.TextLength, 0);
            _internalRichTextBox.ScrollToCaret();
            _internalRichTextBox.StartRepaint(false);
        }

        /// <summary>
        /// Unlike WriteLine, this is not handed to the UI thread, so call it on that thread.
        /// </summary>
        public void ClearOutput()
        {
            _internalRichTextBox.Clear();
        }


        [Browsable(false)]
        public RichTextBox InternalRichTextBox
        {
            get { return _internalRichTextBox; }
        }

        /// <summary>
        /// The inner box gets its own font and colours at initialization, so these overrides pass
        /// new values on to it.
        /// </summary>
        public override Font Font
        {
            get
            {
                return base.Font;
            }
            set
            {
                base.Font = value;
                _internalRichTextBox.Font = value;
            }
        }
        public override Color BackColor
        {
            get
            {
                return base.BackColor;
            }
            set
            {
                base.BackColor = value;
                _internalRichTextBox.BackColor = value;
            }
        }

    }
}
