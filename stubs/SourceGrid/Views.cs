// Stand-in for the SourceGrid cell views (how a cell is painted); not the real library. It has only
// the members that OBDEREN.Controls.Alerts, OBDEREN.Controls.Grids and the GUI call.
using System;
using System.Drawing;
using System.Windows.Forms;
using DevAge.Drawing;
using DevAge.Drawing.VisualElements;
using SourceGrid.Cells.Models;
using ContentAlignment = DevAge.Drawing.ContentAlignment;

namespace SourceGrid.Cells.Views
{
    public interface IView
    {
        ContentAlignment TextAlignment { get; set; }

        void DrawCell(CellContext context, Graphics g, Rectangle rect);

        Size Measure(CellContext context, Graphics g);
    }

    /// <summary>
    /// Paints background, the cell's IImage model picture at ImageAlignment, the text at TextAlignment
    /// and the border.
    /// </summary>
    [Serializable]
    public class Cell : IView, ICloneable
    {
        internal static readonly Cell Default = new Cell();
        private const int Padding = 2;

        public Cell()
        {
        }

        public Cell(Cell other)
        {
            BackColor = other.BackColor;
            ForeColor = other.ForeColor;
            Font = other.Font;
            TextAlignment = other.TextAlignment;
            ImageAlignment = other.ImageAlignment;
            Border = other.Border;
        }

        public Color BackColor { get; set; } = SystemColors.Window;
        public Color ForeColor { get; set; } = SystemColors.WindowText;

        /// <summary>
        /// Null uses the grid's font.
        /// </summary>
        public Font Font { get; set; }

        public ContentAlignment TextAlignment { get; set; } = ContentAlignment.MiddleLeft;
        public ContentAlignment ImageAlignment { get; set; } = ContentAlignment.MiddleLeft;
        public RectangleBorder Border { get; set; } = new RectangleBorder(Color.LightGray, 1);

        public TextElement ElementText { get; } = new TextElement();

        /// <summary>
        /// Sets ElementText to the cell's text; runs before every drawing and measuring.
        /// </summary>
        protected virtual void PrepareVisualElementText(CellContext context)
        {
            ElementText.Value = context.DisplayText;
        }

        public virtual object Clone()
        {
            return new Cell(this);
        }

        public void DrawCell(CellContext context, Graphics g, Rectangle rect)
        {
            PrepareVisualElementText(context);
            DrawBackground(g, rect);
            var content = Rectangle.FromLTRB(rect.Left + Padding, rect.Top + 1, rect.Right - Padding, rect.Bottom - 1);
            var side = DrawSideElement(context, g, content);
            if (side.Width > 0)
            {
                // The text keeps clear of the picture or check box.
                if (SideAlignment == ContentAlignment.MiddleLeft)
                {
                    content = Rectangle.FromLTRB(side.Right + Padding, content.Top, content.Right, content.Bottom);
                }
                else if (SideAlignment == ContentAlignment.MiddleRight)
                {
                    content = Rectangle.FromLTRB(content.Left, content.Top, side.Left - Padding, content.Bottom);
                }
            }

            if (!string.IsNullOrEmpty(ElementText.Value))
            {
                using (var brush = new SolidBrush(ForeColor))
                using (var format = new StringFormat(StringFormatFlags.NoWrap) { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                {
                    format.Alignment = TextAlignment == ContentAlignment.MiddleLeft ? StringAlignment.Near :
                        TextAlignment == ContentAlignment.MiddleRight ? StringAlignment.Far : StringAlignment.Center;
                    g.DrawString(ElementText.Value, Font ?? context.Grid.Font, brush, content, format);
                }
            }

            Border.Draw(g, rect);
        }

        public Size Measure(CellContext context, Graphics g)
        {
            PrepareVisualElementText(context);
            var text = string.IsNullOrEmpty(ElementText.Value) ? Size.Empty :
                Size.Ceiling(g.MeasureString(ElementText.Value, Font ?? context.Grid.Font));
            var side = MeasureSideElement(context);
            return new Size(text.Width + side.Width + 3 * Padding, Math.Max(text.Height, side.Height) + 4);
        }

        internal virtual void DrawBackground(Graphics g, Rectangle rect)
        {
            using (var brush = new SolidBrush(BackColor))
            {
                g.FillRectangle(brush, rect);
            }
        }

        /// <summary>
        /// Where the picture (or the check box of a check box view) goes.
        /// </summary>
        internal virtual ContentAlignment SideAlignment => ImageAlignment;

        internal virtual Size MeasureSideElement(CellContext context)
        {
            var image = GetImage(context);
            return image == null ? Size.Empty : image.Size;
        }

        /// <summary>
        /// Draws the picture inside content and returns where it went.
        /// </summary>
        internal virtual Rectangle DrawSideElement(CellContext context, Graphics g, Rectangle content)
        {
            var image = GetImage(context);
            if (image == null)
            {
                return Rectangle.Empty;
            }

            var r = Place(image.Size, content, ImageAlignment);
            g.DrawImage(image, r);
            return r;
        }

        private static System.Drawing.Image GetImage(CellContext context)
        {
            var image = (context.Cell as Cells.Cell)?.Model.FindModel(typeof(IImage)) as IImage;
            return image?.GetImage(context);
        }

        internal static Rectangle Place(Size size, Rectangle content, ContentAlignment alignment)
        {
            int x = alignment == ContentAlignment.MiddleLeft ? content.Left :
                alignment == ContentAlignment.MiddleRight ? content.Right - size.Width : content.Left + (content.Width - size.Width) / 2;
            return new Rectangle(x, content.Top + (content.Height - size.Height) / 2, size.Width, size.Height);
        }
    }

    /// <summary>
    /// Check box at CheckBoxAlignment, caption at TextAlignment.
    /// </summary>
    [Serializable]
    public class CheckBox : Cell
    {
        internal static new readonly CheckBox Default = new CheckBox();
        public static readonly CheckBox MiddleLeftAlign = new CheckBox { CheckBoxAlignment = ContentAlignment.MiddleLeft };
        private static readonly Size GlyphSize = new Size(13, 13);

        public CheckBox()
        {
        }

        public CheckBox(CheckBox other) : base(other)
        {
            CheckBoxAlignment = other.CheckBoxAlignment;
        }

        public ContentAlignment CheckBoxAlignment { get; set; } = ContentAlignment.MiddleLeft;

        public override object Clone()
        {
            return new CheckBox(this);
        }

        internal override ContentAlignment SideAlignment => CheckBoxAlignment;

        internal override Size MeasureSideElement(CellContext context)
        {
            return GlyphSize;
        }

        internal override Rectangle DrawSideElement(CellContext context, Graphics g, Rectangle content)
        {
            var r = Place(GlyphSize, content, CheckBoxAlignment);
            var isChecked = (context.Cell as Cells.CheckBox)?.Checked;
            var state = isChecked == true ? ButtonState.Checked : isChecked == null ? ButtonState.Checked | ButtonState.Inactive : ButtonState.Normal;
            ControlPaint.DrawCheckBox(g, r, state | ButtonState.Flat);
            return r;
        }
    }

    /// <summary>
    /// Header look: control colour with raised edges.
    /// </summary>
    [Serializable]
    public class ColumnHeader : Cell
    {
        internal static new readonly ColumnHeader Default = new ColumnHeader();

        public ColumnHeader()
        {
            BackColor = SystemColors.Control;
            ForeColor = SystemColors.ControlText;
        }

        internal override void DrawBackground(Graphics g, Rectangle rect)
        {
            base.DrawBackground(g, rect);
            DrawHeaderEdges(g, rect);
        }

        internal static void DrawHeaderEdges(Graphics g, Rectangle rect)
        {
            g.DrawLine(SystemPens.ControlLightLight, rect.Left, rect.Top, rect.Right - 1, rect.Top);
            g.DrawLine(SystemPens.ControlLightLight, rect.Left, rect.Top, rect.Left, rect.Bottom - 1);
            g.DrawLine(SystemPens.ControlDark, rect.Left, rect.Bottom - 2, rect.Right - 1, rect.Bottom - 2);
            g.DrawLine(SystemPens.ControlDark, rect.Right - 2, rect.Top, rect.Right - 2, rect.Bottom - 1);
        }
    }

    [Serializable]
    public class RowHeader : Cell
    {
        internal static new readonly RowHeader Default = new RowHeader();

        public RowHeader()
        {
            BackColor = SystemColors.Control;
            ForeColor = SystemColors.ControlText;
        }

        internal override void DrawBackground(Graphics g, Rectangle rect)
        {
            base.DrawBackground(g, rect);
            ColumnHeader.DrawHeaderEdges(g, rect);
        }
    }

    [Serializable]
    public class Button : Cell
    {
        internal static new readonly Button Default = new Button();

        public Button()
        {
            ForeColor = SystemColors.ControlText;
            TextAlignment = ContentAlignment.MiddleCenter;
        }

        internal override void DrawBackground(Graphics g, Rectangle rect)
        {
            base.DrawBackground(g, rect);
            ControlPaint.DrawButton(g, Rectangle.Inflate(rect, -1, -1), ButtonState.Normal);
        }
    }
}

namespace SourceGrid.Cells.Virtual
{
    /// <summary>
    /// The GUI imports this namespace without using anything from it; this type only makes it exist.
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}

namespace SourceGrid.Cells.DataModels
{
    /// <summary>
    /// The GUI imports this namespace without using anything from it; this type only makes it exist.
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}
