/*
 * Static HTTP helpers build UnityWebRequests against Base, attach the shared Token as a bearer
 * header, and report results through callbacks from coroutines; Login is what stores that Token
 * for later calls. SytatoSocket wraps a ClientWebSocket: after Connect, a receive loop pushes each
 * complete text message into Inbox for the caller to drain, and Send queues onto outbox and
 * signals a semaphore so that only SendLoop ever calls SendAsync. Whichever loop fails or closes
 * first records CloseReason, after which Send stops queuing.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
///  HTTP — sunucunun /api rotaları için Unity istemcisi.
/// </summary>
public static class SytatoApi
{
    /// <summary>
    /// Every request path is appended to this, so paths must start with "/".
    /// </summary>
    public static string Base = "https://game.example";
    /// <summary>
    /// Null or empty means no Authorization header is sent; a successful Login sets it.
    /// </summary>
    public static string Token;
    const string UA = "Sytato/3 Unity";

    /// <summary>Sunucunun /build.json'ından güncel sürüm, hata/zaman aşımında "dev".</summary>
    public static Task<string> BuildId()
    {
        var tcs = new TaskCompletionSource<string>();
        // The changing Ticks value gives each request a distinct URL, so a cached copy of the
        // build file is not served.
        var r = UnityWebRequest.Get(Base + "/build.json?t=" + DateTime.UtcNow.Ticks);
        r.SetRequestHeader("User-Agent", UA);
        r.timeout = 8;
        // Any failure, non-success result or missing "build" key resolves the task with "dev"
        // instead of faulting it.
        r.SendWebRequest().completed += _ =>
        {
            var id = "dev";
            try
            {
                if (r.result == UnityWebRequest.Result.Success)
                    id = (string)JObject.Parse(r.downloadHandler.text)["build"] ?? "dev";
            }
            catch { }
            // There is no using here, so the request is disposed by hand before the task
            // completes.
            r.Dispose();
            tcs.SetResult(id);
        };
        return tcs.Task;
    }

    static UnityWebRequest Req(string method, string path, JToken body)
    {
        // A buffer download handler lets the response body be read on error statuses too, which
        // Call needs for the server's error field.
        var r = new UnityWebRequest(Base + path, method) { downloadHandler = new DownloadHandlerBuffer() };
        if (body != null)
        {
            r.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body.ToString()));
            r.SetRequestHeader("Content-Type", "application/json");
        }
        if (!string.IsNullOrEmpty(Token)) r.SetRequestHeader("Authorization", "Bearer " + Token);
        r.SetRequestHeader("User-Agent", UA);
        return r;
    }

    public static IEnumerator Call(string method, string path, JToken body,
        Action<JToken> ok, Action<string> err)
    {
        // using disposes the request when the coroutine finishes.
        using var r = Req(method, path, body);
        yield return r.SendWebRequest();
        JToken j = null;
        // An empty or non-JSON body leaves j null, so either callback may receive null.
        try { if (!string.IsNullOrEmpty(r.downloadHandler.text)) j = JToken.Parse(r.downloadHandler.text); } catch { }
        if (r.result != UnityWebRequest.Result.Success)
        {
            var e = j as JObject;
            // Message precedence is the JSON "error" field, then Unity's error text, then a fixed
            // message; a 401 with {"error":"x"} reports "x".
            err?.Invoke(e?["error"] != null ? (string)e["error"] : r.error ?? "Sunucuya bağlanılamadı.");
        }
        else ok?.Invoke(j);
    }

    /// <summary>Durum + gövde; bağlantı hatasında durum 0.</summary>
    public static IEnumerator Fetch(string method, string path, JToken body, Action<long, JToken> done)
    {
        using var r = Req(method, path, body);
        yield return r.SendWebRequest();
        JToken j = null;
        try { if (!string.IsNullOrEmpty(r.downloadHandler.text)) j = JToken.Parse(r.downloadHandler.text); } catch { }
        // Unlike Call, HTTP error statuses reach done with their code, such as 404; only a
        // connection error maps to 0.
        done(r.result == UnityWebRequest.Result.ConnectionError ? 0 : r.responseCode, j);
    }

    /// <summary>Ham gövde gönderir; dönüş Fetch ile aynı.</summary>
    public static IEnumerator PostBytes(string path, byte[] data, string type, Action<long, JToken> done)
    {
        // Same header setup as Req, but with raw bytes and a caller-chosen content type.
        using var r = new UnityWebRequest(Base + path, "POST")
        {
            downloadHandler = new DownloadHandlerBuffer(),
            uploadHandler = new UploadHandlerRaw(data),
        };
        r.SetRequestHeader("Content-Type", type);
        if (!string.IsNullOrEmpty(Token)) r.SetRequestHeader("Authorization", "Bearer " + Token);
        r.SetRequestHeader("User-Agent", UA);
        yield return r.SendWebRequest();
        JToken j = null;
        try { if (!string.IsNullOrEmpty(r.downloadHandler.text)) j = JToken.Parse(r.downloadHandler.text); } catch { }
        done(r.result == UnityWebRequest.Result.ConnectionError ? 0 : r.responseCode, j);
    }

    public static IEnumerator Login(string user, string pass, Action ok, Action<string> err)
    {
        return Call("POST", "/api/login",
            new JObject { ["username"] = user, ["password"] = pass },
            j => { Token = (string)j["token"]; ok(); }, err);
    }
}

/// <summary>
///  Unity WebSocket istemcisi. Gelen mesajlar işlenmek üzere
/// kilitsiz kuyrukta birikir; gönderimler ayrı bir döngüden yapılır.
/// </summary>
public class SytatoSocket
{
    /// <summary>
    /// Filled from a pool thread; the caller drains it with TryDequeue.
    /// </summary>
    public readonly ConcurrentQueue<string> Inbox = new ConcurrentQueue<string>();
    /// <summary>
    /// volatile because it is written by the loop threads and read from other threads.
    /// </summary>
    public volatile string CloseReason;
    public bool Open => ws.State == WebSocketState.Open;

    readonly ClientWebSocket ws = new ClientWebSocket();
    readonly CancellationTokenSource cts = new CancellationTokenSource();
    readonly ConcurrentQueue<string> outbox = new ConcurrentQueue<string>();
    /// <summary>
    /// Counts Send calls not yet consumed; one wake-up drains every queued message, so later
    /// releases may find the queue empty.
    /// </summary>
    readonly SemaphoreSlim sendSignal = new SemaphoreSlim(0);

    public async Task Connect(string url)
    {
        try { ws.Options.SetRequestHeader("User-Agent", "Sytato/3 Unity"); } catch { }
        // The loops start only after the handshake, so a failed connect throws to the caller and
        // no loop runs.
        await ws.ConnectAsync(new Uri(url), cts.Token);
        _ = Task.Run(ReceiveLoop);
        _ = Task.Run(SendLoop);
    }

    public void Send(string json)
    {
        if (CloseReason != null) return; // bağlantı kapandıktan sonra sessizce düşsün
        outbox.Enqueue(json);
        sendSignal.Release();
    }

    // SendAsync'i yalnız bu döngü çağırır (aynı anda iki gönderim yasak).
    async Task SendLoop()
    {
        try
        {
            while (!cts.IsCancellationRequested)
            {
                await sendSignal.WaitAsync(cts.Token);
                while (outbox.TryDequeue(out var m) && ws.State == WebSocketState.Open)
                    await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(m)),
                        WebSocketMessageType.Text, true, cts.Token);
            }
        }
        catch (Exception e) { if (CloseReason == null) CloseReason = e.Message; }
    }

    async Task ReceiveLoop()
    {
        // Messages longer than 64 KiB arrive in several chunks and build up in sb.
        var buf = new byte[65536];
        var sb = new StringBuilder();
        // A stateful decoder carries UTF-8 sequences split across chunk boundaries, flushing when
        // the message ends.
        var dec = Encoding.UTF8.GetDecoder();
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buf.Length)];
        try
        {
            while (ws.State == WebSocketState.Open && !cts.IsCancellationRequested)
            {
                var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), cts.Token);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    // For example, a normal close gives "1000" followed by the description.
                    CloseReason = $"{(int?)ws.CloseStatus} {ws.CloseStatusDescription}";
                    break;
                }
                sb.Append(chars, 0, dec.GetChars(buf, 0, r.Count, chars, 0, r.EndOfMessage));
                if (r.EndOfMessage) { Inbox.Enqueue(sb.ToString()); sb.Clear(); }
            }
        }
        catch (Exception e) { if (CloseReason == null) CloseReason = e.Message; }
        // A plain exit still leaves a non-null reason, so Send drops further messages.
        CloseReason ??= "bağlantı kapandı";
    }

    /// <summary>
    /// Cancelling ends both loops; exceptions are swallowed so Close can be called more than once.
    /// </summary>
    public void Close() { try { cts.Cancel(); ws.Abort(); } catch { } }
}
