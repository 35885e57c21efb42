// Stand-in for PDFsharp/MigraDoc's GDI build, written for this project: one layout engine (measure + paginate into page
// drawing operations) drawn both onto System.Drawing (XGraphics.FromGraphics) and into a PDF through PdfSharpCore.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using C = PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using Img = MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes.ImageSource;

namespace PdfSharp.Drawing
{
    public struct XUnit { public double Point; }
    public struct XSize { public double Width, Height; public XSize(double width, double height) { Width = width; Height = height; } }
    public sealed class XGraphics : IDisposable { internal Graphics G; public static XGraphics FromGraphics(Graphics graphics, XSize size) => new XGraphics { G = graphics }; public void Dispose() { } }
}
namespace PdfSharp.Pdf
{
    public class PdfPage { public Drawing.XUnit Width, Height; }
    public sealed class PdfDocument : IDisposable { public List<PdfPage> Pages = new List<PdfPage>(); public void Dispose() => Pages.Clear(); }
}
namespace MigraDoc.Rendering
{
    // Drawing operation: K 0 fill rect, 1 horizontal line (width S), 2 text at baseline Y (size S, bold B), 3 image.
    class Op { public int K; public double X, Y, W, H, S; public bool B; public uint C; public string T; public byte[] I; }
    class Fmt
    {
        public double Sz = 10, Sb, Sa; public bool B, K; public uint C = 0xFF000000; public ParagraphAlignment A;
        public Fmt(params ParagraphFormat[] ch)
        {
            foreach (var f in ch)
            {
                if (f.Font.Size.Set) Sz = f.Font.Size.Point; if (f.Font.B != null) B = f.Font.Bold; if (f.Font.Color.Argb != 0) C = f.Font.Color.Argb;
                if (f.A != null) A = f.Alignment; if (f.K != null) K = f.KeepWithNext; if (f.SpaceBefore.Set) Sb = f.SpaceBefore.Point; if (f.SpaceAfter.Set) Sa = f.SpaceAfter.Point;
            }
        }
    }
    // Every family (the document asks for Segoe UI) resolves to DejaVu Sans, or Segoe UI where DejaVu is absent, in both outputs.
    class Fonts : IFontResolver
    {
        static readonly string[] Files = { "/usr/share/fonts/truetype/dejavu/DejaVuSans", Environment.GetEnvironmentVariable("WINDIR") + @"\Fonts\segoeui" };
        static string F(bool b) { foreach (var f in Files) { var p = f + (b ? (f.EndsWith("i") ? "b" : "-Bold") : "") + ".ttf"; if (File.Exists(p)) return p; } throw new FileNotFoundException("DejaVuSans.ttf"); }
        public string DefaultFontName => "DejaVu Sans";
        public byte[] GetFont(string face) => File.ReadAllBytes(face);
        public FontResolverInfo ResolveTypeface(string family, bool bold, bool italic) => new FontResolverInfo(F(bold));
        static readonly Dictionary<string, C.XFont> X = new Dictionary<string, C.XFont>();
        internal static readonly FontFamily Gdi = new[] { "DejaVu Sans", "Segoe UI" }.Select(n => { try { return new FontFamily(n); } catch { return null; } }).FirstOrDefault(f => f != null) ?? FontFamily.GenericSansSerif;
        internal static readonly C.XGraphics M;
        static Fonts()
        {
            try { GlobalFontSettings.FontResolver = new Fonts(); } catch (InvalidOperationException) { }
            if (Img.ImageSourceImpl == null) Img.ImageSourceImpl = new PdfSharpCore.Utils.ImageSharpImageSource<SixLabors.ImageSharp.PixelFormats.Rgba32>();
            M = C.XGraphics.CreateMeasureContext(new C.XSize(2000, 2000), C.XGraphicsUnit.Point, C.XPageDirection.Downwards);
        }
        internal static C.XFont Get(double s, bool b)
        {
            lock (X) { var k = s + (b ? "b" : ""); if (!X.TryGetValue(k, out var f)) X[k] = f = new C.XFont("DejaVu Sans", s, b ? C.XFontStyle.Bold : 0, new C.XPdfFontOptions(PdfSharpCore.Pdf.PdfFontEncoding.Unicode)); return f; }
        }
    }
    class Layout
    {
        public List<List<Op>> Pages = new List<List<Op>>(); public double PW = 595.28, PH = 841.89; ParagraphFormat N; string Pg = "", Np = "";
        public Layout(Document d)
        {
            var s = d.S; var ps = s.PageSetup; N = d.Styles.N.ParagraphFormat; if (ps.Orientation == Orientation.Landscape) { PW = PH; PH = 595.28; }
            double top = ps.TopMargin.Point, bot = PH - ps.BottomMargin.Point, x = ps.LeftMargin.Point, w = PW - x - ps.RightMargin.Point, y = 0; List<Op> cur = null;
            void Page() { Pages.Add(cur = new List<Op>()); y = top; }
            bool Full(double h) => y + h > bot && y > top;
            Page();
            for (int i = 0; i < s.E.Count; i++)
                if (s.E[i] is Paragraph p)
                {
                    double h = Para(p, new[] { N, p.Format }, x, 0, w, null);
                    if (Full(h + (new Fmt(N, p.Format).K && i + 1 < s.E.Count ? First(s.E[i + 1], x, w) : 0))) Page();
                    y += Para(p, new[] { N, p.Format }, x, y, w, cur);
                }
                else
                {
                    var t = (Table)s.E[i]; var heads = t.R.TakeWhile(r => r.HeadingFormat).ToList();
                    foreach (var r in t.R)
                    {
                        if (Full(r == t.R[0] ? First(t, x, w) : Row(t, r, x, 0, null))) { Page(); if (!r.HeadingFormat) foreach (var hr in heads) y += Row(t, hr, x, y, cur); }
                        y += Row(t, r, x, y, cur);
                    }
                }
            Np = Pages.Count + "";
            for (int n = 0; n < Pages.Count; n++)
            {
                Pg = n + 1 + ""; double hy = ps.HeaderDistance.Point, fy = PH - ps.FooterDistance.Point - s.Footers.Primary.E.Sum(e => Elem(e, x, 0, w, null));
                foreach (var e in s.Headers.Primary.E) hy += Elem(e, x, hy, w, Pages[n]);
                foreach (var e in s.Footers.Primary.E) fy += Elem(e, x, fy, w, Pages[n]);
            }
        }
        double First(object e, double x, double w) => e is Table t ? t.R.TakeWhile(r => r.HeadingFormat).Concat(t.R.SkipWhile(r => r.HeadingFormat).Take(1)).Sum(r => Row(t, r, x, 0, null)) : Elem(e, x, 0, w, null);
        double Elem(object e, double x, double y, double w, List<Op> o) { if (e is Paragraph p) return Para(p, new[] { N, p.Format }, x, y, w, o); var t = (Table)e; double h = 0; foreach (var r in t.R) h += Row(t, r, x, y + h, o); return h; }
        static double W(string s, C.XFont f) { lock (Fonts.M) return Fonts.M.MeasureString(s, f).Width; }
        double Para(Paragraph p, ParagraphFormat[] ch, double x, double y, double w, List<Op> o)
        {
            var f = new Fmt(ch); var xf = Fonts.Get(f.Sz, f.B); var st = xf.Style; var fam = xf.FontFamily; double em = fam.GetEmHeight(st), lh = f.Sz * fam.GetLineSpacing(st) / em, asc = f.Sz * fam.GetCellAscent(st) / em, h = f.Sb;
            var bt = p.Format.Borders.Top; if (bt.Width.Set) { o?.Add(new Op { K = 1, X = x, Y = y + h, W = w, S = bt.Width.Point, C = bt.Color.Argb }); h += bt.Width.Point + 2; }
            var lines = new List<string>();
            foreach (var para in p.T.Replace("\x01", Pg).Replace("\x02", Np).Split('\n'))
            {
                string line = null;
                foreach (var word in para.Split(' ')) { var c = line == null ? word : line + " " + word; if (line != null && W(c, xf) > w) { lines.Add(line); line = word; } else line = c; }
                lines.Add(line);
            }
            foreach (var l in lines)
            {
                double lw = o == null ? 0 : W(l, xf);
                o?.Add(new Op { K = 2, X = f.A == ParagraphAlignment.Right ? x + w - lw : f.A == ParagraphAlignment.Center ? x + (w - lw) / 2 : x, Y = y + h + asc, S = f.Sz, B = f.B, C = f.C, T = l });
                h += lh;
            }
            return h + f.Sa;
        }
        double Row(Table t, Row r, double x, double y, List<Op> o)
        {
            double P(Unit a, Unit b, double d) => a.Set ? a.Point : b.Set ? b.Point : d;
            double tp = P(r.TopPadding, t.TopPadding, 0), bp = P(r.BottomPadding, t.BottomPadding, 0), lp = P(t.LeftPadding, default, 3.4), rp = P(t.RightPadding, default, 3.4), tw = t.C.Sum();
            double Cells(List<Op> ops)
            {
                double H = 0, cx = x;
                for (int i = 0; i < t.C.Count; cx += t.C[i++])
                {
                    var c = r.Cells[i]; double cy = y + tp;
                    foreach (var e in c.E)
                        if (e is Paragraph p) cy += Para(p, new[] { N, t.Format, r.Format, c.Format, p.Format }, cx + lp, cy, t.C[i] - lp - rp, ops);
                        else { var m = (MigraDoc.DocumentObjectModel.Shapes.Image)e; ops?.Add(new Op { K = 3, X = cx + lp, Y = cy, W = m.Width.Point, H = m.Height.Point, I = m.B }); cy += m.Height.Point; }
                    H = Math.Max(H, cy + bp - y);
                }
                return H;
            }
            double h = Cells(null); if (o == null) return h;
            if (r.Shading.Color.Argb != 0) o.Add(new Op { K = 0, X = x, Y = y, W = tw, H = h, C = r.Shading.Color.Argb });
            Cells(o);
            var b = r.Borders.Bottom.Width.Set ? r.Borders.Bottom : t.Borders.Bottom; if (b.Width.Set) o.Add(new Op { K = 1, X = x, Y = y + h, W = tw, S = b.Width.Point, C = b.Color.Argb });
            return h;
        }
        internal static void Gdi(Graphics g, List<Op> ops)
        {
            // libgdiplus mishandles text under PageUnit.Point on bitmaps: fold the page unit into the world transform and draw in pixels.
            // A printer's surface (300 dpi and up, PostScript) places text in points whatever the unit: there points are drawn as they are.
            var m = g.Transform; float k = g.PageScale * (g.PageUnit == GraphicsUnit.Point ? g.DpiX / 72f : g.PageUnit == GraphicsUnit.Display ? g.DpiX / 100f : 1); var gs = g.Save();
            if (g.DpiX < 150 || g.PageUnit != GraphicsUnit.Point) { m.Scale(k, k, System.Drawing.Drawing2D.MatrixOrder.Append); g.PageUnit = GraphicsUnit.Pixel; g.PageScale = 1; g.Transform = m; }
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            foreach (var o in ops)
            {
                float x = (float)o.X, y = (float)o.Y, w = (float)o.W; var c = System.Drawing.Color.FromArgb((int)o.C);
                if (o.K == 0) using (var b = new SolidBrush(c)) g.FillRectangle(b, x, y, w, (float)o.H);
                if (o.K == 1) using (var p = new Pen(c, (float)o.S)) g.DrawLine(p, x, y, x + w, y);
                if (o.K == 3) using (var ms = new MemoryStream(o.I)) using (var i = Image.FromStream(ms)) g.DrawImage(i, x, y, w, (float)o.H);
                if (o.K == 2) { var st = o.B ? FontStyle.Bold : FontStyle.Regular; var fam = Fonts.Gdi; using (var f = new System.Drawing.Font(fam, (float)o.S, st, GraphicsUnit.World)) using (var b = new SolidBrush(c)) g.DrawString(o.T, f, b, x, (float)(o.Y - o.S * fam.GetCellAscent(st) / fam.GetEmHeight(st)), StringFormat.GenericTypographic); }
            }
            g.Restore(gs);
        }
        internal void Pdf(string path, DocumentInfo info)
        {
            using (var d = new PdfSharpCore.Pdf.PdfDocument())
            {
                d.Info.Title = info.Title ?? ""; d.Info.Author = info.Author ?? "";
                var im = new Dictionary<byte[], C.XImage>();
                foreach (var ops in Pages)
                {
                    var pg = d.AddPage(); pg.Width = PW; pg.Height = PH;
                    using (var g = C.XGraphics.FromPdfPage(pg))
                        foreach (var o in ops)
                        {
                            var c = C.XColor.FromArgb((int)o.C);
                            if (o.K == 0) g.DrawRectangle(new C.XSolidBrush(c), o.X, o.Y, o.W, o.H);
                            if (o.K == 1) g.DrawLine(new C.XPen(c, o.S), o.X, o.Y, o.X + o.W, o.Y);
                            if (o.K == 2) g.DrawString(o.T, Fonts.Get(o.S, o.B), new C.XSolidBrush(c), o.X, o.Y);
                            if (o.K == 3) { var b = o.I; if (!im.ContainsKey(b)) im[b] = C.XImage.FromImageSource(Img.FromStream("logo", () => new MemoryStream(b))); g.DrawImage(im[b], o.X, o.Y, o.W, o.H); }
                        }
                }
                d.Save(path);
            }
        }
    }
    public class DocumentRenderer { internal Layout L; public void RenderPage(PdfSharp.Drawing.XGraphics gfx, int page) => Layout.Gdi(gfx.G, L.Pages[page - 1]); }
    public class PdfDocumentRenderer
    {
        public Document Document; public DocumentRenderer DocumentRenderer; public PdfSharp.Pdf.PdfDocument PdfDocument;
        public int PageCount => DocumentRenderer.L.Pages.Count;
        public void RenderDocument()
        {
            var l = new Layout(Document); DocumentRenderer = new DocumentRenderer { L = l }; PdfDocument = new PdfSharp.Pdf.PdfDocument();
            foreach (var p in l.Pages) PdfDocument.Pages.Add(new PdfSharp.Pdf.PdfPage { Width = new PdfSharp.Drawing.XUnit { Point = l.PW }, Height = new PdfSharp.Drawing.XUnit { Point = l.PH } });
        }
        public void Save(string path) => DocumentRenderer.L.Pdf(path, Document.Info);
    }
}
