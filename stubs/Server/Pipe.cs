// Stands in for the chat client's local IPC pipe "discord-ipc-0" that KApp's presence thread
// writes to: frames of int32 opcode, int32 length (little endian) and UTF-8 JSON.
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public partial class StandInServer
{
    void StartPipe() => Task.Run(async () =>
    {
        while (!cts.IsCancellationRequested)
        {
            NamedPipeServerStream p;
            try
            {
                p = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await p.WaitForConnectionAsync(cts.Token);
            }
            catch (Exception e) { if (!cts.IsCancellationRequested) Print("PIPE unavailable: " + e.Message); return; }
            Print("PIPE + client");
            _ = Task.Run(() => Presence(p));
        }
    });

    // Reads frames until the client leaves; each gets one answer frame built from it.
    void Presence(NamedPipeServerStream p)
    {
        using (p)
            try
            {
                var head = new byte[8];
                while (true)
                {
                    p.ReadExactly(head);
                    int op = BinaryPrimitives.ReadInt32LittleEndian(head), len = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(4));
                    var body = new byte[len];
                    p.ReadExactly(body);
                    var j = JObject.Parse(Encoding.UTF8.GetString(body));
                    JObject answer;
                    if (op == 0)
                    {
                        Print($"PIPE handshake v={j["v"]} client_id={j["client_id"]}");
                        // The READY data holds only the echoed version, while the real client's
                        // READY data also carries its config and user.
                        answer = new JObject { ["cmd"] = "DISPATCH", ["evt"] = "READY", ["data"] = new JObject { ["v"] = j["v"] } };
                    }
                    else
                    {
                        // Any opcode but 0, ping and close included, gets an opcode-1 command
                        // reply, while the real client answers a ping (3) with a pong (4) and
                        // closes on a close (2).
                        var act = j["args"]?["activity"];
                        Print($"PIPE {j["cmd"]} {act?.ToString(Formatting.None)}");
                        answer = new JObject { ["cmd"] = j["cmd"], ["nonce"] = j["nonce"], ["evt"] = null, ["data"] = act };
                    }
                    var a = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                    BinaryPrimitives.WriteInt32LittleEndian(head, 1);
                    BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(4), a.Length);
                    p.Write(head); p.Write(a); p.Flush();
                }
            }
            catch (EndOfStreamException) { }
            catch (Exception e) { Print("PIPE error: " + e.Message); }
        Print("PIPE - client");
    }
}
