/*
 * Label that draws TextRot rotated by RotateAngle degrees about either its center or
 * RotationOrigin; each property setter invalidates so the next paint uses the new value.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace OBDEREN.Controls
{
  public class RotLabel : Label
  {
    private float _rotateAngle;
    private bool _rotationOriginCenter;
    private string _text = "";
    private Point _rotationOrigin = new Point(0, 0);

    public RotLabel()
    {
      // Text is cleared so the base Label paint draws nothing over the rotated string.
      Text = "";
    }

    public string TextRot
    {
      get { return _text; }
      set
      {
        _text = value;
        Invalidate();
      }
    }

    public float RotateAngle
    {
      get { return _rotateAngle; }
      set
      {
        _rotateAngle = value;
        Invalidate();
      }
    }

    public Point RotationOrigin
    {
      get { return _rotationOrigin; }
      set
      {
        _rotationOrigin = value;
        Invalidate();
      }
    }

    public bool RotationOriginCenter
    {
      get { return _rotationOriginCenter; }
      set
      {
        _rotationOriginCenter = value;
        Invalidate();
      }
    }

    #region rotateText

    /// <summary>
    /// Variant that rotates about the center and draws at the device point (10,10) mapped into the
    /// rotated world coordinates, rounded to whole pixels.
    /// </summary>
    protected void _OnPaint(PaintEventArgs e)
    {
      var myBrush = new SolidBrush(ForeColor);
      var hW = Width/2;
      var hH = Height/2;

      e.Graphics.TranslateTransform(hW, hH);
      e.Graphics.RotateTransform(RotateAngle);

      var axisAdjustment = new PointF[1];
      axisAdjustment[0] = new PointF(10, 10); // odd adjustment to center
      e.Graphics.TransformPoints(CoordinateSpace.World, CoordinateSpace.Device, axisAdjustment);

      var yy = (float) System.Math.Round(axisAdjustment[0].Y);
      var xx = (float) System.Math.Round(axisAdjustment[0].X);

      e.Graphics.DrawString(TextRot, Font, myBrush, xx, yy);

      base.OnPaint(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      var myBrush = new SolidBrush(ForeColor);
      // The origin is moved before rotating, so the text's top-left corner sits on the pivot and
      // turns about it; for example 90 degrees about the center draws downward from the middle.
      if (RotationOriginCenter) e.Graphics.TranslateTransform(Width/2, Height/2);
      else e.Graphics.TranslateTransform(_rotationOrigin.X, _rotationOrigin.Y);

      e.Graphics.RotateTransform(RotateAngle);
      e.Graphics.DrawString(TextRot, Font, myBrush, 0, 0);

      base.OnPaint(e);
    }

    #endregion rotateText
  }
}
