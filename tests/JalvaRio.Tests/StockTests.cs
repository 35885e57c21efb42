using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace JalvaRio.Tests
{
    public class StockTests
    {
        static decimal Balance(StockForm f, string warehouse) => Json.Number(Ui.Get<List<Dictionary<string, object>>>(f, "balances").First(r => Json.Text(r, "name") == warehouse), "quantity");
        static Dictionary<string, object> Newest(StockForm f) => Ui.Get<List<Dictionary<string, object>>>(f, "movements").FirstOrDefault();
        static bool Idle(StockForm f) => !Ui.Get<bool>(f, "loading") && !Ui.Get<bool>(f, "saving");

        [Fact]
        public void StockFormCountsTransfersAndRefusesAnOutBelowZero()
        {
            using var s = new Stand().Company();
            int p = s.Save("product", "name", "Kriko Kömür", "unit", "Ton"), a = s.Save("warehouse", "name", "Merkez Depo"); s.Save("warehouse", "name", "Saha 2");
            s.Call("v10_stock_adjust", Json.Obj("data", Json.Obj("product_id", p, "warehouse_id", a, "direction", "in", "quantity", 5, "reason", "Açılış")));
            StockForm f = null; string csv = Path.Combine(Path.GetTempPath(), "stok-" + Guid.NewGuid().ToString("N") + ".csv");
            Ui.Run(() => f = new StockForm(s.Api, p, true),
                () => Idle(f) && Ui.Get<Label>(f, "heading").Text == "Kriko Kömür · Stok yönetimi" && Balance(f, "Merkez Depo") == 5 && Balance(f, "Saha 2") == 0,
                () => Ui.Fill(f, "stockWarehouse", "Merkez Depo", "stockAmount", "7", "stockReason", "Yıl sonu sayımı") && Ui.Click(f, "Stok düzeltmesini kaydet"),
                () => Idle(f) && Balance(f, "Merkez Depo") == 7 && Json.Text(Newest(f), "source_type") == "stock_count" && Json.Text(Newest(f), "direction") == "in" && Json.Number(Newest(f), "quantity") == 2,
                () => Ui.Fill(f, "stockOperation", "transfer", "stockWarehouse", "Merkez Depo", "targetWarehouse", "Saha 2", "stockAmount", "3", "stockReason", "Sahaya") && Ui.Click(f, "Transferi kaydet"),
                () => Idle(f) && Balance(f, "Merkez Depo") == 4 && Balance(f, "Saha 2") == 3 && Json.Text(Newest(f), "source_type") == "transfer",
                // 50 out of 4: the form keeps the button off; then the server refuses what the form, stale, still allows.
                () => Ui.Fill(f, "stockOperation", "out", "stockWarehouse", "Merkez Depo", "stockAmount", "50", "stockReason", "Satış") && !Ui.Get<Button>(f, "save").Enabled && Ui.Get<Label>(f, "preview").Text.Contains("-46"),
                () => s.Call("v10_stock_adjust", Json.Obj("data", Json.Obj("product_id", p, "warehouse_id", a, "direction", "out", "quantity", 2, "reason", "Fire"))) != null && Ui.Fill(f, "stockAmount", "4") && Ui.Click(f, "Çıkışı kaydet"),
                () => Idle(f) && Ui.Get<Label>(f, "message").Text.StartsWith("Yetersiz stok: Merkez Depo deposunda 2 Ton var; 4 Ton düşülemez."),
                () => Ui.Click(f, "Hareketleri getir"),
                () => Idle(f) && Balance(f, "Merkez Depo") == 2 && Ui.Get<List<Dictionary<string, object>>>(f, "movements").Count == 5 && Ui.Click(f, "Excel'e aktar"),
                () => Application.OpenForms.Cast<Form>().LastOrDefault(d => d.Visible && d.GetType().Name == "DialogForm") is { } d && SaveAs(d, csv),
                () => File.Exists(csv) && File.ReadAllText(csv).Contains("Depo transferi") && Ui.Get<Label>(f, "message").Text == "Bu sayfadaki 5 hareket dışa aktarıldı.",
                () => { var g = Ui.Get<DataGridView>(f, "ledger"); g.Rows[0].Selected = true; return Ui.Click(f, "Hareket detayı"); },
                () => Ui.Dialog("Stok hareketi") is { } d && Ui.All(d).Any(t => t.AccessibleName == "Gerekçe" && t.Text == "Fire"));
            File.Delete(csv);
        }

        static bool Pick(MainForm m, string column, string text) => Ui.Table(m) is { } t && t.Columns.Contains(column) && Ui.Select(m, column, text);
        static Dictionary<string, object> Shipment(Stand s, int id) => ((System.Collections.IEnumerable)s.Call("v10_list", Json.Obj("module", "shipments"))["data"]).Cast<Dictionary<string, object>>().First(r => Json.Id(r, "id") == id);
        static (int p, int k, int sh, string no) Goods(Stand s)
        {
            int p = s.Save("product", "name", "Kriko Kömür", "unit", "Ton", "sell_price", 1000, "vat_rate", 20), a = s.Save("warehouse", "name", "Merkez Depo"), k = s.Save("contact", "name", "Kaya İnşaat", "type", "both"); s.Save("warehouse", "name", "Saha 2");
            s.Call("v10_purchase_create", Json.Obj("entity", "purchase", "id", 0, "data", Json.Obj("contact_id", k, "product_id", p, "warehouse_id", a, "quantity", 30, "unit_price", 800)));
            var r = s.Call("v10_shipment_create", Json.Obj("entity", "shipment", "id", 0, "data", Json.Obj("contact_id", k, "product_id", p, "warehouse_id", a, "gross_kg", 30000, "tare_kg", 10000)));
            return (p, k, Json.Id(r, "id"), Json.Text(r, "shipment_no"));
        }

        [Fact]
        public void WarehouseStockTransferRefusesTooMuchThenMovesAndStockFormListsTheDocuments()
        {
            using var s = new Stand().Company(); var (p, k, sh, no) = Goods(s); MainForm main = null; EditForm f = null; StockForm sf = null;
            Func<string, Dictionary<string, object>> move = type => Ui.Get<List<Dictionary<string, object>>>(sf, "movements").FirstOrDefault(m => Json.Text(m, "source_type") == type);
            Ui.Run(() => main = new MainForm(s.Api, new SessionStore(), true),
                () => Ui.Click(main, "Depo / Saha"),
                () => Pick(main, "Depo / Saha", "Merkez Depo") && Ui.Click(main, "Stok Transferi"),
                () => (f = Ui.Open<EditForm>()) != null && Ui.Fill(f, "product_id", "Kriko Kömür", "from_warehouse_id", "Merkez Depo", "to_warehouse_id", "Saha 2", "quantity", "11", "reason", "Sahaya") && Ui.Click(f, "Kaydet"),
                () => Ui.Texts(f).Contains("Yetersiz stok: Merkez Depo deposunda 10 Ton var; 11 Ton düşülemez.") && Ui.Fill(f, "quantity", "4") && Ui.Click(f, "Kaydet"),
                () => Ui.Open<EditForm>() == null && Ui.Click(main, "Kömür / Stok"),
                () => Pick(main, "Kömür", "Kriko Kömür") && Ui.Click(main, "Stok / Hareketler"),
                () => (sf = Ui.Open<StockForm>()) != null && Idle(sf) && Balance(sf, "Merkez Depo") == 6 && Balance(sf, "Saha 2") == 4 && move("transfer") != null,
                () => Json.Text(move("shipment"), "_target_entity") == "shipment" && Json.Id(move("shipment"), "_target_id") == sh && Json.Text(move("shipment"), "document_no") == no && Json.Text(move("shipment"), "contact_name") == "Kaya İnşaat"
                    && Json.Text(move("purchase"), "_target_entity") == "invoice" && Json.Number(move("purchase"), "quantity") == 30 && Json.Text(move("transfer"), "_target_entity") == "");
        }

        [Fact]
        public void ACorrectionRequestWaitsForReviewApprovalRecomputesTheShipmentRejectionLeavesIt()
        {
            using var s = new Stand().Company(); var (p, k, sh, no) = Goods(s); MainForm main = null; EditForm f = null; Form shown = null;
            Ui.Run(() => main = new MainForm(s.Api, new SessionStore(), true),
                () => Ui.Click(main, "Satış / Sevkiyat"),
                () => Pick(main, "Sevkiyat", no) && Ui.Click(main, "Düzeltme Talebi"),
                () => (f = Ui.Open<EditForm>()) != null && Ui.Fill(f, "tare_kg", "12000", "reason", "Dara yanlış girildi") && Ui.Click(f, "Kaydet"),
                () => Ui.Open<EditForm>() == null && Json.Number(Json.Get(s.Call("v10_bootstrap", Json.Obj())["data"], "dashboard"), "pending_approvals") == 1 && Ui.Click(main, "Düzeltme Onayları"),
                () => Pick(main, "Durum", "Bekliyor") && Ui.Table(main).Rows[0]["Talep eden"].Equals("Ayşe Kaya") && Ui.Click(main, "Karar Ver"),
                () => (shown = Ui.Dialog("Düzeltme Talebi · ")) != null && Ui.All(shown).OfType<DataGridView>().First().DataSource is System.Data.DataTable t && t.Rows.Count == 1
                    && t.Rows[0][0].Equals("Dara kg") && t.Rows[0][1].Equals("10000") && t.Rows[0][2].Equals("12000") && Ui.Click(shown, "Kapat"),
                () => (f = Ui.Open<EditForm>()) != null && Ui.Fill(f, "decision", "approve", "note", "Fiş görüldü") && Ui.Click(f, "Kararı Kaydet"),
                () => Pick(main, "Durum", "Onaylandı") && Ui.Table(main).Rows[0]["İnceleyen"].Equals("Ayşe Kaya") && Json.Number(Shipment(s, sh), "quantity_ton") == 18 && Json.Number(Shipment(s, sh), "grand_total") == 21600
                    && s.Call("v10_change_request", Json.Obj("entity", "shipment", "id", sh, "reason", "Brüt", "payload", Json.Obj("gross_kg", 40000))) != null && Ui.Click(main, "Yenile"),
                () => Pick(main, "Durum", "Bekliyor") && Ui.Click(main, "Karar Ver"),
                () => (shown = Ui.Dialog("Düzeltme Talebi · ")) != null && Ui.Click(shown, "Kapat"),
                () => (f = Ui.Open<EditForm>()) != null && Ui.Fill(f, "decision", "reject", "note", "Fiş yok") && Ui.Click(f, "Kararı Kaydet"),
                () => Pick(main, "Durum", "Reddedildi") && Ui.Table(main).Rows[0]["İnceleme notu"].Equals("Fiş yok") && Json.Number(Shipment(s, sh), "quantity_ton") == 18 && Json.Number(Shipment(s, sh), "gross_kg") == 30000);
            Assert.Equal(new[] { "reject", "request_edit", "approve", "request_edit" }, ((System.Collections.IEnumerable)s.Call("v10_list", Json.Obj("module", "audit"))["data"]).Cast<Dictionary<string, object>>().Where(a => Json.Text(a, "entity") == "shipment" && Json.Id(a, "entity_id") == sh).Select(a => Json.Text(a, "action")).Take(4));
        }

        /// <summary>Types the file name into mono's save dialog and presses its Save button, as a user would.</summary>
        static bool SaveAs(Form dialog, string path)
        {
            var owner = Ui.Get<FileDialog>(dialog, "owner"); Func<string, object> field = n => typeof(FileDialog).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
            ((ComboBox)field("fileNameComboBox")).Text = path; var save = (Button)field("openSaveButton"); dialog.BeginInvoke(new Action(() => save.PerformClick())); return true;
        }
    }
}
