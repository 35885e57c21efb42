using System.Data;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace JalvaRio.Tests
{
    /// <summary>Operation documents and finance movements created through MainForm and EditForm on the stand-in.</summary>
    public class OperationsTests
    {
        sealed class Shop
        {
            public Stand S; public int Supplier, Customer, Coal, Depot, Cash, Bank;
            public Shop()
            {
                S = new Stand().Company(); Supplier = S.Save("contact", "name", "Öz Yakıt", "type", "supplier"); Customer = S.Save("contact", "name", "Demir Isı", "type", "customer");
                Coal = S.Save("product", "name", "Kriko Kömür", "unit", "Ton", "buy_price", 4000, "sell_price", 5200, "vat_rate", 20);
                Depot = S.Save("warehouse", "name", "Merkez Saha"); Cash = S.Save("account", "name", "Merkez Kasa", "type", "cash", "opening_balance", 0); Bank = S.Save("account", "name", "Ziraat", "type", "bank", "opening_balance", 0);
            }
            public void Buy() => S.Call("v10_purchase_create", Json.Obj("entity", "purchase", "id", 0, "data", Json.Obj("contact_id", Supplier, "product_id", Coal, "warehouse_id", Depot, "gross_kg", 37500, "tare_kg", 12500, "unit_price", "")));
            public ErpServer.Ctx Ctx => new ErpServer.Ctx { T = Ui.Get<ErpServer.Erp>(S.Server, "erp").Tenants.Values.Single() };
            public decimal Stock => ErpServer.Erp.Stock(Ctx, Coal);
            public decimal Account(int id) => ErpServer.Erp.AccountBalance(Ctx, id);
            public decimal Contact(int id) => ErpServer.Erp.ContactBalance(Ctx, id);
        }
        static bool Loaded(MainForm main, string title) => Ui.Get<Label>(main, "listTitle").Text == title + " kayıtları" && !Ui.Get<bool>(main, "loading");

        [Fact]
        public void PurchaseShowsItsTotalsStockAndCashThenPaymentOfTheRestSettlesIt()
        {
            var k = new Shop(); using var s = k.S; MainForm main = null; Form form = null; DataRow row = null;
            Ui.Run(() => main = new MainForm(s.Api, new SessionStore(), true),
                () => Ui.Click(main, "Alış / Mal Kabul"),
                () => Loaded(main, "Alış / Mal Kabul") && Ui.Click(main, "Yeni kayıt"),
                () => (form = Ui.Dialog("Yeni · Alış")) != null && Ui.Fill(form, "contact_id", "Öz Yakıt", "product_id", "Kriko Kömür", "warehouse_id", "Merkez Saha", "quantity", "25", "unit_price", "4000", "vat_rate", "20", "paid_amount", "1000", "account_id", "Merkez Kasa") && Ui.Click(form, "Kaydet"),
                () => (row = Ui.Row(main, "Durum", "Kısmi ödeme")) != null,
                () => (decimal)row["Toplam ₺"] == 120000 && (decimal)row["Ödenen ₺"] == 1000 && (decimal)row["Kalan ₺"] == 119000 && (decimal)row["Miktar"] == 25 && k.Stock == 25 && k.Account(k.Cash) == -1000,
                () => Ui.Select(main, "Durum", "Kısmi ödeme") && Ui.Click(main, "Ödeme"),
                () => (form = Ui.Dialog("Ödeme · Alış")) != null && Ui.Fill(form, "account_id", "Merkez Kasa") && Ui.Click(form, "Kaydet"),
                () => (row = Ui.Row(main, "Durum", "Ödendi")) != null && (decimal)row["Kalan ₺"] == 0 && k.Account(k.Cash) == -120000 && k.Contact(k.Supplier) == 0 && Ui.Select(main, "Durum", "Ödendi"),
                // scrolled sideways to "Durum", the grid is emptied while the next list loads, as on a nav click: it must still paint (mono kept its first column)
                () => { var g = Ui.Get<DataGridView>(main, "grid"); g.DataSource = null; g.Refresh(); return Ui.Click(main, "Kasa / Banka"); },
                () => Loaded(main, "Kasa / Banka") && Ui.Row(main, "Hesap", "Merkez Kasa") != null);
        }

        [Fact]
        public void ShipmentFromTheDashboardRefusesBadInputThenTakesTonsPriceFreightAndStock()
        {
            var k = new Shop(); using var s = k.S; k.Buy(); MainForm main = null; Form form = null; DataRow row = null;
            Ui.Run(() => main = new MainForm(s.Api, new SessionStore(), true),
                () => Ui.Click(main, "Yeni sevkiyat"),
                () => (form = Ui.Dialog("Yeni · Satış / Sevkiyat")) != null && Ui.Click(form, "Kaydet"),
                () => Ui.Texts(form).Contains("Müşteri cari seçin.") && Ui.Fill(form, "contact_id", "Demir Isı", "product_id", "Kriko Kömür", "warehouse_id", "Merkez Saha", "gross_kg", "32.5x") && Ui.Click(form, "Kaydet"),
                () => Ui.Texts(form).Contains("Brüt kg (isteğe bağlı): geçerli bir sayı girin") && k.Ctx.T["shipments"].Count == 0 && k.Stock == 25
                    && Ui.Fill(form, "gross_kg", "32500", "tare_kg", "12500", "freight_calc", "ton", "freight_rate", "150") && Ui.Click(form, "Kaydet"),
                () => Loaded(main, "Satış / Sevkiyat") && (row = Ui.Row(main, "Durum", "Açık")) != null,
                () => (decimal)row["Ton"] == 20 && (decimal)row["₺ / Ton"] == 5200 && (decimal)row["Toplam ₺"] == 124800 && (decimal)row["Nakliye ₺"] == 3000 && k.Stock == 5 && k.Contact(k.Customer) == 124800);
        }

        [Fact]
        public void WeighingAndInvoiceShowTheirFiguresAndCancellingTheInvoiceTakesItsStockAndPaymentBack()
        {
            var k = new Shop(); using var s = k.S; k.Buy(); MainForm main = null; Form form = null; DataRow row = null;
            Ui.Run(() => main = new MainForm(s.Api, new SessionStore(), true),
                () => Ui.Click(main, "Kantar"),
                () => Loaded(main, "Kantar") && Ui.Click(main, "Yeni kayıt"),
                () => (form = Ui.Dialog("Yeni · Kantar")) != null && Ui.Fill(form, "contact_id", "Demir Isı", "product_id", "Kriko Kömür", "gross_kg", "30250", "tare_kg", "10000") && Ui.Click(form, "Kaydet"),
                () => (row = Ui.Row(main, "Durum", "Hazır")) != null && (decimal)row["Net kg"] == 20250 && (decimal)row["Ton"] == 20.25m,
                () => Ui.Click(main, "Faturalar"),
                () => Loaded(main, "Faturalar") && Ui.Click(main, "Yeni kayıt"),
                () => (form = Ui.Dialog("Yeni · Faturalar")) != null && Ui.Fill(form, "kind", "sales", "contact_id", "Demir Isı", "product_id", "Kriko Kömür", "warehouse_id", "Merkez Saha", "quantity", "2", "paid_amount", "480", "account_id", "Ziraat") && Ui.Click(form, "Kaydet"),
                () => (row = Ui.Row(main, "Tür", "Satış")) != null && (decimal)row["Toplam ₺"] == 12480 && (decimal)row["Kalan ₺"] == 12000 && k.Stock == 23 && k.Account(k.Bank) == 480 && k.Contact(k.Customer) == 12000,
                () => Ui.Select(main, "Tür", "Satış") && Ui.Click(main, "İptal Et"),
                () => Ui.MessageBox() is { } box && Ui.Answer(box, DialogResult.Yes),
                () => Ui.Row(main, "Durum", "İptal") != null && k.Stock == 25 && k.Account(k.Bank) == 0 && k.Contact(k.Customer) == 0);
        }

        [Fact]
        public void QuoteIsSavedThenEditedThroughItsDetailThenDeleted()
        {
            var k = new Shop(); using var s = k.S; MainForm main = null; Form form = null; DataRow row = null;
            Ui.Run(() => main = new MainForm(s.Api, new SessionStore(), true),
                () => Ui.Click(main, "Teklifler"),
                () => Loaded(main, "Teklifler") && Ui.Click(main, "Yeni kayıt"),
                () => (form = Ui.Dialog("Yeni · Teklifler")) != null && Ui.Fill(form, "contact_id", "Demir Isı", "product_id", "Kriko Kömür", "quantity", "10", "discount_rate", "10") && Ui.Click(form, "Kaydet"),
                () => (row = Ui.Row(main, "Durum", "Taslak")) != null && (decimal)row["Toplam ₺"] == 56160,
                () => Ui.Select(main, "Durum", "Taslak") && Ui.Click(main, "Düzenle"),
                () => (form = Ui.Dialog("Düzenle · Teklifler")) != null && Ui.All(form).First(c => c.Name == "quantity").Text == "10"
                    && Ui.Fill(form, "quantity", "20", "status", "sent") && Ui.Click(form, "Kaydet"),
                () => (row = Ui.Row(main, "Durum", "Gönderildi")) != null && (decimal)row["Toplam ₺"] == 112320 && k.Ctx.T["quotes"].Count == 1 && k.Ctx.T["quote_items"].Count == 1,
                () => Ui.Select(main, "Durum", "Gönderildi") && Ui.Click(main, "Sil / Arşivle"),
                () => Ui.MessageBox() is { } box && Ui.Answer(box, DialogResult.Yes),
                () => Loaded(main, "Teklifler") && Ui.Table(main).Rows.Count == 0 && k.Ctx.T["quote_items"].Count == 0);
        }

        [Fact]
        public void CollectionExpenseAndAccountTransferMoveTheBalances()
        {
            var k = new Shop(); using var s = k.S; MainForm main = null; Form form = null;
            Ui.Run(() => main = new MainForm(s.Api, new SessionStore(), true),
                () => Ui.Click(main, "Tahsilat / ödeme kaydet"),
                () => (form = Ui.Dialog("Yeni · Finans")) != null && Ui.Fill(form, "type", "collection", "account_id", "Merkez Kasa", "amount", "5000") && Ui.Click(form, "Kaydet"),
                () => Ui.Texts(form).Contains("Tahsilat ve ödeme için cari seçin.") && Ui.Fill(form, "contact_id", "Demir Isı") && Ui.Click(form, "Kaydet"),
                () => Loaded(main, "Finans Hareketleri") && Ui.Row(main, "Tür", "Tahsilat") is { } r && (decimal)r["Tutar"] == 5000 && Ui.Click(main, "Yeni kayıt"),
                () => (form = Ui.Dialog("Yeni · Finans")) != null && Ui.Fill(form, "type", "expense", "account_id", "Merkez Kasa", "amount", "750") && Ui.Click(form, "Kaydet"),
                () => Ui.Row(main, "Tür", "Gider") is { } r && (decimal)r["Tutar"] == 750 && k.Account(k.Cash) == 4250 && k.Contact(k.Customer) == -5000,
                () => Ui.Click(main, "Kasa / Banka"),
                () => Ui.Get<Label>(main, "listTitle").Text == "Kasa / Banka kayıtları" && !Ui.Get<bool>(main, "loading") && Ui.Click(main, "Hesap Transferi"),
                () => (form = Ui.Dialog("Hesap Transferi")) != null && Ui.Fill(form, "from_account_id", "Merkez Kasa", "to_account_id", "Merkez Kasa", "amount", "1000") && Ui.Click(form, "Kaydet"),
                () => Ui.Texts(form).Contains("Kaynak ve hedef hesap aynı olamaz.") && Ui.Fill(form, "to_account_id", "Ziraat") && Ui.Click(form, "Kaydet"),
                () => Ui.Dialog("Hesap Transferi") == null && k.Account(k.Cash) == 3250 && k.Account(k.Bank) == 1000 && k.Ctx.T["transactions"].Count(t => ErpServer.Erp.S(t, "type").StartsWith("transfer")) == 2);
        }
    }
}
