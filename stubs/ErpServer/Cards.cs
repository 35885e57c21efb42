// Stand-in for the Kömür ERP server: cards (contacts, products, warehouses, vehicles, accounts, instruments) and form options.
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
            var row = id == 0 ? Add(c, table, Obj("active", 1)) : Need(c, table, id);
            foreach (var pair in data) row[pair.Key] = pair.Value is string text ? text.Trim() : pair.Value;
            Audit(c, id == 0 ? "create" : "update", entity, I(row, "id"), S(row, entity == "vehicle" ? "plate" : entity == "instrument" ? "number" : "name"));
            return Obj("id", I(row, "id"));
        }

        static List<Dictionary<string, object>> Pick(IEnumerable<Dictionary<string, object>> rows, params string[] keys) { return rows.Where(r => I(r, "active") == 1 || !r.ContainsKey("active")).Select(r => keys.ToDictionary(k => k, k => Get(r, k))).ToList(); }

        [Act("v10_options")]
        static object Options(Ctx c)
        {
            var contacts = Pick(c.T["contacts"], "id", "name", "type");
            return Obj("data", Obj("contacts", contacts, "products", Pick(c.T["products"], "id", "name", "unit"), "warehouses", Pick(c.T["warehouses"], "id", "name"), "accounts", Pick(c.T["accounts"], "id", "name"),
                "categories", Pick(c.T["categories"], "id", "name", "type"), "carriers", contacts.Where(k => S(k, "type") != "customer").Select(k => Obj("id", k["id"], "name", k["name"])).ToList(), "vehicles", Pick(c.T["vehicles"], "id", "plate")));
        }
    }
}
