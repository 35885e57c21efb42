// Stand-in for PDFsharp/MigraDoc's GDI build, written for this project: one layout engine (measure + paginate into page
// drawing operations) drawn both onto System.Drawing (XGraphics.FromGraphics) and into a PDF through PdfSharpCore.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using CoreDrawing = PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using Img = MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes.ImageSource;

namespace PdfSharp.Drawing
{
    public struct XUnit { public double Point; }
    public struct XSize { public double Width, Height; public XSize(double width, double height) { Width = width; Height = height; } }
    /// <summary>
    /// The size argument is ignored here, unlike PDFsharp, which keeps it as the drawing's page
    /// size.
    /// </summary>
    public sealed class XGraphics : IDisposable { internal Graphics Graphics; public static XGraphics FromGraphics(Graphics graphics, XSize size) => new XGraphics { Graphics = graphics }; public void Dispose() { } }
}
namespace PdfSharp.Pdf
{
    public class PdfPage { public Drawing.XUnit Width, Height; }
    public sealed class PdfDocument : IDisposable { public List<PdfPage> Pages = new List<PdfPage>(); public void Dispose() => Pages.Clear(); }
}
namespace MigraDoc.Rendering
{
    // Drawing operation: Kind 0 fill rect, 1 horizontal line (width Size), 2 text at baseline Y (size Size, Bold), 3 image.
    class Op { public int Kind; public double X, Y, W, H, Size; public bool Bold; public uint Argb; public string Text; public byte[] ImageBytes; }
    // A paragraph's format resolved along its chain (style, table, row, cell, paragraph): the last one that sets a value wins.
    class ResolvedFormat
    {
        public double Size = 10, SpaceBefore, SpaceAfter; public bool Bold, KeepWithNext; public uint Argb = 0xFF000000; public ParagraphAlignment Alignment;
        public ResolvedFormat(params ParagraphFormat[] chain)
        {
            foreach (var f in chain)
            {
                if (f.Font.Size.Set) Size = f.Font.Size.Point; if (f.Font.ExplicitBold != null) Bold = f.Font.Bold; if (f.Font.Color.Argb != 0) Argb = f.Font.Color.Argb;
                if (f.ExplicitAlignment != null) Alignment = f.Alignment; if (f.ExplicitKeepWithNext != null) KeepWithNext = f.KeepWithNext; if (f.SpaceBefore.Set) SpaceBefore = f.SpaceBefore.Point; if (f.SpaceAfter.Set) SpaceAfter = f.SpaceAfter.Point;
            }
        }
    }
    // Every family (the document asks for Segoe UI) resolves to DejaVu Sans, or Segoe UI where DejaVu is absent, in both outputs.
    class Fonts : IFontResolver
    {
        static readonly string[] Files = { "/usr/share/fonts/truetype/dejavu/DejaVuSans", Environment.GetEnvironmentVariable("WINDIR") + @"\Fonts\segoeui" };
        static string FontFile(bool bold) { foreach (var f in Files) { var p = f + (bold ? (f.EndsWith("i") ? "b" : "-Bold") : "") + ".ttf"; if (File.Exists(p)) return p; } throw new FileNotFoundException("DejaVuSans.ttf"); }
        public string DefaultFontName => "DejaVu Sans";
        public byte[] GetFont(string face) => File.ReadAllBytes(face);
        public FontResolverInfo ResolveTypeface(string family, bool bold, bool italic) => new FontResolverInfo(FontFile(bold));
        static readonly Dictionary<string, CoreDrawing.XFont> Cache = new Dictionary<string, CoreDrawing.XFont>();
        internal static readonly FontFamily Gdi = new[] { "DejaVu Sans", "Segoe UI" }.Select(n => { try { return new FontFamily(n); } catch { return null; } }).FirstOrDefault(f => f != null) ?? FontFamily.GenericSansSerif;
        internal static readonly CoreDrawing.XGraphics Measure;
        static Fonts()
        {
            try { GlobalFontSettings.FontResolver = new Fonts(); } catch (InvalidOperationException) { }
            if (Img.ImageSourceImpl == null) Img.ImageSourceImpl = new PdfSharpCore.Utils.ImageSharpImageSource<SixLabors.ImageSharp.PixelFormats.Rgba32>();
            Measure = CoreDrawing.XGraphics.CreateMeasureContext(new CoreDrawing.XSize(2000, 2000), CoreDrawing.XGraphicsUnit.Point, CoreDrawing.XPageDirection.Downwards);
        }
        internal static CoreDrawing.XFont Get(double s, bool b)
        {
            lock (Cache) { var k = s + (b ? "b" : ""); if (!Cache.TryGetValue(k, out var f)) Cache[k] = f = new CoreDrawing.XFont("DejaVu Sans", s, b ? CoreDrawing.XFontStyle.Bold : 0, new CoreDrawing.XPdfFontOptions(PdfSharpCore.Pdf.PdfFontEncoding.Unicode)); return f; }
        }
    }
    class Layout
    {
        public List<List<Op>> Pages = new List<List<Op>>(); public double PageWidth = 595.28, PageHeight = 841.89; ParagraphFormat Normal; string PageNumber = "", PageCount = "";
        public Layout(Document d)
        {
            var s = d.Section; var ps = s.PageSetup; Normal = d.Styles.Normal.ParagraphFormat; if (ps.Orientation == Orientation.Landscape) { PageWidth = PageHeight; PageHeight = 595.28; }
            double top = ps.TopMargin.Point, bot = PageHeight - ps.BottomMargin.Point, x = ps.LeftMargin.Point, w = PageWidth - x - ps.RightMargin.Point, y = 0; List<Op> cur = null;
            void Page() { Pages.Add(cur = new List<Op>()); y = top; }
            bool Full(double h) => y + h > bot && y > top;
            Page();
            for (int i = 0; i < s.Elements.Count; i++)
                if (s.Elements[i] is Paragraph p)
                {
                    double h = Para(p, new[] { Normal, p.Format }, x, 0, w, null);
                    // A paragraph is placed whole: it moves to a new page when it does not fit,
                    // and one taller than a page runs past the bottom margin. MigraDoc breaks
                    // paragraphs between lines across pages.
                    if (Full(h + (new ResolvedFormat(Normal, p.Format).KeepWithNext && i + 1 < s.Elements.Count ? First(s.Elements[i + 1], x, w) : 0))) Page();
                    y += Para(p, new[] { Normal, p.Format }, x, y, w, cur);
                }
                else
                {
                    var t = (Table)s.Elements[i]; var heads = t.Rows.TakeWhile(r => r.HeadingFormat).ToList();
                    foreach (var r in t.Rows)
                    {
                        if (Full(r == t.Rows[0] ? First(t, x, w) : Row(t, r, x, 0, null))) { Page(); if (!r.HeadingFormat) foreach (var hr in heads) y += Row(t, hr, x, y, cur); }
                        y += Row(t, r, x, y, cur);
                    }
                }
            PageCount = Pages.Count + "";
            for (int n = 0; n < Pages.Count; n++)
            {
                PageNumber = n + 1 + ""; double hy = ps.HeaderDistance.Point, fy = PageHeight - ps.FooterDistance.Point - s.Footers.Primary.Elements.Sum(e => Elem(e, x, 0, w, null));
                foreach (var e in s.Headers.Primary.Elements) hy += Elem(e, x, hy, w, Pages[n]);
                foreach (var e in s.Footers.Primary.Elements) fy += Elem(e, x, fy, w, Pages[n]);
            }
        }
        double First(object e, double x, double w) => e is Table t ? t.Rows.TakeWhile(r => r.HeadingFormat).Concat(t.Rows.SkipWhile(r => r.HeadingFormat).Take(1)).Sum(r => Row(t, r, x, 0, null)) : Elem(e, x, 0, w, null);
        double Elem(object e, double x, double y, double w, List<Op> o) { if (e is Paragraph p) return Para(p, new[] { Normal, p.Format }, x, y, w, o); var t = (Table)e; double h = 0; foreach (var r in t.Rows) h += Row(t, r, x, y + h, o); return h; }
        static double TextWidth(string s, CoreDrawing.XFont f) { lock (Fonts.Measure) return Fonts.Measure.MeasureString(s, f).Width; }
        double Para(Paragraph p, ParagraphFormat[] ch, double x, double y, double w, List<Op> o)
        {
            var f = new ResolvedFormat(ch); var xf = Fonts.Get(f.Size, f.Bold); var st = xf.Style; var fam = xf.FontFamily; double em = fam.GetEmHeight(st), lh = f.Size * fam.GetLineSpacing(st) / em, asc = f.Size * fam.GetCellAscent(st) / em, h = f.SpaceBefore;
            // Only the top border of a paragraph is drawn here, while MigraDoc also draws a bottom
            // border that is set.
            var bt = p.Format.Borders.Top; if (bt.Width.Set) { o?.Add(new Op { Kind = 1, X = x, Y = y + h, W = w, Size = bt.Width.Point, Argb = bt.Color.Argb }); h += bt.Width.Point + 2; }
            var lines = new List<string>();
            foreach (var para in p.Text.Replace("\x01", PageNumber).Replace("\x02", PageCount).Split('\n'))
            {
                string line = null;
                foreach (var word in para.Split(' ')) { var c = line == null ? word : line + " " + word; if (line != null && TextWidth(c, xf) > w) { lines.Add(line); line = word; } else line = c; }
                lines.Add(line);
            }
            foreach (var l in lines)
            {
                double lw = o == null ? 0 : TextWidth(l, xf);
                o?.Add(new Op { Kind = 2, X = f.Alignment == ParagraphAlignment.Right ? x + w - lw : f.Alignment == ParagraphAlignment.Center ? x + (w - lw) / 2 : x, Y = y + h + asc, Size = f.Size, Bold = f.Bold, Argb = f.Argb, Text = l });
                h += lh;
            }
            return h + f.SpaceAfter;
        }
        double Row(Table t, Row r, double x, double y, List<Op> o)
        {
            double P(Unit a, Unit b, double d) => a.Set ? a.Point : b.Set ? b.Point : d;
            double tp = P(r.TopPadding, t.TopPadding, 0), bp = P(r.BottomPadding, t.BottomPadding, 0), lp = P(t.LeftPadding, default, 3.4), rp = P(t.RightPadding, default, 3.4), tw = t.ColumnWidths.Sum();
            double Cells(List<Op> ops)
            {
                double H = 0, cx = x;
                for (int i = 0; i < t.ColumnWidths.Count; cx += t.ColumnWidths[i++])
                {
                    var c = r.Cells[i]; double cy = y + tp;
                    foreach (var e in c.Elements)
                        if (e is Paragraph p) cy += Para(p, new[] { Normal, t.Format, r.Format, c.Format, p.Format }, cx + lp, cy, t.ColumnWidths[i] - lp - rp, ops);
                        else { var m = (MigraDoc.DocumentObjectModel.Shapes.Image)e; ops?.Add(new Op { Kind = 3, X = cx + lp, Y = cy, W = m.Width.Point, H = m.Height.Point, ImageBytes = m.Bytes }); cy += m.Height.Point; }
                    H = Math.Max(H, cy + bp - y);
                }
                return H;
            }
            double h = Cells(null); if (o == null) return h;
            if (r.Shading.Color.Argb != 0) o.Add(new Op { Kind = 0, X = x, Y = y, W = tw, H = h, Argb = r.Shading.Color.Argb });
            Cells(o);
            // Only bottom borders of rows are drawn, so top borders set on a table or row are
            // ignored, unlike MigraDoc.
            var b = r.Borders.Bottom.Width.Set ? r.Borders.Bottom : t.Borders.Bottom; if (b.Width.Set) o.Add(new Op { Kind = 1, X = x, Y = y + h, W = tw, Size = b.Width.Point, Argb = b.Color.Argb });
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
                float x = (float)o.X, y = (float)o.Y, w = (float)o.W; var c = System.Drawing.Color.FromArgb((int)o.Argb);
                if (o.Kind == 0) using (var b = new SolidBrush(c)) g.FillRectangle(b, x, y, w, (float)o.H);
                if (o.Kind == 1) using (var p = new Pen(c, (float)o.Size)) g.DrawLine(p, x, y, x + w, y);
                if (o.Kind == 3) using (var ms = new MemoryStream(o.ImageBytes)) using (var i = Image.FromStream(ms)) g.DrawImage(i, x, y, w, (float)o.H);
                if (o.Kind == 2) { var st = o.Bold ? FontStyle.Bold : FontStyle.Regular; var fam = Fonts.Gdi; using (var f = new System.Drawing.Font(fam, (float)o.Size, st, GraphicsUnit.World)) using (var b = new SolidBrush(c)) g.DrawString(o.Text, f, b, x, (float)(o.Y - o.Size * fam.GetCellAscent(st) / fam.GetEmHeight(st)), StringFormat.GenericTypographic); }
            }
            g.Restore(gs);
        }
        internal void Pdf(string path, DocumentInfo info)
        {
            using (var d = new PdfSharpCore.Pdf.PdfDocument())
            {
                d.Info.Title = info.Title ?? ""; d.Info.Author = info.Author ?? "";
                var im = new Dictionary<byte[], CoreDrawing.XImage>();
                foreach (var ops in Pages)
                {
                    var pg = d.AddPage(); pg.Width = PageWidth; pg.Height = PageHeight;
                    using (var g = CoreDrawing.XGraphics.FromPdfPage(pg))
                        foreach (var o in ops)
                        {
                            var c = CoreDrawing.XColor.FromArgb((int)o.Argb);
                            if (o.Kind == 0) g.DrawRectangle(new CoreDrawing.XSolidBrush(c), o.X, o.Y, o.W, o.H);
                            if (o.Kind == 1) g.DrawLine(new CoreDrawing.XPen(c, o.Size), o.X, o.Y, o.X + o.W, o.Y);
                            if (o.Kind == 2) g.DrawString(o.Text, Fonts.Get(o.Size, o.Bold), new CoreDrawing.XSolidBrush(c), o.X, o.Y);
                            if (o.Kind == 3) { var b = o.ImageBytes; if (!im.ContainsKey(b)) im[b] = CoreDrawing.XImage.FromImageSource(Img.FromStream("logo", () => new MemoryStream(b))); g.DrawImage(im[b], o.X, o.Y, o.W, o.H); }
                        }
                }
                d.Save(path);
            }
        }
    }
    /// <summary>
    /// RenderPage needs the layout that PdfDocumentRenderer.RenderDocument builds. There is no
    /// constructor taking a document and no PrepareDocument, unlike MigraDoc's DocumentRenderer.
    /// </summary>
    public class DocumentRenderer { internal Layout Layout; public void RenderPage(PdfSharp.Drawing.XGraphics gfx, int page) => Layout.Gdi(gfx.Graphics, Layout.Pages[page - 1]); }
    public class PdfDocumentRenderer
    {
        public Document Document; public DocumentRenderer DocumentRenderer; public PdfSharp.Pdf.PdfDocument PdfDocument;
        public int PageCount => DocumentRenderer.Layout.Pages.Count;
        public void RenderDocument()
        {
            var l = new Layout(Document); DocumentRenderer = new DocumentRenderer { Layout = l }; PdfDocument = new PdfSharp.Pdf.PdfDocument();
            foreach (var p in l.Pages) PdfDocument.Pages.Add(new PdfSharp.Pdf.PdfPage { Width = new PdfSharp.Drawing.XUnit { Point = l.PageWidth }, Height = new PdfSharp.Drawing.XUnit { Point = l.PageHeight } });
        }
        /// <summary>
        /// Save lays the stored layout out again into a new PdfSharpCore document, and PdfDocument,
        /// which holds only page sizes, is not written. MigraDoc saves the rendered PdfDocument
        /// itself.
        /// </summary>
        public void Save(string path) => DocumentRenderer.Layout.Pdf(path, Document.Info);
    }
}
