/*
 * Starts the desktop app. It forces TLS 1.2, sets the Turkish culture on the UI thread, builds an
 * ApiClient and runs MainForm until the form closes, then disposes the client. In fixture mode,
 * the base address and token come from the arguments. Otherwise, the token comes from the
 * SessionStore, and client logging and UI errors go to the store's log.
 */
using System;
using System.Net;
using System.Windows.Forms;
using System.Globalization;
using System.Threading;

namespace JalvaRio
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            // The culture is set before any form exists, so grid formats follow Turkish
            // separators: N2 renders 1234.5 as "1.234,50".
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("tr-TR");
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
            // Fixture mode needs exactly three arguments: the flag, the base address and the
            // token. Any other count runs normally.
            bool fixture = args.Length == 3 && args[0] == "--fixture";
            SessionStore store = new SessionStore();
            using (ApiClient client = new ApiClient(fixture ? args[1] : "https://api.erp-service.example", null, fixture))
            {
                client.Token = fixture ? args[2] : store.Load();
                if (!fixture) client.Log = store.WriteLog;
                // Only the exception type name is logged, and the user gets a retry hint.
                Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { if (!fixture) store.WriteLog("UI error " + e.Exception.GetType().Name); MessageBox.Show("Ekran işlemi tamamlanamadı. Ara / Yenile ile tekrar deneyebilirsiniz.", "Kömür ERP", MessageBoxButtons.OK, MessageBoxIcon.Warning); };
                Application.Run(new MainForm(client, store, fixture));
            }
        }
    }
}
