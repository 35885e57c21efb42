/*
 * Checks the dashboard, the coal reports and the CSV export against trade built by Trade. That
 * trade is one product bought and partly shipped today with a known cost, and optionally a second
 * product with none. Helpers read KPI cards by their accessible names and flatten the main grid
 * into pipe-joined strings through Cell, so each expected row is one string. Report switches the
 * report kind, and the CSV test calls MainForm.Table and TableExport.Write without opening any
 * window.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace JalvaRio.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// Everything Trade records is dated today, so the dashboard's today figures and this
        /// month's reports include it.
        /// </summary>
        static string Today => DateTime.Today.ToString("yyyy-MM-dd");

        /// <summary>25 t of Kriko Kömür bought at 4.000 and 20 t shipped today at 5.200 (freight 150 / ton, 24.800 collected in cash);
        /// with unknownCost also 10 t of Toz Kömür (no buy price on its card) bought and 5 t shipped at 4.000 (freight 1.000 a trip).</summary>
        static Stand Trade(bool unknownCost)
        {
            var s = new Stand().Company();
            int customer = s.Save("contact", "name", "Ak Yapı", "type", "customer"), supplier = s.Save("contact", "name", "Kara Maden", "type", "supplier");
            int depot = s.Save("warehouse", "name", "Merkez Saha"), cash = s.Save("account", "name", "Merkez Kasa", "type", "cash", "currency", "TRY", "opening_balance", 10000), truck = s.Save("vehicle", "plate", "34 KMR 34");
            // Each product is saved with buy_price 0 and min_stock 10. Only Kriko Kömür's purchase
            // passes update_buy_price 1, so the reports treat Toz Kömür's cost as missing.
            void Deal(string product, decimal sell, decimal bought, decimal buyPrice, decimal shipped, string freight, decimal rate, decimal paid)
            {
                int id = s.Save("product", "name", product, "unit", "Ton", "buy_price", 0, "sell_price", sell, "vat_rate", 20, "min_stock", 10);
                s.Call("v10_purchase_create", Json.Obj("entity", "purchase", "id", 0, "data", Json.Obj("issue_date", Today, "contact_id", supplier, "product_id", id, "warehouse_id", depot, "quantity", bought, "unit_price", buyPrice, "paid_amount", 0, "update_buy_price", product == "Kriko Kömür" ? "1" : "0")));
                s.Call("v10_shipment_create", Json.Obj("entity", "shipment", "id", 0, "data", Json.Obj("shipment_date", Today, "contact_id", customer, "product_id", id, "warehouse_id", depot, "vehicle_id", truck, "quantity_ton", shipped,
                    "sale_price_per_ton", sell, "vat_rate", 20, "freight_calc", freight, "freight_rate", rate, "paid_amount", paid, "account_id", cash)));
            }
            // 20 × 5200 = 104000 net, 124800 with VAT, with freight 20 × 150 = 3000 and 24800 paid
            // in cash. Profit is 104000 − 20 × 4000 − 3000 = 21000. Cash ends at 10000 + 24800 =
            // 34800 and the receivable at 100000.
            Deal("Kriko Kömür", 5200, 25, 4000, 20, "ton", 150, 24800);
            // 5 × 4000 = 20000 net, with one trip's freight of 1000 and nothing paid, leaving 5 of
            // its 10 t in stock.
            if (unknownCost) Deal("Toz Kömür", 4000, 10, 3000, 5, "trip", 1000, 0);
            return s;
        }

        static string[] Kpis(MainForm main) => Ui.Get<FlowLayoutPanel>(main, "kpis").Controls.Cast<Control>().Select(c => c.AccessibleName).ToArray();
        /// <summary>
        /// Decimals drop trailing zeros in invariant form, so 20.00 prints as 20 and 20.5 as 20.5;
        /// dates print day first.
        /// </summary>
        static string Cell(object v) => v is decimal d ? d.ToString("0.##", CultureInfo.InvariantCulture) : v is DateTime t ? t.ToString("dd.MM.yyyy") : Convert.ToString(v);
        static string[] Lines(MainForm main) => Ui.Table(main) is DataTable t ? t.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Select(Cell))).ToArray() : new string[0];
        // a user's click on a KPI card: on the main window its cursor is the hand
        static bool Card(MainForm main, string caption) => Ui.Get<FlowLayoutPanel>(main, "kpis").Controls.Cast<Control>().FirstOrDefault(c => c.AccessibleName.StartsWith(caption + ":")) is { Cursor: var cursor } card && cursor == Cursors.Hand
            && main.BeginInvoke(new Action(() => typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(card, new object[] { EventArgs.Empty }))) != null;
        /// <summary>
        /// Kinds 1 to 4 are checked below as the monthly row, one row per shipment, stock value and
        /// stock per warehouse.
        /// </summary>
        static bool Report(MainForm main, int kind) { Ui.Get<ComboBox>(main, "reportKind").SelectedIndex = kind; return true; }
        // to the last column, as a user scrolls sideways: mono then threw in the grid's OnPaint once the next load unbound it (painted at once here)
        static bool Right(MainForm main) { var g = Ui.Get<DataGridView>(main, "grid"); g.DataSourceChanged += (_, _) => g.Refresh(); g.CurrentCell = g[g.ColumnCount - 1, 0]; return g.HorizontalScrollingOffset > 0; }

        [Fact]
        public void DashboardShowsTodaysShipmentSalesReceivableCashAndTheCoalChart()
        {
            // The six KPI cards must all be present before their values are compared. The chart
            // must hold one entry, keyed by the upper-cased product name, with 20 t. Clicking the
            // shipment card must open the shipment list with its navigation button selected.
            using var s = Trade(false); MainForm main = null;
            Ui.Run(() => main = new MainForm(s.Api, new SessionStore(), true),
                () => Kpis(main).Length == 6,
                () => Kpis(main).SequenceEqual(new[] { "Bugün sevkiyat: 1", "Bugün tonaj: 20,00 ton", "Bu ay tonaj: 20,00 ton", "Bugün satış: 104.000,00 ₺", "Toplam alacak: 100.000,00 ₺", "Kasa / Banka · TL: 34.800,00 ₺" })
                    && Lines(main).Single().EndsWith("|Ak Yapı|Kriko Kömür|34 KMR 34|20|104000|124800|3000")
                    && Ui.Get<List<KeyValuePair<string, decimal>>>(Ui.Get<ShipmentChart>(main, "shipmentChart"), "values").Single() is { Key: "KRİKO KÖMÜR", Value: 20m } && Card(main, "Bugün sevkiyat"),
                () => Ui.Loaded(main, "Satış / Sevkiyat") && ((NavigationButton)Ui.Get<Dictionary<string, Button>>(main, "nav")["shipments"]).Selected && Ui.Row(main, "Müşteri", "Ak Yapı") != null);
        }

        [Fact]
        public void EachReportShowsItsRowsForThisMonthNoneForLastYearAndABackwardRangeSendsNothing()
        {
            // waited stores when the range was reversed, so a later step can require that no
            // report data appeared even 1.5 seconds later.
            using var s = Trade(true); MainForm main = null; DateTime waited = DateTime.MaxValue;
            string month = DateTime.Today.ToString("yyyy-MM"), today = DateTime.Today.ToString("dd.MM.yyyy");
            Label subtitle() => Ui.Get<Label>(main, "subtitle");
            // Product rows show trips, tons, sales, freight, profit and trips lacking cost; Toz
            // Kömür's missing cost leaves its profit at 0 and counts once. The stock view values
            // Kriko's 5 t at 4000 and 5200 (20000, 26000) and Toz's at 0 and 4000, so 46000 in
            // all. Both products are under min_stock 10, so two are critical. Period index 3
            // yields no rows, and a 2020 to date reverses the range; reopened from Kasa / Banka,
            // the reports show the error until to is set back to today.
            Ui.Run(() => main = new MainForm(s.Api, new SessionStore(), true),
                () => Kpis(main).Length == 6 && Ui.Click(main, "Kömür Raporları"),
                () => Lines(main).SequenceEqual(new[] { "Kriko Kömür|1|20|104000|3000|21000|0", "Toz Kömür|1|5|20000|1000|0|1" })
                    && Kpis(main).SequenceEqual(new[] { "Sevkiyat tonajı: 25,00 ton", "Satış: 124.000,00 ₺", "Kayıtlı maliyetli kâr: 21.000,00 ₺", "Maliyeti eksik sefer: 1" })
                    && subtitle().Text.StartsWith("Maliyeti eksik 1 seferin kârı hesaplanmadı."),
                () => Report(main, 1) && Lines(main).SequenceEqual(new[] { month + "|2|25|124000|4000|21000|1" }),
                () => Report(main, 2) && Lines(main).Length == 2 && Lines(main)[0].StartsWith(today + "|") && Lines(main)[0].EndsWith("|Ak Yapı|Kriko Kömür|34 KMR 34|20|104000|3000|Maliyet kayıtlı|21.000,00")
                    && Lines(main)[1].EndsWith("|Ak Yapı|Toz Kömür|34 KMR 34|5|20000|1000|Maliyet eksik|—"),
                () => Report(main, 3) && Lines(main).SequenceEqual(new[] { "Kriko Kömür|Ton|5|4000|5200|20000|26000|6000", "Toz Kömür|Ton|5|0|4000|0|20000|20000" })
                    && Kpis(main).SequenceEqual(new[] { "Stok tonajı: 10,00 ton", "Stok maliyeti: 20.000,00 ₺", "Satış değeri: 46.000,00 ₺", "Kritik ürün: 2" }),
                () => Report(main, 4) && Lines(main).SequenceEqual(new[] { "Merkez Saha|Kriko Kömür|Ton|5", "Merkez Saha|Toz Kömür|Ton|5" }),
                () => Report(main, 2) && Right(main) && (Ui.Get<ComboBox>(main, "reportPeriod").SelectedIndex = 3) == 3,
                () => Ui.Get<object>(main, "reportData") != null && Lines(main).Length == 0 && Kpis(main)[0] == "Sevkiyat tonajı: 0,00 ton",
                () => { Ui.Get<DateTimePicker>(main, "to").Value = new DateTime(2020, 1, 1); waited = DateTime.Now; return Ui.Get<Label>(main, "status").Text.StartsWith("Tarih aralığı geçersiz"); },
                () => DateTime.Now - waited > TimeSpan.FromSeconds(1.5) && Ui.Get<object>(main, "reportData") == null && Ui.Get<ComboBox>(main, "reportPeriod").Text == "Özel aralık",
                // left backward, the range still lets the reports open from another module, with its pickers to mend it
                () => Ui.Click(main, "Kasa / Banka"),
                () => Ui.Loaded(main, "Kasa / Banka") && Ui.Click(main, "Kömür Raporları"),
                () => Ui.Get<Label>(main, "title").Text == "Kömür Raporları" && Ui.Get<Label>(main, "empty").Text.StartsWith("Tarih aralığı geçersiz") && Ui.Get<DateTimePicker>(main, "to").Visible
                    && (Ui.Get<DateTimePicker>(main, "to").Value = DateTime.Today) == DateTime.Today,
                () => Lines(main).Length == 2 && Lines(main)[0].StartsWith(today + "|"));
        }

        [Fact]
        public void CsvIsUtf8WithSemicolonsDayFirstDatesTurkishDecimalsAndDefusedFormulas()
        {
            // Column specs are joined by semicolons as key|heading, with a third part n marking
            // Ton as numeric; the second row holds an empty date, a semicolon inside text and a
            // null.
            var table = MainForm.Table("shipment_date|Tarih;contact_name|Müşteri;quantity_ton|Ton|n;profit|Kâr;created_at|Kayıt", new List<Dictionary<string, object>> {
                Json.Obj("shipment_date", "2025-06-03", "contact_name", "=HYPERLINK(\"x\")", "quantity_ton", 20.5m, "profit", "-1.500,00", "created_at", "2025-06-03 14:05:00"),
                Json.Obj("shipment_date", "", "contact_name", "Ak; Yapı", "quantity_ton", -3, "profit", "+90", "created_at", null) });
            string path = Path.GetTempFileName();
            try
            {
                TableExport.Write(path, table);
                // The file must start with the UTF-8 byte order mark EF BB BF.
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(path).Take(3).ToArray());
                // Every field is quoted, with inner quotes doubled. Text starting with =, - or +
                // gets a leading apostrophe, but the numeric −3 does not. yyyy-MM-dd dates turn
                // day first and keep any time, and empty or null values become empty quoted
                // fields.
                Assert.Equal(new[] { "\"Tarih\";\"Müşteri\";\"Ton\";\"Kâr\";\"Kayıt\"", "\"03.06.2025\";\"'=HYPERLINK(\"\"x\"\")\";\"20,5\";\"'-1.500,00\";\"03.06.2025 14:05:00\"",
                    "\"\";\"Ak; Yapı\";\"-3\";\"'+90\";\"\"" }, File.ReadAllLines(path, Encoding.UTF8));
            }
            finally { File.Delete(path); }
        }
    }
}
