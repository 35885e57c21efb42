/*
 * Builds a PDF from one loosely typed data object, either an account statement or an invoice, and
 * exposes the result for saving and on-screen preview. The constructor picks the statement layout
 * when the "entity" text is "contact". It then lays out the header, footer, party block and a row
 * table with MigraDoc and renders everything at once. Because of that, PageCount, Save, Preview,
 * Draw and PageSize all read an already finished renderer. The static helpers format Turkish
 * numbers, dates and text, and split long cell text into extra table rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using Color = MigraDoc.DocumentObjectModel.Color;
using Image = System.Drawing.Image;

namespace JalvaRio
{
    public sealed class BusinessDocument : IDisposable
    {
        /// <summary>
        /// Every N2 and N3 number format uses this culture, so 1234.5 prints as "1.234,50".
        /// </summary>
        static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
        static readonly Color Navy=Color.FromRgb(24,39,57), Gold=Color.FromRgb(232,175,50), Muted=Color.FromRgb(94,111,132), Line=Color.FromRgb(221,228,236);
        /// <summary>
        /// The constructor fills this with the laid-out document, and every public member reads it
        /// after that.
        /// </summary>
        readonly PdfDocumentRenderer renderer;
        public readonly string FileName;
        public int PageCount { get { return renderer.PageCount; } }

        public BusinessDocument(object data)
        {
            bool statement=Json.Text(data,"entity")=="contact";
            object company=Json.Get(data,"company"), party=Json.Get(data,"party"), inv=Json.Get(data,"invoice");
            // The name is made safe before ".pdf" is appended, so SafeName's 150-character cut can
            // never remove the extension.
            FileName=SafeName(statement?"Cari-ekstresi-"+Json.Text(party,"name")+"-"+Json.Text(data,"to"):"Fatura-"+Json.Text(inv,"number"))+".pdf";
            Document doc=new Document(); doc.Info.Title=statement?"Cari Hesap Ekstresi":"Fatura Dökümü"; doc.Info.Author=Json.Text(company,"company_title");
            Style style=doc.Styles["Normal"]; style.Font.Name="Segoe UI"; style.Font.Size=9; style.Font.Color=Navy; style.ParagraphFormat.SpaceAfter=0;
            Section section=doc.AddSection(); section.PageSetup.PageFormat=PageFormat.A4; section.PageSetup.Orientation=statement?Orientation.Landscape:Orientation.Portrait;
            // The 43 mm top margin keeps body text below the company header block, which starts 12
            // mm from the top edge.
            section.PageSetup.TopMargin=Unit.FromMillimeter(43); section.PageSetup.BottomMargin=Unit.FromMillimeter(20); section.PageSetup.LeftMargin=Unit.FromMillimeter(15); section.PageSetup.RightMargin=Unit.FromMillimeter(15);
            section.PageSetup.HeaderDistance=Unit.FromMillimeter(12); section.PageSetup.FooterDistance=Unit.FromMillimeter(10);
            // This is the usable width in millimetres: A4 is 297 mm wide in landscape and 210 mm
            // in portrait, less 15 mm on each side. The statement columns add up to 267 and the
            // invoice columns to 180.
            double contentWidth=statement?267:180;
            Table header=section.Headers.Primary.AddTable(); header.AddColumn(Unit.FromMillimeter(20)); header.AddColumn(Unit.FromMillimeter(contentWidth-20));
            Row hr=header.AddRow(); string logo=Json.Text(company,"logo");
            // System.Drawing decodes the logo only to read its aspect ratio, and the logo is then
            // scaled to fit a 16 mm box. A 400×200 logo gives ratio 2, so width is min(16,32)=16
            // mm and height is min(16,8)=8 mm. Text that is not valid base64 or image data makes
            // Convert or Image.FromStream throw, which aborts the constructor.
            if(logo!=""){ using(MemoryStream ms=new MemoryStream(Convert.FromBase64String(logo))) using(Image img=Image.FromStream(ms)){ MigraDoc.DocumentObjectModel.Shapes.Image image=hr.Cells[0].AddImage("base64:"+logo); double ratio=(double)img.Width/img.Height; image.Width=Unit.FromMillimeter(Math.Min(16,16*ratio)); image.Height=Unit.FromMillimeter(Math.Min(16,16/ratio)); } }
            else { Paragraph p=hr.Cells[0].AddParagraph("K"); p.Format.Font.Size=30; p.Format.Font.Bold=true; p.Format.Font.Color=Gold; }
            Paragraph title=hr.Cells[1].AddParagraph(Clean(Json.Text(company,"company_title"))); title.Format.Font.Size=15; title.Format.Font.Bold=true;
            // Empty address and contact lines are dropped, so no blank lines appear under the
            // company title.
            foreach(string line in new[]{Json.Text(company,"address"),Join(company,"phone","email"),Join(company,"tax_office","tax_no")}.Where(x=>x!="")){ Paragraph p=hr.Cells[1].AddParagraph(Clean(line)); p.Format.Font.Size=8; p.Format.Font.Color=Muted; }
            hr.Borders.Bottom.Width=1.5; hr.Borders.Bottom.Color=Gold; hr.BottomPadding=Unit.FromMillimeter(3);
            Paragraph foot=section.Footers.Primary.AddParagraph(); foot.Format.Font.Size=8; foot.Format.Font.Color=Muted; foot.Format.Borders.Top.Width=0.5; foot.Format.Borders.Top.Color=Line; foot.Format.SpaceBefore=4;
            // The renderer fills in the page and page-count fields, which gives text such as
            // "Sayfa 2 / 5" on each page.
            foot.AddText("Kömür ERP  •  "+(statement?"Cari #"+Json.Id(data,"id"):Json.Text(inv,"number"))+"  •  "); foot.AddText("Sayfa "); foot.AddPageField(); foot.AddText(" / "); foot.AddNumPagesField();

            Title(section, statement?"CARİ HESAP EKSTRESİ":(Json.Text(inv,"kind")=="purchase"?"ALIŞ FATURASI":"SATIŞ FATURASI"));
            // Dates pass through Date, so values that are not in year-month-day form appear
            // exactly as given.
            Paragraph meta=section.AddParagraph(statement?Date(Json.Text(data,"from"))+" — "+Date(Json.Text(data,"to"))+"  •  "+Json.Id(data,"row_count")+" hareket  •  Seçili dönemin tamamı":Json.Text(inv,"number")+"  •  Düzenleme: "+Date(Json.Text(inv,"issue_date"))+"  •  Vade: "+Date(Json.Text(inv,"due_date")));
            meta.Format.Font.Color=Muted; meta.Format.SpaceAfter=10;
            Paragraph who=section.AddParagraph(Clean(Json.Text(party,"name"))); who.Format.Font.Size=13; who.Format.Font.Bold=true; who.Format.KeepWithNext=true;
            Paragraph partyText=section.AddParagraph(Clean(string.Join("\n",new[]{Json.Text(party,"address"),Join(party,"tax_office","tax_no"),Join(party,"phone","email")}.Where(x=>x!="")))); partyText.Format.Font.Color=Muted; partyText.Format.Font.Size=8; partyText.Format.SpaceAfter=10;
            var rows=Json.Rows(Json.Get(data,"rows"));
            if(statement){
                Paragraph open=section.AddParagraph("Dönem başı: "+Money(data,"opening")+"  •  Borç: "+Money(data,"debit")+"  •  Alacak: "+Money(data,"credit")+"  •  Dönem sonu: "+Money(data,"closing")); open.Format.Font.Bold=true; open.Format.SpaceAfter=10;
                Table t=Table(section,new[]{23.0,35,43,67,32,32,35},new[]{"Tarih","İşlem","Belge","Açıklama","Borç (TL)","Alacak (TL)","Bakiye (TL)"},4);
                // The counter i only drives the alternating row shading in AddRecord. With numeric
                // set to 4, the debit, credit and balance columns are right-aligned.
                int i=0; foreach(Dictionary<string,object> r in rows) AddRecord(t,new[]{Date(Json.Text(r,"date")),Json.Text(r,"type"),Json.Text(r,"number"),Json.Text(r,"description"),Num(r,"debit"),Num(r,"credit"),Num(r,"balance")},i++,4);
                // With no movements in the period, one placeholder row keeps the table from
                // showing only its header.
                if(rows.Count==0)AddRecord(t,new[]{"","","","Bu dönemde hareket yok.","","","" },0,4);
                Paragraph total=section.AddParagraph("DÖNEM SONU BAKİYE  "+Money(data,"closing")); total.Format.Font.Size=12;total.Format.Font.Bold=true;total.Format.Alignment=ParagraphAlignment.Right;total.Format.SpaceBefore=10;
            } else {
                // For "historical" invoices, the catalog label is replaced by a fixed text.
                string status = Catalog.Display("status", Json.Get(inv,"status")); if(Json.Text(inv,"status")=="historical") status="Geçmiş kayıt";
                // The plate segment appears only when the plate text is non-empty, and the net
                // weight segment only when net_kg is non-zero.
                Paragraph statusLine=section.AddParagraph("Durum: "+status+(Json.Text(inv,"plate")==""?"":"   •   Plaka: "+Json.Text(inv,"plate"))+(Json.Number(inv,"net_kg")==0?"":"   •   Net: "+Json.Number(inv,"net_kg").ToString("N3",Turkish)+" kg")); statusLine.Format.SpaceAfter=8;
                // With numeric set to 1, every column except the product column is right-aligned.
                Table t=Table(section,new[]{56.0,29,29,17,17,32},new[]{"Kömür / ürün","Miktar / birim","Birim fiyat TL","İsk. %","KDV %","Toplam TL"},1);
                int i=0; foreach(Dictionary<string,object> r in rows){
                    // The description goes on a new line only when it is non-empty and differs
                    // from the product, so AddRecord receives a two-line first cell.
                    string product = Json.Text(r,"product"); if(Json.Text(r,"description")!=product && Json.Text(r,"description")!="") product += "\n"+Json.Text(r,"description");
                    AddRecord(t,new[]{product,Json.Number(r,"quantity").ToString("N3",Turkish)+" "+Json.Text(r,"unit"),Num(r,"unit_price"),Num(r,"discount_rate"),Num(r,"vat_rate"),Num(r,"line_total")},i++,1);
                }
                Table totals=section.AddTable(); totals.AddColumn(Unit.FromMillimeter(100)); totals.AddColumn(Unit.FromMillimeter(45)); totals.AddColumn(Unit.FromMillimeter(35)); totals.Format.SpaceBefore=5;
                // The remaining amount is computed here as grand_total minus paid_total rather
                // than read from the data; for example, 1.000,00 and 400,00 give "600,00 TL". The
                // grand total row is bold on a light shading.
                foreach(string[] a in new[]{new[]{"subtotal","Ara toplam"},new[]{"discount_total","İskonto"},new[]{"vat_total","KDV toplamı"},new[]{"grand_total","GENEL TOPLAM"},new[]{"paid_total","Tahsil / ödeme"},new[]{"remaining","Kalan"}}){ Row r=totals.AddRow(); r.Cells[1].AddParagraph(a[1]); r.Cells[2].AddParagraph(a[0]=="remaining"?(Json.Number(inv,"grand_total")-Json.Number(inv,"paid_total")).ToString("N2",Turkish)+" TL":Money(inv,a[0])); r.Cells[2].Format.Alignment=ParagraphAlignment.Right; r.TopPadding=3;r.BottomPadding=3; if(a[0]=="grand_total"){r.Format.Font.Bold=true;r.Shading.Color=Color.FromRgb(255,245,219);} }
                // Quantities are summed per unit text, so rows of 1,5 and 2 in the same unit yield
                // "3,500" followed by that unit. With no rows, the line ends right after the
                // label.
                string units=string.Join("  •  ",rows.GroupBy(x=>Json.Text(x,"unit")).Select(g=>g.Sum(x=>Json.Number(x,"quantity")).ToString("N3",Turkish)+" "+g.Key));
                Paragraph totalText=section.AddParagraph("Toplam miktar: "+units); totalText.Format.SpaceBefore=8;totalText.Format.Font.Bold=true;
                Paragraph notes=section.AddParagraph(Clean(Json.Text(inv,"notes"))); notes.Format.SpaceBefore=8;
            }
            // The "note" text follows both layouts.
            Paragraph sign=section.AddParagraph(Clean(Json.Text(data,"note"))); sign.Format.Font.Color=Muted; sign.Format.Font.Size=8; sign.Format.SpaceBefore=10;
            // Rendering here fixes the pages before any caller asks for PageCount, a preview or a
            // save.
            renderer=new PdfDocumentRenderer(); renderer.Document=doc; renderer.RenderDocument();
        }
        static string Join(object data,params string[] keys){ return string.Join("  •  ",keys.Select(k=>Json.Text(data,k)).Where(x=>x!="")); }
        /// <summary>
        /// Every character that is invalid in a file name becomes '-', and the result is cut to 150
        /// characters.
        /// </summary>
        static string SafeName(string s){ foreach(char c in Path.GetInvalidFileNameChars())s=s.Replace(c,'-'); return s.Length>150?s.Substring(0,150):s; }
        /// <summary>
        /// Only exact yyyy-MM-dd input is turned into dd.MM.yyyy; anything else, including empty
        /// text, is returned unchanged.
        /// </summary>
        static string Date(string s){ DateTime d; return DateTime.TryParseExact(s,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out d)?d.ToString("dd.MM.yyyy"):s; }
        static string Num(object r,string k){ return Json.Number(r,k).ToString("N2",Turkish); }
        static string Money(object r,string k){ return Num(r,k)+" TL"; }
        /// <summary>
        /// Control characters are removed except newline and tab, and tabs then become spaces, so
        /// "\r\n" ends up as "\n".
        /// </summary>
        static string Clean(string s){ return new string(s.Where(c=>!char.IsControl(c)||c=='\n'||c=='\t').ToArray()).Replace("\t"," "); }
        static void Title(Section s,string text){ Paragraph p=s.AddParagraph(text); p.Format.Font.Size=22;p.Format.Font.Bold=true;p.Format.SpaceAfter=4; }
        /// <summary>
        /// The first row is marked as a heading, so MigraDoc repeats it on each page the table
        /// spans. Titles from index numeric onward are right-aligned to match their values.
        /// </summary>
        static Table Table(Section s,double[] widths,string[] titles,int numeric){ Table t=s.AddTable(); t.Borders.Bottom.Width=0.4;t.Borders.Bottom.Color=Line;t.TopPadding=5;t.BottomPadding=5;t.LeftPadding=4;t.RightPadding=4;t.Format.Font.Size=8.5; foreach(double w in widths)t.AddColumn(Unit.FromMillimeter(w)); Row h=t.AddRow(); h.HeadingFormat=true;h.Shading.Color=Navy;h.Format.Font.Color=Colors.White;h.Format.Font.Bold=true; for(int i=0;i<titles.Length;i++){h.Cells[i].AddParagraph(titles[i]);if(i>=numeric)h.Cells[i].Format.Alignment=ParagraphAlignment.Right;} return t; }
        static void AddRecord(Table table,string[] values,int index,int numeric){
            // Each cell is cleaned and split into 120-character chunks, and the record takes as
            // many table rows as its longest cell needs.
            List<string>[] chunks=values.Select(x=>Chunks(Clean(x),120)).ToArray(); int lines=chunks.Max(x=>x.Count);
            // All rows of one record share the shading picked by index parity, so a wrapped record
            // reads as one band. Cells with fewer chunks leave their later rows empty.
            for(int l=0;l<lines;l++){ Row r=table.AddRow(); r.Shading.Color=index%2==0?Colors.White:Color.FromRgb(246,248,251); for(int i=0;i<values.Length;i++){ if(l<chunks[i].Count)r.Cells[i].AddParagraph(chunks[i][l]); if(i>=numeric)r.Cells[i].Format.Alignment=ParagraphAlignment.Right;} }
        }
        /// <summary>
        /// The cut falls at the last space at or before index max, unless that space is below
        /// max/2, in which case the cut is made at max. A missing space gives -1 and also forces
        /// that cut. For a 130-character string with a space at 100, the chunks are 100 characters
        /// and then 30 that begin with the space.
        /// </summary>
        static List<string> Chunks(string s,int max){ var list=new List<string>(); while(s.Length>max){int cut=s.LastIndexOf(' ',max);if(cut<max/2)cut=max;list.Add(s.Substring(0,cut));s=s.Substring(cut);} list.Add(s);return list; }

        public void Save(string path){ renderer.Save(path); }
        /// <summary>
        /// The bitmap height keeps the page's aspect ratio, rounded up. Graphics works in points,
        /// and the scale is width·72/(pageWidth·dpi). At 96 DPI, a 595-pixel bitmap of a 595-point
        /// page gets 0.75, which is one pixel per point. The caller owns the returned bitmap.
        /// </summary>
        public Bitmap Preview(int page,int width){PdfSharp.Drawing.XSize s=PageSize(page);Bitmap image=new Bitmap(width,(int)Math.Ceiling(width*s.Height/s.Width));using(Graphics g=Graphics.FromImage(image)){g.Clear(System.Drawing.Color.White);g.PageUnit=GraphicsUnit.Point;g.ScaleTransform((float)(width*72/(s.Width*g.DpiX)),(float)(width*72/(s.Width*g.DpiY)));Draw(g,page);}return image;}
        public void Draw(Graphics graphics,int page){using(PdfSharp.Drawing.XGraphics g=PdfSharp.Drawing.XGraphics.FromGraphics(graphics,PageSize(page)))renderer.DocumentRenderer.RenderPage(g,page);}
        /// <summary>
        /// Page numbers start at 1 here, and Preview and Draw pass them through unchanged.
        /// </summary>
        public PdfSharp.Drawing.XSize PageSize(int page){PdfSharp.Pdf.PdfPage p=renderer.PdfDocument.Pages[page-1];return new PdfSharp.Drawing.XSize(p.Width.Point,p.Height.Point);}
        public void Dispose(){renderer.PdfDocument.Dispose();}
    }
}
