// Stand-in for the Kömür ERP server: printable documents (v10_document: a contact's statement or an invoice, with the
// company and party blocks) and the company logo they show (v10_document_logo).
using System;
using System.Linq;

namespace ErpServer
{
    public sealed partial class Erp
    {
        [Act("v10_document")]
        static object DocumentAct(Ctx c)
        {
            string entity = S(c.Body, "entity");
            if (entity != "contact" && entity != "invoice") throw new ErpError("Bu kayıt için belge hazırlanamaz.");
            var (from, to) = Range(c);
            var rec = DossierRecord(c, entity, c.Id); int contactId = entity == "contact" ? c.Id : I(rec, "contact_id"); var contact = Find(c, "contacts", contactId);
            var data = Obj("entity", entity, "id", c.Id, "can_manage_logo", S(c.User, "role") == "owner",
                "company", Obj("company_title", c.Tenant.Name, "address", "", "phone", "", "email", "", "tax_office", "", "tax_no", "", "logo", c.Tenant.Logo),
                "party", Obj("name", S(contact, "name"), "address", S(contact, "address"), "tax_office", S(contact, "tax_office"), "tax_no", S(contact, "tax_no"), "phone", S(contact, "phone"), "email", S(contact, "email")),
                "note", "Hazırlayan: " + c.UserName + " · " + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + (entity == "contact" ? " · Pozitif bakiye carinin borcudur." : ""));
            if (entity == "contact") foreach (var pair in ContactStatement(c, contactId, from, to)) data[pair.Key] = pair.Value;
            else
            {
                data["invoice"] = Obj("number", S(rec, "number"), "kind", S(rec, "kind"), "issue_date", S(rec, "issue_date"), "due_date", S(rec, "due_date"), "status", S(rec, "status"), "plate", NameOf(c, "vehicles", Get(rec, "vehicle_id"), "plate"), "net_kg", N(rec, "net_kg"), "notes", S(rec, "notes"),
                    "subtotal", N(rec, "subtotal"), "discount_total", N(rec, "discount_total"), "vat_total", N(rec, "vat_total"), "grand_total", N(rec, "grand_total"), "paid_total", Paid(c, "invoice_id", c.Id));
                data["rows"] = c.Tenant["invoice_items"].Where(i => I(i, "invoice_id") == c.Id).Select(i => Obj("product", NameOf(c, "products", Get(i, "product_id")), "description", S(i, "description"), "quantity", N(i, "quantity"), "unit", S(i, "unit"),
                    "unit_price", N(i, "unit_price"), "discount_rate", N(i, "discount_rate"), "vat_rate", N(i, "vat_rate"), "line_total", N(i, "line_total"))).ToList();
            }
            return Obj("data", data);
        }

        [Act("v10_document_logo")]
        static object DocumentLogo(Ctx c)
        {
            if (S(c.User, "role") != "owner") throw new ErpError("Firma logosunu yalnızca firma sahibi değiştirebilir.", 403);
            string logo = S(c.Body, "logo").Trim(); byte[] bytes;
            try { bytes = Convert.FromBase64String(logo); } catch (FormatException) { throw new ErpError("Logo okunamadı."); }
            bool png = bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 0x50, jpeg = bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8;
            if (!png && !jpeg) throw new ErpError("Logo PNG veya JPEG olmalı.");
            if (bytes.Length > 1048576) throw new ErpError("Logo en fazla 1 MB olabilir.");
            c.Tenant.Logo = logo; Audit(c, "update", "company", c.Tenant.Id, "Firma logosu değiştirildi");
            return Obj();
        }
    }
}
