// Stands in for the DockPanelSuite 2.x theme VS2012LightTheme, which DockPanelSuite 3.1.1 (the version served) no
// longer ships: a plain ThemeBase whose factories give the simplest parts that let a DockPanel lay out and show its
// contents. Pane tabs and tool-window captions are flat rectangles with their text, coloured from the theme's Skin
// (the dashboard sets it); clicking a tab activates its content (DockPaneStripBase does that through HitTest).
// Auto-hide tabs, the drag outline and the dock indicators' images are not drawn; the auto-hide strip stays behind
// the dock windows.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WeifenLuo.WinFormsUI.Docking
{
    public class VS2012LightTheme : ThemeBase
    {
        public VS2012LightTheme()
        {
            Skin = new DockPanelSkin();
            var f = new Factory();
            Extender.AutoHideStripFactory = f;
            Extender.AutoHideWindowFactory = f;
            Extender.DockIndicatorFactory = f;
            Extender.DockOutlineFactory = f;
            Extender.DockPaneCaptionFactory = f;
            Extender.DockPaneSplitterControlFactory = f;
            Extender.DockPaneStripFactory = f;
            Extender.DockWindowFactory = f;
            Extender.PaneIndicatorFactory = f;
            Extender.PanelIndicatorFactory = f;
            Extender.WindowSplitterControlFactory = f;
        }

        /// <summary>
        /// The colours and fonts of tabs and captions; settable, as DockPanel.Skin was in DockPanelSuite 2.x.
        /// </summary>
        public new DockPanelSkin Skin { get { return base.Skin; } set { base.Skin = value; } }

        private class Factory : DockPanelExtender.IAutoHideStripFactory, DockPanelExtender.IAutoHideWindowFactory,
            DockPanelExtender.IDockIndicatorFactory, DockPanelExtender.IDockOutlineFactory, DockPanelExtender.IDockPaneCaptionFactory,
            DockPanelExtender.IDockPaneSplitterControlFactory, DockPanelExtender.IDockPaneStripFactory, DockPanelExtender.IDockWindowFactory,
            DockPanelExtender.IPaneIndicatorFactory, DockPanelExtender.IPanelIndicatorFactory, DockPanelExtender.IWindowSplitterControlFactory
        {
            public AutoHideStripBase CreateAutoHideStrip(DockPanel panel) { return new AutoHideStrip(panel); }
            public DockPanel.AutoHideWindowControl CreateAutoHideWindow(DockPanel panel) { return new DockPanel.AutoHideWindowControl(panel); }
            public DockPanel.DockDragHandler.DockIndicator CreateDockIndicator(DockPanel.DockDragHandler handler) { return new DockPanel.DockDragHandler.DockIndicator(handler); }
            public DockOutlineBase CreateDockOutline() { return new Outline(); }
            public DockPaneCaptionBase CreateDockPaneCaption(DockPane pane) { return new Caption(pane); }
            public DockPane.SplitterControlBase CreateSplitterControl(DockPane pane) { return new DockPane.SplitterControlBase(pane); }
            public DockPaneStripBase CreateDockPaneStrip(DockPane pane) { return new Strip(pane); }
            public DockWindow CreateDockWindow(DockPanel panel, DockState state) { return new Window(panel, state); }
            /// <summary>
            /// The pane indicator docks to Fill over its whole square, while the library's pane
            /// indicator offers left, right, top, bottom and fill areas.
            /// </summary>
            public DockPanel.IPaneIndicator CreatePaneIndicator(ThemeBase theme) { return new Indicator(DockStyle.Fill); }
            public DockPanel.IPanelIndicator CreatePanelIndicator(DockStyle style, ThemeBase theme) { return new Indicator(style); }
            public SplitterBase CreateSplitterControl(ISplitterHost host) { return new SplitterBase(); }
        }

        private static DockPaneStripGradient Gradient(DockPane pane)
        {
            DockPaneStripSkin s = pane.DockPanel.Theme.Skin.DockPaneStripSkin;
            return pane.DockState == DockState.Document ? s.DocumentGradient : s.ToolWindowGradient;
        }

        private static void Draw(Graphics g, Rectangle r, TabGradient t, string text, Font font)
        {
            using (var b = new SolidBrush(t.StartColor)) g.FillRectangle(b, r);
            TextRenderer.DrawText(g, text, font, r, t.TextColor, TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
        }

        private class Strip : DockPaneStripBase
        {
            public Strip(DockPane pane) : base(pane) { }

            protected override int MeasureHeight() { return Font.Height + 8; }

            /// <summary>
            /// Only repaints, so a tab lying past the strip's right edge stays hidden; the
            /// library's own strips bring the given tab into view.
            /// </summary>
            protected override void EnsureTabVisible(IDockContent content) { Invalidate(); }

            protected override int HitTest(Point point)
            {
                for (int i = 0; i < Tabs.Count; i++)
                    if (Bounds(i).Contains(point)) return i;
                return -1;
            }

            public override GraphicsPath GetOutline(int index)
            {
                var path = new GraphicsPath();
                path.AddRectangle(RectangleToScreen(Bounds(index)));
                return path;
            }

            protected override Rectangle GetTabBounds(Tab tab)
            {
                for (int i = 0; i < Tabs.Count; i++)
                    if (Tabs[i] == tab) return Bounds(i);
                return Rectangle.Empty;
            }

            private string Text(int i) { return " " + Tabs[i].Content.DockHandler.TabText + " "; }

            private Rectangle Bounds(int i)
            {
                int x = 0;
                for (int k = 0; k < i; k++) x += TextRenderer.MeasureText(Text(k), Font).Width + 8;
                return new Rectangle(x, 0, TextRenderer.MeasureText(Text(i), Font).Width + 8, Height);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                DockPaneStripGradient g = Gradient(DockPane);
                using (var b = new SolidBrush(g.DockStripGradient.StartColor)) e.Graphics.FillRectangle(b, ClientRectangle);
                // Tabs are drawn as plain text boxes with no close button or window-list
                // drop-down, which the library's VS2012 light theme draws on its document strip.
                for (int i = 0; i < Tabs.Count; i++)
                    Draw(e.Graphics, Bounds(i), Tabs[i].Content == DockPane.ActiveContent ? g.ActiveTabGradient : g.InactiveTabGradient, Text(i), Font);
            }
        }

        private class Caption : DockPaneCaptionBase
        {
            public Caption(DockPane pane) : base(pane) { }

            protected override int MeasureHeight() { return Font.Height + 8; }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = (DockPaneStripToolWindowGradient)DockPane.DockPanel.Theme.Skin.DockPaneStripSkin.ToolWindowGradient;
                // Only the caption text is drawn; the library's VS2012 light theme also draws the
                // caption's close and auto-hide buttons.
                Draw(e.Graphics, ClientRectangle, DockPane.IsActivated ? g.ActiveCaptionGradient : g.InactiveCaptionGradient, " " + DockPane.CaptionText, Font);
            }
        }

        private class AutoHideStrip : AutoHideStripBase
        {
            public AutoHideStrip(DockPanel panel) : base(panel) { }
            protected override int MeasureHeight() { return Font.Height + 8; }
            protected override IDockContent HitTest(Point point) { return null; }
            protected override Rectangle GetTabBounds(Tab tab) { return Rectangle.Empty; }

            /// <summary>
            /// The strip spans the whole panel; the base class clips it to its edges with a Region, which Mono's
            /// windows ignore, so it stays behind the dock windows.
            /// </summary>
            protected override void OnLayout(LayoutEventArgs levent)
            {
                base.OnLayout(levent);
                SendToBack();
            }
        }

        private class Window : DockWindow
        {
            public Window(DockPanel panel, DockState state) : base(panel, state) { }
        }

        private class Outline : DockOutlineBase
        {
            protected override void OnShow() { }
            protected override void OnClose() { }
        }

        private class Indicator : Panel, DockPanel.IPaneIndicator, DockPanel.IPanelIndicator
        {
            private readonly DockStyle _dock;

            public Indicator(DockStyle dock) { _dock = dock; Size = new Size(24, 24); BackColor = SystemColors.Highlight; }

            public DockStyle Status { get; set; }

            public DockStyle HitTest(Point pt) { return Visible && ClientRectangle.Contains(PointToClient(pt)) ? _dock : DockStyle.None; }

            public GraphicsPath DisplayingGraphicsPath
            {
                get { var p = new GraphicsPath(); p.AddRectangle(ClientRectangle); return p; }
            }
        }
    }
}
