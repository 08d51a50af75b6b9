/*
 * Makes the GroupBox and Panel children of a FlowLayoutPanel reorderable by dragging and hideable
 * through menus. The constructor hooks mouse handlers onto those children down to a given nesting
 * depth, adds Hide and Undock entries to the context menus of the direct children, and registers
 * the panel as a drop target. A left press in the top strip of a child starts a drag carrying a
 * private wrapper, and the drop handler moves the child that owns the dragged control to the slot
 * of the child under the drop point. A separate view menu built by CreateViewDropDownMenu toggles
 * visibility and is resynced by OnDropDownOpening.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;

using System.Drawing;

namespace OBDEREN.Controls
{
  public class FlowLayoutExtension
  {
    private readonly FlowLayoutPanel _flowLayoutPanel;

    public FlowLayoutExtension(FlowLayoutPanel flowLayoutPanel, int depth)
    {
      // Height in pixels of the top strip, measured as the mouse Y, where pressing starts a drag
      // and the cursor turns to SizeAll.
      DragRegionX = 10;
      _flowLayoutPanel = flowLayoutPanel;
      //vanilla
      RecursiveAddMouseDown2Childs(flowLayoutPanel.Controls,depth);
      AddContextMenuItem(flowLayoutPanel.Controls);

      //DD
      flowLayoutPanel.AllowDrop = true;
      // Only drags whose data holds a MyWrapper are accepted, so drops from other sources are
      // refused in DragEnter.
      flowLayoutPanel.DragEnter += flowLayoutPanel_DragEnter;
      flowLayoutPanel.DragDrop += flowLayoutPanel_DragDrop;
    }


    /// <summary>
    /// Builds one checkable item per control whose exact runtime type is in types; with no types
    /// given every control is taken. Each item starts checked when its control is visible and
    /// stores the control in Tag for OnItOnClick. Subclasses of a listed type are skipped, since
    /// Contains compares exact types.
    /// </summary>
    public static ToolStripItem[] CreateDropDownMenu(IEnumerable<Control> controls, params Type[] types)
    {
      List<ToolStripItem> ls = new List<ToolStripItem>();
      foreach (var control in controls)
      {
        if (((types == null || types.Length == 0 || types.Contains(control.GetType())) == false)) continue;

        var thisControl = control;
        var mi = new ToolStripMenuItem(thisControl.Text)
        {
          Checked = thisControl.Visible,
          Tag = thisControl
        };
        mi.Click += OnItOnClick;
        ls.Add(mi);
      }
      return ls.ToArray();
    }

    /// <summary>
    /// Flips the check mark and shows or hides the control kept in Tag; items whose Tag was cleared
    /// fall through at the null check and do nothing.
    /// </summary>
    private static void OnItOnClick(object s, EventArgs e)
    {
      var mi = s as ToolStripMenuItem;
      if (mi == null) return;

      var thisControl = mi.Tag as Control;
      if (thisControl == null) return;

      mi.Checked = !mi.Checked;
      if (mi.Checked == true)
        thisControl.Show();
      else
        thisControl.Hide();
    }

    public static void DropDownMenuRemoveTags(ToolStripItem[] tsi)
    {
      foreach (var toolStripItem in tsi)
      {
        toolStripItem.Tag = null;
      }
    }

    /// <summary>
    /// Builds the view menu for the panel's GroupBox and Panel children and keeps the items and
    /// their controls in parallel arrays, so index i of Controls belongs to index i of
    /// ViewDropDownMenuItems.
    /// </summary>
    public ToolStripItem[] CreateViewDropDownMenu()
    {
      var controls = _flowLayoutPanel.Controls.Cast<Control>().Select(ctrl => ctrl);
      ViewDropDownMenuItems = FlowLayoutExtension.CreateDropDownMenu(controls, typeof(GroupBox), typeof(Panel));

      this.Controls = ViewDropDownMenuItems.Select(x => (Control) x.Tag).ToArray();

      // Tags are cleared after the controls were copied out, which makes the static OnItOnClick
      // return early; only the closure added below toggles the item, so a click toggles once
      // rather than twice.
      DropDownMenuRemoveTags(ViewDropDownMenuItems);
      for (var i = 0; i < this.Controls.Length; i++)
      {
        var item = ViewDropDownMenuItems[i] as ToolStripMenuItem;
        var thisControl = this.Controls[i];
        if (item == null) continue;
        item.Click += (s, e) =>
        {
          item.Checked = !item.Checked;
          if (item.Checked)
            thisControl.Show();
          else
            thisControl.Hide();
        };
      }
      return ViewDropDownMenuItems;
    }

    public ToolStripItem[] ViewDropDownMenuItems { get; private set; }
    public Control[] Controls { get; private set; }

    /// <summary>
    /// Refreshes each check mark from its control's current visibility before the menu shows, so
    /// hiding through the context menu Hide item is reflected; it does nothing until
    /// CreateViewDropDownMenu has filled both arrays with equal lengths.
    /// </summary>
    public void OnDropDownOpening(object sender, EventArgs e)
    {
      if (this.Controls == null || this.ViewDropDownMenuItems == null ||
          this.Controls.Length != this.ViewDropDownMenuItems.Length)
        return;

      for (var i = 0; i < this.Controls.Length; i++)
      {
        var item = ViewDropDownMenuItems[i] as ToolStripMenuItem;
        if (item != null) item.Checked = this.Controls[i].Visible;
      }
    }


    /// <summary>
    /// depth counts levels still to visit: 0 hooks nothing, 1 hooks only the direct children, 2
    /// also their GroupBox or Panel children, and so on. Recursion descends only through GroupBox
    /// and Panel controls.
    /// </summary>
    private void RecursiveAddMouseDown2Childs(Control.ControlCollection controls, int depth)
    {
      if (depth == 0) return;
        depth--;
      foreach (var c in controls)
      {
        var ctrl = c as Control;
        if (c is GroupBox || c is Panel)
        {
          ctrl.MouseDown += MyMouseDown;
          // One local per control, captured by both lambdas, so the move and leave handlers share
          // the cursor saved before switching to SizeAll.
          Cursor mOldCursor = null;
          ctrl.MouseMove += (s, e) => MyMouseMove(s, e, ref mOldCursor);
          ctrl.MouseLeave += (s, e) => control_MouseLeave(s, ref mOldCursor);

          if (ctrl.Controls.Count > 0)
            RecursiveAddMouseDown2Childs(ctrl.Controls, depth);
        }
      }
    }

    /// <summary>
    /// Restores the saved cursor when the mouse leaves, but only if the control still shows
    /// SizeAll, then forgets the saved one so the next entry can save again.
    /// </summary>
    private void control_MouseLeave(object sender, ref Cursor mOldCursor)
    {
      var c = sender as Control;
      if (mOldCursor == null) return;
      if (c != null && c.Cursor == Cursors.SizeAll)
        c.Cursor = mOldCursor;
      mOldCursor = null;
    }

    /// <summary>
    /// Unlike the drag hooks, this reaches only the panel's direct children. An existing context
    /// menu keeps its items and gets a separator before Hide and Undock.
    /// </summary>
    private void AddContextMenuItem(Control.ControlCollection controls)
    {
      foreach (Control c in controls)
      {
        if (c is GroupBox || c is Panel)
        {
          var miHide = new MenuItem("Hide");
          var miUndock = new MenuItem("Undock");

          var thisControl = c;
          miHide.Click += (s, e) => thisControl.Visible = false;
          miUndock.Click += (s, e) =>
          {
            // Hands the whole panel collection and the chosen control to a new ToolBoxForm and
            // shows it.
            var f = new ToolBoxForm(controls, thisControl);
            f.Show();
          };

          if (c.ContextMenu == null)
          {
            var cm = new ContextMenu(new[] { miHide, miUndock});
            c.ContextMenu = cm;
          }
          else
          {
            c.ContextMenu.MenuItems.Add("-");
            c.ContextMenu.MenuItems.Add(miHide);
            c.ContextMenu.MenuItems.Add(miUndock);
          }
        }
      }
    }


    public int DragRegionX { get; set; }

    /// <summary>
    /// Below the strip (Y greater than DragRegionX) the saved cursor is put back; inside it the
    /// current cursor is saved once and replaced by SizeAll. A non-null mOldCursor marks that the
    /// swap is in effect, so repeated moves do not overwrite the saved cursor with SizeAll.
    /// </summary>
    private void MyMouseMove(object sender, MouseEventArgs e, ref Cursor mOldCursor)
    {
      var c = sender as Control;
      if (e.Y > DragRegionX)
      {
        if (mOldCursor == null) return;
        if (c != null && c.Cursor == Cursors.SizeAll)
          c.Cursor = mOldCursor;
        mOldCursor = null;
        return;
      }

      if (mOldCursor != null) return;

      if (c == null) return;
      mOldCursor = c.Cursor;
      c.Cursor = Cursors.SizeAll;
    }

    private void MyMouseDown(object sender, MouseEventArgs e)
    {
      if ((e.Button != MouseButtons.Left) || (e.Y > DragRegionX)) return;
      var ctrl = (Control)sender;
      // The control is wrapped so DragEnter can recognise the drag by the wrapper type alone.
      ctrl.DoDragDrop(new MyWrapper(ctrl), DragDropEffects.Move);
    }

    private void flowLayoutPanel_DragEnter(object sender, DragEventArgs e)
    {
      e.Effect = e.Data.GetDataPresent(typeof (MyWrapper)) ? DragDropEffects.Move : DragDropEffects.None;
    }

    private void flowLayoutPanel_DragDrop(object sender, DragEventArgs e)
    {
      var ctrl = ((MyWrapper) e.Data.GetData(typeof (MyWrapper))).Control;
      var wndLocation = _flowLayoutPanel.PointToClient(new Point(e.X, e.Y));

      var childAtPoint = _flowLayoutPanel.GetChildAtPoint(wndLocation);

      // The pressed control may be nested; walk up parents until reaching a direct child of the
      // panel, giving up if the chain ends outside it.
      while (_flowLayoutPanel.Controls.Contains(ctrl) == false)
      {
        var parentCtrl = ctrl.Parent;
        if (parentCtrl == null) return;
        ctrl = parentCtrl;
      }

      if (childAtPoint == null) return;
      var index = _flowLayoutPanel.Controls.IndexOf(childAtPoint);
      // Example with A, B, C at 0, 1, 2: dropping A on C gives index 2, A sits before it so index
      // becomes 1, and the order turns to B, A, C. Dropping C on A keeps index 0 and gives C, A,
      // B.
      if (_flowLayoutPanel.Controls.IndexOf(ctrl) < index)
        index--;

      _flowLayoutPanel.Controls.SetChildIndex(ctrl, index);
    }

    private sealed class MyWrapper
    {
      public MyWrapper(Control control)
      {
        _control = control;
      }

      public Control Control
      {
        get { return _control; }
      }

      private readonly Control _control;
    }
  }
}
