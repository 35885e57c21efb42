/*
 * Stock tests seed data through Stand's server actions or the UI, then read private form fields by
 * reflection. Idle gates each step that follows a save or reload, so figures are read only after
 * the form has finished. Goods seeds a purchase and a weighed shipment that the transfer and
 * correction tests build on. SaveAs answers the file dialog that the CSV export opens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Row = System.Collections.Generic.Dictionary<string, object>;

namespace JalvaRio.Tests
{
    public class StockTests
    {
        /// <summary>
        /// Returns the quantity of the named warehouse from the form's loaded balances. First
        /// throws when no row matches, and Ui.Run records that as a failure instead of polling
        /// again.
        /// </summary>
        static decimal Balance(StockForm f, string warehouse) => Json.Number(Ui.Get<List<Row>>(f, "balances").First(r => Json.Text(r, "name") == warehouse), "quantity");
        static List<Row> Moves(StockForm f) => Ui.Get<List<Row>>(f, "movements");
        /// <summary>
        /// Compares key/value pairs as text, so Is(row, "quantity", 2) checks that the row's
        /// quantity reads "2". With no pairs it only checks that the row is not null.
        /// </summary>
        static bool Is(Row r, params object[] kv) { for (int i = 0; i < kv.Length; i += 2) if (Json.Text(r, (string)kv[i]) != Convert.ToString(kv[i + 1])) return false; return r != null; }
        /// <summary>
        /// A field the form does not declare yields null, which is not true, so it counts as idle;
        /// only a field holding true keeps the step waiting.
        /// </summary>
        static bool Idle(Form f) => new[] { "loading", "saving", "actionBusy" }.All(n => f.GetType().GetField(n, BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) is not true);

        /// <summary>
        /// Opens with 5: a count to 7 books an in-movement of 2, and a transfer of 3 leaves 4 and
        /// 3. An out of 50 previews -46 with saving off. A direct server out of 2 then drops the
        /// real balance to 2 while the form still shows 4, so the form's out of 4 reaches the
        /// server and is refused. The ledger lists the newest movement first, so row 0 is that last
        /// out.
        /// </summary>
        [Fact]
        public void StockFormCountsTransfersAndRefusesAnOutBelowZero()
        {
            using var s = new Stand().Company();
            // Only the first warehouse's id is kept; the form picks the second by its name.
            int p = s.Save("product", "name", "Kriko Kömür", "unit", "Ton"), a = s.Save("warehouse", "name", "Merkez Depo"); s.Save("warehouse", "name", "Saha 2");
            // Seeds an opening balance of 5 before the form loads, so its first balances show it.
            s.Call("v10_stock_adjust", Json.Obj("data", Json.Obj("product_id", p, "warehouse_id", a, "direction", "in", "quantity", 5, "reason", "Açılış")));
            // The export target is the temp file's name with .csv appended.
            StockForm f = null; string csv = Path.GetTempFileName() + ".csv";
            // mono's file dialog reopens in the folder kept in ~/.mono/mwf_config and refuses to save while that folder is missing (e.g. Desktop://)
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".mono", "mwf_config"));
            Ui.Run(() => f = new StockForm(s.Api, p, true),
                () => Idle(f) && Ui.Get<Label>(f, "heading").Text == "Kriko Kömür · Stok yönetimi" && Balance(f, "Merkez Depo") == 5 && Balance(f, "Saha 2") == 0,
                () => Ui.Fill(f, "stockWarehouse", "Merkez Depo", "stockAmount", "7", "stockReason", "Sayım") && Ui.Click(f, "Stok düzeltmesini kaydet"),
                () => Idle(f) && Balance(f, "Merkez Depo") == 7 && Is(Moves(f).FirstOrDefault(), "source_type", "stock_count", "direction", "in", "quantity", 2),
                () => Ui.Fill(f, "stockOperation", "transfer", "stockWarehouse", "Merkez Depo", "targetWarehouse", "Saha 2", "stockAmount", "3", "stockReason", "Sahaya") && Ui.Click(f, "Transferi kaydet"),
                () => Idle(f) && Balance(f, "Merkez Depo") == 4 && Balance(f, "Saha 2") == 3 && Json.Text(Moves(f).FirstOrDefault(), "source_type") == "transfer",
                // 50 of 4: the button stays off; the server refuses what a stale form allows
                () => Ui.Fill(f, "stockOperation", "out", "stockWarehouse", "Merkez Depo", "stockAmount", "50", "stockReason", "Satış") && !Ui.Get<Button>(f, "save").Enabled && Ui.Get<Label>(f, "preview").Text.Contains("-46"),
                () => s.Call("v10_stock_adjust", Json.Obj("data", Json.Obj("product_id", p, "warehouse_id", a, "direction", "out", "quantity", 2, "reason", "Fire"))) != null && Ui.Fill(f, "stockAmount", "4") && Ui.Click(f, "Çıkışı kaydet"),
                () => Idle(f) && Ui.Get<Label>(f, "message").Text.StartsWith("Yetersiz stok: Merkez Depo deposunda 2 Ton var; 4 Ton düşülemez.") && Ui.Click(f, "Hareketleri getir"),
                () => Idle(f) && Balance(f, "Merkez Depo") == 2 && Moves(f).Count == 5 && Ui.Click(f, "Excel'e aktar"),
                () => SaveAs(csv),
                () => File.Exists(csv) && File.ReadAllText(csv).Contains("Depo transferi") && Ui.Get<Label>(f, "message").Text == "Bu sayfadaki 5 hareket dışa aktarıldı.",
                () => { var g = Ui.Get<DataGridView>(f, "ledger"); g.Rows[0].Selected = true; return Ui.Click(f, "Hareket detayı"); },
                () => Ui.Dialog("Stok hareketi") is { } d && Ui.All(d).Any(t => t.AccessibleName == "Gerekçe" && t.Text == "Fire"));
            File.Delete(csv);
        }

        // the top row has the status; selects it by a left column
        static bool Top(MainForm m, string status) => Ui.Table(m) is { } t && t.Columns.Contains("Durum") && t.Rows.Count > 0 && t.Rows[0]["Durum"].Equals(status) && Ui.Select(m, "Talep eden", "Ayşe Kaya");
        /// <summary>
        /// Seeds a product sold at 1000 with 20% VAT, two warehouses and a contact. It buys 30 tons
        /// into the first warehouse, then weighs a shipment of 30000 kg gross and 10000 kg tare, a
        /// net 20 tons. That leaves 10 tons in the first warehouse. It returns the shipment's id
        /// and number.
        /// </summary>
        static (int sh, string no) Goods(Stand s)
        {
            int p = s.Save("product", "name", "Kriko Kömür", "unit", "Ton", "sell_price", 1000, "vat_rate", 20), a = s.Save("warehouse", "name", "Merkez Depo"), k = s.Save("contact", "name", "Kaya İnşaat", "type", "both"); s.Save("warehouse", "name", "Saha 2");
            s.Call("v10_purchase_create", Json.Obj("entity", "purchase", "id", 0, "data", Json.Obj("contact_id", k, "product_id", p, "warehouse_id", a, "quantity", 30, "unit_price", 800)));
            var r = s.Call("v10_shipment_create", Json.Obj("entity", "shipment", "id", 0, "data", Json.Obj("contact_id", k, "product_id", p, "warehouse_id", a, "gross_kg", 30000, "tare_kg", 10000)));
            return (Json.Id(r, "id"), Json.Text(r, "shipment_no"));
        }

        /// <summary>
        /// With 10 tons in stock, a transfer of 11 is refused and one of 4 leaves 6 and 4. The
        /// ledger then links the shipment to its own record and the purchase to an invoice, while
        /// the transfer has no target entity.
        /// </summary>
        [Fact]
        public void WarehouseTransferRefusesTooMuchThenMovesAndStockFormListsTheDocuments()
        {
            using var s = new Stand().Company(); var (sh, no) = Goods(s); MainForm main = null; EditForm f = null; StockForm sf = null;
            // Captures sf, which a later step assigns, so each call reads the stock form open at
            // that moment.
            Func<string, Row> move = type => Moves(sf).FirstOrDefault(m => Json.Text(m, "source_type") == type);
            Ui.Run(() => main = new MainForm(s.Api, new SessionStore(), true),
                () => Ui.Click(main, "Depo / Saha"),
                () => Ui.Select(main, "Depo / Saha", "Merkez Depo") && Ui.Click(main, "Stok Transferi"),
                () => (f = Ui.Open<EditForm>()) != null && Ui.Fill(f, "product_id", "Kriko Kömür", "from_warehouse_id", "Merkez Depo", "to_warehouse_id", "Saha 2", "quantity", "11", "reason", "Sahaya") && Ui.Click(f, "Kaydet"),
                () => Ui.Texts(f).Contains("Yetersiz stok: Merkez Depo deposunda 10 Ton var; 11 Ton düşülemez.") && Ui.Fill(f, "quantity", "4") && Ui.Click(f, "Kaydet"),
                () => Idle(main) && Ui.Click(main, "Kömür / Stok"),
                () => Ui.Select(main, "Kömür", "Kriko Kömür") && Ui.Click(main, "Stok / Hareketler"),
                () => (sf = Ui.Open<StockForm>()) != null && Idle(sf) && Balance(sf, "Merkez Depo") == 6 && Balance(sf, "Saha 2") == 4,
                () => Is(move("shipment"), "_target_entity", "shipment", "_target_id", sh, "document_no", no, "contact_name", "Kaya İnşaat", "quantity", 20)
                    && Is(move("purchase"), "_target_entity", "invoice", "quantity", 30) && Is(move("transfer"), "_target_entity", ""));
        }

        /// <summary>
        /// Approving a tare of 12000 against the 30000 gross gives 18 tons. The total is 18 × 1000
        /// plus 20% VAT = 21600, and stock becomes 30 − 18 = 12. A second request for 40000 gross,
        /// sent straight to the server, is rejected, and the shipment stays at 18 tons.
        /// </summary>
        [Fact]
        public void CorrectionWaitsForReviewApprovalRecomputesTheShipmentRejectionLeavesIt()
        {
            // sh is the shipment's id, used for the direct change request; no is its number, used
            // to pick its grid row.
            using var s = new Stand().Company(); var (sh, no) = Goods(s); MainForm main = null; EditForm f = null; Form shown = null;
            Ui.Run(() => main = new MainForm(s.Api, new SessionStore(), true),
                () => Ui.Click(main, "Satış / Sevkiyat"),
                () => Ui.Select(main, "Sevkiyat", no) && Ui.Click(main, "Düzeltme Talebi"),
                // a weighed shipment's tons follow gross and tare: a request for tons alone changes nothing
                () => (f = Ui.Open<EditForm>()) != null && Ui.Fill(f, "quantity_ton", "25", "reason", "Dara yanlış") && Ui.Click(f, "Kaydet"),
                () => Ui.Texts(f).Contains("düzeltilecek bir alan yok.") && Ui.Fill(f, "tare_kg", "12000") && Ui.Click(f, "Kaydet"),
                () => Idle(main) && Ui.Click(main, "Düzeltme Onayları"),
                () => Top(main, "Bekliyor") && Ui.Click(main, "Karar Ver"),
                () => (shown = Ui.Dialog("Düzeltme Talebi · ")) != null && Ui.All(shown).OfType<DataGridView>().First().DataSource is System.Data.DataTable t && t.Rows.Count == 1
                    && string.Join("|", t.Rows[0].ItemArray) == "Dara kg|10000|12000" && Ui.Click(shown, "Kapat"),
                () => (f = Ui.Open<EditForm>()) != null && Ui.Fill(f, "decision", "approve", "note", "Fiş görüldü") && Ui.Click(f, "Kararı Kaydet"),
                () => Idle(main) && Top(main, "Onaylandı") && Ui.Table(main).Rows[0]["İnceleyen"].Equals("Ayşe Kaya") && Ui.Click(main, "Satış / Sevkiyat"),
                () => Ui.Shows(main, "Satış / Sevkiyat", "Sevkiyat", no, "Ton", 18) && Ui.Shows(main, "Satış / Sevkiyat", "Sevkiyat", no, "Toplam ₺", 21600) && Ui.Click(main, "Kömür / Stok"),
                () => Ui.Shows(main, "Kömür / Stok", "Kömür", "Kriko Kömür", "Stok", 12)
                    && s.Call("v10_change_request", Json.Obj("entity", "shipment", "id", sh, "reason", "Brüt", "payload", Json.Obj("gross_kg", 40000))) != null && Ui.Click(main, "Düzeltme Onayları"),
                () => Idle(main) && Top(main, "Bekliyor") && Ui.Click(main, "Karar Ver"),
                () => (shown = Ui.Dialog("Düzeltme Talebi · ")) != null && Ui.Click(shown, "Kapat"),
                () => (f = Ui.Open<EditForm>()) != null && Ui.Fill(f, "decision", "reject", "note", "Fiş yok") && Ui.Click(f, "Kararı Kaydet"),
                () => Top(main, "Reddedildi") && Ui.Table(main).Rows[0]["İnceleme notu"].Equals("Fiş yok") && Ui.Click(main, "Satış / Sevkiyat"),
                () => Ui.Shows(main, "Satış / Sevkiyat", "Sevkiyat", no, "Ton", 18));
        }

        // types the file name into mono's save dialog and presses Save
        static bool SaveAs(string path)
        {
            // Returns false until mono's file dialog form is visible, so the step keeps polling;
            // that form is matched by its type name.
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(d => d.Visible && d.GetType().Name == "DialogForm"); if (dialog == null) return false;
            // The name box and the Save button are private fields of the FileDialog that owns this
            // form. The click is posted with BeginInvoke, so this tick returns before the save
            // runs.
            var owner = Ui.Get<FileDialog>(dialog, "owner"); Func<string, object> field = n => typeof(FileDialog).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
            ((ComboBox)field("fileNameComboBox")).Text = path; var save = (Button)field("openSaveButton"); dialog.BeginInvoke(new Action(() => save.PerformClick())); return true;
        }
    }
}
