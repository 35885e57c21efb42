// Stand-in for the Kömür ERP server: the company's staff users, their access roles and permissions (Kullanıcı / Yetki).
using System.Collections.Generic;
using System.Linq;

namespace ErpServer
{
    public sealed partial class Erp
    {
        /// <summary>Every permission string the client checks (Catalog.Modules, MainForm.Can) with its Turkish label.</summary>
        static readonly Dictionary<string, object> PermissionCatalog = Obj(
            "purchases.view", "Alış / mal kabul görüntüleme", "purchases.manage", "Alış / mal kabul kaydetme", "shipments.view", "Sevkiyat görüntüleme", "shipments.create", "Sevkiyat oluşturma",
            "shipments.financial", "Sevkiyat fiyat ve tutarları", "shipments.request_edit", "Sevkiyat düzeltme talebi", "weighings.view", "Kantar görüntüleme", "weighings.create", "Kantar tartısı oluşturma",
            "weighings.request_edit", "Kantar düzeltme talebi", "vehicles.view", "Araç / şoför görüntüleme", "vehicles.manage", "Araç / şoför yönetimi", "contacts.view", "Cari görüntüleme", "contacts.manage", "Cari yönetimi",
            "products.view", "Kömür / ürün görüntüleme", "products.manage", "Kömür / ürün yönetimi", "stock.view", "Stok hareketleri görüntüleme", "stock.manage", "Stok düzeltme ve transfer",
            "warehouses.view", "Depo / saha görüntüleme", "warehouses.manage", "Depo / saha yönetimi", "invoices.view", "Fatura görüntüleme", "invoices.manage", "Fatura kesme ve iptal",
            "quotes.view", "Teklif görüntüleme", "quotes.manage", "Teklif hazırlama", "accounts.view", "Kasa / banka görüntüleme", "accounts.manage", "Kasa / banka yönetimi",
            "transactions.view", "Finans hareketleri görüntüleme", "transactions.manage", "Tahsilat / ödeme kaydetme", "instruments.view", "Çek / senet görüntüleme", "instruments.manage", "Çek / senet yönetimi",
            "coal_reports.view", "Kömür raporları", "approvals.view", "Düzeltme onayları", "audit.view", "İşlem geçmişi", "users.manage", "Kullanıcı ve yetki yönetimi");

        /// <summary>access_role key: label, then the role's permissions.</summary>
        static readonly Dictionary<string, string[]> RoleTemplates = new Dictionary<string, string[]>
        {
            ["weighbridge"] = new[] { "Kantar personeli", "weighings.view", "weighings.create", "weighings.request_edit", "vehicles.view" },
            ["shipment"] = new[] { "Sevkiyat personeli", "shipments.view", "shipments.create", "shipments.request_edit", "weighings.view", "vehicles.view", "vehicles.manage", "contacts.view", "products.view" },
            ["warehouse"] = new[] { "Depo / stok personeli", "products.view", "stock.view", "stock.manage", "warehouses.view", "warehouses.manage", "purchases.view", "weighings.view" },
            ["accounting"] = new[] { "Muhasebe personeli", "contacts.view", "contacts.manage", "invoices.view", "invoices.manage", "accounts.view", "accounts.manage", "transactions.view", "transactions.manage", "instruments.view", "instruments.manage", "purchases.view", "shipments.view", "shipments.financial", "coal_reports.view" },
            ["purchasing"] = new[] { "Satın alma / mal kabul", "purchases.view", "purchases.manage", "contacts.view", "contacts.manage", "products.view", "stock.view", "warehouses.view", "weighings.view", "vehicles.view" },
            ["sales"] = new[] { "Satış personeli", "shipments.view", "shipments.create", "shipments.financial", "quotes.view", "quotes.manage", "contacts.view", "contacts.manage", "products.view", "invoices.view", "vehicles.view" },
            ["manager"] = new[] { "Firma yöneticisi" }.Concat(PermissionCatalog.Keys.Where(p => p != "users.manage")).ToArray(),
        };

        static IEnumerable<Dictionary<string, object>> CompanyUsers(Ctx c) { return c.Erp.Users.Where(u => I(u, "tenant_id") == c.Tenant.Id); }

        [Rows("users")]
        static IEnumerable<Dictionary<string, object>> UserRows(Ctx c)
        {
            return CompanyUsers(c).Select(u => Obj("id", u["id"], "name", u["name"], "email", u["email"], "access_role", u["access_role"], "active", u["active"], "role", u["role"], "created_at", u["created_at"]));
        }

        [Act("v10_user_save")]
        static object SaveUser(Ctx c)
        {
            var data = c.Data; int id = c.Id;
            string name = S(data, "name").Trim(), email = S(data, "email").Trim().ToLowerInvariant(), password = S(data, "password"), role = S(data, "access_role");
            if (name.Length == 0 || email.Length == 0) throw new ErpError("Ad soyad ve e-posta zorunludur.");
            if (id == 0 && password.Length == 0 || password.Length > 0 && password.Length < 8) throw new ErpError("Şifre en az 8 karakter olmalı.");
            if (c.Erp.Users.Any(u => S(u, "email") == email && I(u, "id") != id)) throw new ErpError("Bu e-posta adresiyle kayıtlı bir kullanıcı var.");
            var user = id == 0 ? null : CompanyUsers(c).FirstOrDefault(u => I(u, "id") == id) ?? throw new ErpError("Kullanıcı bulunamadı.", 404);
            if (user == null) { id = c.Erp.NextId(); user = Obj("id", id, "tenant_id", c.Tenant.Id, "role", "staff", "created_at", Now()); c.Erp.Users.Add(user); }
            string[] template;
            var permissions = RoleTemplates.TryGetValue(role, out template) ? template.Skip(1).ToList() : S(data, "permissions").Split(',').Select(p => p.Trim()).Where(PermissionCatalog.ContainsKey).Distinct().ToList();
            user["name"] = name; user["email"] = email; user["access_role"] = template == null ? "custom" : role; user["permissions"] = permissions;
            user["active"] = S(user, "role") == "owner" || !data.ContainsKey("active") ? 1 : I(data, "active");
            if (password.Length > 0) user["password_hash"] = Hash(password);
            Audit(c, I(c.Body, "id") == 0 ? "create" : "update", "user", id, name + " · " + RoleLabel(role));
            return Obj();
        }
        static string RoleLabel(string role) { string[] t; return RoleTemplates.TryGetValue(role, out t) ? t[0] : "Özel yetki"; }
    }
}
