/*
 * Label that paints its Text top to bottom with a vertical StringFormat, using a brush rebuilt
 * whenever ForeColor is read or set.
 */
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;


namespace OBDEREN.Controls
{
  [ToolboxItem(true)]
  public class VerticalLabel : Label
  {
    private readonly StringFormat _frmtVertical = new StringFormat(StringFormatFlags.DirectionVertical);
    private Brush _brsh;

    public VerticalLabel()
    {
      // Assigning through the override creates the brush before the first paint.
      ForeColor = base.ForeColor;
      _frmtVertical = new StringFormat(StringFormatFlags.DirectionVertical);
    }

    public sealed override Color ForeColor
    {
      get
      {
        var val = base.ForeColor;
        _brsh = new SolidBrush(val);
        return val;
      }

      set
      {
        _brsh = new SolidBrush(value);
        base.ForeColor = value;
      }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      // base.OnPaint is not called, so the Label's own horizontal text is not drawn.
      e.Graphics.DrawString(Text, Font, _brsh, 0, 0, _frmtVertical);
    }
  }
}
