// Stand-in for the Kömür ERP server: finance movements, invoice payments and cancellation, account transfers, and quotes.
// Balances are never stored: Ledger.cs computes them from the transactions rows written here.
using System.Collections.Generic;
using System.Linq;

namespace ErpServer
{
    public sealed partial class Erp
    {
        // ---- finance movements ----
        [Act("v10_transaction_create")]
        static object TransactionCreate(Ctx c)
        {
            var t = new Dictionary<string, object>(); Put(t, c.Data, "tx_date", "type", "account_id", "contact_id", "category_id", "amount", "description");
            string type = S(t, "type"); if (!new[] { "collection", "payment", "income", "expense" }.Contains(type)) throw new ErpError("İşlem türü seçin.");
            if (Find(c, "accounts", I(t, "account_id")) == null) throw new ErpError("Kasa / banka hesabı seçin.");
            if (type is "collection" or "payment" && Find(c, "contacts", I(t, "contact_id")) == null) throw new ErpError("Tahsilat ve ödeme için cari seçin.");
            if (N(t, "amount") <= 0) throw new ErpError("Tutar sıfırdan büyük olmalı.");
            if (!Has(t, "tx_date")) t["tx_date"] = Today();
            t["amount"] = N(t, "amount"); t["currency"] = Currency(c, I(t, "account_id")); t["invoice_id"] = 0; t["shipment_id"] = 0; t["cancelled"] = 0;
            Add(c, "transactions", t); Audit(c, "create", "transaction", I(t, "id"), TxLabel(type) + " " + N(t, "amount").ToString("0.##"));
            return Obj();
        }
        static string TxLabel(string type) { return type == "collection" ? "Tahsilat" : type == "payment" ? "Ödeme" : type == "income" ? "Gelir" : type == "expense" ? "Gider" : type; }

        [Rows("transactions")]
        static IEnumerable<Dictionary<string, object>> TransactionRows(Ctx c)
        {
            return Transactions(c).Reverse().Select(t => { var r = new Dictionary<string, object>(t); r["contact_name"] = NameOf(c, "contacts", Get(t, "contact_id")); r["account_name"] = NameOf(c, "accounts", Get(t, "account_id"));
                r["category_name"] = NameOf(c, "categories", Get(t, "category_id")); return r; });
        }

        /// <summary>A collection (sales) or payment (purchase) against an invoice; its status follows.</summary>
        [Act("v10_invoice_payment")]
        static object InvoicePayment(Ctx c)
        {
            var inv = Need(c, "invoices", c.Id);
            if (S(inv, "status") == "cancelled") throw new ErpError("İptal edilmiş belgeye ödeme girilemez.");
            decimal amount = N(c.Body, "amount"), remaining = N(inv, "grand_total") - Paid(c, "invoice_id", c.Id);
            if (amount > remaining) throw new ErpError("Tutar, kalan tutardan (" + remaining.ToString("N2", Turkish) + " ₺) büyük olamaz.");
            Pay(c, S(inv, "kind") == "purchase" ? "payment" : "collection", "invoice_id", inv, I(c.Body, "account_id"), amount, S(c.Body, "tx_date"), S(c.Body, "description").Trim());
            Settle(c, inv); Audit(c, "payment", S(inv, "kind") == "purchase" ? "purchase" : "invoice", c.Id, S(inv, "number") + " · " + amount.ToString("0.##"));
            return Obj();
        }

        /// <summary>Cancels an invoice or purchase: its stock moves and its payments no longer count.</summary>
        [Act("v10_invoice_cancel")]
        static object InvoiceCancel(Ctx c)
        {
            var inv = Need(c, "invoices", c.Id);
            if (S(inv, "status") == "cancelled") throw new ErpError("Belge zaten iptal edilmiş.");
            inv["status"] = "cancelled";
            foreach (var m in c.Tenant["stock_moves"].Where(m => S(m, "source_type") is "purchase" or "invoice" && I(m, "source_id") == c.Id)) m["stock_effect"] = 0;
            foreach (var t in c.Tenant["transactions"].Where(t => I(t, "invoice_id") == c.Id)) t["cancelled"] = 1;
            Audit(c, "cancel", S(inv, "kind") == "purchase" ? "purchase" : "invoice", c.Id, S(inv, "number"));
            return Obj();
        }

        /// <summary>Money from one account to another: a transfer_out and a transfer_in row.</summary>
        [Act("v10_account_transfer")]
        static object AccountTransfer(Ctx c)
        {
            var d = c.Data; int from = I(d, "from_account_id"), to = I(d, "to_account_id"); decimal amount = N(d, "amount");
            if (Find(c, "accounts", from) == null || Find(c, "accounts", to) == null) throw new ErpError("Kaynak ve hedef hesabı seçin.");
            if (from == to) throw new ErpError("Kaynak ve hedef hesap aynı olamaz.");
            if (amount <= 0) throw new ErpError("Tutar sıfırdan büyük olmalı.");
            string date = Has(d, "tx_date") ? S(d, "tx_date") : Today(), note = S(d, "description").Trim();
            int pair = c.Erp.NextId();
            foreach (var (type, account) in new[] { ("transfer_out", from), ("transfer_in", to) })
                Add(c, "transactions", Obj("tx_date", date, "type", type, "account_id", account, "contact_id", 0, "category_id", 0, "amount", amount, "currency", Currency(c, account),
                    "description", note.Length > 0 ? note : NameOf(c, "accounts", from) + " → " + NameOf(c, "accounts", to), "invoice_id", 0, "shipment_id", 0, "transfer_id", pair, "cancelled", 0));
            Audit(c, "transfer", "account", from, NameOf(c, "accounts", from) + " → " + NameOf(c, "accounts", to) + " · " + amount.ToString("0.##"));
            return Obj();
        }

        // ---- quotes (one item through the client's form) ----
        [Act("v10_quote_save")]
        static object QuoteSave(Ctx c)
        {
            var d = c.Data; bool editing = c.Id > 0;
            var q = editing ? Need(c, "quotes", c.Id) : new Dictionary<string, object>();
            Put(q, d, "number", "quote_date", "valid_until", "contact_id", "status", "notes");
            Need(q, "contact_id", "Müşteri cari seçin."); var product = Product(c, Obj("product_id", I(d, "product_id")));
            decimal quantity = N(d, "quantity"), price = Has(d, "unit_price") ? N(d, "unit_price") : N(product, "sell_price"), disc = N(d, "discount_rate"), rate = Has(d, "vat_rate") ? N(d, "vat_rate") : N(product, "vat_rate");
            if (quantity <= 0) throw new ErpError("Miktar sıfırdan büyük olmalı.");
            if (price < 0 || rate < 0 || disc < 0 || disc > 100) throw new ErpError("Fiyat, iskonto ve KDV geçerli olmalı (iskonto 0-100).");
            decimal sub = R2(quantity * price), discount = R2(sub * disc / 100m), vat = R2((sub - discount) * rate / 100m);
            if (!Has(q, "quote_date")) q["quote_date"] = Today(); if (!Has(q, "status")) q["status"] = "draft";
            if (!Has(q, "number")) q["number"] = NextNo(c, "quotes", "number", "TKL");
            q["subtotal"] = sub; q["discount_total"] = discount; q["vat_total"] = vat; q["grand_total"] = sub - discount + vat;
            if (!editing) Add(c, "quotes", q); int id = I(q, "id");
            var item = c.Tenant["quote_items"].FirstOrDefault(i => I(i, "quote_id") == id) ?? Add(c, "quote_items", Obj("quote_id", id));
            foreach (var kv in Obj("product_id", I(product, "id"), "description", S(product, "name"), "quantity", quantity, "unit", S(product, "unit"), "unit_price", price, "discount_rate", disc, "vat_rate", rate, "line_total", sub - discount)) item[kv.Key] = kv.Value;
            Audit(c, editing ? "update" : "create", "quote", id, S(q, "number"));
            return Obj();
        }

        [Act("v10_quote_detail")]
        static object QuoteDetail(Ctx c)
        {
            var q = Need(c, "quotes", c.Id);
            return Obj("data", Obj("quote", Obj("number", q["number"], "quote_date", Get(q, "quote_date"), "valid_until", Get(q, "valid_until"), "contact_id", I(q, "contact_id"), "status", Get(q, "status"), "notes", S(q, "notes")),
                "items", c.Tenant["quote_items"].Where(i => I(i, "quote_id") == c.Id).Select(i => Obj("id", i["id"], "product_id", I(i, "product_id"), "quantity", i["quantity"], "unit_price", i["unit_price"], "discount_rate", i["discount_rate"], "vat_rate", i["vat_rate"])).ToList()));
        }

        [Act("v10_quote_delete")]
        static object QuoteDelete(Ctx c)
        {
            var q = Need(c, "quotes", c.Id);
            c.Tenant["quotes"].Remove(q); c.Tenant["quote_items"].RemoveAll(i => I(i, "quote_id") == c.Id);
            Audit(c, "delete", "quote", c.Id, S(q, "number"));
            return Obj();
        }

        [Rows("quotes")]
        static IEnumerable<Dictionary<string, object>> QuoteRows(Ctx c) { return c.Tenant["quotes"].AsEnumerable().Reverse().Select(q => { var r = new Dictionary<string, object>(q); r["contact_name"] = NameOf(c, "contacts", Get(q, "contact_id")); return r; }); }
    }
}
