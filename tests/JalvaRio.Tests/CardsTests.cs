/*
 * Drives MainForm, EditForm and LoginForm through scripted steps against a Stand and checks the
 * lists that the client binds, reading rows by their Turkish column headers. The helpers read the
 * bound DataTable: Table gives it only once the expected column exists, and Names and Is compare
 * its values. The three facts cover creating and filtering cards, editing, deleting or archiving
 * cards with the audit order that follows, and a staff user whose role narrows the visible modules
 * and whose password survives an edit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace JalvaRio.Tests
{
    public class CardsTests
    {
        static DataTable Table(MainForm m, string column) => Ui.Table(m) is { } t && t.Columns.Contains(column) ? t : null; // null until the clicked list is bound
        /// <summary>
        /// Sorting makes the check independent of row order, so after the Müşteriler filter the
        /// result is "Demir Enerji,Kaya İnşaat". A list not yet bound gives "", which matches no
        /// expected list.
        /// </summary>
        static string Names(MainForm m, string column) => Table(m, column) is { } t ? string.Join(",", t.Rows.Cast<DataRow>().Select(r => r[column]).OrderBy(n => n)) : "";
        /// <summary>
        /// kv alternates a column name and its expected value. Equals compares boxed values, so the
        /// type must match as well: 1250.5m matches a decimal cell, but a double 1250.5 would not.
        /// A null row gives false, so Is also checks that the row was found.
        /// </summary>
        static bool Is(DataRow r, params object[] kv) { for (int i = 0; r != null && i < kv.Length; i += 2) if (!Equals(r[(string)kv[i]], kv[i + 1])) return false; return r != null; }
        /// <summary>
        /// First throws when nothing matches q, so the card must already exist. Callers pass part
        /// of a name, such as "Kriko" for "Kriko Kömür".
        /// </summary>
        static int Id(Stand s, string module, string q) => Json.Id(((System.Collections.IEnumerable)s.Call("v10_list", Json.Obj("module", module, "q", q))["data"]).Cast<object>().First(), "id");

        [Fact]
        public void NewCardsThroughEditFormShowInTheirListsWithTurkishLabelsAndTheFiltersNarrowThem()
        {
            using var s = new Stand().Company(); MainForm main = null; EditForm f = null;
            // Demir Enerji is of type both, so it is expected under both the customer filter and
            // the supplier filter, and it is shown as "Müşteri / Tedarikçi".
            int carrier = s.Save("contact", "name", "Yıldız Nakliyat", "type", "supplier"); int both = s.Save("contact", "name", "Demir Enerji", "type", "both");
            s.Save("account", "name", "Merkez Kasa", "type", "cash", "currency", "TRY", "opening_balance", 1500);
            s.Save("instrument", "kind", "check", "direction", "received", "contact_id", carrier, "amount", 25000, "number", "ÇK-1", "status", "portfolio");
            // The second warehouse is saved inactive, so the Pasif status filter at the end leaves
            // one of the two rows.
            s.Save("warehouse", "name", "Liman Sahası"); s.Save("warehouse", "name", "Eski Saha", "active", 0);
            // Works only after the steps have created Kriko Kömür and 34 KMR 34 through the forms,
            // because it finds them by search text. Buying 12 and shipping 4 leaves a stock of 8,
            // below the minimum of 10, which a later step expects as Kritik. It also gives the
            // vehicle one trip carrying 4 tons.
            Func<bool> move = () => { int p = Id(s, "products", "Kriko"), w = Id(s, "warehouses", "Liman"); s.Call("v10_purchase_create", Json.Obj("entity", "purchase", "id", 0, "data", Json.Obj("contact_id", carrier, "product_id", p, "warehouse_id", w, "quantity", 12)));
                return s.Call("v10_shipment_create", Json.Obj("entity", "shipment", "id", 0, "data", Json.Obj("contact_id", both, "product_id", p, "warehouse_id", w, "vehicle_id", Id(s, "vehicles", "KMR"), "quantity_ton", 4))) != null; };
            // The first save has no name and "abc" as the opening balance, so the name error is
            // expected first and the number error only once a name is filled in. "1.250,50" and
            // "5.200,00" are expected back as 1250.5 and 5200.
            Ui.Run(() => main = new MainForm(s.Api, new SessionStore(), true),
                () => Ui.Click(main, "Cariler"),
                () => Ui.Table(main)?.Rows.Count == 2 && Ui.Click(main, "Yeni kayıt"),
                () => (f = Ui.Open<EditForm>()) != null && Ui.Fill(f, "type", "customer", "opening_balance", "abc") && Ui.Click(f, "Kaydet"),
                () => Ui.Texts(f).Contains("Cari adı alanını doldurun.") && Ui.Fill(f, "name", "Kaya İnşaat") && Ui.Click(f, "Kaydet"),
                () => Ui.Texts(f).Contains("Açılış bakiyesi ₺: geçerli bir sayı girin") && Ui.Fill(f, "opening_balance", "1.250,50") && Ui.Click(f, "Kaydet"),
                () => Is(Ui.Row(main, "Cari", "Kaya İnşaat"), "Tür", "Müşteri", "Bakiye ₺", 1250.5m) && Is(Ui.Row(main, "Cari", "Demir Enerji"), "Tür", "Müşteri / Tedarikçi") && Ui.Click(main, "Müşteriler"),
                () => Names(main, "Cari") == "Demir Enerji,Kaya İnşaat" && Ui.Click(main, "Tedarikçiler"),
                () => Names(main, "Cari") == "Demir Enerji,Yıldız Nakliyat" && Ui.Click(main, "Tüm cariler"),
                () => Ui.Table(main)?.Rows.Count == 3 && (Ui.Get<TextBox>(main, "search").Text = "kaya") != null && Ui.Click(main, "Yenile"),
                () => Names(main, "Cari") == "Kaya İnşaat" && Ui.Click(main, "Kömür / Stok"),
                () => Table(main, "Kömür") != null && Ui.Click(main, "Yeni ürün"),
                () => (f = Ui.Open<EditForm>()) != null && Ui.Fill(f, "name", "Kriko Kömür", "unit", "Ton", "buy_price", "4000", "sell_price", "5.200,00", "vat_rate", "20", "min_stock", "10") && Ui.Click(f, "Kaydet"),
                () => Is(Ui.Row(main, "Kömür", "Kriko Kömür"), "Birim", "Ton", "Alış ₺", 4000m, "Satış ₺", 5200m, "KDV %", 20m, "Stok", 0m, "Durum", "Stok yok") && Ui.Click(main, "Araç / Şoför"),
                () => Table(main, "Plaka") != null && Ui.Click(main, "Yeni kayıt"),
                () => (f = Ui.Open<EditForm>()) != null && Ui.Fill(f, "plate", "34 KMR 34", "driver_name", "Ali Yol", "carrier_contact_id", "Yıldız Nakliyat", "capacity_ton", "30") && Ui.Click(f, "Kaydet"),
                () => Is(Ui.Row(main, "Plaka", "34 KMR 34"), "Nakliyeci", "Yıldız Nakliyat", "Kapasite ton", 30m, "Sefer", 0m, "Durum", "Aktif") && move() && Ui.Click(main, "Yenile"),
                () => Is(Ui.Row(main, "Plaka", "34 KMR 34"), "Sefer", 1m, "Taşınan ton", 4m) && Ui.Click(main, "Kömür / Stok"),
                () => Is(Ui.Row(main, "Kömür", "Kriko Kömür"), "Stok", 8m, "Durum", "Kritik") && Ui.Click(main, "Kasa / Banka"),
                () => Is(Ui.Row(main, "Hesap", "Merkez Kasa"), "Tür", "Kasa", "Bakiye", 1500m) && Ui.Click(main, "Çek / Senet"),
                () => Is(Ui.Row(main, "Evrak", "ÇK-1"), "Tür", "Çek", "Yön", "Alınan", "Cari", "Yıldız Nakliyat", "Tutar ₺", 25000m, "Durum", "Portföy") && Ui.Click(main, "Depo / Saha"),
                () => Table(main, "Depo / Saha")?.Rows.Count == 2 && (Ui.Get<ComboBox>(main, "statusFilter").SelectedItem = "Pasif") != null,
                () => Ui.Table(main).DefaultView.Count == 1 && Ui.Table(main).DefaultView[0]["Depo / Saha"].Equals("Eski Saha"));
        }

        [Fact]
        public void EditThenDeleteRemovesAnUnusedCardArchivesAUsedOneAndTheAuditListsItNewestFirst()
        {
            using var s = new Stand().Company(); MainForm main = null; EditForm f = null; Form box = null;
            s.Save("warehouse", "name", "Liman Sahası"); int used = s.Save("contact", "name", "Kaya İnşaat", "type", "customer");
            // The note ties Kaya İnşaat to a document, so deleting that contact is expected to
            // archive it (active 0), while the unused warehouse is removed outright.
            s.Save("instrument", "kind", "note", "direction", "received", "contact_id", used, "amount", 1000, "number", "SN-1");
            Func<bool> delete = () => Ui.Click(main, "Sil / Arşivle");
            Func<bool> yes = () => (box = Ui.MessageBox()) != null && Ui.MessageText(box).Contains("silme / iptal") && Ui.Answer(box, DialogResult.Yes);
            // The audit list is newest first, so archiving, deleting and editing come before the
            // note's creation from setup. This means saves made during setup are expected to
            // appear in the audit as well.
            Ui.Run(() => main = new MainForm(s.Api, new SessionStore(), true),
                () => Ui.Click(main, "Depo / Saha"),
                () => Table(main, "Depo / Saha") != null && Ui.Select(main, "Depo / Saha", "Liman Sahası") && Ui.Click(main, "Düzenle"),
                () => (f = Ui.Open<EditForm>()) != null && Ui.Fill(f, "name", "Liman Sahası 2") && Ui.Click(f, "Kaydet"),
                () => Ui.Row(main, "Depo / Saha", "Liman Sahası 2") != null && Ui.Select(main, "Depo / Saha", "Liman Sahası 2") && delete(), yes,
                () => Ui.Table(main)?.Rows.Count == 0 && Ui.Click(main, "Cariler"),
                () => Table(main, "Cari") != null && Ui.Select(main, "Cari", "Kaya İnşaat") && delete(), yes,
                () => Ui.Row(main, "Cari", "Kaya İnşaat") != null && Ui.Get<List<Dictionary<string, object>>>(main, "rows").Single()["active"].Equals(0) && Ui.Click(main, "İşlem Geçmişi"),
                () => Table(main, "İşlem") is { } t && string.Join(",", t.Rows.Cast<DataRow>().Take(4).Select(r => r["İşlem"] + " " + r["Kayıt türü"])) == "Pasife alındı Cari,Silindi Depo,Düzenlendi Depo,Oluşturuldu Çek / senet"
                    && t.Rows[0]["Kullanıcı"].Equals("Ayşe Kaya") && t.Rows[0]["Detay"].ToString().StartsWith("Kaya İnşaat"));
        }

        [Fact]
        public void AStaffUserWithTheWeighbridgeRoleSeesOnlyItsModulesAndKeepsThePasswordOnEdit()
        {
            using var s = new Stand().Company(); MainForm main = null; EditForm f = null; LoginForm login = null;
            // Uses the password set when the user was created. The edit in between sends none, and
            // SaveUser writes password_hash only for a non-empty password, so this login proves
            // the old hash was kept.
            Func<bool> signIn = () => (login = Ui.Open<LoginForm>()) != null && Ui.Fill(login, "E-posta", "kemal@kaya.test", "Şifre", "kantar123") && Ui.Click(login, "Giriş Yap");
            // The first save reuses an e-mail already held by a user, which SaveUser rejects. The
            // weighbridge template lists four permissions after its label, hence four checked
            // items on edit and only the dashboard, weighings and vehicles buttons after signing
            // in.
            Ui.Run(() => main = new MainForm(s.Api, new SessionStore(), true),
                () => Ui.Click(main, "Kullanıcı / Yetki"),
                () => Table(main, "Rol") != null && Ui.Click(main, "Yeni kayıt"),
                () => (f = Ui.Open<EditForm>()) != null && Ui.Fill(f, "name", "Kemal Kantar", "email", "ayse@kaya.test", "password", "kantar123", "access_role", "Kantar personeli") && Ui.Click(f, "Kaydet"),
                () => Ui.Texts(f).Contains("Bu e-posta adresiyle kayıtlı bir kullanıcı var.") && Ui.Fill(f, "email", "kemal@kaya.test") && Ui.Click(f, "Kaydet"),
                () => Is(Ui.Row(main, "E-posta", "kemal@kaya.test"), "Rol", "Kantar personeli", "Durum", "Aktif") && Ui.Select(main, "E-posta", "kemal@kaya.test") && Ui.Click(main, "Düzenle"),
                () => (f = Ui.Open<EditForm>()) != null && Ui.All(f).OfType<CheckedListBox>().Single().CheckedItems.Count == 4 && Ui.Fill(f, "name", "Kemal Tartı") && Ui.Click(f, "Kaydet"),
                () => Ui.Row(main, "Ad soyad", "Kemal Tartı") != null && Ui.Click(main, "Oturumu Kapat"), signIn,
                () => Ui.Get<Label>(main, "company").Text == "Kaya Kömür\nKemal Tartı",
                () => string.Join(",", Ui.Get<Dictionary<string, Button>>(main, "nav").Where(n => n.Value.Visible).Select(n => n.Key)) == "dashboard,weighings,vehicles");
        }
    }
}
