// Stand-in for the remote-action web service: a local HttpListener on 127.0.0.1 answering the GraphQL message query and recording restart notices.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Torritix.DordeTor.Client.RestFramework
{
    /// <summary>A restart notice: the service tag (last path segment) and the request headers.</summary>
    public record RebootNotice(string ServiceTag, IReadOnlyDictionary<string, string> Headers);

    /// <summary>
    /// POST with a GraphQL body {"query":"{getRemoteActionMessages(filters: {msgId:[ids]}) …}"} answers
    /// {"data":{"getRemoteActionMessages":[stored messages of those ids]}}; PUT …/{serviceTag} records a notice.
    /// </summary>
    public class RemoteActionServer : IDisposable
    {
        private readonly ConcurrentDictionary<string, string> _messages = new ConcurrentDictionary<string, string>();
        private HttpListener _listener;

        public List<RebootNotice> RebootNotices { get; } = new List<RebootNotice>();

        /// <summary>Message ids asked for, one list per query.</summary>
        public List<IReadOnlyList<string>> Queries { get; } = new List<IReadOnlyList<string>>();

        public string BaseUrl { get; private set; }

        public void Start(int port)
        {
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(ListenAsync);
        }

        public void Stop()
        {
            _listener?.Close();
            _listener = null;
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>Holds a remote-action message (a JSON object) under its id.</summary>
        public void AddMessage(string id, string json)
        {
            _messages[id] = json;
        }

        public void Clear()
        {
            _messages.Clear();
            lock (RebootNotices) RebootNotices.Clear();
            lock (Queries) Queries.Clear();
        }

        private async Task ListenAsync()
        {
            HttpListener listener = _listener;
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
                {
                    return;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is IOException)
                {
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            int status = 200;
            string answer = string.Empty;
            if (request.HttpMethod == "PUT")
            {
                string serviceTag = request.Url.Segments.Last().Trim('/');
                var headers = request.Headers.AllKeys.ToDictionary(k => k, k => request.Headers[k], StringComparer.OrdinalIgnoreCase);
                lock (RebootNotices) RebootNotices.Add(new RebootNotice(Uri.UnescapeDataString(serviceTag), headers));
            }
            else if (request.HttpMethod == "POST" && TryReadQuery(body, out List<string> ids))
            {
                lock (Queries) Queries.Add(ids);
                var found = ids.Where(_messages.ContainsKey).Select(id => _messages[id]);
                answer = "{\"data\":{\"getRemoteActionMessages\":[" + string.Join(",", found) + "]}}";
            }
            else
            {
                status = 400;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static bool TryReadQuery(string body, out List<string> ids)
        {
            ids = new List<string>();
            try
            {
                using JsonDocument document = JsonDocument.Parse(body);
                string query = document.RootElement.GetProperty("query").GetString() ?? string.Empty;
                if (!query.Contains("getRemoteActionMessages"))
                {
                    return false;
                }
                Match match = Regex.Match(query, @"msgId:\s*(\[[^\]]*\])");
                if (match.Success)
                {
                    using JsonDocument idList = JsonDocument.Parse(match.Groups[1].Value);
                    ids.AddRange(idList.RootElement.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText()));
                }
                return true;
            }
            catch (Exception ex) when (ex is JsonException || ex is KeyNotFoundException || ex is InvalidOperationException)
            {
                return false;
            }
        }
    }
}
