// Stands in for the shop's server (and its licence server, which always refuses): the app API on
// https://shop.example/app-api/, the wow-download files on files.example and shop.example (listed
// in files/links.json), the notices on updates.example and notify.php on notify.example, answered
// from a data folder on 127.0.0.1:443. Not the real server.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ShopServer
{
    public sealed class Server : IDisposable
    {
        const string CertFolder = "/etc/alvirel-shop";
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        readonly string data;
        readonly object gate = new object();
        WebApplication app;

        Server(string dataDirectory)
        {
            data = Path.GetFullPath(dataDirectory);
        }

        /// <summary>The project's own data folder (copy it before a run that changes it).</summary>
        public static string DefaultDataDirectory =>
            typeof(Server).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "DataDirectory").Value;

        /// <summary>Starts listening on https://127.0.0.1:443 and returns once it does.</summary>
        public static Server Start(string dataDirectory)
        {
            var server = new Server(dataDirectory);
            var cert = X509Certificate2.CreateFromPemFile(Path.Combine(CertFolder, "server.crt"), Path.Combine(CertFolder, "server.key"));
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.Services.AddSingleton<IHostLifetime, PlainLifetime>();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(cert)));
            server.app = builder.Build();
            server.app.Run(server.HandleAsync);
            server.app.StartAsync().GetAwaiter().GetResult();
            return server;
        }

        public void Dispose()
        {
            app?.StopAsync().GetAwaiter().GetResult();
            app?.DisposeAsync().AsTask().GetAwaiter().GetResult();
            app = null;
        }

        async Task HandleAsync(HttpContext ctx)
        {
            var host = ctx.Request.Host.Host.ToLowerInvariant();
            var path = ctx.Request.Path.Value ?? "";
            if (host == "shop.example" && path.StartsWith("/app-api/") && HttpMethods.IsPost(ctx.Request.Method))
            {
                var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : FormCollection.Empty;
                object answer;
                lock (gate)
                    answer = Api(path.Substring("/app-api/".Length), f => form[f].ToString());
                if (answer is FileInfo file && file.Exists)
                {
                    ctx.Response.ContentType = "application/zip";
                    ctx.Response.ContentLength = file.Length;
                    await ctx.Response.SendFileAsync(file.FullName);
                }
                else if (answer is FileInfo)
                    await SendAsync(ctx, Error("file not found").ToJsonString(Json), "application/json", 404);
                else if (answer is string raw)
                    await SendAsync(ctx, raw, "text/plain; charset=utf-8");
                else
                    await SendAsync(ctx, ((JsonObject)answer).ToJsonString(Json), "application/json");
            }
            else if (host == "updates.example" && (path == "/player/version.json" || path == "/player/startupMessage.json"))
            {
                var file = Path.Combine(data, path.Substring("/player/".Length));
                if (File.Exists(file))
                    await SendAsync(ctx, File.ReadAllText(file), "application/json");
                else
                    ctx.Response.StatusCode = 404;
            }
            else if (host == "notify.example" && path == "/wowplayer/notify.php")
            {
                lock (gate)
                    File.AppendAllText(Path.Combine(data, "notify.log"), $"{ctx.Request.Query["a"]} {ctx.Request.Query["b"]}\n");
                await SendAsync(ctx, "ok", "text/plain");
            }
            else if ((host == "files.example" || host == "shop.example") && HttpMethods.IsGet(ctx.Request.Method)
                && Load("files/links.json")?[path.TrimStart('/')] is JsonObject link)
            {
                // A wow-download link's file, with the headers the app reads.
                var file = new FileInfo(Path.Combine(data, "files", (string)link["file"]));
                ctx.Response.ContentType = "application/octet-stream";
                ctx.Response.ContentLength = file.Length;
                ctx.Response.Headers["Content-Disposition"] = $"attachment; filename=\"{Path.GetFileName(path)}\"";
                ctx.Response.Headers["X-Wow-Product-Name"] = (string)link["name"];
                ctx.Response.Headers["X-Wow-Unique-Id"] = (string)link["id"];
                await ctx.Response.SendFileAsync(file.FullName);
            }
            else
                ctx.Response.StatusCode = 404;
        }

        // One app-api method; called under the lock. Returns a JSON answer, a raw string or the file to send.
        object Api(string method, Func<string, string> field)
        {
            var users = (JsonArray)Load("users.json");
            if (method == "login")
            {
                if (!users.Any(u => (string)u["user"] == field("user") && (string)u["pass"] == field("pass")))
                    return Error("invalid login");
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
                Update("tokens.json", tokens => tokens[token] = field("user"));
                return Success("token", token);
            }
            if (method == "verify-code")
                return Success("is_valid", false);

            var email = (string)Load("tokens.json")?[field("token")];
            var me = users.FirstOrDefault(u => email != null && (string)u["user"] == email);
            if (me == null)
                return Error("invalid token");
            switch (method)
            {
                case "subscription-status":
                    return Success();
                case "notify-trial-started":
                    return Error("not allowed");
                case "last-customer-action":
                    return Success("last-action", me["last-action"]?.DeepClone());
                case "download-list":
                    return Success("downloads", me["downloads"]?.DeepClone() ?? new JsonArray());
                case "download-get":
                    var dlToken = field("dl-token");
                    var owned = (me["downloads"] as JsonArray)?.Any(d => (string)d["dl-token"] == dlToken) == true;
                    return owned ? new FileInfo(Path.Combine(data, "files", dlToken + ".zip")) : Error("unknown download");
                case "store-put":
                    Update("store.json", store =>
                    {
                        var mine = store[email] as JsonObject ?? (JsonObject)(store[email] = new JsonObject());
                        if (field("value") == "")
                            mine.Remove(field("key"));
                        else
                            mine[field("key")] = field("value");
                    });
                    return Success();
                case "store-get":
                    return (string)Load("store.json")?[email]?[field("key")] ?? "";
                case "store-list":
                    var keys = (Load("store.json")?[email] as JsonObject)?.Select(p => (JsonNode)p.Key).ToArray() ?? new JsonNode[0];
                    return Success("keys", new JsonArray(keys));
                case "register-push-token":
                    Update("push-tokens.json", pushTokens =>
                    {
                        var mine = pushTokens[email] as JsonObject ?? (JsonObject)(pushTokens[email] = new JsonObject());
                        mine[field("device")] = field("push-token");
                    });
                    return Success();
                case "get-push-messages":
                    var messages = ((JsonArray)Load("push-messages.json") ?? new JsonArray())
                        .Where(m => m["user_id"]?.ToJsonString() == me["id"]?.ToJsonString()).Select(m => m.DeepClone()).ToArray();
                    return Success("messages", new JsonArray(messages));
            }
            return Error("unknown method");
        }

        static JsonObject Success(string key = null, JsonNode value = null)
        {
            var answer = new JsonObject { ["status"] = "success" };
            if (key != null)
                answer[key] = value;
            return answer;
        }

        static JsonObject Error(string reason) => new JsonObject { ["status"] = "error", ["reason"] = reason };

        JsonNode Load(string name)
        {
            var file = Path.Combine(data, name);
            return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) : null;
        }

        // Changes a JSON object file of the data folder: written to a temp file, then moved over it.
        void Update(string name, Action<JsonObject> change)
        {
            var content = Load(name) as JsonObject ?? new JsonObject();
            change(content);
            var file = Path.Combine(data, name);
            File.WriteAllText(file + ".tmp", content.ToJsonString(Json));
            File.Move(file + ".tmp", file, true);
        }

        static async Task SendAsync(HttpContext ctx, string body, string contentType, int status = 200)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength = bytes.Length;
            await ctx.Response.Body.WriteAsync(bytes);
        }

        // Leaves Ctrl+C and SIGTERM to the process (the default lifetime would swallow them).
        sealed class PlainLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }
    }
}
