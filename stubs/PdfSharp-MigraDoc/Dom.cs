// Stand-in for PDFsharp/MigraDoc's GDI build, written for this project: only the document-model members src/ calls.
using System;
using System.Collections.Generic;
namespace MigraDoc.DocumentObjectModel
{
    public struct Unit { public double Point; internal bool Set; public static Unit FromMillimeter(double v) => v * 72 / 25.4; public static implicit operator Unit(double v) => new Unit { Point = v, Set = true }; }
    public struct Color { internal uint Argb; public static Color FromRgb(byte r, byte g, byte b) => new Color { Argb = 0xFF000000u | (uint)(r << 16 | g << 8 | b) }; }
    public static class Colors { public static readonly Color White = Color.FromRgb(255, 255, 255); }
    public enum PageFormat { A4 }
    public enum Orientation { Portrait, Landscape }
    public enum ParagraphAlignment { Left, Center, Right }
    public class Font { public string Name; public Unit Size; internal bool? B; public bool Bold { get => B == true; set => B = value; } public Color Color; }
    public class Border { public Unit Width; public Color Color; }
    public class Borders { public Border Top = new Border(), Bottom = new Border(); }
    public class Shading { public Color Color; }
    public class ParagraphFormat
    {
        public Font Font = new Font(); public Unit SpaceBefore, SpaceAfter; public Borders Borders = new Borders();
        internal bool? K; public bool KeepWithNext { get => K == true; set => K = value; }
        internal ParagraphAlignment? A; public ParagraphAlignment Alignment { get => A ?? 0; set => A = value; }
    }
    public class Style { public ParagraphFormat ParagraphFormat = new ParagraphFormat(); public Font Font => ParagraphFormat.Font; }
    public class Styles { internal Style N = new Style(); public Style this[string name] => N; }
    public class DocumentInfo { public string Title, Author; }
    public class Document { public DocumentInfo Info = new DocumentInfo(); public Styles Styles = new Styles(); internal Section S; public Section AddSection() => S = new Section(); }
    public class PageSetup { public PageFormat PageFormat; public Orientation Orientation; public Unit TopMargin, BottomMargin, LeftMargin, RightMargin, HeaderDistance, FooterDistance; }
    public class Container { internal List<object> E = new List<object>(); public Paragraph AddParagraph(string text = "") { var p = new Paragraph(); p.AddText(text); E.Add(p); return p; } }
    public class HeaderFooter : Container { public Tables.Table AddTable() { var t = new Tables.Table(); E.Add(t); return t; } }
    public class HeadersFooters { public HeaderFooter Primary = new HeaderFooter(); }
    public class Section : HeaderFooter { public PageSetup PageSetup = new PageSetup(); public HeadersFooters Headers = new HeadersFooters(), Footers = new HeadersFooters(); }
    public class Paragraph
    {
        public ParagraphFormat Format = new ParagraphFormat(); internal string T = "";
        public void AddText(string s) => T += s; public void AddPageField() => T += "\x01"; public void AddNumPagesField() => T += "\x02";
    }
}
namespace MigraDoc.DocumentObjectModel.Tables
{
    public class Table
    {
        internal List<double> C = new List<double>(); internal List<Row> R = new List<Row>();
        public Borders Borders = new Borders(); public ParagraphFormat Format = new ParagraphFormat(); public Unit TopPadding, BottomPadding, LeftPadding, RightPadding;
        public void AddColumn(Unit width) => C.Add(width.Point);
        public Row AddRow() { var r = new Row { Cells = new Cell[C.Count] }; for (int i = 0; i < C.Count; i++) r.Cells[i] = new Cell(); R.Add(r); return r; }
    }
    public class Row { public Cell[] Cells; public bool HeadingFormat; public Shading Shading = new Shading(); public Borders Borders = new Borders(); public ParagraphFormat Format = new ParagraphFormat(); public Unit TopPadding, BottomPadding; }
    public class Cell : Container
    {
        public ParagraphFormat Format = new ParagraphFormat();
        public Shapes.Image AddImage(string file) { var i = new Shapes.Image { B = Convert.FromBase64String(file.Substring(7)) }; E.Add(i); return i; }
    }
}
namespace MigraDoc.DocumentObjectModel.Shapes { public class Image { internal byte[] B; public Unit Width, Height; } }
