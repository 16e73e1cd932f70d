// Stands in for the game's HTTP servers on 127.0.0.1: the game API (/api/...), the build number,
// the update server (/update/...) and the web HUD page (ul.html). State lives in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public partial class StandInServer
{
    public int Port { get; private set; }
    public string Build = "dev";
    public string ServerName = "Yerel";          // the one game server this stand-in lists
    public TextWriter Log = Console.Out;

    HttpListener http;
    CancellationTokenSource cts;
    JObject data = new JObject();
    string dataPath, filesDir;
    readonly object gate = new object();         // guards every state field below
    readonly Dictionary<string, string> passwords = new Dictionary<string, string>();   // account -> password
    readonly Dictionary<string, string> tokens = new Dictionary<string, string>();      // token -> account
    readonly Dictionary<string, string> unverified = new Dictionary<string, string>();  // account -> mail address, until its mail is sent
    readonly List<JObject> chars = new List<JObject>();      // every character, with its "owner" account
    readonly Dictionary<string, byte[]> images = new Dictionary<string, byte[]>();
    int nextChar = 1;

    class Err : Exception { public int Code; public bool Verify; public Err(int code, string m) : base(m) { Code = code; } }

    /// <summary>Starts listening on 127.0.0.1:port (0 picks a free port); returns once it listens.</summary>
    public void Start(int port, string dataPath, string filesDir, bool pipe = false)
    {
        if (port == 0) { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
        Port = port; this.dataPath = dataPath; this.filesDir = filesDir;
        if (dataPath != null && File.Exists(dataPath)) data = JObject.Parse(File.ReadAllText(dataPath));
        cts = new CancellationTokenSource();
        http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Prefixes.Add($"http://localhost:{port}/");
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                HttpListenerContext c;
                try { c = await http.GetContextAsync(); } catch { break; }
                _ = Task.Run(() => Handle(c));
            }
        });
        tick = new Timer(_ => Tick(), null, 100, 100);
        if (pipe) StartPipe();
    }

    public void Stop()
    {
        tick?.Dispose();
        Session[] all;
        lock (gate) all = sessions.ToArray();
        // Each client gets its close frame before the receive loops are cancelled.
        foreach (var s in all) s.Close("server stopped");
        Task.WaitAll(all.Select(s => s.Writer).Where(t => t != null).ToArray(), 1000);
        cts.Cancel();
        foreach (var s in all) s.Ws.Abort();
        try { http.Close(); } catch { }
    }

    void Print(string s) { lock (Log) Log.WriteLine(s); }

    async Task Handle(HttpListenerContext c)
    {
        var q = c.Request;
        string path = q.Url.AbsolutePath, m = q.HttpMethod;
        int code = 200;
        try
        {
            if (path == "/ws") { await Join(c); return; }
            object body = Route(q, m, path);
            if (body is byte[] raw) Send(c, 200, raw, "application/octet-stream");
            else if (body is string html) Send(c, 200, Encoding.UTF8.GetBytes(html), "text/html; charset=utf-8");
            else Json(c, 200, (JToken)body);
        }
        catch (Err e) { code = e.Code; var j = new JObject { ["error"] = e.Message }; if (e.Verify) j["needVerify"] = true; Json(c, code, j); }
        catch (Exception e) { code = 400; Print("  bad request: " + e.Message); Json(c, code, new JObject { ["error"] = "Geçersiz istek." }); }
        Print($"HTTP {m} {q.Url.PathAndQuery} -> {code}");
    }

    static void Send(HttpListenerContext c, int code, byte[] b, string type)
    {
        c.Response.StatusCode = code;
        c.Response.ContentType = type;
        c.Response.ContentLength64 = b.Length;
        c.Response.OutputStream.Write(b, 0, b.Length);
        c.Response.Close();
    }
    static void Json(HttpListenerContext c, int code, JToken j) =>
        Send(c, code, Encoding.UTF8.GetBytes(j.ToString(Formatting.None)), "application/json; charset=utf-8");

    object Route(HttpListenerRequest q, string m, string path)
    {
        if (m == "GET" && path == "/build.json") return new JObject { ["build"] = Build };
        if (m == "GET" && path == "/update/manifest.json") return Manifest();
        if (m == "GET" && path.StartsWith("/update/files/")) return UpdateFile(Uri.UnescapeDataString(path.Substring(14)));
        if (m == "GET" && path == "/ul.html")
        {
            lock (gate) if (q.QueryString["k"] == null || !tokens.ContainsKey(q.QueryString["k"])) throw new Err(401, "Oturum geçersiz.");
            return "<!doctype html><html><head><meta charset=\"utf-8\"><title>ul</title></head><body><div id=\"ul\"></div></body></html>";
        }
        if (m == "POST" && path == "/api/login") return Login(Body(q), false);
        if (m == "POST" && path == "/api/resend") return Login(Body(q), true);
        if (m == "POST" && path == "/api/register") { var b = Body(q); Register(((string)Need(b, "username")).Trim(), (string)Need(b, "password"), (string)Need(b, "email")); return new JObject(); }
        if (m == "POST" && path == "/api/fb-img")
        {
            Account(q);
            var ms = new MemoryStream(); q.InputStream.CopyTo(ms);
            if (ms.Length == 0) throw new Err(400, "Resim boş.");
            lock (gate) { string id = "img" + (images.Count + 1); images[id] = ms.ToArray(); return new JObject { ["id"] = id }; }
        }
        if (m == "GET" && path == "/api/servers")
        {
            string acc = Account(q);
            lock (gate) return new JArray(new JObject { ["id"] = 1, ["name"] = ServerName, ["online"] = sessions.Count, ["chars"] = chars.Count(c => (string)c["owner"] == acc) });
        }
        if (m == "GET" && path == "/api/characters")
        {
            string acc = Account(q); int srv = int.Parse(q.QueryString["server"] ?? throw new Err(400, "Eksik alan: server"));
            lock (gate) return new JArray(chars.Where(c => (string)c["owner"] == acc && (int)c["server"] == srv).Select(Public));
        }
        if (m == "POST" && path == "/api/characters") return Create(Account(q), Body(q));
        var look = System.Text.RegularExpressions.Regex.Match(path, @"^/api/characters/(\d+)/look$");
        if (m == "POST" && look.Success)
        {
            string acc = Account(q); var b = Body(q);
            lock (gate)
            {
                var c = chars.FirstOrDefault(x => (int)x["id"] == int.Parse(look.Groups[1].Value) && (string)x["owner"] == acc) ?? throw new Err(404, "Karakter bulunamadı.");
                c["face"] = (int)Need(b, "face");
                if (b["hair"] != null) c["hair"] = (int)b["hair"];
                return Public(c);
            }
        }
        throw new Err(404, "Bulunamadı.");
    }

    static JObject Body(HttpListenerRequest q)
    {
        try { return JObject.Parse(new StreamReader(q.InputStream, Encoding.UTF8).ReadToEnd()); }
        catch { throw new Err(400, "Geçersiz istek."); }
    }
    static JToken Need(JObject b, string k) =>
        b[k] is JToken v && v.Type != JTokenType.Null && v.ToString().Trim().Length > 0 ? v : throw new Err(400, "Eksik alan: " + k);

    string Account(HttpListenerRequest q)
    {
        string h = q.Headers["Authorization"] ?? "";
        lock (gate)
            return h.StartsWith("Bearer ") && tokens.TryGetValue(h.Substring(7), out var acc) ? acc : throw new Err(401, "Oturum geçersiz, tekrar giriş yap.");
    }

    /// <summary>An account registered on the web site: unverified until its confirmation mail is sent (the mail's link counts as followed).</summary>
    public void Register(string user, string pw, string mail) { lock (gate) { passwords[user] = pw; unverified[user] = mail; } }

    // login: the first login of a name registers it, verified; resend: sends the mail of an unverified account
    JObject Login(JObject b, bool resend)
    {
        string u = ((string)Need(b, "username")).Trim(), pw = (string)Need(b, "password");
        lock (gate)
        {
            if (!passwords.TryGetValue(u, out var known))
            {
                if (resend) throw new Err(404, "Böyle bir hesap yok.");
                passwords[u] = known = pw;
            }
            if (known != pw) throw new Err(401, "Kullanıcı adı ya da şifre hatalı.");
            if (unverified.TryGetValue(u, out var mail))
            {
                if (!resend) throw new Err(403, "Hesabın onaylanmamış, e-postandaki bağlantıyla onayla.") { Verify = true };
                unverified.Remove(u);
                return new JObject { ["email"] = mail };
            }
            if (resend) return new JObject { ["already"] = true };
            string t = Guid.NewGuid().ToString("N");
            tokens[t] = u;
            return new JObject { ["token"] = t };
        }
    }

    JObject Create(string acc, JObject b)
    {
        string name = ((string)Need(b, "name")).Trim(), cls = (string)Need(b, "cls");
        int max = data["NAME_MAX"] != null ? (int)data["NAME_MAX"] : 12;
        var c = new JObject
        {
            ["owner"] = acc, ["name"] = name, ["cls"] = cls, ["race"] = (int)Need(b, "race"), ["gender"] = (string)Need(b, "gender"),
            ["face"] = (int)Need(b, "face"), ["hair"] = (int)Need(b, "hair"), ["server"] = (int)Need(b, "server"), ["level"] = 1, ["pvp"] = 0,
        };
        if (name.Length < 3 || name.Length > max) throw new Err(400, $"İsim 3-{max} karakter olmalı.");
        if (data["CLASSES"] is JObject cl && cl[cls] == null) throw new Err(400, "Geçersiz sınıf.");
        // A new character holds its class's starting weapon: the first ITEMS weapon whose users name the class,
        // and one page (INV_PAGE) of empty bag slots; the client draws the slots past the bag as locked.
        var w = (data["ITEMS"] as JObject)?.Properties().FirstOrDefault(p => (string)p.Value["slot"] == "weapon" && p.Value["users"] is JArray u && u.Any(x => (string)x == cls));
        var items = new JObject { ["inv"] = new JArray(Enumerable.Repeat(JValue.CreateNull(), (int?)data["INV_PAGE"] ?? 35)) };
        if (w != null) items["eq"] = new JObject { ["weapon"] = new JObject { ["id"] = w.Name, ["plus"] = 0 } };
        c["items"] = items.ToString(Formatting.None);
        lock (gate)
        {
            if (chars.Any(x => string.Equals((string)x["name"], name, StringComparison.OrdinalIgnoreCase))) throw new Err(400, "Bu isim alınmış.");
            c["id"] = nextChar++;
            chars.Add(c);
            return new JObject { ["id"] = c["id"] };
        }
    }

    static JObject Public(JObject c) { var o = (JObject)c.DeepClone(); o.Remove("owner"); return o; }

    JObject Manifest()
    {
        var files = new JObject();
        if (filesDir != null && Directory.Exists(filesDir))
            foreach (var f in Directory.GetFiles(filesDir, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
                using (var s = File.OpenRead(f))
                    files["unity/" + Path.GetRelativePath(filesDir, f).Replace('\\', '/')] = new JObject { ["h"] = Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant(), ["s"] = s.Length };
        // News: the project's kdata/news.json beside the data file, if there is one.
        string news = dataPath != null ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataPath)), "news.json") : null;
        return new JObject { ["version"] = Build, ["files"] = files, ["news"] = news != null && File.Exists(news) ? JToken.Parse(File.ReadAllText(news)) : new JArray() };
    }

    byte[] UpdateFile(string key)
    {
        if (filesDir != null && key.StartsWith("unity/"))
        {
            string root = Path.GetFullPath(filesDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string f = Path.GetFullPath(Path.Combine(root, key.Substring(6)));
            if (f.StartsWith(root) && File.Exists(f)) return File.ReadAllBytes(f);
        }
        throw new Err(404, "Dosya yok.");
    }
}
