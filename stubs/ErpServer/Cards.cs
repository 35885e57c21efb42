// Stand-in for the Kömür ERP server: cards (contacts, products, warehouses, vehicles, accounts, instruments), their lists,
// form options, delete / archive, and the İşlem Geçmişi (audit) list.
using System.Collections.Generic;
using System.Linq;

namespace ErpServer
{
    public sealed partial class Erp
    {
        static readonly Dictionary<string, string> CardTables = new Dictionary<string, string> { ["contact"] = "contacts", ["product"] = "products", ["warehouse"] = "warehouses", ["vehicle"] = "vehicles", ["account"] = "accounts", ["instrument"] = "instruments" };

        [Act("v10_save")]
        static object SaveCard(Ctx c)
        {
            string entity = S(c.Body, "entity"), table;
            if (!CardTables.TryGetValue(entity, out table)) throw new ErpError("Kayıt türü tanımlı değil: " + entity);
            var data = c.Data; int id = c.Id;
            var row = id == 0 ? Add(c, table, entity == "instrument" ? Obj() : entity == "product" ? Obj("active", 1, "track_stock", 1) : Obj("active", 1)) : Need(c, table, id);
            foreach (var pair in data) row[pair.Key] = pair.Key == "active" || pair.Key.EndsWith("_id") ? I(data, pair.Key) : pair.Value is string text ? text.Trim() : pair.Value;
            Audit(c, id == 0 ? "create" : "update", entity, I(row, "id"), S(row, DossierKinds[entity][2]));
            return Obj("id", I(row, "id"));
        }

        // ---- the rows of the card lists: every stored field (the edit form starts from the row) and the derived columns ----
        static Dictionary<string, object> With(Dictionary<string, object> row, params object[] kv) { var r = new Dictionary<string, object>(row); foreach (var p in Obj(kv)) r[p.Key] = p.Value; return r; }
        static IEnumerable<Dictionary<string, object>> Newest(Ctx c, string table) { return c.Tenant[table].OrderByDescending(r => I(r, "id")); }

        [Rows("contacts")] static IEnumerable<Dictionary<string, object>> ContactRows(Ctx c) { return Newest(c, "contacts").Select(r => With(r, "balance", ContactBalance(c, I(r, "id")))); }
        [Rows("warehouses")] static IEnumerable<Dictionary<string, object>> WarehouseRows(Ctx c) { return Newest(c, "warehouses"); }
        [Rows("accounts")] static IEnumerable<Dictionary<string, object>> AccountRows(Ctx c) { return Newest(c, "accounts").Select(r => With(r, "balance", AccountBalance(c, I(r, "id")))); }
        [Rows("instruments")] static IEnumerable<Dictionary<string, object>> InstrumentRows(Ctx c) { return c.Tenant["instruments"].OrderBy(r => S(r, "due_date")).Select(r => With(r, "contact_name", NameOf(c, "contacts", Get(r, "contact_id")))); }
        [Rows("audit")] static IEnumerable<Dictionary<string, object>> AuditRows(Ctx c) { return Newest(c, "audit"); }

        [Rows("products")]
        static IEnumerable<Dictionary<string, object>> ProductRows(Ctx c)
        {
            return Newest(c, "products").Select(r => { decimal stock = Stock(c, I(r, "id")); return With(r, "current_stock", stock, "stock_state", StockState(r, stock)); });
        }
        /// <summary>The product list's Durum: Pasif for an archived card, Kritik below its minimum, Stok yok at zero, else Hazır.</summary>
        public static string StockState(Dictionary<string, object> product, decimal stock)
        {
            return I(product, "active") == 0 ? "Pasif" : stock <= 0 ? "Stok yok" : stock < N(product, "min_stock") ? "Kritik" : "Hazır";
        }

        [Rows("vehicles")]
        static IEnumerable<Dictionary<string, object>> VehicleRows(Ctx c)
        {
            return Newest(c, "vehicles").Select(r =>
            {
                var trips = c.Tenant["shipments"].Where(s => Live(s) && I(s, "vehicle_id") == I(r, "id")).ToList();
                return With(r, "carrier_name", NameOf(c, "contacts", Get(r, "carrier_contact_id")), "total_trips", trips.Count, "total_carried_ton", trips.Sum(s => N(s, "quantity_ton")));
            });
        }

        static List<Dictionary<string, object>> Pick(IEnumerable<Dictionary<string, object>> rows, params string[] keys) { return rows.Where(r => I(r, "active") == 1 || !r.ContainsKey("active")).Select(r => keys.ToDictionary(k => k, k => Get(r, k))).ToList(); }

        [Act("v10_options")]
        static object Options(Ctx c)
        {
            var contacts = Pick(c.Tenant["contacts"], "id", "name", "type");
            var data = Obj("contacts", contacts, "products", Pick(c.Tenant["products"], "id", "name", "unit"), "warehouses", Pick(c.Tenant["warehouses"], "id", "name"), "accounts", Pick(c.Tenant["accounts"], "id", "name"),
                "categories", Pick(c.Tenant["categories"], "id", "name", "type"), "carriers", contacts.Where(k => S(k, "type") != "customer").Select(k => Obj("id", k["id"], "name", k["name"])).ToList(), "vehicles", Pick(c.Tenant["vehicles"], "id", "plate"));
            if (S(c.Body, "form") == "user")
            {
                data["role_templates"] = RoleTemplates.ToDictionary(p => p.Key, p => (object)Obj("label", p.Value[0], "perms", p.Value.Skip(1).ToList()));
                data["permission_catalog"] = PermissionCatalog;
                var user = CompanyUsers(c).FirstOrDefault(u => I(u, "id") == I(c.Body, "user_id"));
                data["current_permissions"] = user == null ? new List<string>() : Get(user, "permissions");
            }
            return Obj("data", data);
        }

        // ---- delete: a card other records use is archived (active 0), else removed ----
        [Act("v10_delete")]
        static object Delete(Ctx c)
        {
            string entity = S(c.Body, "entity"), table; int id = c.Id;
            if (entity == "transaction")
            {
                var tx = Need(c, "transactions", id);
                // a transfer is two rows written together: the pair goes with it
                c.Tenant["transactions"].RemoveAll(t => t == tx || I(tx, "transfer_id") > 0 && I(t, "transfer_id") == I(tx, "transfer_id"));
                var inv = Find(c, "invoices", I(tx, "invoice_id")); if (inv != null) Settle(c, inv);
                var sh = Find(c, "shipments", I(tx, "shipment_id")); if (sh != null) Settle(c, sh, "shipment_id");
                Audit(c, "delete", "transaction", id, S(tx, "description").Length > 0 ? S(tx, "description") : S(tx, "type") + " " + N(tx, "amount"));
                return Obj();
            }
            if (!CardTables.TryGetValue(entity, out table)) throw new ErpError("Kayıt türü tanımlı değil: " + entity);
            var row = Need(c, table, id); string key = entity + "_id";
            bool used = c.Tenant.Tables.Where(t => t.Key != "audit").SelectMany(t => t.Value).Any(r => r != row && r.Any(p => p.Key.EndsWith(key) && I(r, p.Key) == id));
            if (used) row["active"] = 0; else c.Tenant[table].Remove(row);
            Audit(c, used ? "archive" : "delete", entity, id, S(row, DossierKinds[entity][2]) + (used ? " · başka kayıtlarda kullanıldığı için pasife alındı" : ""));
            return Obj();
        }
    }
}
