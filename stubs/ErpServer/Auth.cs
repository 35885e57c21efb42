// Stand-in for the Kömür ERP server: sign-up, sign-in and the start-up block (v10_bootstrap).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ErpServer
{
    public sealed partial class Erp
    {
        public static string Hash(string password) { using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes("kömür-erp:" + password))); }

        [Act("register")]
        static object Register(Ctx c)
        {
            string name = S(c.Body, "name").Trim(), company = S(c.Body, "company_name").Trim(), email = S(c.Body, "email").Trim().ToLowerInvariant(), password = S(c.Body, "password");
            if (name.Length == 0 || company.Length == 0 || email.Length == 0) throw new ErpError("Ad, firma adı ve e-posta zorunludur.");
            if (password.Length < 8) throw new ErpError("Şifre en az 8 karakter olmalı.");
            if (c.Erp.Users.Any(u => S(u, "email") == email)) throw new ErpError("Bu e-posta adresiyle kayıtlı bir hesap var.");
            int id = c.Erp.NextId();
            c.Tenant = c.Erp.Tenants[id] = new Tenant { Id = id, Name = company };
            c.User = Obj("id", id, "tenant_id", id, "name", name, "email", email, "password_hash", Hash(password), "role", "owner", "access_role", "manager", "active", 1, "permissions", new List<string>(), "created_at", Now());
            c.Erp.Users.Add(c.User);
            foreach (var category in new[] { "Nakliye|expense", "Akaryakıt|expense", "Personel|expense", "Kira|expense", "Diğer gelir|income" })
                Add(c, "categories", Obj("name", category.Split('|')[0], "type", category.Split('|')[1]));
            Audit(c, "create", "user", id, "Firma hesabı açıldı: " + company);
            return Obj("token", c.Erp.Issue(id));
        }

        [Act("login")]
        static object Login(Ctx c)
        {
            string email = S(c.Body, "email").Trim().ToLowerInvariant();
            var user = c.Erp.Users.FirstOrDefault(u => S(u, "email") == email && S(u, "password_hash") == Hash(S(c.Body, "password")));
            if (user == null) throw new ErpError("E-posta adresi veya şifre hatalı.");
            if (I(user, "active") != 1) throw new ErpError("Kullanıcı hesabı pasif. Firma yöneticinize başvurun.");
            return Obj("token", c.Erp.Issue(I(user, "id")));
        }

        [Act("v10_bootstrap")]
        static object Bootstrap(Ctx c)
        {
            var user = Obj("id", I(c.User, "id"), "tenant_id", c.Tenant.Id, "name", S(c.User, "name"), "company_name", c.Tenant.Name, "role", S(c.User, "role"), "permissions", Get(c.User, "permissions"));
            string today = Today(), month = today.Substring(0, 7);
            var shipments = c.Tenant["shipments"].Where(Live).ToList();
            var todays = shipments.Where(s => S(s, "shipment_date") == today).ToList();
            var dashboard = Obj("today_shipments", todays.Count, "today_ton", todays.Sum(s => N(s, "quantity_ton")), "month_ton", shipments.Where(s => S(s, "shipment_date").StartsWith(month)).Sum(s => N(s, "quantity_ton")),
                "today_sales_ex_vat", todays.Sum(s => N(s, "sale_subtotal")), "receivable", c.Tenant["contacts"].Select(k => ContactBalance(c, I(k, "id"))).Where(b => b > 0).Sum(),
                "cash", c.Tenant["accounts"].Where(a => I(a, "active") == 1 && S(a, "currency") is "" or "TRY" or "TL").Sum(a => AccountBalance(c, I(a, "id"))), "pending_approvals", c.Tenant["approvals"].Count(a => S(a, "status") == "pending"));
            var recent = shipments.OrderByDescending(s => S(s, "shipment_date")).ThenByDescending(s => I(s, "id")).Take(12).Select(s => ShipmentRow(c, s)).ToList();
            return Obj("data", Obj("user", user, "dashboard", dashboard, "recent_shipments", recent));
        }
    }
}
