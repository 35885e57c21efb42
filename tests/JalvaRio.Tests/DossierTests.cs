/*
 * Drives DossierForm, the detail window opened from MainForm, through three scenarios built on
 * Arrange's data, and checks both its grid records and the PDF from DocumentPreviewForm. Arrange
 * saves a customer with a 1000 opening balance, a product sold at 1000 with 20 % VAT, a warehouse,
 * a vehicle and a cash account. It then records a 10 t shipment, a 5000 collection and a 3-unit
 * sales invoice paid 1000. Helpers read private form members by name, pick tabs and grid rows, and
 * turn PDFs into text with pdftotext.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace JalvaRio.Tests
{
    public class DossierTests
    {
        /// <summary>
        /// Filled by Arrange, which every test calls first; xUnit builds a fresh instance for each
        /// test, so the values never leak between tests.
        /// </summary>
        int customer, vehicle, account, invoice; string shipmentNo, invoiceNo;
        Stand Arrange()
        {
            var s = new Stand().Company(); customer = s.Save("contact", "name", "Öz Yakıt Ltd.", "type", "customer", "opening_balance", 1000, "address", "Şişli İstanbul");
            int p = s.Save("product", "name", "Antrasit", "unit", "Ton", "sell_price", 1000, "vat_rate", 20), w = s.Save("warehouse", "name", "Merkez Depo");
            vehicle = s.Save("vehicle", "plate", "34 KMR 01"); account = s.Save("account", "name", "Merkez Kasa", "type", "cash", "currency", "TRY");
            // 10 t at the sell price of 1000 plus 20 % VAT gives the 12000 total that the
            // shipment's own dossier later shows.
            shipmentNo = Json.Text(s.Call("v10_shipment_create", Json.Obj("data", Json.Obj("shipment_date", "2025-03-02", "contact_id", customer, "product_id", p, "warehouse_id", w, "vehicle_id", vehicle, "quantity_ton", 10))), "shipment_no");
            s.Call("v10_transaction_create", Json.Obj("data", Json.Obj("tx_date", "2025-03-10", "type", "collection", "account_id", account, "contact_id", customer, "amount", 5000, "description", "Havale")));
            // 3 × 1000 plus 20 % VAT is 3600, of which 1000 is paid into the cash account, leaving
            // 2600 due.
            var inv = s.Call("v10_invoice_create", Json.Obj("data", Json.Obj("kind", "sales", "issue_date", "2025-04-01", "due_date", "2025-05-01", "contact_id", customer, "product_id", p, "warehouse_id", w, "quantity", 3, "paid_amount", 1000, "account_id", account)));
            invoice = Json.Id(inv); invoiceNo = Json.Text(inv, "number"); return s;
        }
        static List<Dictionary<string, object>> Records(DossierForm d) => Ui.Get<List<Dictionary<string, object>>>(d, "records");
        /// <summary>
        /// A dossier counts as ready only when it exists, its valid flag is set and it is not
        /// loading; steps check this before reading records, so they never see a half-loaded list.
        /// </summary>
        static bool Ready(DossierForm d) => d != null && Ui.Get<bool>(d, "valid") && !Ui.Get<bool>(d, "loading");
        static string Tabs(DossierForm d) => string.Join(",", Ui.Get<TabControl>(d, "tabs").TabPages.Cast<TabPage>().Select(t => t.Text));
        static string Cards(DossierForm d) => string.Join(",", Ui.Get<FlowLayoutPanel>(d, "cards").Controls.Cast<Control>().Select(c => c.AccessibleName));
        static bool Tab(DossierForm d, string text) { var t = Ui.Get<TabControl>(d, "tabs"); t.SelectedTab = t.TabPages.Cast<TabPage>().First(p => p.Text == text); return true; }
        /// <summary>
        /// A negative row, which FindIndex returns when no record matches, makes the step false
        /// instead of throwing on the grid's row index.
        /// </summary>
        static bool Pick(DossierForm d, int row) { if (row < 0) return false; var g = Ui.Get<DataGridView>(d, "grid"); g.ClearSelection(); g.Rows[row].Selected = true; return true; }
        static string PdfText(DocumentPreviewForm f, out string raw)
        {
            // The file is also read as ISO-8859-1, which maps every byte to one character, so
            // binary PDF content such as an /Image object can be searched as plain text.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf"); Ui.Get<BusinessDocument>(f, "document").Save(path); raw = File.ReadAllText(path, System.Text.Encoding.GetEncoding(28591));
            // -layout keeps words in their physical columns, so label and amount stay on one line
            // for the Has checks.
            string text = ToText("-layout", path); File.Delete(path); return text;
        }
        static string ToText(string option, string path)
        {
            var p = Process.Start(new ProcessStartInfo("pdftotext", option + " -enc UTF-8 \"" + path + "\" -") { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8 });
            string text = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return text;
        }
        // How far right the words of the printout in ~/PDF (cups-pdf) reach, as a share of the sheet's width.
        static double PrintedWidth(DateTime since, string mark)
        {
            // Only PDFs written since the given time are taken, and only one whose -bbox output
            // holds both the mark and the closing </doc> tag, so a file still being written is
            // skipped. CreateDirectory makes sure GetFiles has a folder to read.
            var t = Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/PDF").GetFiles("*.pdf").Where(x => x.LastWriteTime >= since).Select(x => ToText("-bbox", x.FullName)).FirstOrDefault(x => x.Contains(mark) && x.Contains("</doc>"));
            double N(Match m) => double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            // The largest word xMax is divided by the first width found: a word ending at 700 on
            // an 842-wide sheet gives about 0.83. With no matching file the result is 0, which
            // fails the > 0.85 check.
            return t == null ? 0 : Regex.Matches(t, "xMax=\"([0-9.]+)").Cast<Match>().Max(N) / N(Regex.Match(t, "width=\"([0-9.]+)"));
        }
        /// <summary>
        /// True only when every given part occurs in the text; with no parts it is true.
        /// </summary>
        static bool Has(string text, params string[] parts) => parts.All(text.Contains);

        [Fact]
        public void CariEkstreShowsTheRunningBalanceAndItsPdfHasTheSameFiguresAndTheLogo()
        {
            // since is moved to one second before the print click, so PDFs already in the folder
            // from earlier runs are ignored.
            using var s = Arrange(); MainForm main = null; DossierForm d = null; DocumentPreviewForm f = null; string text = "", raw = ""; var since = DateTime.Now;
            // A 40 × 20 gold PNG is stored as the company logo in base64, so the PDF should
            // contain an image and the preview should show its logo button.
            using (var png = new Bitmap(40, 20)) using (var ms = new MemoryStream()) { Graphics.FromImage(png).Clear(Color.Gold); png.Save(ms, System.Drawing.Imaging.ImageFormat.Png); s.Call("v10_document_logo", Json.Obj("logo", Convert.ToBase64String(ms.ToArray()))); }
            // Each step is a lambda returning bool, and && makes it true only when all its checks
            // pass; assignments such as DialogResult are wrapped in comparisons to fit. The
            // account's balances read 5000 then 6000, the collection followed by the invoice's
            // 1000 payment. Moving from to 5 March drops the 2 March shipment, so 3 records
            // remain. The period then opens at 1000 + 12000 = 13000, with debit 3600, credit 5000
            // + 1000 = 6000 and closing 10600.
            Ui.Run(() => main = new MainForm(s.Api, new SessionStore(), true),
                () => Ui.Click(main, "Kasa / Banka"),
                () => Ui.Select(main, "Hesap", "Merkez Kasa") && Ui.Click(main, "Detay"),
                () => Ready(d = Ui.Open<DossierForm>()) && Tab(d, "Hesap hareketleri"),
                () => Ready(d) && string.Join(";", Records(d).Select(r => Json.Number(r, "balance"))) == "5000;6000" && (d.DialogResult = DialogResult.Cancel) != 0,
                () => Ui.Open<DossierForm>() == null && Ui.Click(main, "Cariler"),
                () => Ui.Select(main, "Cari", "Öz Yakıt Ltd.") && Ui.Click(main, "Cari Ekstre"),
                // opening 1000 + shipment 12000 - collection 5000 + invoice 3600 - its payment 1000 = 10600, as the list's balance
                () => Ready(d = Ui.Open<DossierForm>()) && Tabs(d) == "Kayıt bilgileri,Cari ekstre" && Ui.Get<TabControl>(d, "tabs").SelectedTab.Text == "Cari ekstre"
                    && string.Join(";", Records(d).Select(r => Json.Text(r, "type") + ":" + Json.Number(r, "balance"))) == "Sevkiyat:13000;Tahsilat:8000;Satış faturası:11600;Tahsilat:10600"
                    && Equals(Ui.Table(main).Rows.Cast<System.Data.DataRow>().First()["Bakiye ₺"], 10600m) && Cards(d).Contains("Güncel bakiye: 10.600,00 ₺"),
                () => (Ui.Get<DateTimePicker>(d, "from").Value = new DateTime(2025, 3, 5)) != default && Ui.Click(d, "Kayıtları getir"),
                () => Ready(d) && Records(d).Count == 3 && Ui.Get<TextBox>(d, "summary").Text.StartsWith("Dönem başı: 13.000,00 ₺") && Ui.Click(d, "PDF / Yazdır"),
                () => (f = Ui.Open<DocumentPreviewForm>()) != null && Ui.Get<BusinessDocument>(f, "document") != null && (text = PdfText(f, out raw)).Length > 0,
                () => Has(text, "CARİ HESAP EKSTRESİ", "Öz Yakıt Ltd.", "Dönem başı: 13.000,00 TL", "Borç: 3.600,00 TL", "Alacak: 6.000,00 TL", "Dönem sonu: 10.600,00 TL", invoiceNo, "Havale", "Sayfa 1 / 1")
                    && raw.Contains("/Image") && Ui.Get<Button>(f, "logo").Visible && (since = DateTime.Now.AddSeconds(-1)) != default && Ui.Click(f, "Yazdır"),
                () => Ui.Dialog("Print") is { } print && Ui.Click(print, "OK"),
                // the landscape statement fills the sheet (mono's PageBounds stay portrait: it filled 70 %)
                () => PrintedWidth(since, invoiceNo) > 0.85);
        }

        [Fact]
        public void InvoiceDetayShowsItsSectionsAndItsPdfHasTheLinesAndTotals()
        {
            // The invoice's dossier must show a total of 3600, partial payment status, 2600
            // remaining, and a button leading to its contact. Its lines tab hides the description
            // column until every column is asked for. The PDF must list 3 × 1000 = 3000, VAT 600,
            // total 3600 and 2600 due on one page.
            using var s = Arrange(); MainForm main = null; DossierForm d = null; DocumentPreviewForm f = null; string text = "";
            Ui.Run(() => main = new MainForm(s.Api, new SessionStore(), true),
                () => Ui.Click(main, "Faturalar"),
                () => Ui.Select(main, "Fatura", invoiceNo) && Ui.Click(main, "Detay"),
                () => Ready(d = Ui.Open<DossierForm>()) && Tabs(d) == "Kayıt bilgileri,Kalemler" && Records(d).Any(r => Json.Text(r, "field") == "Genel toplam ₺" && Json.Text(r, "value") == "3.600,00")
                    && Records(d).Any(r => Json.Text(r, "field") == "Durum" && Json.Text(r, "value") == "Kısmi ödeme") && Cards(d).Contains("Kalan: 2.600,00 ₺") && Ui.All(d).Any(b => b is Button && b.Text == "Cari: Öz Yakıt Ltd. ↗") && Tab(d, "Kalemler"),
                () => Ready(d) && Json.Text(Records(d)[0], "product_name") == "Antrasit" && !Ui.Get<DataGridView>(d, "grid").Columns["Açıklama"].Visible && Ui.Click(d, "Tüm sütunlar"),
                () => Ui.Get<DataGridView>(d, "grid").Columns["Açıklama"].Visible && Ui.Click(d, "PDF / Yazdır"),
                () => (f = Ui.Open<DocumentPreviewForm>()) != null && Ui.Get<BusinessDocument>(f, "document") != null && (text = PdfText(f, out _)).Length > 0,
                () => Has(text, "SATIŞ FATURASI", invoiceNo, "Antrasit", "3,000 Ton", "1.000,00", "3.000,00 TL", "600,00 TL", "3.600,00 TL", "2.600,00 TL", "Sayfa 1 / 1"));
        }

        [Fact]
        public void VehicleDossierSearchesOpensItsShipmentAndRefusesAReversedRange()
        {
            // The vehicle's single 10 t shipment is listed first. A search matching nothing
            // empties the list with a note, and asking for all periods clears the search and
            // brings the shipment back.
            using var s = Arrange(); MainForm main = null; DossierForm d = null, shipment = null;
            // Opening that shipment gives a second dossier headed with its number and a 12000
            // total. Opening its shipment-number field shows a detail dialog. Once both close, the
            // first dossier is the open one again. A from date of tomorrow, after the to date, is
            // refused with a note and leaves no records.
            Ui.Run(() => main = new MainForm(s.Api, new SessionStore(), true),
                () => Ui.Click(main, "Araç / Şoför"),
                () => Ui.Select(main, "Plaka", "34 KMR 01") && Ui.Click(main, "Detay"),
                () => Ready(d = Ui.Open<DossierForm>()) && Tabs(d) == "Kayıt bilgileri,Seferler / sevkiyatlar" && Cards(d).Contains("Taşınan: 10,000 ton") && Tab(d, "Seferler / sevkiyatlar"),
                () => Ready(d) && Records(d).Count == 1 && (Ui.Get<TextBox>(d, "search").Text = "yok böyle") != null && Ui.Click(d, "Kayıtları getir"),
                () => Ready(d) && Records(d).Count == 0 && Ui.Get<Label>(d, "note").Text.Contains("Bu aralıkta kayıt bulunamadı.") && Ui.Click(d, "Tüm dönemler"),
                () => Ready(d) && Records(d).Count == 1 && Ui.Get<TextBox>(d, "search").Text == "" && Pick(d, 0) && Ui.Click(d, "Kaydı aç"),
                () => Ready(shipment = Ui.Open<DossierForm>()) && shipment != d && Ui.Get<Label>(shipment, "heading").Text == shipmentNo && Cards(shipment).Contains("Genel toplam: 12.000,00 ₺") && Pick(shipment, Records(shipment).FindIndex(r => Json.Text(r, "field") == "Sevkiyat no")) && Ui.Click(shipment, "Kaydı aç"),
                () => Ui.Dialog("Kayıt detayı") is { } detail && Ui.All(detail).Any(t => t is TextBox && t.Text == shipmentNo) && (detail.DialogResult = DialogResult.Cancel) != 0 && (shipment.DialogResult = DialogResult.Cancel) != 0,
                () => Ui.Open<DossierForm>() == d && (Ui.Get<DateTimePicker>(d, "from").Value = DateTime.Today.AddDays(1)) != default && Ui.Click(d, "Kayıtları getir"),
                () => Ui.Get<Label>(d, "note").Text == "Başlangıç tarihi bitiş tarihinden sonra olamaz." && Records(d).Count == 0);
        }
    }
}
