// Stand-in for OxyPlot.WindowsForms (the package is not served): GDI+ render context for the
// Plot control. Rectangles and ellipses come through the base class as polygons; images are not
// drawn (no plot here uses them).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace OxyPlot.WindowsForms
{
    internal sealed class GraphicsRenderContext : RenderContextBase
    {
        /// <summary>
        /// OxyPlot sizes fonts in 1/96 inch, GDI+ in points (1/72 inch).
        /// </summary>
        private const float FontSizeFactor = 0.75f;

        private readonly Graphics _g;
        private readonly StringFormat _format;

        public GraphicsRenderContext(Graphics g)
        {
            _g = g;
            _g.TextRenderingHint = TextRenderingHint.AntiAlias;
            _format = (StringFormat)StringFormat.GenericTypographic.Clone();
            _format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            RendersToScreen = true;
        }

        public static Color ToColor(OxyColor c)
        {
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness, double[] dashArray, LineJoin lineJoin, bool aliased)
        {
            if (points.Count < 2 || !stroke.IsVisible() || thickness <= 0)
                return;
            _g.SmoothingMode = aliased ? SmoothingMode.None : SmoothingMode.AntiAlias;
            using (var pen = CreatePen(stroke, thickness, dashArray, lineJoin))
                _g.DrawLines(pen, ToPoints(points));
        }

        public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness, double[] dashArray, LineJoin lineJoin, bool aliased)
        {
            if (points.Count < 2)
                return;
            _g.SmoothingMode = aliased ? SmoothingMode.None : SmoothingMode.AntiAlias;
            var pts = ToPoints(points);
            if (fill.IsVisible())
            {
                using (var brush = new SolidBrush(ToColor(fill)))
                    _g.FillPolygon(brush, pts);
            }
            if (stroke.IsVisible() && thickness > 0)
            {
                using (var pen = CreatePen(stroke, thickness, dashArray, lineJoin))
                    _g.DrawPolygon(pen, pts);
            }
        }

        public override void DrawText(ScreenPoint p, string text, OxyColor fill, string fontFamily, double fontSize, double fontWeight, double rotate, HorizontalAlignment halign, VerticalAlignment valign, OxySize? maxSize)
        {
            if (string.IsNullOrEmpty(text) || !fill.IsVisible())
                return;
            using (var font = CreateFont(fontFamily, fontSize, fontWeight))
            using (var brush = new SolidBrush(ToColor(fill)))
            {
                var size = _g.MeasureString(text, font, int.MaxValue, _format);
                if (maxSize.HasValue)
                {
                    size.Width = Math.Min(size.Width, (float)maxSize.Value.Width);
                    size.Height = Math.Min(size.Height, (float)maxSize.Value.Height);
                }
                float dx = halign == HorizontalAlignment.Center ? -size.Width / 2 : halign == HorizontalAlignment.Right ? -size.Width : 0;
                float dy = valign == VerticalAlignment.Middle ? -size.Height / 2 : valign == VerticalAlignment.Bottom ? -size.Height : 0;

                var state = _g.Save();
                _g.TranslateTransform((float)p.X, (float)p.Y);
                if (Math.Abs(rotate) > double.Epsilon)
                    _g.RotateTransform((float)rotate);
                _g.TranslateTransform(dx, dy);
                _g.DrawString(text, font, brush, new RectangleF(0, 0, size.Width + 1, size.Height + 1), _format);
                _g.Restore(state);
            }
        }

        public override OxySize MeasureText(string text, string fontFamily, double fontSize, double fontWeight)
        {
            if (string.IsNullOrEmpty(text))
                return OxySize.Empty;
            using (var font = CreateFont(fontFamily, fontSize, fontWeight))
            {
                var size = _g.MeasureString(text, font, int.MaxValue, _format);
                return new OxySize(size.Width, size.Height);
            }
        }

        public override bool SetClip(OxyRect rect)
        {
            _g.SetClip(new RectangleF((float)rect.Left, (float)rect.Top, (float)rect.Width, (float)rect.Height));
            return true;
        }

        public override void ResetClip()
        {
            _g.ResetClip();
        }

        private static PointF[] ToPoints(IList<ScreenPoint> points)
        {
            var pts = new PointF[points.Count];
            for (int i = 0; i < pts.Length; i++)
                pts[i] = new PointF((float)points[i].X, (float)points[i].Y);
            return pts;
        }

        private static Pen CreatePen(OxyColor stroke, double thickness, double[] dashArray, LineJoin lineJoin)
        {
            var pen = new Pen(ToColor(stroke), (float)thickness);
            if (dashArray != null && dashArray.Length > 0)
                pen.DashPattern = Array.ConvertAll(dashArray, d => (float)Math.Max(d, 0.1));
            pen.LineJoin = lineJoin == LineJoin.Round ? System.Drawing.Drawing2D.LineJoin.Round
                : lineJoin == LineJoin.Bevel ? System.Drawing.Drawing2D.LineJoin.Bevel : System.Drawing.Drawing2D.LineJoin.Miter;
            return pen;
        }

        private static Font CreateFont(string fontFamily, double fontSize, double fontWeight)
        {
            var style = fontWeight >= FontWeights.Bold ? FontStyle.Bold : FontStyle.Regular;
            float size = (float)Math.Max(fontSize, 1) * FontSizeFactor;
            return string.IsNullOrEmpty(fontFamily)
                ? new Font(FontFamily.GenericSansSerif, size, style)
                : new Font(fontFamily, size, style);
        }
    }
}
