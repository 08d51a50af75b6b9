// Stand-in for the DevAge drawing/forms library that SourceGrid uses; not the real library. It has
// only the members that OBDEREN.Controls.Alerts and OBDEREN.Controls.Grids call.
using System;
using System.Drawing;
using System.Globalization;

namespace DevAge.Drawing
{
    public enum ContentAlignment
    {
        MiddleLeft,
        MiddleCenter,
        MiddleRight
    }

    /// <summary>
    /// Line drawn around a cell; cells share their outer lines, so neighbouring borders overlap.
    /// </summary>
    public struct RectangleBorder
    {
        public static readonly RectangleBorder RectangleBlack1Width = new RectangleBorder(Color.Black, 1);

        public RectangleBorder(Color color, int width)
        {
            Color = color;
            Width = width;
        }

        public Color Color { get; }
        public int Width { get; }

        internal void Draw(Graphics g, Rectangle rect)
        {
            if (Width <= 0)
            {
                return;
            }

            using (var pen = new Pen(Color, Width))
            {
                g.DrawRectangle(pen, rect.X - 1, rect.Y - 1, rect.Width, rect.Height);
            }
        }
    }
}

namespace DevAge.Drawing.VisualElements
{
    /// <summary>
    /// The text a view draws; views fill it in PrepareVisualElementText before each drawing.
    /// </summary>
    public class TextElement
    {
        public string Value { get; set; }
    }
}

namespace DevAge.Windows.Forms
{
    /// <summary>
    /// Text box of the SourceGrid TextBox editor; Value is typed by the editor's value type.
    /// </summary>
    public class DevAgeTextBox : System.Windows.Forms.TextBox
    {
        private readonly Type _valueType;
        private bool _raisingValidated;

        internal DevAgeTextBox(object validator, Type valueType)
        {
            Validator = validator;
            _valueType = valueType;
        }

        /// <summary>
        /// Kept for callers; this stand-in always shows the value formatted with the current culture.
        /// </summary>
        public bool FormatValue { get; set; }

        /// <summary>
        /// The editor that owns this text box.
        /// </summary>
        public object Validator { get; }

        /// <summary>
        /// The text converted to the editor's value type (string, long, double ...); null when the text
        /// does not convert.
        /// </summary>
        public object Value
        {
            get
            {
                if (_valueType == typeof(string))
                {
                    return Text;
                }

                try
                {
                    return Convert.ChangeType(Text.Trim(), _valueType, CultureInfo.CurrentCulture);
                }
                catch (Exception)
                {
                    return null;
                }
            }
            set { Text = Convert.ToString(value, CultureInfo.CurrentCulture); }
        }

        /// <summary>
        /// Validated is raised only when the editor ends an edit, not by focus changes.
        /// </summary>
        protected override void OnValidated(EventArgs e)
        {
            if (_raisingValidated)
            {
                base.OnValidated(e);
            }
        }

        internal void RaiseValidated()
        {
            _raisingValidated = true;
            try
            {
                OnValidated(EventArgs.Empty);
            }
            finally
            {
                _raisingValidated = false;
            }
        }

        protected override bool IsInputKey(System.Windows.Forms.Keys keyData)
        {
            var key = keyData & System.Windows.Forms.Keys.KeyCode;
            return key == System.Windows.Forms.Keys.Enter || key == System.Windows.Forms.Keys.Escape || base.IsInputKey(keyData);
        }
    }
}
