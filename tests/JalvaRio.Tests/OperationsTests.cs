/*
 * Walks MainForm and its edit dialogs through purchases, shipments, weighings, invoices, quotes
 * and money movements, then checks the rows, stock, account balances and contact balances that
 * follow. Each test builds a fresh Shop with one product bought at 4000 and sold at 5200 with 20 %
 * VAT, a warehouse, and two accounts opened at 0. Tests that sell first call Buy so that stock
 * exists. Several steps save with a field missing, expect the refusal text, then fill that field
 * and save again.
 */
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace JalvaRio.Tests
{
    /// <summary>Operation documents and finance movements created through MainForm and EditForm on the stand-in.</summary>
    public class OperationsTests
    {
        /// <summary>
        /// Keeps the Stand, which the test disposes, and the ids Buy needs. The customer and the
        /// accounts are picked by name in the dialogs, so their ids are not kept.
        /// </summary>
        sealed class Shop
        {
            public Stand S; int supplier, coal, depot;
            public Shop()
            {
                S = new Stand().Company(); supplier = S.Save("contact", "name", "Öz Yakıt", "type", "supplier"); S.Save("contact", "name", "Demir Isı", "type", "customer");
                coal = S.Save("product", "name", "Kriko Kömür", "unit", "Ton", "buy_price", 4000, "sell_price", 5200, "vat_rate", 20);
                depot = S.Save("warehouse", "name", "Merkez Saha"); S.Save("account", "name", "Merkez Kasa", "type", "cash", "opening_balance", 0); S.Save("account", "name", "Ziraat", "type", "bank", "opening_balance", 0);
            }
            /// <summary>
            /// 37500 kg gross minus 12500 kg tare is 25000 kg, the 25 t that later sales draw from:
            /// a 20 t shipment, or a 2 t invoice that leaves 23.
            /// </summary>
            public void Buy() => S.Call("v10_purchase_create", Json.Obj("entity", "purchase", "id", 0, "data", Json.Obj("contact_id", supplier, "product_id", coal, "warehouse_id", depot, "gross_kg", 37500, "tare_kg", 12500, "unit_price", "")));
        }

        [Fact]
        public void PurchaseRefusedWithoutAnAccountIsSavedOnceThenPaymentOfTheRestSettlesIt()
        {
            // 25 t × 4000 = 100000, plus 20 % VAT, is 120000; paying 1000 leaves 119000. The first
            // save is refused because a paid amount needs an account, and the single row
            // afterwards shows nothing was saved by that refusal. Paying the rest from Merkez
            // Kasa, opened at 0, takes it to −120000 and the supplier's balance to 0, while stock
            // shows the 25 t.
            var k = new Shop(); using var s = k.S; MainForm main = null; Form form = null; DataRow row = null;
            Ui.Run(() => main = new MainForm(s.Api, new SessionStore(), true),
                () => Ui.Click(main, "Alış / Mal Kabul"),
                () => Ui.Loaded(main, "Alış / Mal Kabul") && Ui.Click(main, "Yeni kayıt"),
                () => (form = Ui.Dialog("Yeni · Alış")) != null && Ui.Fill(form, "contact_id", "Öz Yakıt", "product_id", "Kriko Kömür", "warehouse_id", "Merkez Saha", "quantity", "25", "unit_price", "4000", "vat_rate", "20", "paid_amount", "1000") && Ui.Click(form, "Kaydet"),
                () => Ui.Texts(form).Contains("Ödeme için kasa / banka hesabı seçin.") && Ui.Fill(form, "account_id", "Merkez Kasa") && Ui.Click(form, "Kaydet"),
                () => (row = Ui.Row(main, "Durum", "Kısmi ödeme")) != null,
                () => Ui.Table(main).Rows.Count == 1 && (decimal)row["Toplam ₺"] == 120000 && (decimal)row["Ödenen ₺"] == 1000 && (decimal)row["Kalan ₺"] == 119000 && (decimal)row["Miktar"] == 25,
                () => Ui.Select(main, "Durum", "Kısmi ödeme") && Ui.Click(main, "Ödeme"),
                () => (form = Ui.Dialog("Ödeme · Alış")) != null && Ui.Fill(form, "account_id", "Merkez Kasa") && Ui.Click(form, "Kaydet"),
                () => (row = Ui.Row(main, "Durum", "Ödendi")) != null && (decimal)row["Kalan ₺"] == 0 && Ui.Click(main, "Kömür / Stok"),
                () => Ui.Shows(main, "Kömür / Stok", "Kömür", "Kriko Kömür", "Stok", 25) && Ui.Click(main, "Kasa / Banka"),
                () => Ui.Shows(main, "Kasa / Banka", "Hesap", "Merkez Kasa", "Bakiye", -120000) && Ui.Click(main, "Cariler"),
                () => Ui.Shows(main, "Cariler", "Cari", "Öz Yakıt", "Bakiye ₺", 0));
        }

        [Fact]
        public void ShipmentFromTheDashboardRefusesBadInputThenTakesTonsPriceAndFreight()
        {
            // Saving the empty form is refused for the missing customer. 32500 − 12500 kg is 20 t,
            // and 20 × 5200 = 104000, or 124800 with 20 % VAT. Freight by the ton at 150 gives 20
            // × 150 = 3000.
            var k = new Shop(); using var s = k.S; k.Buy(); MainForm main = null; Form form = null; DataRow row = null;
            Ui.Run(() => main = new MainForm(s.Api, new SessionStore(), true),
                () => Ui.Click(main, "Yeni sevkiyat"),
                () => (form = Ui.Dialog("Yeni · Satış / Sevkiyat")) != null && Ui.Click(form, "Kaydet"),
                () => Ui.Texts(form).Contains("Müşteri cari seçin.") && Ui.Fill(form, "contact_id", "Demir Isı", "product_id", "Kriko Kömür", "warehouse_id", "Merkez Saha",
                    "gross_kg", "32500", "tare_kg", "12500", "freight_calc", "ton", "freight_rate", "150") && Ui.Click(form, "Kaydet"),
                () => Ui.Loaded(main, "Satış / Sevkiyat") && (row = Ui.Row(main, "Durum", "Açık")) != null,
                () => Ui.Table(main).Rows.Count == 1 && (decimal)row["Ton"] == 20 && (decimal)row["₺ / Ton"] == 5200 && (decimal)row["Toplam ₺"] == 124800 && (decimal)row["Nakliye ₺"] == 3000);
        }

        [Fact]
        public void WeighingAndInvoiceShowTheirFiguresAndCancellingTheInvoiceTakesItsStockAndPaymentBack()
        {
            // The weighing nets 30250 − 10000 = 20250 kg, shown as 20.25 t. The 2 t invoice is
            // 10400, or 12480 with VAT; its first save is refused for the missing account, and 480
            // collected into Ziraat leaves 12000 due. Stock falls from 25 to 23 and Ziraat rises
            // to 480. Cancelling the invoice, confirmed in the message box, returns stock to 25
            // and brings Ziraat and the customer's balance back to 0.
            var k = new Shop(); using var s = k.S; k.Buy(); MainForm main = null; Form form = null; DataRow row = null;
            Ui.Run(() => main = new MainForm(s.Api, new SessionStore(), true),
                () => Ui.Click(main, "Kantar"),
                () => Ui.Loaded(main, "Kantar") && Ui.Click(main, "Yeni kayıt"),
                () => (form = Ui.Dialog("Yeni · Kantar")) != null && Ui.Fill(form, "contact_id", "Demir Isı", "product_id", "Kriko Kömür", "gross_kg", "30250", "tare_kg", "10000") && Ui.Click(form, "Kaydet"),
                () => (row = Ui.Row(main, "Durum", "Hazır")) != null && (decimal)row["Net kg"] == 20250 && (decimal)row["Ton"] == 20.25m,
                () => Ui.Click(main, "Faturalar"),
                () => Ui.Loaded(main, "Faturalar") && Ui.Click(main, "Yeni kayıt"),
                () => (form = Ui.Dialog("Yeni · Faturalar")) != null && Ui.Fill(form, "kind", "sales", "contact_id", "Demir Isı", "product_id", "Kriko Kömür", "warehouse_id", "Merkez Saha", "quantity", "2", "paid_amount", "480") && Ui.Click(form, "Kaydet"),
                () => Ui.Texts(form).Contains("Tahsilat için kasa / banka hesabı seçin.") && Ui.Fill(form, "account_id", "Ziraat") && Ui.Click(form, "Kaydet"),
                () => (row = Ui.Row(main, "Tür", "Satış")) != null && Ui.Table(main).Rows.Count == 2 && (decimal)row["Toplam ₺"] == 12480 && (decimal)row["Kalan ₺"] == 12000 && Ui.Click(main, "Kömür / Stok"),
                () => Ui.Shows(main, "Kömür / Stok", "Kömür", "Kriko Kömür", "Stok", 23) && Ui.Click(main, "Kasa / Banka"),
                () => Ui.Shows(main, "Kasa / Banka", "Hesap", "Ziraat", "Bakiye", 480) && Ui.Click(main, "Faturalar"),
                () => Ui.Loaded(main, "Faturalar") && Ui.Select(main, "Tür", "Satış") && Ui.Click(main, "İptal Et"),
                () => Ui.MessageBox() is { } box && Ui.Answer(box, DialogResult.Yes),
                () => Ui.Row(main, "Durum", "İptal") != null && Ui.Click(main, "Kömür / Stok"),
                () => Ui.Shows(main, "Kömür / Stok", "Kömür", "Kriko Kömür", "Stok", 25) && Ui.Click(main, "Kasa / Banka"),
                () => Ui.Shows(main, "Kasa / Banka", "Hesap", "Ziraat", "Bakiye", 0) && Ui.Click(main, "Cariler"),
                () => Ui.Shows(main, "Cariler", "Cari", "Demir Isı", "Bakiye ₺", 0));
        }

        [Fact]
        public void QuoteIsSavedThenEditedThroughItsDetailThenDeleted()
        {
            // 10 × 5200 = 52000, less a 10 % discount is 46800, and 20 % VAT makes 56160. The edit
            // dialog must reopen with the saved quantity 10; raising it to 20 gives 112320 on the
            // same single row, with status "sent" shown as Gönderildi. Deleting after confirmation
            // leaves the list empty.
            var k = new Shop(); using var s = k.S; MainForm main = null; Form form = null; DataRow row = null;
            Ui.Run(() => main = new MainForm(s.Api, new SessionStore(), true),
                () => Ui.Click(main, "Teklifler"),
                () => Ui.Loaded(main, "Teklifler") && Ui.Click(main, "Yeni kayıt"),
                () => (form = Ui.Dialog("Yeni · Teklifler")) != null && Ui.Fill(form, "contact_id", "Demir Isı", "product_id", "Kriko Kömür", "quantity", "10", "discount_rate", "10") && Ui.Click(form, "Kaydet"),
                () => (row = Ui.Row(main, "Durum", "Taslak")) != null && (decimal)row["Toplam ₺"] == 56160,
                () => Ui.Select(main, "Durum", "Taslak") && Ui.Click(main, "Düzenle"),
                () => (form = Ui.Dialog("Düzenle · Teklifler")) != null && Ui.All(form).First(c => c.Name == "quantity").Text == "10"
                    && Ui.Fill(form, "quantity", "20", "status", "sent") && Ui.Click(form, "Kaydet"),
                () => (row = Ui.Row(main, "Durum", "Gönderildi")) != null && (decimal)row["Toplam ₺"] == 112320 && Ui.Table(main).Rows.Count == 1,
                () => Ui.Select(main, "Durum", "Gönderildi") && Ui.Click(main, "Sil / Arşivle"),
                () => Ui.MessageBox() is { } box && Ui.Answer(box, DialogResult.Yes),
                () => Ui.Loaded(main, "Teklifler") && Ui.Table(main).Rows.Count == 0);
        }

        [Fact]
        public void CollectionExpenseAndAccountTransferMoveTheBalances()
        {
            // A collection without a contact is refused. With Demir Isı it puts 5000 into Merkez
            // Kasa, and a 750 expense leaves 4250. A transfer to the same account is refused; 1000
            // sent to Ziraat closes the dialog and leaves 3250 and 1000.
            var k = new Shop(); using var s = k.S; MainForm main = null; Form form = null;
            Ui.Run(() => main = new MainForm(s.Api, new SessionStore(), true),
                () => Ui.Click(main, "Tahsilat / ödeme kaydet"),
                () => (form = Ui.Dialog("Yeni · Finans")) != null && Ui.Fill(form, "type", "collection", "account_id", "Merkez Kasa", "amount", "5000") && Ui.Click(form, "Kaydet"),
                () => Ui.Texts(form).Contains("Tahsilat ve ödeme için cari seçin.") && Ui.Fill(form, "contact_id", "Demir Isı") && Ui.Click(form, "Kaydet"),
                () => Ui.Loaded(main, "Finans Hareketleri") && Ui.Row(main, "Tür", "Tahsilat") is { } r && (decimal)r["Tutar"] == 5000 && Ui.Click(main, "Yeni kayıt"),
                () => (form = Ui.Dialog("Yeni · Finans")) != null && Ui.Fill(form, "type", "expense", "account_id", "Merkez Kasa", "amount", "750") && Ui.Click(form, "Kaydet"),
                () => Ui.Row(main, "Tür", "Gider") is { } r && (decimal)r["Tutar"] == 750 && Ui.Click(main, "Kasa / Banka"),
                () => Ui.Shows(main, "Kasa / Banka", "Hesap", "Merkez Kasa", "Bakiye", 4250) && Ui.Click(main, "Hesap Transferi"),
                () => (form = Ui.Dialog("Hesap Transferi")) != null && Ui.Fill(form, "from_account_id", "Merkez Kasa", "to_account_id", "Merkez Kasa", "amount", "1000") && Ui.Click(form, "Kaydet"),
                () => Ui.Texts(form).Contains("Kaynak ve hedef hesap aynı olamaz.") && Ui.Fill(form, "to_account_id", "Ziraat") && Ui.Click(form, "Kaydet"),
                () => Ui.Dialog("Hesap Transferi") == null && Ui.Shows(main, "Kasa / Banka", "Hesap", "Merkez Kasa", "Bakiye", 3250) && Ui.Shows(main, "Kasa / Banka", "Hesap", "Ziraat", "Bakiye", 1000));
        }
    }
}
