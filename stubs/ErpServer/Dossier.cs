// Stand-in for the Kömür ERP server: record dossiers (v10_dossier) for every kind the client opens. One generic details
// section over a record's fields, plus a contact's statement, an account's ledger, an invoice's or quote's lines and a
// vehicle's shipments; cards, links and rows are all computed from the stored rows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Row = System.Collections.Generic.Dictionary<string, object>;

namespace ErpServer
{
    public sealed partial class Erp
    {
        // kind -> table, caption, the field that names it
        static readonly Dictionary<string, string[]> DossierKinds = new Dictionary<string, string[]> {
            ["invoice"] = new[] { "invoices", "Fatura", "number" }, ["quote"] = new[] { "quotes", "Teklif", "number" }, ["shipment"] = new[] { "shipments", "Sevkiyat", "shipment_no" },
            ["weighing"] = new[] { "weighings", "Kantar fişi", "slip_no" }, ["transaction"] = new[] { "transactions", "Finans hareketi", "description" }, ["approval"] = new[] { "approvals", "Düzeltme talebi", "reason" },
            ["audit"] = new[] { "audit", "İşlem geçmişi", "detail" }, ["user"] = new[] { "users", "Kullanıcı", "name" }, ["contact"] = new[] { "contacts", "Cari hesap", "name" },
            ["product"] = new[] { "products", "Kömür / ürün kartı", "name" }, ["warehouse"] = new[] { "warehouses", "Depo / saha", "name" }, ["vehicle"] = new[] { "vehicles", "Araç ve sefer geçmişi", "plate" },
            ["account"] = new[] { "accounts", "Kasa / banka hesabı", "name" }, ["instrument"] = new[] { "instruments", "Çek / senet", "number" } };
        // reference field -> table, dossier kind, label, name field
        static readonly Dictionary<string, string[]> DossierRefs = new Dictionary<string, string[]> {
            ["contact_id"] = new[] { "contacts", "contact", "Cari", "name" }, ["source_supplier_contact_id"] = new[] { "contacts", "contact", "Kömürün tedarikçisi", "name" },
            ["carrier_contact_id"] = new[] { "contacts", "contact", "Nakliyeci", "name" }, ["product_id"] = new[] { "products", "product", "Kömür / ürün", "name" },
            ["warehouse_id"] = new[] { "warehouses", "warehouse", "Depo / saha", "name" }, ["vehicle_id"] = new[] { "vehicles", "vehicle", "Araç", "plate" },
            ["account_id"] = new[] { "accounts", "account", "Kasa / banka", "name" }, ["category_id"] = new[] { "categories", "", "Kategori", "name" },
            ["invoice_id"] = new[] { "invoices", "invoice", "Fatura", "number" }, ["shipment_id"] = new[] { "shipments", "shipment", "Sevkiyat", "shipment_no" } };
        static readonly Dictionary<string, string> DossierLabels = "name:Ad / unvan;type:Tür;tax_office:Vergi dairesi;tax_no:Vergi no;phone:Telefon;email:E-posta;address:Adres;opening_balance:Açılış bakiyesi ₺;credit_limit:Kredi limiti ₺;notes:Not;active:Durum;sku:Ürün kodu;barcode:Barkod;coal_type:Kömür türü;origin:Menşei;unit:Birim;buy_price:Alış fiyatı ₺;sell_price:Satış fiyatı ₺;vat_rate:KDV %;min_stock:Asgari stok;track_stock:Stok takibi;plate:Plaka;driver_name:Şoför;driver_phone:Şoför telefonu;capacity_ton:Kapasite ton;bank_name:Banka;iban:IBAN;currency:Para birimi;kind:Tür;direction:Yön;issue_date:Düzenleme tarihi;due_date:Vade;amount:Tutar ₺;bank:Banka;number:Belge no;status:Durum;description:Açıklama;document_type:Belge türü;gross_kg:Brüt kg;tare_kg:Dara kg;net_kg:Net kg;subtotal:Ara toplam ₺;discount_total:İskonto ₺;vat_total:KDV ₺;grand_total:Genel toplam ₺;record_source:Kayıt kaynağı;quote_date:Teklif tarihi;valid_until:Geçerlilik tarihi;shipment_no:Sevkiyat no;shipment_date:Sevkiyat tarihi;quantity_ton:Tonaj;sale_price_per_ton:Satış ₺ / ton;sale_subtotal:Satış tutarı ₺ (KDV hariç);freight_calc:Nakliye hesabı;freight_rate:Nakliye birim fiyatı ₺;freight_amount:Nakliye tutarı ₺;delivery_address:Teslimat adresi;weigh_date:Tartı tarihi;slip_no:Fiş no;tx_date:Tarih;entity_type:Kayıt türü;entity_id:Kayıt no;reason:Gerekçe;requester_name:Talep eden;reviewer_name:İnceleyen;review_note:İnceleme notu;reviewed_at:İnceleme zamanı;actor_name:Kullanıcı;action:İşlem;entity:Kayıt türü;detail:Detay;role:Hesap rolü;access_role:Yetki rolü;created_at:Kayıt zamanı;old_snapshot_json:Önceki değerler;payload_json:İstenen değerler;cancelled:İptal edildi;paid_total:Ödenen / tahsil edilen ₺;remaining:Kalan ₺;balance:Güncel bakiye ₺;current_stock:Güncel stok;quantity:Miktar;unit_price:Birim fiyat ₺;discount_rate:İskonto %;line_total:Satır toplamı ₺;trips:Sefer sayısı;carried_ton:Taşınan ton"
            .Split(';').Select(p => p.Split(':')).ToDictionary(p => p[0], p => p[1]);
        static readonly string[] DossierHidden = { "id", "tenant_id", "password_hash", "permissions", "transfer_id" };
        const string StatementColumns = "date|Tarih;type|İşlem;number|Belge;description|Açıklama;debit|Borç ₺|n;credit|Alacak ₺|n;balance|Bakiye ₺|n";

        public static Row DossierRecord(Ctx c, string kind, int id)
        {
            if (!DossierKinds.ContainsKey(kind)) throw new ErpError("Kayıt türü tanımlı değil: " + kind);
            var row = kind == "user" ? CompanyUsers(c).FirstOrDefault(u => I(u, "id") == id) : Find(c, DossierKinds[kind][0], id);
            return row ?? throw new ErpError("Kayıt bulunamadı.", 404);
        }
        static string Tl(decimal v) => v.ToString("N2", Turkish);
        static bool DossierNumeric(string key) => !key.EndsWith("_id") && key != "track_stock" && new[] { "_kg", "ton", "amount", "total", "price", "_rate", "balance", "limit", "quantity", "stock", "paid", "remaining", "trips" }.Any(key.Contains);
        static string DayOf(Row r, params string[] keys) { var d = keys.Select(k => S(r, k)).FirstOrDefault(v => v.Length > 0) ?? ""; return d.Length >= 10 ? d.Substring(0, 10) : S(r, "created_at").Length >= 10 ? S(r, "created_at").Substring(0, 10) : ""; }
        static Row DossierCard(string label, decimal value, string unit = "₺") => Obj("label", label, "value", value, "unit", unit);
        static Row Pointing(Row row, string entity, object id) { row["_target_entity"] = entity; row["_target_id"] = id; return row; }

        /// <summary>A contact's movements in date order: invoices, shipments, collections and payments (debit: they owe us more); ContactBalance sums them.</summary>
        public static List<Row> ContactMovements(Ctx c, int contactId)
        {
            var list = new List<Row>();
            foreach (var i in c.Tenant["invoices"].Where(i => Live(i) && I(i, "contact_id") == contactId)) { bool buy = S(i, "kind") == "purchase"; list.Add(Pointing(Obj("date", DayOf(i, "issue_date"), "type", buy ? "Alış faturası" : "Satış faturası", "number", S(i, "number"), "description", Has(i, "notes") ? S(i, "notes") : (buy ? "Alış / mal kabul" : "Satış faturası"), "debit", buy ? 0m : N(i, "grand_total"), "credit", buy ? N(i, "grand_total") : 0m, "_order", I(i, "id")), "invoice", i["id"])); }
            foreach (var s in c.Tenant["shipments"].Where(s => Live(s) && I(s, "contact_id") == contactId)) list.Add(Pointing(Obj("date", DayOf(s, "shipment_date"), "type", "Sevkiyat", "number", S(s, "shipment_no"), "description", (NameOf(c, "products", Get(s, "product_id")) + " " + N(s, "quantity_ton").ToString("N3", Turkish) + " ton " + NameOf(c, "vehicles", Get(s, "vehicle_id"), "plate")).Trim(), "debit", N(s, "grand_total"), "credit", 0m, "_order", I(s, "id")), "shipment", s["id"]));
            foreach (var t in Transactions(c).Where(t => I(t, "contact_id") == contactId && S(t, "type") is "collection" or "payment")) { bool col = S(t, "type") == "collection"; list.Add(Pointing(Obj("date", DayOf(t, "tx_date"), "type", col ? "Tahsilat" : "Ödeme", "number", I(t, "invoice_id") > 0 ? NameOf(c, "invoices", Get(t, "invoice_id"), "number") : NameOf(c, "shipments", Get(t, "shipment_id"), "shipment_no"), "description", Has(t, "description") ? S(t, "description") : NameOf(c, "accounts", Get(t, "account_id")), "debit", col ? 0m : N(t, "amount"), "credit", col ? N(t, "amount") : 0m, "_order", I(t, "id")), "transaction", t["id"])); }
            return list.OrderBy(r => S(r, "date"), StringComparer.Ordinal).ThenBy(r => I(r, "_order")).ToList();
        }

        /// <summary>The statement of a contact over [from, to]: opening (balance before from), debit, credit, closing and the rows with a running balance.</summary>
        public static Row ContactStatement(Ctx c, int contactId, string from, string to)
        {
            var all = ContactMovements(c, contactId); decimal opening = N(Find(c, "contacts", contactId), "opening_balance") + all.Where(r => string.CompareOrdinal(S(r, "date"), from) < 0).Sum(r => N(r, "debit") - N(r, "credit")), balance = opening;
            var rows = all.Where(r => InRange(S(r, "date"), from, to)).ToList();
            foreach (var r in rows) { r.Remove("_order"); r["balance"] = balance += N(r, "debit") - N(r, "credit"); }
            return Obj("from", from, "to", to, "row_count", rows.Count, "opening", opening, "debit", rows.Sum(r => N(r, "debit")), "credit", rows.Sum(r => N(r, "credit")), "closing", balance, "rows", rows);
        }

        /// <summary>Field/value rows of a record (with its computed figures), in the order the record keeps them.</summary>
        static List<Row> DetailRows(Ctx c, Row rec)
        {
            var rows = new List<Row>();
            foreach (var pair in rec.Where(p => !DossierHidden.Contains(p.Key) && !p.Key.StartsWith("_") && (p.Value == null || p.Value is string || p.Value.GetType().IsPrimitive || p.Value is decimal)))
            {
                string key = pair.Key, text = S(rec, key), label; string[] r;
                if (DossierRefs.TryGetValue(key, out r)) { rows.Add(Obj("field", r[2], "value", NameOf(c, r[0], pair.Value, r[3]), "format_key", "")); continue; }
                if (DossierNumeric(key) && decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) text = v.ToString(key == "trips" ? "N0" : !key.Contains("price") && (key.EndsWith("_kg") || key.Contains("ton") || key.Contains("quantity") || key.Contains("stock")) ? "N3" : "N2", Turkish);
                rows.Add(Obj("field", DossierLabels.TryGetValue(key, out label) ? label : key, "value", text, "format_key", key));
            }
            return rows;
        }

        [Act("v10_dossier")]
        static object DossierAct(Ctx c)
        {
            string kind = S(c.Body, "entity"), q = S(c.Body, "q").Trim(), mode = S(c.Body, "mode"); var (from, to) = Range(c);
            int id = c.Id; var rec = new Row(DossierRecord(c, kind, id)); string title = S(rec, DossierKinds[kind][2]);
            var cards = new List<Row>(); var links = new List<Row>(); var sections = new List<Row> { Obj("key", "details", "label", "Kayıt bilgileri") };
            string columns = "field|Alan;value|Değer", summary = "", note = "", range = DateTime.ParseExact(from, "yyyy-MM-dd", null).ToString("dd.MM.yyyy") + " – " + DateTime.ParseExact(to, "yyyy-MM-dd", null).ToString("dd.MM.yyyy");
            List<Row> rows = null; Func<Row, bool> inRange = r => InRange(S(r, "date"), from, to);
            foreach (var pair in rec) { string[] r; if (DossierRefs.TryGetValue(pair.Key, out r) && r[1] != "" && I(rec, pair.Key) > 0 && Find(c, r[0], I(rec, pair.Key)) != null) links.Add(Obj("label", r[2] + ": " + NameOf(c, r[0], pair.Value, r[3]), "entity", r[1], "id", I(rec, pair.Key))); }
            if (kind is "approval" or "audit") { string e = S(rec, kind == "audit" ? "entity" : "entity_type"); if (e == "purchase") e = "invoice"; if (DossierKinds.ContainsKey(e) && I(rec, "entity_id") > 0) links.Add(Obj("label", "İlgili kayıt #" + I(rec, "entity_id"), "entity", e, "id", I(rec, "entity_id"))); }
            switch (kind)
            {
                case "contact":
                    var st = ContactStatement(c, id, from, to); rec["balance"] = ContactBalance(c, id); sections.Add(Obj("key", "statement", "label", "Cari ekstre"));
                    cards.AddRange(new[] { DossierCard("Güncel bakiye", ContactBalance(c, id)), DossierCard("Dönem başı bakiye", N(st, "opening")), DossierCard("Dönem borç", N(st, "debit")), DossierCard("Dönem alacak", N(st, "credit")), DossierCard("Dönem sonu bakiye", N(st, "closing")), DossierCard("Kredi limiti", N(rec, "credit_limit")) });
                    if (mode == "statement") { rows = (List<Row>)st["rows"]; columns = StatementColumns; summary = "Dönem başı: " + Tl(N(st, "opening")) + " ₺ · Borç: " + Tl(N(st, "debit")) + " ₺ · Alacak: " + Tl(N(st, "credit")) + " ₺ · Dönem sonu: " + Tl(N(st, "closing")) + " ₺   "; note = "Pozitif bakiye carinin borcudur; çift tıklayınca belge açılır."; }
                    break;
                case "invoice": case "quote":
                    string key = kind + "_id"; var items = c.Tenant[kind + "_items"].Where(i => I(i, key) == id).ToList(); sections.Add(Obj("key", "items", "label", "Kalemler"));
                    decimal paid = kind == "invoice" ? Paid(c, "invoice_id", id) : 0; if (kind == "invoice") { rec["paid_total"] = paid; rec["remaining"] = N(rec, "grand_total") - paid; }
                    cards.AddRange(new[] { DossierCard("Genel toplam", N(rec, "grand_total")), DossierCard("KDV", N(rec, "vat_total")), DossierCard(kind == "invoice" ? "Ödenen / tahsil edilen" : "İskonto", kind == "invoice" ? paid : N(rec, "discount_total")), DossierCard(kind == "invoice" ? "Kalan" : "Kalem sayısı", kind == "invoice" ? N(rec, "grand_total") - paid : items.Count, kind == "invoice" ? "₺" : "adet") });
                    if (mode == "items") { columns = "product_name|Kömür / ürün;description|Açıklama;quantity|Miktar|n;unit|Birim;unit_price|Birim fiyat ₺|n;discount_rate|İskonto %|n;vat_rate|KDV %|n;line_total|Toplam ₺|n"; rows = items.Select(i => Pointing(Obj("product_name", NameOf(c, "products", Get(i, "product_id")), "description", S(i, "description"), "quantity", N(i, "quantity"), "unit", S(i, "unit"), "unit_price", N(i, "unit_price"), "discount_rate", N(i, "discount_rate"), "vat_rate", N(i, "vat_rate"), "line_total", N(i, "line_total")), "product", I(i, "product_id"))).ToList(); summary = items.Count + " kalem · Ara toplam " + Tl(N(rec, "subtotal")) + " ₺ · KDV " + Tl(N(rec, "vat_total")) + " ₺ · Genel toplam " + Tl(N(rec, "grand_total")) + " ₺"; }
                    break;
                case "account":
                    var moves = Transactions(c).Where(t => I(t, "account_id") == id).OrderBy(t => DayOf(t, "tx_date"), StringComparer.Ordinal).ThenBy(t => I(t, "id")).ToList(); decimal bal = N(rec, "opening_balance") + moves.Where(t => string.CompareOrdinal(DayOf(t, "tx_date"), from) < 0).Sum(AccountEffect);
                    var ledger = moves.Where(t => InRange(DayOf(t, "tx_date"), from, to)).Select(t => Pointing(Obj("date", DayOf(t, "tx_date"), "type", S(t, "type"), "contact_name", NameOf(c, "contacts", Get(t, "contact_id")), "description", S(t, "description"), "category_name", NameOf(c, "categories", Get(t, "category_id")), "incoming", Math.Max(0, AccountEffect(t)), "outgoing", Math.Max(0, -AccountEffect(t)), "balance", bal += AccountEffect(t)), "transaction", t["id"])).ToList();
                    rec["balance"] = AccountBalance(c, id); sections.Add(Obj("key", "ledger", "label", "Hesap hareketleri"));
                    cards.AddRange(new[] { DossierCard("Güncel bakiye", AccountBalance(c, id)), DossierCard("Dönem girişi", ledger.Sum(r => N(r, "incoming"))), DossierCard("Dönem çıkışı", ledger.Sum(r => N(r, "outgoing"))), DossierCard("Hareket sayısı", ledger.Count, "adet") });
                    if (mode == "ledger") { rows = ledger; columns = "date|Tarih;type|İşlem;contact_name|Cari;description|Açıklama;category_name|Kategori;incoming|Giriş ₺|n;outgoing|Çıkış ₺|n;balance|Bakiye ₺|n"; summary = "Dönem girişi " + Tl(ledger.Sum(r => N(r, "incoming"))) + " ₺ · Dönem çıkışı " + Tl(ledger.Sum(r => N(r, "outgoing"))) + " ₺ · Dönem sonu bakiye " + Tl(bal) + " ₺"; }
                    break;
                case "vehicle":
                    var trips = c.Tenant["shipments"].Where(s => Live(s) && I(s, "vehicle_id") == id).Select(s => Pointing(Obj("date", DayOf(s, "shipment_date"), "shipment_no", S(s, "shipment_no"), "contact_name", NameOf(c, "contacts", Get(s, "contact_id")), "product_name", NameOf(c, "products", Get(s, "product_id")), "quantity_ton", N(s, "quantity_ton"), "freight_amount", N(s, "freight_amount"), "grand_total", N(s, "grand_total"), "status", S(s, "status")), "shipment", s["id"])).OrderBy(r => S(r, "date"), StringComparer.Ordinal).Where(inRange).ToList();
                    rec["trips"] = trips.Count; rec["carried_ton"] = trips.Sum(r => N(r, "quantity_ton")); sections.Add(Obj("key", "shipments", "label", "Seferler / sevkiyatlar"));
                    cards.AddRange(new[] { DossierCard("Sefer", trips.Count, "adet"), DossierCard("Taşınan", trips.Sum(r => N(r, "quantity_ton")), "ton"), DossierCard("Nakliye tutarı", trips.Sum(r => N(r, "freight_amount"))), DossierCard("Sevkiyat tutarı", trips.Sum(r => N(r, "grand_total"))) });
                    if (mode == "shipments") { rows = trips; columns = "date|Tarih;shipment_no|Sevkiyat;contact_name|Müşteri;product_name|Kömür;quantity_ton|Ton|n;freight_amount|Nakliye ₺|n;grand_total|Toplam ₺|n;status|Durum"; summary = trips.Count + " sefer · " + trips.Sum(r => N(r, "quantity_ton")).ToString("N3", Turkish) + " ton · " + range; }
                    break;
                case "shipment":
                    decimal got = Paid(c, "shipment_id", id); rec["paid_total"] = got; rec["remaining"] = N(rec, "grand_total") - got;
                    cards.AddRange(new[] { DossierCard("Tonaj", N(rec, "quantity_ton"), "ton"), DossierCard("Genel toplam", N(rec, "grand_total")), DossierCard("Tahsil edilen", got), DossierCard("Kalan alacak", N(rec, "grand_total") - got), DossierCard("Nakliye", N(rec, "freight_amount")) });
                    break;
                case "product":
                    rec["current_stock"] = Stock(c, id); cards.AddRange(new[] { DossierCard("Güncel stok", Stock(c, id), S(rec, "unit")), DossierCard("Alış fiyatı", N(rec, "buy_price")), DossierCard("Satış fiyatı", N(rec, "sell_price")), DossierCard("Asgari stok", N(rec, "min_stock"), S(rec, "unit")) });
                    break;
                case "warehouse":
                    var stocked = c.Tenant["products"].Select(p => Stock(c, I(p, "id"), id)).Where(v => v != 0).ToList(); cards.AddRange(new[] { DossierCard("Stoklu ürün", stocked.Count, "adet"), DossierCard("Toplam miktar", stocked.Sum(), "ton") });
                    break;
                case "weighing": cards.AddRange(new[] { DossierCard("Brüt", N(rec, "gross_kg"), "kg"), DossierCard("Dara", N(rec, "tare_kg"), "kg"), DossierCard("Net", N(rec, "net_kg"), "kg"), DossierCard("Tonaj", N(rec, "quantity_ton"), "ton") }); break;
                case "transaction": case "instrument": cards.Add(DossierCard("Tutar", N(rec, "amount"))); break;
            }
            if (!sections.Any(s => S(s, "key") == mode)) mode = "details";
            if (mode == "details") { rows = DetailRows(c, rec); summary = DossierKinds[kind][1] + " · " + title; note = links.Count > 0 ? "Bağlı kayıtlar yukarıdaki düğmelerle açılır." : ""; }
            if (q.Length > 0) rows = rows.Where(r => r.Where(p => !p.Key.StartsWith("_")).Any(p => Turkish.CompareInfo.IndexOf(Convert.ToString(p.Value, Turkish), q, CompareOptions.IgnoreCase) >= 0)).ToList();
            int offset = Math.Max(0, I(c.Body, "offset"));
            return Obj("data", Obj("mode", mode, "title", title.Length > 0 ? title : DossierKinds[kind][1] + " #" + id, "caption", DossierKinds[kind][1], "scope", mode == "details" ? "Kayıt #" + id : range + (q.Length > 0 ? " · Arama: " + q : ""),
                "links", links, "sections", sections, "cards", cards, "columns", columns, "rows", rows.Skip(offset).Take(100).ToList(), "total", rows.Count, "summary", summary, "note", note));
        }
    }
}
