// Stand-in for the host's CRM back end (a server that can't be had here): an HttpListener on
// 127.0.0.1 that serves its folder under file/{name} and stores uploads posted to
// Inbox/UploadFile/ConvertBase64ToFile with the session cookie.
using System.Net;
using System.Text;
using MimeTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ChatManagerShared
{
    public class CrmServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly string _cookie;
        public string Folder { get; }
        /// <summary>With a trailing slash, as ChatM.Cfg.BaseUrl takes it.</summary>
        public string BaseUrl { get; }

        public CrmServer(int port, string folder, string cookie)
        {
            Folder = folder;
            _cookie = cookie;
            BaseUrl = $"http://127.0.0.1:{port}/";
            Directory.CreateDirectory(folder);
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            _ = Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                try { await Answer(context); }
                catch (Exception ex) { Console.Error.WriteLine("CRM stand-in: " + ex.Message); }
                finally { context.Response.Close(); }
            }
        }

        private async Task Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.TrimStart('/');
            if (request.HttpMethod == "GET" && path.StartsWith("file/"))
            {
                var file = Path.Combine(Folder, Path.GetFileName(Uri.UnescapeDataString(path.Substring(5))));
                if (!File.Exists(file)) { context.Response.StatusCode = 404; return; }
                context.Response.ContentType = MimeTypeMap.GetMimeType(Path.GetExtension(file));
                await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
            }
            else if (request.HttpMethod == "POST" && path == "Inbox/UploadFile/ConvertBase64ToFile")
            {
                using var reader = new StreamReader(request.InputStream);
                await Reply(context, Upload(request.Headers["Cookie"], await reader.ReadToEndAsync()));
            }
            else context.Response.StatusCode = 404;
        }

        private object Upload(string cookie, string body)
        {
            if (string.IsNullOrEmpty(_cookie) || cookie != _cookie) return new { IsError = true, Error = "Unauthorized" };
            try
            {
                var media = JObject.Parse(body)["media"];
                var filename = (string)media["filename"] ?? "";
                var bytes = Convert.FromBase64String((string)media["data"]);
                var stored = IdGenerator2.NextId() + Path.GetExtension(filename.Replace('\\', '/'));
                File.WriteAllBytes(Path.Combine(Folder, stored), bytes);
                return new { IsError = false, Data = new { Filename = stored, OriginalName = filename, MimeType = (string)media["mimetype"], Url = $"{BaseUrl}file/{stored}" } };
            }
            catch (Exception ex)
            {
                return new { IsError = true, Error = "Bad data: " + ex.Message };
            }
        }

        private static async Task Reply(HttpListenerContext context, object answer)
        {
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer)));
        }

        public void Dispose() => _listener.Close();
    }
}
