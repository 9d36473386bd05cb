/*
 * Supplies two owner-drawn controls that paint brand gradients in place of the standard visuals.
 * GradientButton tracks hover and pressed state from mouse events and repaints on each change. It
 * chooses disabled, solid or gradient colours, shifts them further while pressed, and draws
 * centred text. BrandPill draws a capsule with white text and repaints when its text changes.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PcCleaner
{
    /// <summary>品牌渐变按钮（紫 → 青），支持纯色与禁用（灰）配色。</summary>
    internal sealed class GradientButton : Control
    {
        bool hover, down;
        /// <summary>
        /// When set, the button paints SolidBack and SolidFore instead of the gradient, and hover
        /// shifts SolidBack by a small negative amount.
        /// </summary>
        internal bool UseSolid;
        internal Color SolidBack = Brand.Subtle;
        internal Color SolidFore = Brand.InText;
        internal int Radius = 9;

        internal GradientButton()
        {
            // StandardClick lets the control raise Click after a mouse press and release; TabStop
            // false keeps it out of the keyboard tab order.
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.ResizeRedraw | ControlStyles.StandardClick | ControlStyles.StandardDoubleClick
                | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            TabStop = false;
        }

        protected override void OnMouseEnter(System.EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears down, so dragging off a pressed button does not leave it drawn as
        /// pressed.
        /// </summary>
        protected override void OnMouseLeave(System.EventArgs e) { hover = false; down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(System.EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnTextChanged(System.EventArgs e) { Invalidate(); base.OnTextChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle full = new Rectangle(0, 0, Width - 1, Height - 1);
            // A control under 6 pixels in either direction draws nothing.
            if (full.Width < 6 || full.Height < 6) return;

            Color c1, c2, fore;
            if (!Enabled)
            {
                c1 = Color.FromArgb(228, 231, 237); c2 = c1; fore = Color.FromArgb(168, 174, 184);
            }
            else if (UseSolid)
            {
                c1 = hover ? PaintKit.Shift(SolidBack, -0.06f) : SolidBack;
                c2 = c1;
                fore = SolidFore;
            }
            else
            {
                c1 = Brand.Purple; c2 = Brand.Cyan;
                if (hover) { c1 = PaintKit.Shift(c1, 0.12f); c2 = PaintKit.Shift(c2, 0.12f); }
                fore = Color.White;
            }
            // The pressed shift is applied after the hover shift, so a hovered, pressed gradient
            // button gets both; a disabled button never looks pressed.
            if (down && Enabled) { c1 = PaintKit.Shift(c1, -0.12f); c2 = PaintKit.Shift(c2, -0.12f); }

            PaintKit.FillGradient(g, full, c1, c2, Radius, 12f);
            // NoPrefix draws an ampersand literally, and EndEllipsis trims text that overflows the
            // width.
            TextRenderer.DrawText(g, Text, Font, full, fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>品牌渐变徽标色块（圆角胶囊、白字）。</summary>
    internal sealed class BrandPill : Control
    {
        internal BrandPill()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Height = 22;
        }

        protected override void OnTextChanged(System.EventArgs e) { Invalidate(); base.OnTextChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle pill = new Rectangle(0, 0, Width - 1, Height - 1);
            if (pill.Width < 4 || pill.Height < 4) return;
            // A radius of half the height rounds the ends fully, e.g. Height 22 gives radius 11.
            PaintKit.FillGradient(g, pill, Brand.Purple, Brand.Cyan, Height / 2, 0);
            TextRenderer.DrawText(g, Text, Font, pill, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }
}
