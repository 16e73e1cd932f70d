using System;
using Newtonsoft.Json.Linq;

/// <summary>Player-market requests over the game socket: "m" + op with its arguments; the
/// server's next "market" message answers the last request.</summary>
public static class KMarket
{
    static Action<JToken> pending;

    public static void Request(SytatoGame g, string op, JObject args, Action<JToken> done)
    {
        var m = new JObject { ["t"] = "m" + op };
        m.Merge(args);
        pending = done;
        g.Send(m);
    }

    public static void Reply(JObject m) { var d = pending; pending = null; d?.Invoke(m); }
}
