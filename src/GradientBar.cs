/*
 * Draws a horizontal percentage bar: a rounded grey track with a gradient fill whose width follows
 * Percent. Setting Percent clamps the value and repaints. Painting picks the colours from the
 * value, and MemoryMode chooses between warning colours for high load and a completion colour at
 * 100.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PcCleaner
{
    /// <summary>百分比进度条：细轨道 + 占用率越高越渐变到警示色。</summary>
    internal sealed class GradientBar : Control
    {
        int _percent;
        /// <summary>
        /// True by default: values of 75 and above turn amber and 90 and above red; when false,
        /// only exactly 100 turns green.
        /// </summary>
        internal bool MemoryMode = true;

        internal GradientBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            Height = 18;
            BackColor = Color.Transparent;
        }

        internal int Percent
        {
            get { return _percent; }
            set
            {
                int v = value;
                if (v < 0) v = 0;
                if (v > 100) v = 100;
                // Skipping unchanged values avoids repaints when callers set the same percent
                // repeatedly; a value of 130 stores 100.
                if (v == _percent) return;
                _percent = v;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            Rectangle track = new Rectangle(0, 0, Width - 1, Height - 1);
            if (track.Width <= 2 || track.Height <= 2) return;

            using (SolidBrush trackBrush = new SolidBrush(Color.FromArgb(228, 231, 236)))
                PaintKit.FillRound(g, trackBrush, track, track.Height / 2);

            // The fill sits one pixel inside the track and is scaled from Width - 2. Width 201 at
            // 50% gives 99.5, which Math.Round rounds to the even value 100.
            int fillWidth = (int)Math.Round((Width - 2) * (_percent / 100.0));
            if (fillWidth <= 0) return;

            Rectangle fill = new Rectangle(1, 1, fillWidth, Height - 2);
            Color c1, c2;
            if (MemoryMode)
            {
                if (_percent >= 90)            { c1 = Brand.Red; c2 = Color.FromArgb(232, 112, 68); }
                else if (_percent >= 75)       { c1 = Color.FromArgb(224, 140, 45); c2 = Color.FromArgb(240, 182, 60); }
                else                           { c1 = Brand.Purple; c2 = Brand.Cyan; }
            }
            else
            {
                if (_percent >= 100)           { c1 = Brand.Green; c2 = Color.FromArgb(96, 205, 145); }
                else                           { c1 = Brand.Purple; c2 = Brand.Cyan; }
            }
            PaintKit.FillGradient(g, fill, c1, c2, (Height - 2) / 2, 0);
        }
    }
}
