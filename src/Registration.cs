/*
 * Defines the five registration form fields and turns the entered values into the sign-up payload.
 * Checks run in order and throw an ArgumentException carrying a Turkish user message at the first
 * failure. WorkspaceTabs is an owner-drawn tab strip: the selected tab is navy with white text and
 * an amber underline, and the others are light blue-gray.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Windows.Forms;

namespace JalvaRio
{
    public static class Registration
    {
        public static List<Field> Fields()
        {
            return new List<Field> {
                new Field("name", "Ad soyad", "text", "", true),
                new Field("company_name", "Firma adı", "text", "", true),
                new Field("email", "E-posta adresi", "text", "", true),
                new Field("password", "Şifre (en az 8 karakter)", "password", "", true),
                new Field("password_confirmation", "Şifre tekrar", "password", "", true)
            };
        }
        public static Dictionary<string,object> Payload(Dictionary<string,object> data)
        {
            // Name, company and email are trimmed, but the password is not, so surrounding spaces
            // count toward its length and must match the confirmation.
            string name = Json.Text(data, "name").Trim(),
                company = Json.Text(data, "company_name").Trim(),
                email = Json.Text(data, "email").Trim(),
                password = Json.Text(data, "password");
            if (name.Length == 0 || company.Length == 0) throw new ArgumentException("Ad soyad ve firma adını doldurun.");
            if (name.Length > 200 || company.Length > 200) throw new ArgumentException("Ad ve firma adı 200 karakteri geçemez.");
            MailAddress address;
            try { address = new MailAddress(email); } catch { throw new ArgumentException("Geçerli bir e-posta adresi yazın."); }
            // MailAddress also accepts forms such as a display name with an angle-bracketed
            // address. Requiring Address to equal the input accepts only a bare address.
            if (address.Address != email) throw new ArgumentException("Geçerli bir e-posta adresi yazın.");
            if (password.Length < 8) throw new ArgumentException("Şifre en az 8 karakter olmalı.");
            // The limit counts bytes, not characters. Forty "ş" characters take 80 UTF-8 bytes and
            // fail here despite passing the 8-character check.
            if (Encoding.UTF8.GetByteCount(password) > 72) throw new ArgumentException("Şifre UTF-8 olarak 72 baytı geçemez; daha kısa bir şifre seçin.");
            if (password != Json.Text(data, "password_confirmation")) throw new ArgumentException("Şifreler birbiriyle aynı değil.");
            // The confirmation is only compared and is not sent.
            return Json.Obj("name", name, "company_name", company, "email", email, "password", password);
        }
    }
    public sealed class WorkspaceTabs : TabControl
    {
        public WorkspaceTabs()
        {
            // Owner-draw mode is what makes OnDrawItem run for each tab.
            DrawMode = TabDrawMode.OwnerDrawFixed; SizeMode = TabSizeMode.Normal;
            Padding = new System.Drawing.Point(18, 11);
            Font = new System.Drawing.Font("Segoe UI Semibold", 10f);
        }
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // Indexes outside the current tab pages are ignored.
            if (e.Index < 0 || e.Index >= TabPages.Count) return;
            bool selected = e.Index == SelectedIndex;
            System.Drawing.Rectangle r = GetTabRect(e.Index);
            using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(selected ? Theme.Navy : System.Drawing.Color.FromArgb(230, 237, 245)))
                e.Graphics.FillRectangle(brush, r);
            TextRenderer.DrawText(e.Graphics, TabPages[e.Index].Text, Font, r,
                selected ? System.Drawing.Color.White : Theme.Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // The underline is a 3px bar on the tab's bottom edge, inset 12px from each side.
            if (selected) using (System.Drawing.SolidBrush line = new System.Drawing.SolidBrush(Theme.Amber))
                e.Graphics.FillRectangle(line, r.Left + 12, r.Bottom - 3, r.Width - 24, 3);
        }
    }
}
