/*
 * Provides loose JSON accessors, an HTTP client for a single action-based endpoint, and a tracker
 * for stale view requests. The Json helpers read JavaScriptSerializer output and turn missing or
 * mistyped values into an empty map, null, "" or 0. SendAsync posts the payload with the action as
 * a query parameter and enforces RequestTimeout through a linked token. It throws ApiException
 * unless the HTTP status succeeds and "ok" is true. ViewRequests hands out generation numbers so a
 * view can cancel its previous load and ignore replies that arrive after a newer Begin.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace JalvaRio
{
    public static class Json
    {
        /// <summary>
        /// Anything that is not a string-keyed dictionary, including null, becomes a new empty
        /// dictionary, so chained lookups on absent objects keep working.
        /// </summary>
        public static Dictionary<string, object> Map(object o) { return o as Dictionary<string, object> ?? new Dictionary<string, object>(); }
        public static object Get(object o, string key) { object v; return Map(o).TryGetValue(key, out v) ? v : null; }
        /// <summary>
        /// Missing keys give an empty string, and numbers are formatted with the invariant culture,
        /// so 1.5 yields "1.5" on any locale.
        /// </summary>
        public static string Text(object o, string key) { return Convert.ToString(Get(o, key), CultureInfo.InvariantCulture) ?? ""; }
        /// <summary>
        /// Uses integer parsing, so "12.0", "abc" or a missing key all give 0.
        /// </summary>
        public static int Id(object o, string key = "id") { int v; return int.TryParse(Text(o, key), out v) ? v : 0; }
        /// <summary>
        /// Float style accepts a decimal point and an exponent, so "1e3" gives 1000; it rejects
        /// thousands separators, and a failed parse gives 0.
        /// </summary>
        public static decimal Number(object o, string key) { decimal v; return decimal.TryParse(Text(o, key), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0; }
        /// <summary>
        /// Strings and dictionaries are enumerable but excluded, so a string is not split into
        /// characters; items that are not objects become empty maps.
        /// </summary>
        public static List<Dictionary<string, object>> Rows(object o)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            IEnumerable sequence = o as IEnumerable;
            if (sequence != null && !(o is string) && !(o is IDictionary))
                foreach (object item in sequence) rows.Add(Map(item));
            return rows;
        }
        /// <summary>
        /// The 8 MiB length limit matches the response buffer cap set in the ApiClient constructor.
        /// </summary>
        public static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 64 }; }
        public static string Encode(object o) { return Serializer().Serialize(o); }
        /// <summary>
        /// A top-level array or scalar decodes to an empty map through Map; malformed text throws,
        /// which SendAsync converts to ApiException.
        /// </summary>
        public static Dictionary<string, object> Decode(string s) { return Map(Serializer().DeserializeObject(s)); }
        public static Dictionary<string, object> Obj(params object[] kv)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            // Expects alternating key/value arguments; a repeated key keeps its last value.
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }
    }

    public sealed class ApiException : Exception
    {
        /// <summary>
        /// HTTP status of the failing response; this can be 200 when the server answered with "ok"
        /// not true.
        /// </summary>
        public readonly int Status;
        public ApiException(int status, string message) : base(message) { Status = status; }
    }

    public sealed class ApiClient : IDisposable
    {
        private readonly HttpClient http;
        private readonly string endpoint;
        /// <summary>
        /// An empty token sends no token header.
        /// </summary>
        public string Token = "";
        public TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
        public Action<string> Log = delegate { };

        public ApiClient(string url, HttpMessageHandler handler = null, bool fixture = false)
        {
            Uri uri = new Uri(url);
            // Plain http is accepted only when fixture is set and the host is loopback; new Uri
            // throws on a relative or malformed URL.
            if (uri.Scheme != "https" && !(fixture && uri.IsLoopback && uri.Scheme == "http")) throw new ArgumentException("Sunucu HTTPS kullanmalı.");
            endpoint = url.TrimEnd('/');
            http = handler == null ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) : new HttpClient(handler);
            // The HttpClient timeout is disabled because the linked token enforces RequestTimeout,
            // so every timeout arrives as a cancellation.
            http.Timeout = Timeout.InfiniteTimeSpan;
            http.MaxResponseContentBufferSize = 8 * 1024 * 1024;
        }

        public async Task<Dictionary<string, object>> SendAsync(string action, object payload, CancellationToken cancellation, bool mutation = false)
        {
            using (CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, endpoint + (endpoint.Contains("?") ? "&" : "?") + "action=" + Uri.EscapeDataString(action)))
                {
                    // The timer covers the send, the body read and the decoding together.
                    request.CancelAfter(RequestTimeout);
                    // A null payload is sent as "{}".
                    message.Content = new StringContent(Json.Encode(payload ?? new object()), System.Text.Encoding.UTF8, "application/json");
                    if (!string.IsNullOrEmpty(Token)) message.Headers.TryAddWithoutValidation("X-ERP-Token", Token);
                    DateTime started = DateTime.UtcNow;
                    // A cancelled caller token rethrows OperationCanceledException; any other
                    // cancellation is the timeout and becomes TimeoutException, and
                    // HttpRequestException becomes IOException. The mutation flag only chooses
                    // which message text is used.
                    try
                    {
                        using (HttpResponseMessage response = await http.SendAsync(message, HttpCompletionOption.ResponseContentRead, request.Token).ConfigureAwait(false))
                        {
                            string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // The body read takes no token, so a timeout that fires during the
                            // read is caught here.
                            request.Token.ThrowIfCancellationRequested();
                            // Logging happens before decoding, so error responses are logged too.
                            Log(action + " HTTP " + (int)response.StatusCode + " " + (int)(DateTime.UtcNow - started).TotalMilliseconds + "ms");
                            Dictionary<string, object> data;
                            try { data = await Task.Run(() => Json.Decode(raw), request.Token).ConfigureAwait(false); }
                            catch (ArgumentException) { throw new ApiException((int)response.StatusCode, "Sunucu yanıtı okunamadı. Lütfen daha sonra yenileyin."); }
                            catch (InvalidOperationException) { throw new ApiException((int)response.StatusCode, "Sunucu geçersiz yanıt verdi."); }
                            // "ok" must be a boolean true; the string "true" or the number 1 is
                            // rejected.
                            if (!response.IsSuccessStatusCode || !object.Equals(Json.Get(data, "ok"), true))
                            {
                                string error = Json.Text(data, "error");
                                throw new ApiException((int)response.StatusCode, error.Length > 0 ? error : "Sunucu isteği tamamlayamadı.");
                            }
                            return data;
                        }
                    }
                    catch (OperationCanceledException) { cancellation.ThrowIfCancellationRequested(); throw new TimeoutException(mutation ? "Sunucu yanıtı zamanında alınamadı. İşlem kaydedilmiş olabilir. Yeniden kaydetmeden önce listeyi yenileyip kontrol edin." : "Sunucu 15 saniye içinde yanıt vermedi. Ekranları kullanabilir, Ara / Yenile ile tekrar deneyebilirsiniz."); }
                    catch (HttpRequestException) { throw new System.IO.IOException(mutation ? "Bağlantı kesildi. İşlem sonucu doğrulanamadı; tekrar kaydetmeden önce listeyi kontrol edin." : "Sunucuya bağlanılamadı. İnternet bağlantısını kontrol edip yeniden deneyin."); }
                }
            }
        }

        /// <summary>
        /// HttpClient built over a handler also disposes that handler, including one supplied by
        /// the caller.
        /// </summary>
        public void Dispose() { http.Dispose(); }
    }

    /// <summary>
    /// Typical use is id = Begin(), pass Token to the call, then apply results only if
    /// IsCurrent(id). Example: Begin returns 1, a second Begin cancels it and returns 2, so
    /// IsCurrent(1) is false.
    /// </summary>
    public sealed class ViewRequests : IDisposable
    {
        private int generation;
        private CancellationTokenSource active = new CancellationTokenSource();
        public int Begin() { active.Cancel(); active.Dispose(); active = new CancellationTokenSource(); return ++generation; }
        public CancellationToken Token { get { return active.Token; } }
        public bool IsCurrent(int id) { return id == generation && !active.IsCancellationRequested; }
        /// <summary>
        /// Bumping the generation makes IsCurrent false for every id handed out before disposal.
        /// </summary>
        public void Dispose() { generation++; active.Cancel(); active.Dispose(); }
    }
}
