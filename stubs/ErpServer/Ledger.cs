// Stand-in for the Kömür ERP server: the shared tables and the figures derived from them.
// Tables of a company (Tenant[name]); every row has id and created_at, numbers are decimal, dates yyyy-MM-dd, flags 1|0:
//  contacts (name, type customer|supplier|both, tax_office, tax_no, phone, email, address, opening_balance, credit_limit, notes, active)
//  products (name, sku, barcode, coal_type, origin, unit, buy_price, sell_price, vat_rate, min_stock, track_stock, active)
//  warehouses (name, address, active), vehicles (plate, driver_name, driver_phone, carrier_contact_id, capacity_ton, notes, active)
//  accounts (name, type cash|bank|credit_card, bank_name, iban, currency, opening_balance, active), categories (name, type income|expense)
//  instruments (kind, direction, contact_id, issue_date, due_date, amount, bank, number, status, description)
//  invoices (kind sales|purchase, number, document_type, issue_date, due_date, contact_id, warehouse_id, vehicle_id, gross_kg, tare_kg, net_kg,
//            subtotal, discount_total, vat_total, grand_total, account_id, notes, record_source, status open|partial|paid|cancelled)
//  invoice_items / quote_items (invoice_id | quote_id, product_id, description, quantity, unit, unit_price, discount_rate, vat_rate, line_total)
//  quotes (number, quote_date, valid_until, contact_id, status draft|sent|accepted|rejected, notes, subtotal, discount_total, vat_total, grand_total)
//  shipments (shipment_no, shipment_date, due_date, contact_id, product_id, warehouse_id, vehicle_id, source_supplier_contact_id, gross_kg, tare_kg,
//             net_kg, quantity_ton, sale_price_per_ton, vat_rate, sale_subtotal, vat_total, grand_total, carrier_contact_id, freight_calc trip|ton,
//             freight_rate, freight_amount, account_id, delivery_address, notes, status open|partial|paid|cancelled)
//  weighings (weigh_date, slip_no, contact_id, product_id, warehouse_id, vehicle_id, gross_kg, tare_kg, net_kg, quantity_ton, notes, status)
//  transactions (tx_date, type collection|payment|income|expense|transfer_in|transfer_out, account_id, contact_id, category_id, amount,
//                currency, description, invoice_id, shipment_id, cancelled 1 when its document was cancelled)
//  stock_moves (product_id, warehouse_id, move_date, direction in|out, quantity, source_type stock_count|adjustment|transfer|purchase|invoice|shipment,
//               source_id (the document's id), stock_effect 1|0 (0 once its document is cancelled), reason, document_no, contact_id)
//  approvals (entity_type shipment|weighing, entity_id, reason, old_snapshot_json, payload_json, status pending|approved|rejected,
//             requester_name, reviewer_name, review_note, reviewed_at), audit (actor_name, action, entity, entity_id, detail)
// A table is found by name and a row by id (Add, Find, Need in Server.cs); figures such as balances and stock are computed from the rows
// here, never stored.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace ErpServer
{
    /// <summary>Marks the method that gives the rows of a v10_list module.</summary>
    [AttributeUsage(AttributeTargets.Method)] public sealed class Rows : Attribute { public readonly string Module; public Rows(string module) { Module = module; } }

    public sealed partial class Erp
    {
        static readonly Dictionary<string, MethodInfo> RowSources = typeof(Erp).GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Where(m => m.GetCustomAttribute<Rows>() != null).ToDictionary(m => m.GetCustomAttribute<Rows>().Module);
        static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

        public static List<Dictionary<string, object>> RowsOf(Ctx c, string module)
        {
            MethodInfo source;
            if (!RowSources.TryGetValue(module, out source)) throw new ErpError("Liste tanımlı değil: " + module);
            return ((IEnumerable<Dictionary<string, object>>)source.Invoke(null, new object[] { c })).ToList();
        }

        [Act("v10_list")]
        static object List(Ctx c)
        {
            string module = S(c.Body, "module"), type = S(c.Body, "contact_type"), q = S(c.Body, "q").Trim();
            var rows = RowsOf(c, module);
            if (module == "contacts" && type.Length > 0) rows = rows.Where(r => S(r, "type") == type || (type != "both" && S(r, "type") == "both")).ToList();
            if (q.Length > 0) rows = rows.Where(r => r.Values.OfType<string>().Any(v => Turkish.CompareInfo.IndexOf(v, q, CompareOptions.IgnoreCase) >= 0)).ToList();
            int offset = Math.Max(0, I(c.Body, "offset"));
            return Obj("data", rows.Skip(offset).Take(100).ToList(), "has_more", rows.Count > offset + 100);
        }

        /// <summary>A weight in a product's unit: tons for Ton (or no unit), kg for Kg.</summary>
        public static bool InTons(Dictionary<string, object> product) { return S(product, "unit") is "" or "Ton"; }
        public static decimal FromTons(Dictionary<string, object> product, decimal ton) { return S(product, "unit") == "Kg" ? ton * 1000m : ton; }
        /// <summary>A request's from/to (from 2000 up to today when not given); a start after the end is refused.</summary>
        public static (string from, string to) Range(Ctx c)
        {
            string from = Has(c.Body, "from") ? S(c.Body, "from") : "2000-01-01", to = Has(c.Body, "to") ? S(c.Body, "to") : Today();
            if (string.CompareOrdinal(from, to) > 0) throw new ErpError("Başlangıç tarihi bitiş tarihinden sonra olamaz.");
            return (from, to);
        }
        public static bool InRange(string date, string from, string to) { return string.CompareOrdinal(date, from) >= 0 && string.CompareOrdinal(date, to) <= 0; }
        public static bool Live(Dictionary<string, object> r) { return S(r, "status") != "cancelled" && I(r, "cancelled") != 1; }
        public static IEnumerable<Dictionary<string, object>> Transactions(Ctx c) { return c.Tenant["transactions"].Where(Live); }

        /// <summary>Stock of a product, in one warehouse or (0) in all: the moves that count (stock_effect 1), in less out.</summary>
        public static decimal Stock(Ctx c, int productId, int warehouseId = 0)
        {
            return c.Tenant["stock_moves"].Where(m => I(m, "product_id") == productId && I(m, "stock_effect") == 1 && (warehouseId == 0 || I(m, "warehouse_id") == warehouseId)).Sum(m => S(m, "direction") == "in" ? N(m, "quantity") : -N(m, "quantity"));
        }

        /// <summary>Positive: the contact owes us. Opening + sales + shipments - purchases - collections + payments.</summary>
        public static decimal ContactBalance(Ctx c, int contactId)
        {
            return N(Find(c, "contacts", contactId), "opening_balance") + ContactMovements(c, contactId).Sum(r => N(r, "debit") - N(r, "credit"));
        }

        /// <summary>Opening + collection + income + transfer_in - payment - expense - transfer_out.</summary>
        public static decimal AccountBalance(Ctx c, int accountId)
        {
            return N(Find(c, "accounts", accountId), "opening_balance") + Transactions(c).Where(t => I(t, "account_id") == accountId).Sum(t => AccountEffect(t));
        }
        public static decimal AccountEffect(Dictionary<string, object> t) { string type = S(t, "type"); return type is "collection" or "income" or "transfer_in" ? N(t, "amount") : type is "payment" or "expense" or "transfer_out" ? -N(t, "amount") : 0; }

        /// <summary>What was paid or collected against an invoice or a shipment.</summary>
        public static decimal Paid(Ctx c, string key, int id) { return Transactions(c).Where(t => I(t, key) == id).Sum(t => N(t, "amount")); }
        public static string PayStatus(decimal total, decimal paid) { return paid <= 0 ? "open" : paid >= total ? "paid" : "partial"; }
    }
}
