// Stands in for starting the game's servers: reads the command line, starts StandInServer on
// 127.0.0.1 and forwards every line typed on standard input to the connected game clients.
using System;
using System.IO;
using System.Threading;

static class Program
{
    static void Main(string[] a)
    {
        int port = 3690;
        string data = null, files = null, build = "dev";
        bool pipe = true;
        for (int i = 0; i < a.Length; i++)
            switch (a[i])
            {
                case "--data": data = a[++i]; break;
                case "--files": files = a[++i]; break;
                case "--build": build = a[++i]; break;
                case "--pipe": pipe = true; break;
                case "--no-pipe": pipe = false; break;
                default: port = int.Parse(a[i]); break;
            }
        // Default data: src/Resources/kdata/shared.json of the repo, searched from here upwards.
        for (var d = new DirectoryInfo(Environment.CurrentDirectory); data == null && d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "src/Resources/kdata/shared.json"))) data = Path.Combine(d.FullName, "src/Resources/kdata/shared.json");
        // --files may name the built game program itself; its folder is then served.
        if (files != null && File.Exists(files)) files = Path.GetDirectoryName(Path.GetFullPath(files));
        var s = new StandInServer { Build = build };
        s.Start(port, data, files, pipe);
        Console.WriteLine($"stand-in server on http://127.0.0.1:{s.Port} (data: {data ?? "none"}, files: {files ?? "none"}, build: {build}, pipe: {(pipe ? "on" : "off")}); type a JSON line to send it to every client");
        string line;
        while ((line = Console.ReadLine()) != null)
            if (line.Trim().Length > 0) s.Broadcast(line);
        Thread.Sleep(Timeout.Infinite);   // standard input closed: keep serving
    }
}
