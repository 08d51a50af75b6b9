 using System.Windows.Forms;


 /// <summary>
 /// Provides ability to leave the dropdown open to allow multiple clicks for menuitem.
 /// Example of usage:
 ///  <code> 
 ///   ToolStripDropDownItem dropDownMenuItem
 ///       = ((ToolStripDropDownItem)((ToolStrip)tb)
 ///       .Items["dropDownMenuItemName"]);
 ///   dropDownMenuItem.InhibitDropDownClose(); 
 /// </code>
 /// </summary>
namespace OBDEREN.Controls
{
    public static class ToolStripDropDownItemExtension
    {
        public static void InhibitDropDownClose(this ToolStripDropDownItem dropDownMenuItem)
        {
            // Each call adds the same static handler again. It holds no state, so a repeated call
            // only cancels the same close twice.
            dropDownMenuItem.DropDown.Closing += DropDown_Closing;
        }

        private static void DropDown_Closing(object sender, ToolStripDropDownClosingEventArgs e)
        {
            // Only item clicks are cancelled. Clicking outside the menu, pressing Escape or losing
            // focus still closes the dropdown.
            if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked)
            {
                e.Cancel = true;
            }
        }
    }
}
