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
    public class Font { public string Name; public Unit Size; internal bool? ExplicitBold; public bool Bold { get => ExplicitBold == true; set => ExplicitBold = value; } public Color Color; }
    public class Border { public Unit Width; public Color Color; }
    public class Borders { public Border Top = new Border(), Bottom = new Border(); }
    public class Shading { public Color Color; }
    public class ParagraphFormat
    {
        public Font Font = new Font(); public Unit SpaceBefore, SpaceAfter; public Borders Borders = new Borders();
        internal bool? ExplicitKeepWithNext; public bool KeepWithNext { get => ExplicitKeepWithNext == true; set => ExplicitKeepWithNext = value; }
        internal ParagraphAlignment? ExplicitAlignment; public ParagraphAlignment Alignment { get => ExplicitAlignment ?? 0; set => ExplicitAlignment = value; }
    }
    public class Style { public ParagraphFormat ParagraphFormat = new ParagraphFormat(); public Font Font => ParagraphFormat.Font; }
    /// <summary>
    /// Every name gives the Normal style in this stub, unlike MigraDoc, where the name selects that
    /// style.
    /// </summary>
    public class Styles { internal Style Normal = new Style(); public Style this[string name] => Normal; }
    public class DocumentInfo { public string Title, Author; }
    /// <summary>
    /// Each AddSection call replaces the one kept section, so only the last section is laid out.
    /// MigraDoc keeps every added section.
    /// </summary>
    public class Document { public DocumentInfo Info = new DocumentInfo(); public Styles Styles = new Styles(); internal Section Section; public Section AddSection() => Section = new Section(); }
    public class PageSetup { public PageFormat PageFormat; public Orientation Orientation; public Unit TopMargin, BottomMargin, LeftMargin, RightMargin, HeaderDistance, FooterDistance; }
    public class Container { internal List<object> Elements = new List<object>(); public Paragraph AddParagraph(string text = "") { var p = new Paragraph(); p.AddText(text); Elements.Add(p); return p; } }
    public class HeaderFooter : Container { public Tables.Table AddTable() { var t = new Tables.Table(); Elements.Add(t); return t; } }
    public class HeadersFooters { public HeaderFooter Primary = new HeaderFooter(); }
    public class Section : HeaderFooter { public PageSetup PageSetup = new PageSetup(); public HeadersFooters Headers = new HeadersFooters(), Footers = new HeadersFooters(); }
    public class Paragraph
    {
        public ParagraphFormat Format = new ParagraphFormat(); internal string Text = "";
        public void AddText(string s) => Text += s; public void AddPageField() => Text += "\x01"; public void AddNumPagesField() => Text += "\x02";
    }
}
namespace MigraDoc.DocumentObjectModel.Tables
{
    public class Table
    {
        internal List<double> ColumnWidths = new List<double>(); internal List<Row> Rows = new List<Row>();
        public Borders Borders = new Borders(); public ParagraphFormat Format = new ParagraphFormat(); public Unit TopPadding, BottomPadding, LeftPadding, RightPadding;
        public void AddColumn(Unit width) => ColumnWidths.Add(width.Point);
        public Row AddRow() { var r = new Row { Cells = new Cell[ColumnWidths.Count] }; for (int i = 0; i < ColumnWidths.Count; i++) r.Cells[i] = new Cell(); Rows.Add(r); return r; }
    }
    public class Row { public Cell[] Cells; public bool HeadingFormat; public Shading Shading = new Shading(); public Borders Borders = new Borders(); public ParagraphFormat Format = new ParagraphFormat(); public Unit TopPadding, BottomPadding; }
    public class Cell : Container
    {
        public ParagraphFormat Format = new ParagraphFormat();
        /// <summary>
        /// Only a Base64 string after a seven-character prefix works here, and a file path fails to
        /// decode. MigraDoc also loads images from files.
        /// </summary>
        public Shapes.Image AddImage(string file) { var i = new Shapes.Image { Bytes = Convert.FromBase64String(file.Substring(7)) }; Elements.Add(i); return i; }
    }
}
namespace MigraDoc.DocumentObjectModel.Shapes { public class Image { internal byte[] Bytes; public Unit Width, Height; } }
