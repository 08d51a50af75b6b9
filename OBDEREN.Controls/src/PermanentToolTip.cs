/*
 * Balloon tooltip that stays active and remembers the control it was last attached to, so Show can
 * reactivate it and, while EnableCursorJump is on, move the mouse pointer to that control's
 * center.
 */
using System;
using System.Windows.Forms;

namespace OBDEREN.Controls
{
  public class PermanentToolTip : ToolTip
  {
    /// <summary>
    /// Shared by every instance.
    /// </summary>
    public static bool EnableCursorJump = true;
    private Control _ctrl;

    public PermanentToolTip(Control ctrl, string caption)
      : this()
    {
      _ctrl = ctrl;
      SetToolTip(ctrl, caption);
    }

    /// <summary>Sets up the delegate for the Popup event.</summary>
    public void SetToolTip(Control control, string caption)
    {
      _ctrl = control;
      base.SetToolTip(control, caption);
    }

    public PermanentToolTip()
    {
      AutomaticDelay = 5000;
      AutoPopDelay = 5000;
      InitialDelay = 50;
      ReshowDelay = 50;
      ShowAlways = true;
      IsBalloon = true;
      Active = true;
    }

    /// <summary>Re-activates the tooltip and correctly sets its status.</summary>
    public void Show()
    {
      if (_ctrl == null)
        return;
      // Errors from activating or moving the cursor are caught and ignored.
      try
      {
        Active = true;
        if (EnableCursorJump)
          _ctrl.SetCursorToCenter();
      }
      catch (Exception)
      {
      }
    }
  }
}
