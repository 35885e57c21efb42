/*
 * Holds the application's screen catalogue, its data-entry form definitions and the Turkish
 * display text for raw column values in a coal purchase, sales and finance system. Modules is a
 * fixed table that Find searches by key. Fields builds the ordered field list for a named form
 * kind, taking lookup choices and user-role data from a caller-supplied object o. Display turns a
 * raw value into display text according to its column key. Display tests its cases in sequence and
 * returns at the first match, so the same raw value can read differently under different keys. No
 * member keeps state between calls, and date fields default to the day each field is built.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace JalvaRio;

public static class Catalog
{
    /// <summary>
    /// Each entry passes a key, a Turkish title, a dotted string such as purchases.view, a column
    /// spec, a form kind and a second dotted string such as purchases.manage. The column spec is a
    /// semicolon-separated list of key|label pairs, some with a third |n part. A non-empty form
    /// kind matches a case in Fields, for example vehicle or contact. Dashboard leaves every other
    /// value empty.
    /// </summary>
    public static readonly Module[] Modules = new[]{
        new Module("dashboard","Ana Sayfa","" ,"","",""),
        new Module("purchases","Alış / Mal Kabul","purchases.view","id|ID;issue_date|Tarih;number|Belge;contact_name|Tedarikçi;product_name|Kömür;warehouse_name|Depo;plate|Plaka;quantity_total|Miktar|n;unit_price|Birim fiyat|n;grand_total|Toplam ₺|n;paid_total|Ödenen ₺|n;remaining|Kalan ₺|n;status|Durum;record_source|Kayıt kaynağı","","purchases.manage"),
        new Module("shipments","Satış / Sevkiyat","shipments.view","id|ID;shipment_date|Tarih;shipment_no|Sevkiyat;contact_name|Müşteri;product_name|Kömür;source_supplier_name|Kaynak;warehouse_name|Depo;plate|Plaka;quantity_ton|Ton|n;sale_price_per_ton|₺ / Ton|n;grand_total|Toplam ₺|n;freight_amount|Nakliye ₺|n;status|Durum","","shipments.create"),
        new Module("weighings","Kantar","weighings.view","id|ID;weigh_date|Tarih;slip_no|Fiş;contact_name|Cari;product_name|Kömür;plate|Plaka;gross_kg|Brüt kg|n;tare_kg|Dara kg|n;net_kg|Net kg|n;quantity_ton|Ton|n;status|Durum","","weighings.create"),
        new Module("vehicles","Araç / Şoför","vehicles.view","id|ID;plate|Plaka;driver_name|Şoför;driver_phone|Telefon;carrier_name|Nakliyeci;capacity_ton|Kapasite ton|n;total_trips|Sefer|n;total_carried_ton|Taşınan ton|n;active|Durum","vehicle","vehicles.manage"),
        new Module("contacts","Cariler","contacts.view","id|ID;name|Cari;type|Tür;phone|Telefon;email|E-posta;tax_no|Vergi no;balance|Bakiye ₺|n;credit_limit|Limit ₺|n","contact","contacts.manage"),
        new Module("products","Kömür / Stok","products.view","id|ID;name|Kömür;coal_type|Tür;origin|Menşei;unit|Birim;current_stock|Stok|n;buy_price|Alış ₺|n;sell_price|Satış ₺|n;vat_rate|KDV %|n;min_stock|Asgari stok|n;stock_state|Durum","product","products.manage"),
        new Module("warehouses","Depo / Saha","warehouses.view","id|ID;name|Depo / Saha;address|Adres;active|Durum","warehouse","warehouses.manage"),
        new Module("invoices","Faturalar","invoices.view","id|ID;issue_date|Tarih;number|Fatura;kind|Tür;contact_name|Cari;grand_total|Toplam ₺|n;paid_total|Ödenen ₺|n;remaining|Kalan ₺|n;due_date|Vade;status|Durum;record_source|Kayıt kaynağı","","invoices.manage"),
        new Module("quotes","Teklifler","quotes.view","id|ID;quote_date|Tarih;number|Teklif;contact_name|Müşteri;valid_until|Geçerlilik;grand_total|Toplam ₺|n;status|Durum","","quotes.manage"),
        new Module("accounts","Kasa / Banka","accounts.view","id|ID;name|Hesap;type|Tür;bank_name|Banka;iban|IBAN;currency|Para;balance|Bakiye|n;active|Durum","account","accounts.manage"),
        new Module("transactions","Finans Hareketleri","transactions.view","id|ID;tx_date|Tarih;type|Tür;contact_name|Cari;account_name|Hesap;category_name|Kategori;amount|Tutar|n;currency|Para birimi;description|Açıklama","","transactions.manage"),
        new Module("instruments","Çek / Senet","instruments.view","id|ID;kind|Tür;direction|Yön;contact_name|Cari;due_date|Vade;amount|Tutar ₺|n;bank|Banka;number|Evrak;status|Durum","instrument","instruments.manage"),
        new Module("reports","Kömür Raporları","coal_reports.view","name|Kömür;unit|Birim;current_stock|Stok|n;buy_price|Maliyet / birim|n;sell_price|Satış / birim|n;cost_value|Stok maliyeti ₺|n;potential_sales|Satış değeri ₺|n;potential_diff|Fark ₺|n","",""),
        new Module("approvals","Düzeltme Onayları","approvals.view","id|ID;created_at|Tarih;requester_name|Talep eden;entity_type|Kayıt türü;entity_id|Kayıt no;reason|Gerekçe;status|Durum;reviewer_name|İnceleyen;review_note|İnceleme notu","",""),
        new Module("users","Kullanıcı / Yetki","users.manage","id|ID;name|Ad soyad;email|E-posta;access_role|Rol;active|Durum;created_at|Kayıt tarihi","","users.manage"),
        new Module("audit","İşlem Geçmişi","audit.view","id|ID;created_at|Tarih;actor_name|Kullanıcı;action|İşlem;entity|Kayıt türü;entity_id|Kayıt no;detail|Detay","","")
    };

    /// <summary>
    /// Keys are compared ordinally and case-sensitively. An unknown key makes First throw
    /// InvalidOperationException rather than return null, so callers must pass a key present in
    /// Modules.
    /// </summary>
    public static Module Find(string key) => Modules.First(m => m.Key == key);

    /// <summary>
    /// Field takes its arguments in this order: key, label, input type, initial value, required
    /// flag. Among these helpers only T can mark a field required, so N and D fields are always
    /// optional.
    /// </summary>
    static Field T(string key, string label, bool required = false) => new(key, label, "text", "", required);
    static Field N(string key, string label, string value = "") => new(key, label, "number", value, false);
    /// <summary>
    /// The default is today's date in yyyy-MM-dd, read when the field is built. A form built just
    /// before midnight keeps the earlier day.
    /// </summary>
    static Field D(string key, string label) => new(key, label, "date", DateTime.Today.ToString("yyyy-MM-dd"), false);
    /// <summary>
    /// With no arguments every form gets the same notes key, so a form can hold only one default
    /// Note.
    /// </summary>
    static Field Note(string key = "notes", string label = "Not / Açıklama") => new(key, label, "memo", "", false);
    /// <summary>
    /// Choices are value|label pairs: stored value 1 shows as Aktif and 0 as Pasif.
    /// </summary>
    public static Field Active() => Field.Select("active", "Hesap durumu", "1|Aktif", "0|Pasif");

    public static List<Field> Fields(string kind, object o, bool edit = false)
    {
        // Each lookup reads its choices from the list of the same name on o through Json.Get. Its
        // shown column is plate for the vehicles list and name for any other list, so
        // lookup("vehicle_id","Araç","vehicles") lists plates.
        Func<string, string, string, Field> lookup = (key, label, list) => Field.Lookup(key, label, Json.Get(o, list), list == "vehicles" ? "plate" : "name", false);
        // These five lookups are built on every call whatever the kind. Within one form each
        // instance appears at most once, and every call creates fresh instances, so forms never
        // share a field object.
        var contact = lookup("contact_id", "Cari", "contacts");
        var product = lookup("product_id", "Kömür / Ürün", "products");
        var warehouse = lookup("warehouse_id", "Depo / Saha", "warehouses");
        var vehicle = lookup("vehicle_id", "Araç", "vehicles");
        var account = lookup("account_id", "Kasa / Banka", "accounts");

        // Each list's order is the form's on-screen order. N fields given "0" start at zero, while
        // amount fields pass "" and start blank. The stock and correction reasons are built with
        // the constructor because Note cannot set required. The vehicle form's carrier lookup
        // reads the carriers list, while the shipment form's reads suppliers. Any kind not listed
        // throws ArgumentException.
        return kind switch
        {
            "contact" => new List<Field>{T("name","Cari adı",true),Field.Select("type","Cari türü","customer|Müşteri","supplier|Tedarikçi","both|Müşteri ve tedarikçi"),T("tax_office","Vergi dairesi"),T("tax_no","Vergi no"),T("phone","Telefon"),T("email","E-posta"),Note("address","Adres"),N("opening_balance","Açılış bakiyesi ₺","0"),N("credit_limit","Kredi limiti ₺","0"),Note()},
            "product" => new List<Field>{T("name","Kömür / Ürün adı",true),T("sku","Ürün kodu"),T("barcode","Barkod"),T("coal_type","Kömür türü"),T("origin","Menşei"),Field.Select("unit","Birim","Ton","Kg","Çuval","Adet"),N("buy_price","Alış fiyatı ₺","0"),N("sell_price","Satış fiyatı ₺","0"),N("vat_rate","KDV %","20"),N("min_stock","Asgari stok","0")},
            "warehouse" => new List<Field>{T("name","Depo / Saha adı",true),Note("address","Adres"),Active()},
            "vehicle" => new List<Field>{T("plate","Plaka",true),T("driver_name","Şoför"),T("driver_phone","Şoför telefonu"),lookup("carrier_contact_id","Nakliyeci cari","carriers"),N("capacity_ton","Kapasite ton","0"),Active(),Note()},
            "account" => new List<Field>{T("name","Hesap adı",true),Field.Select("type","Hesap türü","cash|Nakit kasa","bank|Banka","credit_card|Kredi kartı"),T("bank_name","Banka"),T("iban","IBAN"),new("currency","Para birimi","text","TRY",false),N("opening_balance","Açılış bakiyesi","0"),Active()},
            "instrument" => new List<Field>{Field.Select("kind","Evrak türü","check|Çek","note|Senet"),Field.Select("direction","Yön","received|Alınan","given|Verilen"),contact,D("issue_date","Düzenleme tarihi"),D("due_date","Vade"),N("amount","Tutar ₺",""),T("bank","Banka"),T("number","Evrak no"),Field.Select("status","Durum","portfolio|Portföy","collected|Tahsil edildi","paid|Ödendi","endorsed|Ciro edildi","returned|İade","cancelled|İptal"),Note("description")},
            "transaction" => new List<Field>{D("tx_date","Tarih"),Field.Select("type","İşlem türü","collection|Tahsilat","payment|Ödeme","income|Gelir","expense|Gider"),account,contact,lookup("category_id","Kategori","categories"),N("amount","Tutar ₺",""),Note("description")},
            "purchase" => new List<Field>{D("issue_date","Alış tarihi"),D("due_date","Vade"),T("number","Belge no (boşsa otomatik)"),Field.Select("document_type","Belge türü","invoice|Fatura","dispatch|İrsaliye","receipt|Fiş"),contact,product,warehouse,vehicle,N("gross_kg","Brüt kg (isteğe bağlı)"),N("tare_kg","Dara kg (isteğe bağlı)"),N("quantity","Miktar (tartı yoksa)"),N("unit_price","Alış fiyatı ₺ (boşsa ürün fiyatı)"),N("vat_rate","KDV % (boşsa ürün KDV)"),N("paid_amount","Peşin ödeme ₺","0"),account,Field.Select("update_buy_price","Ürün alış fiyatını güncelle","0|Hayır","1|Evet"),Note("notes","Not / Açıklama")},
            "shipment" => new List<Field>{D("shipment_date","Sevkiyat tarihi"),D("due_date","Vade"),T("shipment_no","Sevkiyat no (boşsa otomatik)"),contact,product,warehouse,vehicle,lookup("source_supplier_contact_id","Kömürün tedarikçisi","suppliers"),N("gross_kg","Brüt kg (isteğe bağlı)"),N("tare_kg","Dara kg (isteğe bağlı)"),N("quantity_ton","Tonaj (tartı yoksa)"),N("sale_price_per_ton","Satış ₺ / ton (boşsa ürün fiyatı)"),N("vat_rate","KDV % (boşsa ürün KDV)"),lookup("carrier_contact_id","Nakliyeci cari","suppliers"),Field.Select("freight_calc","Nakliye hesabı","trip|Sefer başına","ton|Ton başına"),N("freight_rate","Nakliye tutarı / birim ₺","0"),N("paid_amount","Peşin tahsilat ₺","0"),account,Note("delivery_address","Teslimat adresi"),Note()},
            "invoice" => new List<Field>{Field.Select("kind","Fatura türü","sales|Satış","purchase|Alış"),T("number","Fatura no (boşsa otomatik)"),D("issue_date","Tarih"),D("due_date","Vade"),contact,product,warehouse,N("quantity","Miktar"),N("unit_price","Birim fiyat ₺ (boşsa ürün fiyatı)"),N("vat_rate","KDV % (boşsa ürün KDV)"),N("paid_amount","Peşin tutar ₺","0"),account,Note()},
            "weighing" => new List<Field>{D("weigh_date","Tartı tarihi"),T("slip_no","Fiş no (boşsa otomatik)"),contact,product,warehouse,vehicle,N("gross_kg","Brüt kg"),N("tare_kg","Dara kg"),Note()},
            "quote" => new List<Field>{T("number","Teklif no (boşsa otomatik)"),D("quote_date","Teklif tarihi"),D("valid_until","Geçerlilik tarihi"),contact,product,N("quantity","Miktar"),N("unit_price","Birim fiyat ₺ (boşsa ürün fiyatı)"),N("discount_rate","İskonto %","0"),N("vat_rate","KDV % (boşsa ürün KDV)"),Field.Select("status","Durum","draft|Taslak","sent|Gönderildi","accepted|Kabul edildi","rejected|Reddedildi"),Note()},
            "user" => UserFields(o, edit),
            "payment" => new List<Field>{D("tx_date","Ödeme / Tahsilat tarihi"),account,N("amount","Tutar ₺",""),Note("description")},
            "transfer" => new List<Field>{D("tx_date","Tarih"),lookup("from_account_id","Kaynak hesap","accounts"),lookup("to_account_id","Hedef hesap","accounts"),N("amount","Tutar ₺",""),Note("description")},
            "stock" => new List<Field>{Field.Select("operation","İşlem","adjust|Stok düzeltme","transfer|Depolar arası transfer"),D("move_date","Tarih"),product,warehouse,Field.Select("direction","Düzeltme yönü","in|Giriş","out|Çıkış"),lookup("from_warehouse_id","Transfer kaynak depo","warehouses"),lookup("to_warehouse_id","Transfer hedef depo","warehouses"),N("quantity","Miktar"),new("reason","İşlem gerekçesi","memo","",true)},
            "correction" => new List<Field>{N("gross_kg","Brüt kg"),N("tare_kg","Dara kg"),N("quantity_ton","Net ton (tartı yoksa)"),Note(),new("reason","Düzeltme gerekçesi","memo","",true)},
            "review" => new List<Field>{Field.Select("decision","Karar","reject|Reddet","approve|Onayla"),Note("note","İnceleme notu")},
            _ => throw new ArgumentException("Form tanımlı değil: " + kind)
        };
    }

    /// <summary>
    /// Builds the user form from two maps on o. In role_templates each entry gives a role's label
    /// and its perms list. permission_catalog maps permission keys to display text.
    /// </summary>
    static List<Field> UserFields(object o, bool edit)
    {
        var role = new Field("access_role","Yetki rolü","select","",false);
        // Role choices follow the map's enumeration order, and each is labelled from its
        // template's label entry.
        foreach (var kv in Json.Map(Json.Get(o, "role_templates")))
            role.Choices.Add(new Choice(kv.Key, Json.Text(kv.Value, "label")));
        // Custom is added only when no template already uses that key. Since map keys are unique,
        // the role list always offers custom exactly once.
        if (!role.Choices.Any(c => c.Value == "custom")) role.Choices.Add(new Choice("custom", "Özel yetkiler"));

        var permissions = new Field("permissions", "Yetkiler • Düzenlemek için Özel Yetki rolünü seçin", "permissions", "", false);
        foreach (var kv in Json.Map(Json.Get(o, "permission_catalog")))
            permissions.Choices.Add(new Choice(kv.Key, Convert.ToString(kv.Value)));
        // RolePresets records, for each role key, the permission keys that role grants. A template
        // whose perms entry is missing or not enumerable gets an empty array, and each element is
        // converted with Convert.ToString.
        foreach (var kv in Json.Map(Json.Get(o, "role_templates")))
        {
            var values = Json.Get(kv.Value, "perms") as System.Collections.IEnumerable;
            permissions.RolePresets[kv.Key] = values == null ? new string[0] : values.Cast<object>().Select(Convert.ToString).ToArray();
        }

        // Password is required only when creating, when edit is false. In edit mode its label says
        // a blank keeps the current password. Permissions comes last, after the role and Active
        // fields.
        return new List<Field>
        {
            T("name","Ad soyad",true),
            T("email","E-posta",true),
            new("password",edit ? "Yeni şifre (boşsa değişmez)" : "Şifre (en az 8 karakter)","password","",!edit),
            role,
            Active(),
            permissions
        };
    }

    /// <summary>
    /// Checks run top to bottom and the first match returns, so specific cases must stay above the
    /// general map at the end. For example, status with collected returns from the instrument map
    /// before the general map is reached. Kind purchase yields Alış, while entity purchase yields
    /// Mal kabul.
    /// </summary>
    public static string Display(string key, object value)
    {
        // A null value becomes an empty string, so every later comparison works on text.
        var text = Convert.ToString(value) ?? "";
        // Any value other than 1, empty included, reads as Hayır.
        if (key is "allowed" or "track_stock") return text == "1" ? "Evet" : "Hayır";
        // The pattern binds tighter than &&, so this reads as key being type and text being either
        // transfer value.
        if (key == "type" && text is "transfer_in" or "transfer_out") return text == "transfer_in" ? "Transfer girişi" : "Transfer çıkışı";
        // Returns for every document_type value, passing unknown ones through unchanged.
        if (key == "document_type") return text switch
        {
            "invoice" => "Fatura",
            "dispatch" => "İrsaliye",
            "receipt" => "Makbuz",
            _ => text
        };
        // Every value except ton, empty included, gets the per-trip wording.
        if (key == "freight_calc") return text == "ton" ? "Ton başına" : "Sefer başına";
        if (key == "action" && new Dictionary<string,string>
        {
            ["create"]="Oluşturuldu",["update"]="Düzenlendi",["delete"]="Silindi",
            ["archive"]="Pasife alındı",["cancel"]="İptal edildi",["payment"]="Ödeme",["transfer"]="Transfer",
            ["request_edit"]="Düzeltme istendi",["approve"]="Onaylandı",["reject"]="Reddedildi"
        }.TryGetValue(text, out var action)) return action;
        if (key is "entity" or "entity_type" && new Dictionary<string,string>
        {
            ["invoice"]="Fatura",["purchase"]="Mal kabul",["product"]="Ürün",["warehouse"]="Depo",
            ["account"]="Kasa / banka",["contact"]="Cari",["vehicle"]="Araç",["transaction"]="Finans hareketi",
            ["instrument"]="Çek / senet",["quote"]="Teklif",["user"]="Kullanıcı"
        }.TryGetValue(text, out var entity)) return entity;
        // Covers the instrument statuses missing from the general map. Other status values fall
        // through to that map.
        if (key == "status" && new Dictionary<string,string>{["collected"]="Tahsil edildi",["endorsed"]="Ciro edildi",["returned"]="İade edildi",["bounced"]="Karşılıksız"}.TryGetValue(text,out var instStatus)) return instStatus;
        if (key == "type" && text == "debit_adjustment") return "Borçlandırma";
        if (key == "type" && text == "credit_adjustment") return "Alacaklandırma";
        // Any value other than 1 gets the informational wording.
        if (key == "stock_effect") return text == "1" ? "Bakiyeye dahil" : "Bilgi amaçlı · stok değişmez";
        // Returns for every source_type value, with unmatched or empty text getting the catch-all
        // label. purchase and purchase_receipt share one label.
        if (key == "source_type") return new Dictionary<string, string>
        {
            ["stock_count"]="Stok sayımı",
            ["adjustment"]="Manuel giriş / çıkış",
            ["transfer"]="Depo transferi",
            ["opening"]="Açılış / devir",
            ["purchase"]="Mal kabul",
            ["purchase_receipt"]="Mal kabul",
            ["invoice"]="Fatura",
            ["shipment"]="Sevkiyat",
            ["historical_purchase"]="Excel geçmiş alış"
        }.TryGetValue(text, out var source) ? source : "Diğer stok hareketi";
        // Only in and out are handled here. Received and given directions are translated by the
        // general map below.
        if (key == "direction" && text is "in" or "out") return text == "in" ? "Giriş" : "Çıkış";
        // Applies under any key that no earlier check has already returned for.
        if (text == "historical") return "Geçmiş kayıt";
        // Only an exact yyyy-MM-dd string is reformatted to dd.MM.yyyy. Text with a time part or
        // another format falls through to later checks.
        if ((key == "move_date" || key == "date") && DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var sd)) return sd.ToString("dd.MM.yyyy");
        if (key == "active") return text == "1" ? "Aktif" : "Pasif";
        if (key == "access_role" && new Dictionary<string,string>
        {
            ["weighbridge"]="Kantar personeli", ["shipment"]="Sevkiyat personeli", ["warehouse"]="Depo / stok personeli",
            ["accounting"]="Muhasebe personeli", ["purchasing"]="Satın alma / mal kabul", ["sales"]="Satış personeli",
            ["manager"]="Firma yöneticisi", ["custom"]="Özel yetki"
        }.TryGetValue(text, out var accessRole)) return accessRole;
        // Covers every other key ending in _date, plus valid_until, using the same exact-format
        // rule.
        if ((key.EndsWith("_date") || key == "valid_until") && DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d.ToString("dd.MM.yyyy");
        // The general map applies only to these five keys. For entity_type it catches values
        // absent from the entity map above, such as shipment or weighing.
        if (new[]{"status","type","kind","direction","entity_type"}.Contains(key) && new Dictionary<string,string>
        {
            ["pending"]="Bekliyor",["approved"]="Onaylandı",["rejected"]="Reddedildi",
            ["customer"]="Müşteri",["supplier"]="Tedarikçi",["both"]="Müşteri / Tedarikçi",
            ["sales"]="Satış",["purchase"]="Alış",["posted"]="Kaydedildi",["cancelled"]="İptal",
            ["open"]="Açık",["paid"]="Ödendi",["partial"]="Kısmi ödeme",["cash"]="Kasa",["bank"]="Banka",
            ["collection"]="Tahsilat",["payment"]="Ödeme",["income"]="Gelir",["expense"]="Gider",
            ["check"]="Çek",["note"]="Senet",["received"]="Alınan",["given"]="Verilen",
            ["draft"]="Taslak",["sent"]="Gönderildi",["accepted"]="Kabul edildi",["portfolio"]="Portföy",
            ["shipment"]="Sevkiyat",["weighing"]="Kantar",["ready"]="Hazır",["first"]="İlk tartı"
        }.TryGetValue(text, out var general)) return general;
        // An unmatched value is shown as its raw text.
        return text;
    }
}
