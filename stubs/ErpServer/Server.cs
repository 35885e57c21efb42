// Stand-in for the Kömür ERP HTTP server (the real one is not to be had here). It serves the actions of
// ../shared/erp-api.md on HttpListener, keeps every company's data in memory and computes each answer from it.
// Actions are static methods marked [Act("name")] in the partial class Erp, spread over the files of this folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ErpServer
{
    [AttributeUsage(AttributeTargets.Method)] public sealed class Act : Attribute { public readonly string Name; public Act(string name) { Name = name; } }
    public sealed class ErpError : Exception { public readonly int Status; public ErpError(string message, int status = 400) : base(message) { Status = status; } }

    public sealed class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly Erp erp = new Erp();
        public readonly string Url;
        public Server(int port) { Url = "http://127.0.0.1:" + port + "/"; listener.Prefixes.Add(Url); }
        public Server Start() { listener.Start(); new Thread(Loop) { IsBackground = true, Name = "ErpServer" }.Start(); return this; }
        void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }
        void Serve(HttpListenerContext context)
        {
            int status = 200; object answer;
            try
            {
                string body; using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                var payload = Erp.Json.DeserializeObject(body.Length == 0 ? "{}" : body) as Dictionary<string, object> ?? new Dictionary<string, object>();
                answer = erp.Handle(context.Request.QueryString["action"] ?? "", context.Request.Headers["X-ERP-Token"] ?? "", payload);
            }
            catch (ErpError e) { status = e.Status; answer = new Dictionary<string, object> { ["ok"] = false, ["error"] = e.Message }; }
            catch (Exception e) { status = 400; answer = new Dictionary<string, object> { ["ok"] = false, ["error"] = "İstek işlenemedi: " + e.Message }; }
            byte[] bytes = Encoding.UTF8.GetBytes(Erp.Json.Serialize(answer));
            try { context.Response.StatusCode = status; context.Response.ContentType = "application/json; charset=utf-8"; context.Response.ContentLength64 = bytes.Length; context.Response.OutputStream.Write(bytes, 0, bytes.Length); context.Response.Close(); } catch (Exception) { }
        }
        public void Dispose() { try { listener.Stop(); listener.Close(); } catch (Exception) { } }

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            using (new Server(port).Start()) { Console.WriteLine("ErpServer (stand-in) http://127.0.0.1:" + port + "/"); Thread.Sleep(Timeout.Infinite); }
        }
    }

    /// <summary>One request: the signed-in user, their company and the body.</summary>
    public sealed class Ctx
    {
        public Erp Erp; public Tenant Tenant; public Dictionary<string, object> User, Body;
        public Dictionary<string, object> Data => Erp.Map(Erp.Get(Body, "data"));
        public int Id => Erp.I(Body, "id");
        public string UserName => Erp.S(User, "name");
    }

    /// <summary>A company's records: one list of rows per table, each row a JSON-like dictionary with an "id".</summary>
    public sealed class Tenant
    {
        public int Id; public string Name = "", Logo = "";
        public readonly Dictionary<string, List<Dictionary<string, object>>> Tables = new Dictionary<string, List<Dictionary<string, object>>>();
        public List<Dictionary<string, object>> this[string table] { get { List<Dictionary<string, object>> list; if (!Tables.TryGetValue(table, out list)) Tables[table] = list = new List<Dictionary<string, object>>(); return list; } }
    }

    public sealed partial class Erp
    {
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 64 };
        static readonly Dictionary<string, MethodInfo> Actions = typeof(Erp).GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Where(m => m.GetCustomAttribute<Act>() != null).ToDictionary(m => m.GetCustomAttribute<Act>().Name);
        static readonly string[] Open = { "register", "login" };
        readonly object gate = new object();
        public readonly Dictionary<int, Tenant> Tenants = new Dictionary<int, Tenant>();
        public readonly List<Dictionary<string, object>> Users = new List<Dictionary<string, object>>();
        readonly Dictionary<string, int> tokens = new Dictionary<string, int>();
        int nextId;

        public object Handle(string action, string token, Dictionary<string, object> body)
        {
            lock (gate)
            {
                MethodInfo method;
                var c = new Ctx { Erp = this, Body = body };
                if (!Open.Contains(action))
                {
                    int userId;
                    if (token.Length == 0 || !tokens.TryGetValue(token, out userId)) throw new ErpError("Oturum süresi doldu. Lütfen yeniden giriş yapın.", 401);
                    c.User = Users.First(u => I(u, "id") == userId);
                    if (I(c.User, "active") != 1) throw new ErpError("Kullanıcı hesabı pasif.", 401);
                    c.Tenant = Tenants[I(c.User, "tenant_id")];
                }
                if (!Actions.TryGetValue(action, out method)) throw new ErpError("Bilinmeyen işlem: " + action, 404);
                object result;
                try { result = method.Invoke(null, new object[] { c }); } catch (TargetInvocationException e) when (e.InnerException != null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
                var answer = result as Dictionary<string, object> ?? new Dictionary<string, object>();
                answer["ok"] = true; return answer;
            }
        }

        public string Issue(int userId) { string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"); tokens[token] = userId; return token; }
        public int NextId() { return ++nextId; }

        // ---- reading request values ----
        public static Dictionary<string, object> Map(object o) { return o as Dictionary<string, object> ?? new Dictionary<string, object>(); }
        public static object Get(object o, string key) { object v; return Map(o).TryGetValue(key, out v) ? v : null; }
        public static string S(object o, string key) { return Convert.ToString(Get(o, key), System.Globalization.CultureInfo.InvariantCulture) ?? ""; }
        public static decimal N(object o, string key) { decimal v; return decimal.TryParse(S(o, key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0; }
        public static int I(object o, string key) { return (int)Math.Round(N(o, key)); }
        public static bool Has(object o, string key) { return S(o, key).Trim().Length > 0; }
        public static Dictionary<string, object> Obj(params object[] kv) { var d = new Dictionary<string, object>(); for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1]; return d; }
        public static string Now() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); }
        public static string Today() { return DateTime.Today.ToString("yyyy-MM-dd"); }

        // ---- storing and finding records: every action goes through these ----
        public static Dictionary<string, object> Add(Ctx c, string table, Dictionary<string, object> row) { row["id"] = c.Erp.NextId(); if (!row.ContainsKey("created_at")) row["created_at"] = Now(); c.Tenant[table].Add(row); return row; }
        public static Dictionary<string, object> Find(Ctx c, string table, int id) { return c.Tenant[table].FirstOrDefault(r => I(r, "id") == id); }
        public static Dictionary<string, object> Need(Ctx c, string table, int id) { return Find(c, table, id) ?? throw new ErpError("Kayıt bulunamadı.", 404); }
        public static string NameOf(Ctx c, string table, object id, string key = "name") { var r = Find(c, table, I(Obj("v", id), "v")); return r == null ? "" : S(r, key); }
        public static void Audit(Ctx c, string action, string entity, int id, string detail) { Add(c, "audit", Obj("actor_name", c.UserName, "action", action, "entity", entity, "entity_id", id, "detail", detail)); }
    }
}
