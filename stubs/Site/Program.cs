// A plain stand-in for the game's site: its sign-in and game-results API, served on this machine.
// Users come from users.json beside it; posted games are kept in games.json; each request is printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace Site
{
    public static class SiteServer
    {
        private static readonly object Lock = new();

        public static int Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;
            var url = Environment.GetEnvironmentVariable("SITE_URL") ?? "http://127.0.0.1:8000";
            using var listener = Start(url, Environment.GetEnvironmentVariable("SITE_DATA") ?? AppContext.BaseDirectory);
            Console.WriteLine($"site stand-in listening on {url}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>Serves the API at the URL (http://127.0.0.1:port), keeping games.json in the folder.</summary>
        public static HttpListener Start(string url, string dataFolder)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(url.TrimEnd('/') + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(context, dataFolder));
                    }
                    catch (HttpListenerException)
                    {
                        return;
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static JsonArray Users =>
            JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")))!["users"]!.AsArray();

        private static void Handle(HttpListenerContext context, string dataFolder)
        {
            var request = context.Request;
            var path = request.Url!.AbsolutePath;
            var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            var (status, response) = (404, (object)new JsonObject { ["message"] = "Not found" });
            try
            {
                if (request.HttpMethod == "GET" && path.StartsWith("/storage/"))
                {
                    var file = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "storage", path["/storage/".Length..]));
                    (status, response) = file.StartsWith(Path.Combine(AppContext.BaseDirectory, "storage")) && File.Exists(file)
                        ? (200, File.ReadAllBytes(file))
                        : (404, response);
                }
                else if (path.StartsWith("/api/") && string.IsNullOrEmpty(request.Headers["X-Unity-Token"]))
                {
                    (status, response) = (401, new JsonObject { ["message"] = "Нет токена приложения." });
                }
                else if (request.HttpMethod == "POST" && path == "/api/login")
                {
                    (status, response) = Login(JsonNode.Parse(body));
                }
                else if (request.HttpMethod == "POST" && path == "/api/enter")
                {
                    var id = JsonNode.Parse(body)?["id"]?.GetValue<int>();
                    var user = Users.FirstOrDefault(u => u!["id"]!.GetValue<int>() == id);
                    (status, response) = user != null
                        ? (200, new JsonObject { ["user"] = PublicUser(user) })
                        : (401, new JsonObject { ["message"] = "Пользователь не найден." });
                }
                else if (request.HttpMethod == "POST" && path == "/api/games")
                {
                    (status, response) = StoreGame(JsonNode.Parse(body), dataFolder);
                }
            }
            catch (JsonException)
            {
                (status, response) = (400, new JsonObject { ["message"] = "Неверный JSON." });
            }

            Console.WriteLine($"[site] {request.HttpMethod} {path} {body} -> {status}");
            var bytes = response as byte[] ?? Encoding.UTF8.GetBytes(((JsonNode)response).ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = response is byte[] ? "image/png" : "application/json";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }

        private static (int, object) Login(JsonNode data)
        {
            var email = data?["email"]?.GetValue<string>() ?? "";
            var password = data?["password"]?.GetValue<string>() ?? "";
            var errors = new JsonObject();
            if (email.Trim().Length == 0) errors["email"] = new JsonArray("Поле email обязательно для заполнения.");
            else if (!email.Contains('@') || email.StartsWith('@') || email.EndsWith('@'))
                errors["email"] = new JsonArray("Поле email должно быть действительным электронным адресом.");
            if (password.Length == 0) errors["password"] = new JsonArray("Поле пароль обязательно для заполнения.");
            if (errors.Count > 0) return (422, new JsonObject { ["message"] = "Проверьте введённые данные.", ["errors"] = errors });

            var user = Users.FirstOrDefault(u => u!["email"]!.GetValue<string>() == email.Trim() &&
                                                 u["password"]!.GetValue<string>() == password && password.Length > 0);
            if (user == null)
            {
                const string wrong = "Неверный email или пароль.";
                return (401, new JsonObject { ["message"] = wrong, ["errors"] = new JsonObject { ["email"] = new JsonArray(wrong) } });
            }

            return (200, new JsonObject { ["user"] = PublicUser(user) });
        }

        private static JsonNode PublicUser(JsonNode user)
        {
            var copy = user.DeepClone().AsObject();
            copy.Remove("password");
            return copy;
        }

        private static (int, object) StoreGame(JsonNode game, string dataFolder)
        {
            var users = game?["users"] as JsonArray;
            if (game?["mode"] == null || game["game_time"] == null || users == null || users.Count == 0)
                return (422, new JsonObject { ["message"] = "Нужны mode, game_time и users." });

            lock (Lock)
            {
                var file = Path.Combine(dataFolder, "games.json");
                var games = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsArray() : new JsonArray();
                var stored = game.DeepClone();
                stored["id"] = games.Count + 1;
                games.Add(stored);
                // Written beside it and moved over it, so that a reader never sees a half-written file.
                File.WriteAllText(file + ".tmp", games.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                File.Move(file + ".tmp", file, true);
                return (201, new JsonObject { ["game"] = stored.DeepClone() });
            }
        }
    }
}
