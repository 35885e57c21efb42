// Stand-in for the Kömür ERP server: operation documents (purchases, sales and purchase invoices, shipments, weighings, quotes)
// and their list rows. A document stores the Catalog.Fields keys of its kind; what a blank field's label promises is filled here,
// totals, freight and status are computed, stock moves and payments are written as rows (Ledger.cs derives balances from them).
using System;
using System.Collections.Generic;
using System.Linq;

namespace ErpServer
{
    public sealed partial class Erp
    {
        // ---- shared pieces ----
        static decimal R2(decimal v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero); }
        /// <summary>Copies the sent keys into the row: ids as integers, blank numbers as absent, text trimmed.</summary>
        static void Put(Dictionary<string, object> row, Dictionary<string, object> data, params string[] keys)
        {
            foreach (var k in keys.Where(data.ContainsKey))
            {
                object v = data[k];
                if (k.EndsWith("_id")) row[k] = I(data, k);
                else if (v is string text) { if (text.Trim().Length == 0 && row.ContainsKey(k) && !(row[k] is string)) row.Remove(k); else row[k] = text.Trim(); }
                else row[k] = v;
            }
        }
        /// <summary>The next document number of a table: PREFIX-YYYY-0001.</summary>
        static string NextNo(Ctx c, string table, string key, string prefix)
        {
            string head = prefix + "-" + DateTime.Today.Year + "-"; int n = c.Tenant[table].Count(r => S(r, key).StartsWith(head)) + 1;
            while (c.Tenant[table].Any(r => S(r, key) == head + n.ToString("0000"))) n++;
            return head + n.ToString("0000");
        }
        static void Need(Dictionary<string, object> row, string key, string message) { if (I(row, key) == 0) throw new ErpError(message); }
        static decimal NetKg(Dictionary<string, object> row)
        {
            decimal gross = N(row, "gross_kg"), tare = N(row, "tare_kg");
            if (gross < 0 || tare < 0) throw new ErpError("Ağırlık negatif olamaz.");
            if (tare > gross && gross > 0) throw new ErpError("Dara, brüt ağırlıktan büyük olamaz.");
            return gross > 0 ? gross - tare : 0;
        }
        /// <summary>Writes the one stock move of a document (creating it the first time); it counts while the document is live.</summary>
        static void SyncMove(Ctx c, string sourceType, Dictionary<string, object> doc, string direction, decimal quantity, string date, string number)
        {
            int id = I(doc, "id");
            var move = c.Tenant["stock_moves"].FirstOrDefault(m => S(m, "source_type") == sourceType && I(m, "source_id") == id) ?? Add(c, "stock_moves", Obj("source_type", sourceType, "source_id", id));
            move["product_id"] = I(doc, "product_id"); move["warehouse_id"] = I(doc, "warehouse_id"); move["direction"] = direction; move["quantity"] = quantity;
            move["move_date"] = date; move["document_no"] = number; move["contact_id"] = I(doc, "contact_id"); move["stock_effect"] = Live(doc) ? 1 : 0; move["reason"] = "";
        }
        /// <summary>A collection or payment against a document (invoice_id or shipment_id) from/to an account.</summary>
        static void Pay(Ctx c, string type, string key, Dictionary<string, object> doc, int accountId, decimal amount, string date, string description)
        {
            if (amount <= 0) throw new ErpError("Tutar sıfırdan büyük olmalı.");
            NeedAccount(c, type, accountId);
            Add(c, "transactions", Obj("tx_date", date.Length > 0 ? date : Today(), "type", type, "account_id", accountId, "contact_id", I(doc, "contact_id"), "category_id", 0, "amount", amount,
                "currency", Currency(c, accountId), "description", description, "invoice_id", key == "invoice_id" ? I(doc, "id") : 0, "shipment_id", key == "shipment_id" ? I(doc, "id") : 0, "cancelled", 0));
        }
        /// <summary>Refuses a payment without an existing account; called before a document is stored, so a refused request stores nothing.</summary>
        static void NeedAccount(Ctx c, string type, int accountId) { if (accountId == 0 || Find(c, "accounts", accountId) == null) throw new ErpError(type == "collection" ? "Tahsilat için kasa / banka hesabı seçin." : "Ödeme için kasa / banka hesabı seçin."); }
        static string Currency(Ctx c, int accountId) { string cur = NameOf(c, "accounts", accountId, "currency"); return cur.Length > 0 ? cur : "TRY"; }
        static Dictionary<string, object> Product(Ctx c, Dictionary<string, object> doc) { return Find(c, "products", I(doc, "product_id")) ?? throw new ErpError("Kömür / ürün seçin."); }

        // ---- invoices (sales and purchase) and purchases ----
        static readonly string[] InvoiceKeys = { "kind", "number", "document_type", "issue_date", "due_date", "contact_id", "warehouse_id", "vehicle_id", "gross_kg", "tare_kg", "account_id", "notes" };

        /// <summary>Stores an invoice of one item; purchases (v10_purchase_create) are invoices of kind purchase.</summary>
        static object CreateInvoice(Ctx c, bool purchase)
        {
            var data = c.Data; var inv = new Dictionary<string, object>();
            Put(inv, data, InvoiceKeys); if (purchase) inv["kind"] = "purchase"; else if (S(inv, "kind") != "purchase") inv["kind"] = "sales";
            bool buying = S(inv, "kind") == "purchase";
            Need(inv, "contact_id", buying ? "Tedarikçi cari seçin." : "Cari seçin."); var product = Product(c, Obj("product_id", I(data, "product_id")));
            if (!Has(inv, "issue_date")) inv["issue_date"] = Today();
            decimal net = NetKg(inv), quantity = Has(data, "quantity") ? N(data, "quantity") : net > 0 ? (InTons(product) ? net / 1000m : net) : 0;
            if (quantity <= 0) throw new ErpError(purchase ? "Miktar girin veya brüt / dara kg yazın." : "Miktar sıfırdan büyük olmalı.");
            decimal price = Has(data, "unit_price") ? N(data, "unit_price") : N(product, buying ? "buy_price" : "sell_price"), rate = Has(data, "vat_rate") ? N(data, "vat_rate") : N(product, "vat_rate"), paid = N(data, "paid_amount");
            if (price < 0 || rate < 0 || paid < 0) throw new ErpError("Tutarlar negatif olamaz.");
            decimal sub = R2(quantity * price), vat = R2(sub * rate / 100m);
            if (paid > sub + vat) throw new ErpError("Peşin tutar, belge toplamından büyük olamaz.");
            if (paid > 0) NeedAccount(c, buying ? "payment" : "collection", I(data, "account_id"));
            if (!Has(inv, "number")) inv["number"] = NextNo(c, "invoices", "number", purchase ? "ALS" : buying ? "AFT" : "SFT");
            if (!purchase) inv.Remove("document_type"); else if (!Has(inv, "document_type")) inv["document_type"] = "invoice";
            inv["net_kg"] = net; inv["subtotal"] = sub; inv["discount_total"] = 0m; inv["vat_total"] = vat; inv["grand_total"] = sub + vat; inv["status"] = "open"; inv["record_source"] = purchase ? "Mal kabul" : "Fatura";
            inv["product_id"] = I(product, "id"); Add(c, "invoices", inv); int id = I(inv, "id");
            Add(c, "invoice_items", Obj("invoice_id", id, "product_id", I(product, "id"), "description", S(product, "name"), "quantity", quantity, "unit", S(product, "unit"), "unit_price", price, "discount_rate", 0m, "vat_rate", rate, "line_total", sub));
            if (purchase || I(inv, "warehouse_id") > 0) SyncMove(c, purchase ? "purchase" : "invoice", inv, buying ? "in" : "out", quantity, S(inv, "issue_date"), S(inv, "number"));
            if (purchase && S(data, "update_buy_price") == "1") product["buy_price"] = price;
            Audit(c, "create", purchase ? "purchase" : "invoice", id, S(inv, "number") + (paid > 0 ? " · peşin " + paid.ToString("0.##") : ""));
            if (paid > 0) Pay(c, buying ? "payment" : "collection", "invoice_id", inv, I(data, "account_id"), paid, S(inv, "issue_date"), "Peşin · " + S(inv, "number"));
            Settle(c, inv);
            return Obj("id", id, "number", inv["number"]);
        }
        [Act("v10_purchase_create")] static object PurchaseCreate(Ctx c) { return CreateInvoice(c, true); }
        [Act("v10_invoice_create")] static object InvoiceCreate(Ctx c) { return CreateInvoice(c, false); }

        /// <summary>Status of an invoice (or, by shipment_id, a shipment) from what was paid: open, partial, paid; cancelled stays.</summary>
        public static void Settle(Ctx c, Dictionary<string, object> doc, string key = "invoice_id") { if (S(doc, "status") != "cancelled") doc["status"] = PayStatus(N(doc, "grand_total"), Paid(c, key, I(doc, "id"))); }

        static Dictionary<string, object> InvoiceRow(Ctx c, Dictionary<string, object> inv)
        {
            int id = I(inv, "id"); var item = c.Tenant["invoice_items"].FirstOrDefault(i => I(i, "invoice_id") == id); decimal paid = Paid(c, "invoice_id", id);
            var row = new Dictionary<string, object>(inv);
            row["contact_name"] = NameOf(c, "contacts", inv["contact_id"]); row["product_name"] = NameOf(c, "products", Get(item, "product_id")); row["warehouse_name"] = NameOf(c, "warehouses", Get(inv, "warehouse_id"));
            row["plate"] = NameOf(c, "vehicles", Get(inv, "vehicle_id"), "plate"); row["quantity_total"] = N(item, "quantity"); row["unit_price"] = N(item, "unit_price"); row["unit"] = S(item, "unit");
            row["paid_total"] = paid; row["remaining"] = S(inv, "status") == "cancelled" ? 0 : N(inv, "grand_total") - paid;
            return row;
        }
        [Rows("purchases")] static IEnumerable<Dictionary<string, object>> PurchaseRows(Ctx c) { return c.Tenant["invoices"].Where(i => S(i, "kind") == "purchase").Reverse().Select(i => InvoiceRow(c, i)); }
        [Rows("invoices")] static IEnumerable<Dictionary<string, object>> InvoiceRows(Ctx c) { return c.Tenant["invoices"].AsEnumerable().Reverse().Select(i => InvoiceRow(c, i)); }

        // ---- shipments ----
        static readonly string[] ShipmentKeys = { "shipment_date", "due_date", "shipment_no", "contact_id", "product_id", "warehouse_id", "vehicle_id", "source_supplier_contact_id", "gross_kg", "tare_kg", "quantity_ton",
            "sale_price_per_ton", "vat_rate", "carrier_contact_id", "freight_calc", "freight_rate", "account_id", "delivery_address", "notes" };

        /// <summary>Net kg and tons from gross and tare (tons as stored when there is no weighing), price and VAT from the product when blank,
        /// totals, freight per trip or per ton, status from the collections, and the shipment's stock move (out of its warehouse).</summary>
        public static void ComputeShipment(Ctx c, Dictionary<string, object> s)
        {
            var product = Product(c, s);
            decimal net = NetKg(s); s["net_kg"] = net; if (net > 0) s["quantity_ton"] = net / 1000m;
            decimal ton = N(s, "quantity_ton"); if (ton <= 0) throw new ErpError("Tonaj girin veya brüt / dara kg yazın.");
            if (!Has(s, "sale_price_per_ton")) s["sale_price_per_ton"] = N(product, "sell_price");
            if (!Has(s, "vat_rate")) s["vat_rate"] = N(product, "vat_rate");
            if (S(s, "freight_calc") != "ton") s["freight_calc"] = "trip";
            decimal sub = R2(ton * N(s, "sale_price_per_ton")), vat = R2(sub * N(s, "vat_rate") / 100m), rate = N(s, "freight_rate");
            if (N(s, "sale_price_per_ton") < 0 || N(s, "vat_rate") < 0 || rate < 0) throw new ErpError("Tutarlar negatif olamaz.");
            s["sale_subtotal"] = sub; s["vat_total"] = vat; s["grand_total"] = sub + vat; s["freight_amount"] = R2(S(s, "freight_calc") == "ton" ? rate * ton : rate);
            if (S(s, "status") != "cancelled") s["status"] = PayStatus(sub + vat, I(s, "id") > 0 ? Paid(c, "shipment_id", I(s, "id")) : 0);
            if (I(s, "id") > 0) SyncMove(c, "shipment", s, "out", FromTons(product, ton), S(s, "shipment_date"), S(s, "shipment_no"));
        }

        [Act("v10_shipment_create")]
        static object ShipmentCreate(Ctx c)
        {
            var data = c.Data; var s = new Dictionary<string, object>(); Put(s, data, ShipmentKeys);
            Need(s, "contact_id", "Müşteri cari seçin."); Product(c, s);
            if (!Has(s, "shipment_date")) s["shipment_date"] = Today();
            decimal paid = N(data, "paid_amount"); if (paid < 0) throw new ErpError("Tutarlar negatif olamaz.");
            ComputeShipment(c, s);
            if (paid > N(s, "grand_total")) throw new ErpError("Peşin tahsilat, sevkiyat toplamından büyük olamaz.");
            if (paid > 0) NeedAccount(c, "collection", I(s, "account_id"));
            if (!Has(s, "shipment_no")) s["shipment_no"] = NextNo(c, "shipments", "shipment_no", "SVK");
            Add(c, "shipments", s); Audit(c, "create", "shipment", I(s, "id"), S(s, "shipment_no") + (paid > 0 ? " · peşin " + paid.ToString("0.##") : ""));
            if (paid > 0) Pay(c, "collection", "shipment_id", s, I(s, "account_id"), paid, S(s, "shipment_date"), "Peşin · " + S(s, "shipment_no"));
            ComputeShipment(c, s);
            return Obj("id", I(s, "id"), "shipment_no", s["shipment_no"]);
        }

        [Rows("shipments")]
        static IEnumerable<Dictionary<string, object>> ShipmentRows(Ctx c)
        {
            return c.Tenant["shipments"].AsEnumerable().Reverse().Select(s => ShipmentRow(c, s));
        }
        static Dictionary<string, object> ShipmentRow(Ctx c, Dictionary<string, object> s)
        {
            var r = new Dictionary<string, object>(s); r["contact_name"] = NameOf(c, "contacts", s["contact_id"]); r["product_name"] = NameOf(c, "products", s["product_id"]);
            r["source_supplier_name"] = NameOf(c, "contacts", Get(s, "source_supplier_contact_id")); r["carrier_name"] = NameOf(c, "contacts", Get(s, "carrier_contact_id")); r["warehouse_name"] = NameOf(c, "warehouses", Get(s, "warehouse_id"));
            r["plate"] = NameOf(c, "vehicles", Get(s, "vehicle_id"), "plate"); r["paid_total"] = Paid(c, "shipment_id", I(s, "id")); return r;
        }

        // ---- weighings ----
        /// <summary>Net kg from gross and tare, tons from net kg; status ready once both weighings are in, else first.</summary>
        public static void ComputeWeighing(Ctx c, Dictionary<string, object> w)
        {
            decimal net = NetKg(w); w["net_kg"] = net; w["quantity_ton"] = net / 1000m;
            if (S(w, "status") != "cancelled") w["status"] = N(w, "gross_kg") > 0 && N(w, "tare_kg") > 0 ? "ready" : "first";
        }

        [Act("v10_weighing_create")]
        static object WeighingCreate(Ctx c)
        {
            var w = new Dictionary<string, object>(); Put(w, c.Data, "weigh_date", "slip_no", "contact_id", "product_id", "warehouse_id", "vehicle_id", "gross_kg", "tare_kg", "notes");
            if (N(w, "gross_kg") <= 0) throw new ErpError("Brüt kg girin.");
            if (!Has(w, "weigh_date")) w["weigh_date"] = Today();
            ComputeWeighing(c, w); if (!Has(w, "slip_no")) w["slip_no"] = NextNo(c, "weighings", "slip_no", "KNT");
            Add(c, "weighings", w); Audit(c, "create", "weighing", I(w, "id"), S(w, "slip_no"));
            return Obj();
        }

        [Rows("weighings")]
        static IEnumerable<Dictionary<string, object>> WeighingRows(Ctx c)
        {
            return c.Tenant["weighings"].AsEnumerable().Reverse().Select(w => { var r = new Dictionary<string, object>(w); r["contact_name"] = NameOf(c, "contacts", Get(w, "contact_id")); r["product_name"] = NameOf(c, "products", Get(w, "product_id"));
                r["warehouse_name"] = NameOf(c, "warehouses", Get(w, "warehouse_id")); r["plate"] = NameOf(c, "vehicles", Get(w, "vehicle_id"), "plate"); return r; });
        }
    }
}
