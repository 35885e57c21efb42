using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalvaRio.Tests
{
    /// <summary>The stand-in server started in-process on a free loopback port, and an ApiClient on it as Program.Main makes it.</summary>
    public sealed class Stand : IDisposable
    {
        public readonly ErpServer.Server Server; public readonly ApiClient Api;
        public Stand()
        {
            // a test runs on one day: stamps, "today" and the forms' date ranges agree (StockForm keeps the end date it opened with)
            while (DateTime.Now.AddMinutes(2).Date != DateTime.Today) Thread.Sleep(1000);
            // Port 0 lets the system pick a free port. The probe is stopped so the server can bind
            // it.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Server = new ErpServer.Server(port).Start(); Api = new ApiClient(Server.Url, null, true);
        }
        public Dictionary<string, object> Call(string action, object payload) => Api.SendAsync(action, payload, CancellationToken.None).GetAwaiter().GetResult();
        /// <summary>A company with its owner, signed in through the server's own register action.</summary>
        public Stand Company(string email = "ayse@kaya.test") { Api.Token = ""; Api.Token = Json.Text(Call("register", Json.Obj("name", "Ayşe Kaya", "company_name", "Kaya Kömür", "email", email, "password", "gizli1234")), "token"); return this; }
        /// <summary>
        /// Saves a new record (id 0) and returns the id the server assigns.
        /// </summary>
        public int Save(string entity, params object[] kv) => Json.Id(Call("v10_save", Json.Obj("entity", entity, "id", 0, "data", Json.Obj(kv))), "id");
        public void Dispose() { Api.Dispose(); Server.Dispose(); }
    }

    /// <summary>Runs a form with Application.Run on an STA thread; a WinForms timer polls each step until it returns true.</summary>
    public static class Ui
    {
        // One UI thread for the whole run: mono's WindowsFormsSynchronizationContext posts to a control of the first UI thread.
        static readonly System.Collections.Concurrent.BlockingCollection<Action> jobs = new System.Collections.Concurrent.BlockingCollection<Action>();
        static Exception failure;
        static Ui()
        {
            // A background thread, so the process can exit while the thread waits for jobs.
            var thread = new Thread(() =>
            {
                // Every form runs under tr-TR, so figures read "20,00 ton" and "104.000,00 ₺".
                Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
                // An exception on the UI thread is kept and rethrown by Run on the test thread.
                Application.ThreadException += (s, e) => failure = e.Exception;
                foreach (var job in jobs.GetConsumingEnumerable()) job();
            }) { IsBackground = true };
            // WinForms needs a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA); thread.Start();
        }
        public static void Run(Func<Form> create, params Func<bool>[] steps)
        {
            // This state is shared across runs and relies on tests running one at a time, as the
            // assembly attribute sets.
            int step = 0; failure = null; last = ""; var done = new ManualResetEventSlim();
            jobs.Add(() =>
            {
                try
                {
                    var form = create(); var started = DateTime.UtcNow;
                    var timer = new System.Windows.Forms.Timer { Interval = 150 };
                    timer.Tick += (s, e) =>
                    {
                        // Runs every step that passes within one tick. A false step is retried 150
                        // ms later, and each success restarts the 30 s limit.
                        try { while (step < steps.Length && steps[step]()) { step++; started = DateTime.UtcNow; } }
                        catch (Exception ex) { failure = ex; }
                        // Whether finished, failed or stuck, the open forms' labels are recorded
                        // for the message and everything is closed.
                        if (step == steps.Length || failure != null || DateTime.UtcNow - started > TimeSpan.FromSeconds(30)) { timer.Stop(); last += " open: " + string.Join(" | ", Application.OpenForms.Cast<Form>().Select(f => f.Text + ":" + Texts(f).Replace("\n", " "))); Closer(form); }
                    };
                    // Application.Run returns once the main form closes.
                    timer.Start(); Application.Run(form); timer.Dispose();
                }
                catch (Exception ex) { failure = ex; }
                finally { done.Set(); }
            });
            // 120 s covers a step's 30 s limit plus the closing.
            Assert.True(done.Wait(TimeSpan.FromSeconds(120)), "the form did not close at step " + step + last);
            if (failure != null) throw new Exception("step " + step, failure);
            // A step that timed out leaves step short of the count.
            Assert.True(step == steps.Length, "stuck at step " + step + last);
        }
        static string last = "";
        static void Closer(Form main)
        {
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            // Other visible forms are closed first and rechecked every 100 ms. The main form is
            // closed last, with actionBusy forced false.
            t.Tick += (s, e) => { var open = Application.OpenForms.Cast<Form>().Where(f => f != main && f.Visible).ToList(); if (open.Count > 0) { foreach (var f in open) f.Close(); return; } t.Stop(); SetField(main, "actionBusy", false); main.Close(); };
            t.Start();
        }

        /// <summary>
        /// OpenForms keeps opening order, so this is the most recently opened visible form of the
        /// type.
        /// </summary>
        public static T Open<T>() where T : Form => Application.OpenForms.OfType<T>().LastOrDefault(f => f.Visible);
        public static Form Dialog(string titleStart) => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Text.StartsWith(titleStart));
        public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        /// <summary>
        /// Throws when the field is absent, whereas SetField ignores that case.
        /// </summary>
        public static T Get<T>(object owner, string field) => (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(owner);
        public static void SetField(object owner, string field, object value) => owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(owner, value);
        /// <summary>Clicks a visible, enabled button by its text, after the timer's tick returns (so a modal dialog may open).</summary>
        public static bool Click(Control root, string text)
        {
            // Only visible, enabled controls match, so a disabled button makes the step wait.
            var b = All(root).FirstOrDefault(x => (x is ButtonBase || x is LinkLabel) && x.Visible && x.Enabled && x.Text == text);
            if (b == null) { last = " (no button " + text + ")"; return false; }
            // The click runs after the tick returns, so a dialog it opens does not block the step.
            // A LinkLabel gets its first link's click.
            root.BeginInvoke(new Action(() => { if (b is Button button) button.PerformClick(); else if (b is LinkLabel link) typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) }); }));
            return true;
        }
        /// <summary>Fills the EditForm input of a Catalog.Fields key: text, number, a choice's value or label, or a yyyy-MM-dd date.</summary>
        static void Put(Form form, string key, string value)
        {
            // && binds tighter than ||: a name matches any control, but an accessible name matches
            // only a TextBox.
            var input = All(form).First(c => c.Name == key || c.AccessibleName == key && c is TextBox);
            // A choice matches by value or label, and none matching throws.
            if (input is ComboBox combo) combo.SelectedItem = combo.Items.Cast<Choice>().First(c => c.Value == value || c.Label == value);
            else if (input is DateTimePicker picker) picker.Value = DateTime.ParseExact(value, "yyyy-MM-dd", null);
            else input.Text = value;
        }
        /// <summary>
        /// Always true, so it chains inside a step.
        /// </summary>
        public static bool Fill(Form form, params string[] kv) { for (int i = 0; i < kv.Length; i += 2) Put(form, kv[i], kv[i + 1]); return true; }
        /// <summary>The message shown in a dialog's labels (EditForm's error line, LoginForm's message).</summary>
        public static string Texts(Control root) => string.Join("\n", All(root).OfType<Label>().Select(l => l.Text));
        public static DataTable Table(MainForm main) => Get<DataGridView>(main, "grid").DataSource as DataTable;
        /// <summary>The grid's row whose column has the text; null until a list with that column is bound.</summary>
        public static DataRow Row(MainForm main, string column, string text) => Table(main) is { } t && t.Columns.Contains(column) ? t.Rows.Cast<DataRow>().FirstOrDefault(r => Convert.ToString(r[column]) == text) : null;
        /// <summary>
        /// Loaded when the list title names the module and no load is running.
        /// </summary>
        public static bool Loaded(MainForm main, string title) => Get<Label>(main, "listTitle").Text == title + " kayıtları" && !Get<bool>(main, "loading");
        /// <summary>The loaded list of the module shows the figure in the row of the name.</summary>
        public static bool Shows(MainForm main, string title, string column, string name, string figure, decimal value) => Loaded(main, title) && Row(main, column, name) is { } r && (decimal)r[figure] == value;
        /// <summary>A mono MessageBox is a Form whose text sits in a private field; Answer clicks one of its buttons.</summary>
        public static Form MessageBox() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.GetType().Name.Contains("MessageBox"));
        /// <summary>
        /// Null when mono's field is absent, which Convert turns into an empty string.
        /// </summary>
        public static string MessageText(Form box) => Convert.ToString(box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box));
        /// <summary>
        /// The result is set after the tick returns, and setting DialogResult closes the modal box.
        /// </summary>
        public static bool Answer(Form box, DialogResult result) { box.BeginInvoke(new Action(() => { box.DialogResult = result; })); return true; }
        /// <summary>Selects the grid row whose column has the text, as a user's click would.</summary>
        public static bool Select(MainForm main, string column, string text)
        {
            var grid = Get<DataGridView>(main, "grid"); if (!grid.Columns.Contains(column)) return false; // until the clicked list is bound
            // Compares the formatted value, the text a user sees.
            var row = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => Convert.ToString(r.Cells[column].FormattedValue) == text);
            // CurrentCell moves the current row, and Selected marks it as a click would.
            if (row == null) return false; grid.ClearSelection(); grid.CurrentCell = row.Cells[column]; row.Selected = true; return true;
        }
    }
}
