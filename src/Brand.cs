/*
 * Supplies the application icon and draws the brand mark by scaling a 512-unit design square into
 * any rectangle.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;

namespace JalvaRio
{
    public static class Brand
    {
        private static Icon icon;
        public static Icon AppIcon
        {
            get
            {
                // The icon is loaded on first access and cached. A missing resource falls back to
                // a clone of the stock application icon.
                if (icon == null)
                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("JalvaRio.Brand.ico"))
                        icon = stream == null ? (Icon)SystemIcons.Application.Clone() : new Icon(stream);
                return icon;
            }
        }

        public static void Draw(Graphics g, Rectangle bounds)
        {
            // Saving and restoring state keeps the transform and smoothing changes from leaking
            // into the caller's Graphics.
            GraphicsState state = g.Save();
            g.TranslateTransform(bounds.X, bounds.Y);
            // For 64×64 bounds the scale is 0.125, so each 192-unit corner arc becomes 24 pixels
            // wide.
            g.ScaleTransform(bounds.Width / 512f, bounds.Height / 512f);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath plate = new GraphicsPath())
            using (SolidBrush ink = new SolidBrush(Theme.Navy))
            using (SolidBrush gold = new SolidBrush(Theme.Amber))
            using (SolidBrush lightGold = new SolidBrush(Color.FromArgb(255, 213, 122)))
            {
                // Four corner arcs, joined by the path's connecting lines, form the rounded navy
                // plate.
                plate.AddArc(0, 0, 192, 192, 180, 90);
                plate.AddArc(320, 0, 192, 192, 270, 90);
                plate.AddArc(320, 320, 192, 192, 0, 90);
                plate.AddArc(0, 320, 192, 192, 90, 90);
                plate.CloseFigure();
                g.FillPath(ink, plate);
                g.FillPolygon(gold, new Point[]{new Point(116,116),new Point(184,116),new Point(184,231),new Point(292,116),new Point(382,116),new Point(247,254),new Point(396,396),new Point(302,396),new Point(184,279),new Point(184,396),new Point(116,396)});
                // Drawn after the gold shape, it shares the corners (292,116) and (382,116) and
                // lightens the upper diagonal stroke.
                g.FillPolygon(lightGold, new Point[]{new Point(292,116),new Point(382,116),new Point(315,184),new Point(228,184)});
            }
            g.Restore(state);
        }
    }
}
