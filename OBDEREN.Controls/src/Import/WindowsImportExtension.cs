using System;
using System.Windows.Forms;

namespace OBDEREN.Controls.Import
{
    /// <summary>
    /// The few window messages the controls send, done with managed WinForms calls so they also
    /// work where user32 does not exist (Mono on Linux).
    /// </summary>
    public static class WindowsImportExtension
    {
        public enum User32Messages
        {
            WmClear = 0x0303
        }

        /// <summary>
        /// WmClear deletes the selection of a writable text box without touching the clipboard.
        /// </summary>
        public static IntPtr SendMessage(IntPtr hWnd, User32Messages msg, int wParam, IntPtr lParam)
        {
            var textBox = Control.FromHandle(hWnd) as TextBoxBase;
            if (msg == User32Messages.WmClear && textBox != null && !textBox.ReadOnly)
            {
                textBox.SelectedText = "";
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Without WM_SETREDRAW only the layout is held while the box is changed; StartRepaint(true)
        /// also invalidates it.
        /// </summary>
        public static void StopRepaint(this RichTextBox richTextBox)
        {
            richTextBox.SuspendLayout();
        }

        public static void StartRepaint(this RichTextBox richTextBox, bool invalidate)
        {
            richTextBox.ResumeLayout(false);
            if (invalidate)
            {
                richTextBox.Invalidate();
            }
        }
    }
}
