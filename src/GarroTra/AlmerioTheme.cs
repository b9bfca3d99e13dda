/*
 * Gives the forms a shared look. It holds a fixed palette and an icon read once from an embedded
 * resource. Factory helpers create a styled label, action button, bordered panel or icon mark and
 * add it to the given parent. A rounded-rectangle path builder is used by the buttons, the panels
 * and the window outline. AlmerioWindow is a borderless base form that builds its own gradient
 * title bar, with dragging and minimize/close buttons, and it reshapes its region to rounded
 * corners on resize.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GarroTra {
    internal static class Theme {
        public static readonly Color Canvas = Color.FromArgb(18, 21, 38);
        public static readonly Color Surface = Color.FromArgb(27, 32, 55);
        public static readonly Color Field = Color.FromArgb(21, 26, 45);
        public static readonly Color Line = Color.FromArgb(54, 63, 107);
        public static readonly Color Accent = Color.FromArgb(38, 200, 237);
        public static readonly Color Ink = Color.FromArgb(7, 31, 56);
        public static readonly Color Text = Color.FromArgb(243, 245, 255);
        public static readonly Color Muted = Color.FromArgb(171, 180, 213);
        public static readonly Color Green = Color.FromArgb(125, 224, 170);
        public static readonly Color Amber = Color.FromArgb(255, 215, 153);

        /// <summary>
        /// Set once when the class initializes. It is null when the resource is absent, and AddMark
        /// then draws nothing.
        /// </summary>
        public static readonly Icon AppIcon = LoadIcon();

        private static Icon LoadIcon() {
            // Returns null instead of throwing when the named resource is missing. Otherwise it
            // asks for the 48x48 image in the stream.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ALMERIO.ICON"))
                return stream == null ? null : new Icon(stream, 48, 48);
        }

        public static Control AddMark(Control parent, Rectangle bounds) {
            // The Label serves only as a paint surface: on each Paint the icon is stretched into
            // its client rectangle.
            var mark = new Label { Bounds = bounds, AccessibleName = "ALMERIO" };
            mark.Paint += delegate(object s, PaintEventArgs args) {
                if (AppIcon != null) args.Graphics.DrawIcon(AppIcon, mark.ClientRectangle);
            };
            parent.Controls.Add(mark); return mark;
        }

        /// <summary>
        /// Text is left-aligned and vertically centered, and the transparent back color lets the
        /// parent show through.
        /// </summary>
        public static Label AddLabel(Control parent, string title, Rectangle bounds, Color color, float size, bool bold) {
            var label = new Label { Text = title, Bounds = bounds, ForeColor = color, BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", size, (bold ? FontStyle.Bold : FontStyle.Regular)) };
            parent.Controls.Add(label); return label;
        }

        public static Button AddAction(Control parent, string text, Rectangle bounds, bool soft) {
            // Text is upper-cased with the invariant culture, so the result does not depend on the
            // user's locale. Mnemonics are off, so an ampersand is shown as typed.
            ActionButton button = new ActionButton(soft) { Bounds = bounds, Text = text.ToUpperInvariant(), Cursor = Cursors.Hand, Font = new Font("Segoe UI", 8.75F, FontStyle.Bold), UseMnemonic = false };
            parent.Controls.Add(button); return button;
        }

        public static Panel AddBox(Control parent, Rectangle bounds, Color fill) {
            var panel = new BorderedPanel { Bounds = bounds, BackColor = fill }; parent.Controls.Add(panel); return panel;
        }

        public static GraphicsPath Rounded(Rectangle bounds, int radius) {
            // The diameter is capped by the smaller side, so the arcs never overlap. For example,
            // radius 4 on a 100x30 rectangle gives 8, while radius 20 on the same rectangle gives
            // 30. A zero or negative size returns an empty path.
            int diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)); var path = new GraphicsPath();
            if (diameter <= 0) return path;
            // Arcs run clockwise from the top-left corner with start angles 180, 270, 0 and 90.
            // CloseFigure joins them with the straight edges.
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure(); return path;
        }
    }

    internal class AlmerioWindow : Form {
        protected AlmerioWindow(string title, Size size) {
            // With no border the OS draws no caption, so the constructor supplies its own bar,
            // dragging and caption buttons.
            Text = title; Icon = Theme.AppIcon; AutoScaleMode = AutoScaleMode.Dpi; FormBorderStyle = FormBorderStyle.None; ClientSize = size; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; BackColor = Theme.Canvas; ForeColor = Theme.Text;
            Font = new Font("Segoe UI", 9F); DoubleBuffered = true;
            // The bar is docked to the top with a fixed height of 34 pixels, and the mark and
            // title label sit inside it.
            var bar = new TitleBar { Dock = DockStyle.Top, Height = 34 }; Controls.Add(bar);
            var mark = Theme.AddMark(bar, new Rectangle(12, 8, 17, 17)); mark.BackColor = Color.Transparent; var label = Theme.AddLabel(bar, title, new Rectangle(36, 0, 265, 34), Theme.Text, 8.25F, false);
            // Pressing on the bar, the mark or the title starts a drag, so the whole bar except
            // the caption buttons moves the window.
            bar.MouseDown += DragTitle; mark.MouseDown += DragTitle; label.MouseDown += DragTitle;
            // The buttons are placed from the initial width, 70 and 35 pixels from the right edge.
            // Their right anchor keeps them there when the width changes later.
            AddCaptionButton(bar, "−", "Minimizar", size.Width - 70, delegate { WindowState = FormWindowState.Minimized; });
            AddCaptionButton(bar, "×", "Fechar", size.Width - 35, delegate { Close(); });
        }
        private sealed class TitleBar : Panel {
            protected override void OnPaintBackground(PaintEventArgs arguments) {
                // A gradient brush cannot be built on an empty rectangle, so painting is skipped
                // at zero size.
                if(Width==0 || Height==0)return;
                using(LinearGradientBrush gradient=new LinearGradientBrush(ClientRectangle,Color.FromArgb(45,34,111),Color.FromArgb(32,54,134),LinearGradientMode.Horizontal))arguments.Graphics.FillRectangle(gradient,ClientRectangle);
            }
        }
        private static void AddCaptionButton(Panel parent, string text, string name, int x, Action action) {
            Button button = new Button { Text = text, AccessibleName = name, Bounds = new Rectangle(x, 0, 35, 34), Anchor = AnchorStyles.Top | AnchorStyles.Right, FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent, ForeColor = Theme.Text, TabStop = false, Font = new Font("Segoe UI", 11F), UseVisualStyleBackColor = false };
            button.FlatAppearance.BorderSize = 0; button.FlatAppearance.MouseOverBackColor = Color.FromArgb(70, 84, 157);
            button.Click += delegate { action(); }; parent.Controls.Add(button);
        }

        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr parameter, IntPtr data);
        /// <summary>
        /// Adds fixed style bits to the window's creation parameters, on top of the borderless
        /// style.
        /// </summary>
        protected override CreateParams CreateParams { get { CreateParams p = base.CreateParams; p.Style |= 0x000A0000; return p; } }
        /// <summary>
        /// Skipped while minimized or when either side is under 12 pixels. The radius scales with
        /// width: 422 wide gives 422/70 = 6, and anything under 350 wide falls back to 4. The old
        /// Region is disposed only after the new one is assigned.
        /// </summary>
        protected override void OnResize(EventArgs args) { base.OnResize(args); if (WindowState != FormWindowState.Minimized && ClientSize.Width >= 12 && ClientSize.Height >= 12) { Region previous = Region; using (GraphicsPath path = Theme.Rounded(ClientRectangle, Math.Max(4, ClientSize.Width / 70))) Region = new Region(path); if (previous != null) previous.Dispose(); } }
        /// <summary>
        /// Only the left button acts. Mouse capture is released, then a fixed message is sent to
        /// this window's own handle.
        /// </summary>
        private void DragTitle(object sender, MouseEventArgs args) { if (args.Button != MouseButtons.Left) return; ReleaseCapture(); SendMessage(Handle, 0x00A1, new IntPtr(2), IntPtr.Zero); }
    }

    internal sealed class BorderedPanel : Panel {
        protected override void OnPaintBackground(PaintEventArgs args) {
            if (Width < 2 || Height < 2) return;
            // Clearing with the parent color fills the corners outside the rounded shape.
            args.Graphics.Clear(Parent.BackColor);
            args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = Theme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), 5))
            using (SolidBrush fill = new SolidBrush(BackColor)) using (Pen border = new Pen(Theme.Line)) {
                args.Graphics.FillPath(fill, path); args.Graphics.DrawPath(border, path);
            }
            // Restored to Default so any later drawing on the same Graphics is not anti-aliased.
            args.Graphics.SmoothingMode = SmoothingMode.Default;
        }
    }
}
