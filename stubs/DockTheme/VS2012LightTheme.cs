// Stand-in for the dock theme package (DockPanelSuite's VS2012 light theme), which is not served here.
// A plain ThemeBase written from the library's public API: it fills every factory of the Extender
// (ThemeBase.ApplyTo refuses a theme with an empty one) with simple parts that paint pane captions
// and tabs. Under Mono the library's auto-hide strip covers every docked pane (Mono ignores
// Control.Region on child windows), so this theme's auto-hide strip stays invisible and auto-hide is
// not available.
namespace WeifenLuo.WinFormsUI.Docking
{
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;

    public class VS2012LightTheme : ThemeBase
    {
        public VS2012LightTheme()
        {
            var factories = new Factories();
            Extender.AutoHideStripFactory = factories;
            Extender.AutoHideWindowFactory = factories;
            Extender.DockIndicatorFactory = factories;
            Extender.DockOutlineFactory = factories;
            Extender.DockPaneCaptionFactory = factories;
            Extender.DockPaneSplitterControlFactory = factories;
            Extender.DockPaneStripFactory = factories;
            Extender.DockWindowFactory = factories;
            Extender.PaneIndicatorFactory = factories;
            Extender.PanelIndicatorFactory = factories;
            Extender.WindowSplitterControlFactory = factories;
        }

        private class Factories : DockPanelExtender.IAutoHideStripFactory, DockPanelExtender.IAutoHideWindowFactory,
            DockPanelExtender.IDockIndicatorFactory, DockPanelExtender.IDockOutlineFactory, DockPanelExtender.IDockPaneCaptionFactory,
            DockPanelExtender.IDockPaneSplitterControlFactory, DockPanelExtender.IDockPaneStripFactory, DockPanelExtender.IDockWindowFactory,
            DockPanelExtender.IPaneIndicatorFactory, DockPanelExtender.IPanelIndicatorFactory, DockPanelExtender.IWindowSplitterControlFactory
        {
            public AutoHideStripBase CreateAutoHideStrip(DockPanel panel) => new HiddenAutoHideStrip(panel);
            public DockPanel.AutoHideWindowControl CreateAutoHideWindow(DockPanel panel) => new DockPanel.AutoHideWindowControl(panel);
            public DockPanel.DockDragHandler.DockIndicator CreateDockIndicator(DockPanel.DockDragHandler dockDragHandler) => new DockPanel.DockDragHandler.DockIndicator(dockDragHandler);
            public DockOutlineBase CreateDockOutline() => new Outline();
            public DockPaneCaptionBase CreateDockPaneCaption(DockPane pane) => new Caption(pane);
            public DockPane.SplitterControlBase CreateSplitterControl(DockPane pane) => new DockPane.SplitterControlBase(pane);
            public DockPaneStripBase CreateDockPaneStrip(DockPane pane) => new Strip(pane);
            public DockWindow CreateDockWindow(DockPanel dockPanel, DockState dockState) => new Window(dockPanel, dockState);
            public DockPanel.IPaneIndicator CreatePaneIndicator(ThemeBase theme) => new PaneIndicator();
            public DockPanel.IPanelIndicator CreatePanelIndicator(DockStyle style, ThemeBase theme) => new PanelIndicator(style);
            public SplitterBase CreateSplitterControl(ISplitterHost host) => new WindowSplitter(host);
        }

        private class Window : DockWindow
        {
            public Window(DockPanel dockPanel, DockState dockState) : base(dockPanel, dockState)
            {
            }
        }

        private class WindowSplitter : SplitterBase
        {
            private readonly ISplitterHost _host;

            public WindowSplitter(ISplitterHost host)
            {
                _host = host;
                BackColor = SystemColors.ControlDark;
            }

            protected override int SplitterSize => 4;

            protected override void StartDrag()
            {
                _host.DockPanel.BeginDrag(_host, _host.DragControl.RectangleToScreen(Bounds));
            }
        }

        private class HiddenAutoHideStrip : AutoHideStripBase
        {
            public HiddenAutoHideStrip(DockPanel panel) : base(panel)
            {
            }

            protected override int MeasureHeight() => 0;
            protected override IDockContent HitTest(Point point) => null;
            protected override Rectangle GetTabBounds(Tab tab) => Rectangle.Empty;

            /// <summary>The panel sizes the strip to cover itself; it stays 0 x 0 so it hides no pane.</summary>
            protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
            {
                base.SetBoundsCore(0, 0, 0, 0, specified);
            }
        }

        private class Caption : DockPaneCaptionBase
        {
            public Caption(DockPane pane) : base(pane)
            {
                SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            }

            protected override int MeasureHeight() => Font.Height + 6;

            /// <summary>
            /// Only a background and the caption text are painted, with no close, auto-hide or
            /// options buttons as the library's VS2012 caption has, so clicks on the caption cannot
            /// close or pin a pane.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.Clear(DockPane.IsActivated ? SystemColors.ActiveCaption : SystemColors.ControlDark);
                TextRenderer.DrawText(e.Graphics, DockPane.CaptionText, Font, ClientRectangle,
                    DockPane.IsActivated ? SystemColors.ActiveCaptionText : SystemColors.ControlText,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            }

            protected override void OnRefreshChanges()
            {
                Invalidate();
            }
        }

        private class Strip : DockPaneStripBase
        {
            public Strip(DockPane pane) : base(pane)
            {
                SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            }

            /// <summary>A tool-window pane with one window shows no tabs, only its caption.</summary>
            protected override int MeasureHeight() => Appearance == DockPane.AppearanceStyle.ToolWindow && Tabs.Count <= 1 ? 0 : Font.Height + 8;

            /// <summary>
            /// Empty, unlike the library's strips, which scroll the tab row so the given tab shows.
            /// Here GetTabBounds shrinks all tabs to fit the strip instead.
            /// </summary>
            protected override void EnsureTabVisible(IDockContent content)
            {
            }

            protected override int HitTest(Point point)
            {
                for (int i = 0; i < Tabs.Count; i++)
                {
                    if (GetTabBounds(Tabs[i]).Contains(point))
                    {
                        return i;
                    }
                }
                return -1;
            }

            public override GraphicsPath GetOutline(int index)
            {
                var path = new GraphicsPath();
                path.AddRectangle(RectangleToScreen(GetTabBounds(Tabs[index])));
                return path;
            }

            /// <summary>Tabs sit side by side, as wide as their text, and shrink evenly when they do not fit.</summary>
            protected override Rectangle GetTabBounds(Tab tab)
            {
                int total = 0;
                int x = 0;
                for (int i = 0; i < Tabs.Count; i++)
                {
                    total += TabWidth(Tabs[i]);
                }
                double scale = total > Width ? (double)Width / total : 1;
                for (int i = 0; i < Tabs.Count; i++)
                {
                    int width = (int)(TabWidth(Tabs[i]) * scale);
                    if (Tabs[i] == tab)
                    {
                        return new Rectangle(x, 0, width, Height);
                    }
                    x += width;
                }
                return Rectangle.Empty;
            }

            /// <summary>
            /// Tabs are painted as plain boxes with their text, without the close button and
            /// window-list button that the library's VS2012 document tabs carry.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.Clear(SystemColors.Control);
                for (int i = 0; i < Tabs.Count; i++)
                {
                    Rectangle bounds = GetTabBounds(Tabs[i]);
                    bool active = Tabs[i].Content == DockPane.ActiveContent;
                    if (active)
                    {
                        e.Graphics.FillRectangle(DockPane.IsActivated ? SystemBrushes.ActiveCaption : SystemBrushes.Window, bounds);
                    }
                    e.Graphics.DrawRectangle(SystemPens.ControlDark, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
                    TextRenderer.DrawText(e.Graphics, Tabs[i].Content.DockHandler.TabText, Font, bounds,
                        active && DockPane.IsActivated ? SystemColors.ActiveCaptionText : SystemColors.ControlText,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
                }
            }

            protected override void OnRefreshChanges()
            {
                Invalidate();
            }

            private int TabWidth(Tab tab) => TextRenderer.MeasureText(tab.Content.DockHandler.TabText ?? "", Font).Width + 16;
        }

        /// <summary>While a window is dragged, a coloured form covers the place where it would land.</summary>
        private class Outline : DockOutlineBase
        {
            private readonly DragForm _form = new DragForm { BackgroundColor = SystemColors.Highlight };

            protected override void OnShow()
            {
                Rectangle bounds;
                if (DockTo is DockPane pane)
                {
                    bounds = pane.RectangleToScreen(pane.ClientRectangle);
                }
                else if (DockTo is DockPanel panel)
                {
                    bounds = panel.RectangleToScreen(panel.ClientRectangle);
                }
                else
                {
                    _form.Bounds = FloatWindowBounds;
                    _form.Show(false);
                    return;
                }
                switch (Dock)
                {
                    case DockStyle.Left:
                        bounds.Width /= 2;
                        break;
                    case DockStyle.Right:
                        bounds.X += bounds.Width / 2;
                        bounds.Width /= 2;
                        break;
                    case DockStyle.Top:
                        bounds.Height /= 2;
                        break;
                    case DockStyle.Bottom:
                        bounds.Y += bounds.Height / 2;
                        bounds.Height /= 2;
                        break;
                }
                _form.Bounds = bounds;
                _form.Show(false);
            }

            protected override void OnClose()
            {
                _form.Hide();
            }
        }

        /// <summary>One square target at the panel's edge (or centre) during a drag.</summary>
        private class PanelIndicator : Control, DockPanel.IPanelIndicator
        {
            private readonly DockStyle _style;
            private DockStyle _status;

            public PanelIndicator(DockStyle style)
            {
                _style = style;
                Size = new Size(24, 24);
            }

            public DockStyle Status
            {
                get => _status;
                set
                {
                    _status = value;
                    Invalidate();
                }
            }

            public DockStyle HitTest(Point pt) => Visible && RectangleToScreen(ClientRectangle).Contains(pt) ? _style : DockStyle.None;

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.Clear(Status == _style ? SystemColors.Highlight : SystemColors.Window);
                e.Graphics.DrawRectangle(SystemPens.ControlDarkDark, 0, 0, Width - 1, Height - 1);
            }
        }

        /// <summary>The cross of five targets (top, left, centre, right, bottom) over a pane during a drag.</summary>
        private class PaneIndicator : Control, DockPanel.IPaneIndicator
        {
            private const int Cell = 24;
            private static readonly DockStyle[] Cross = { DockStyle.None, DockStyle.Top, DockStyle.None, DockStyle.Left, DockStyle.Fill, DockStyle.Right, DockStyle.None, DockStyle.Bottom, DockStyle.None };
            private DockStyle _status;

            public PaneIndicator()
            {
                Size = new Size(3 * Cell, 3 * Cell);
                DisplayingGraphicsPath = new GraphicsPath();
                DisplayingGraphicsPath.AddRectangle(new Rectangle(Cell, 0, Cell, 3 * Cell));
                DisplayingGraphicsPath.AddRectangle(new Rectangle(0, Cell, 3 * Cell, Cell));
            }

            public GraphicsPath DisplayingGraphicsPath { get; }

            public DockStyle Status
            {
                get => _status;
                set
                {
                    _status = value;
                    Invalidate();
                }
            }

            public DockStyle HitTest(Point pt)
            {
                Point p = PointToClient(pt);
                if (!Visible || !ClientRectangle.Contains(p))
                {
                    return DockStyle.None;
                }
                return Cross[p.Y / Cell * 3 + p.X / Cell];
            }

            /// <summary>
            /// The library's theme draws its dock guides from arrow bitmaps; here each target is a
            /// plain square that only changes colour when the cursor is over it.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.Clear(SystemColors.Control);
                for (int i = 0; i < Cross.Length; i++)
                {
                    if (Cross[i] != DockStyle.None)
                    {
                        var cell = new Rectangle(i % 3 * Cell, i / 3 * Cell, Cell - 1, Cell - 1);
                        e.Graphics.FillRectangle(Status == Cross[i] ? SystemBrushes.Highlight : SystemBrushes.Window, cell);
                        e.Graphics.DrawRectangle(SystemPens.ControlDarkDark, cell);
                    }
                }
            }
        }
    }
}
