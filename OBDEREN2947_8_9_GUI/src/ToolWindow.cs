using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace OBDEREN2947_8_9_GUI
{
    /// <summary>
    /// Dockable window around one view of the main form; the view is kept in Tag.
    /// </summary>
    public class ToolWindow : DockContent
    {
        public ToolWindow()
        {
            // Closing only hides the window, so its view survives and the View menu can bring it back.
            HideOnClose = true;
        }

        public Control GetMainControl()
        {
            return Tag as Control;
        }

        /// <summary>
        /// Fields split on ';' by FormMain.GetContentFromPersistString: 0 window type, 1 window text,
        /// 2 view type, 3 window name, 4 the view's own state (the visibility string of a Scope).
        /// </summary>
        protected override string GetPersistString()
        {
            var ctrl = GetMainControl();
            return string.Join(";", GetType().ToString(), Text, ctrl?.GetType().ToString(), Name,
                ctrl is OBDEREN.Controls.Plots.Scope ? ctrl.ToString() : "");
        }

        /// <summary>
        /// One check item per window (or only the window holding the given control) that shows or
        /// hides it.
        /// </summary>
        public static ToolStripItem[] CreateDropDownMenu(IEnumerable<ToolWindow> toolWindows, Control control)
        {
            return toolWindows
                .Where(tw => control == null || tw.GetMainControl() == control)
                .Select(tw =>
                {
                    var mi = new ToolStripMenuItem(tw.Text) { Tag = tw, Checked = !tw.IsHidden };
                    mi.Click += OnItemClick;
                    return (ToolStripItem)mi;
                })
                .ToArray();
        }

        private static void OnItemClick(object sender, EventArgs e)
        {
            var tw = (sender as ToolStripItem)?.Tag as ToolWindow;
            if (tw == null || tw.DockPanel == null) return;
            if (tw.IsHidden)
            {
                tw.Show(tw.DockPanel);
                tw.Activate();
            }
            else
            {
                tw.Hide();
            }
        }

        /// <summary>
        /// Updates the check marks of the tagged items when their menu opens.
        /// </summary>
        public static void OnDropDownOpeningTagged(object sender, EventArgs e)
        {
            var menu = sender as ToolStripDropDownItem;
            if (menu == null) return;
            foreach (var mi in menu.DropDownItems.OfType<ToolStripMenuItem>())
            {
                var tw = mi.Tag as ToolWindow;
                if (tw != null) mi.Checked = !tw.IsHidden && tw.DockPanel != null;
            }
        }
    }
}
