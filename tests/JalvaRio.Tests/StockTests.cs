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

        /// <summary>Types the file name into mono's save dialog and presses its Save button, as a user would.</summary>
        static bool SaveAs(Form dialog, string path)
        {
            var owner = Ui.Get<FileDialog>(dialog, "owner"); Func<string, object> field = n => typeof(FileDialog).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
            ((ComboBox)field("fileNameComboBox")).Text = path; var save = (Button)field("openSaveButton"); dialog.BeginInvoke(new Action(() => save.PerformClick())); return true;
        }
    }
}
