using System.Windows.Forms;

namespace OBDEREN.Controls
{
  public static class ControlExtension
  {
    /// <summary>
    /// resets the cursor position as center of the control.
    /// </summary>
    public static void SetCursorToCenter(this Control ctrl)
    {
      var pointB = Cursor.Position;
      var pointC = ctrl.PointToClient(pointB);
      var halfW = ctrl.Width/2;
      var halfH = ctrl.Height/2;

      // Shifts the screen point by the cursor's offset from the control center. Example: width 100
      // and client X 80 gives pointB.X - 30.
      pointB.X -= (pointC.X - halfW);
      pointB.Y -= (pointC.Y - halfH);

      Cursor.Position = pointB;
    }
  }
}
