/*
 * Stands in for the clip recorder, Meld Studio, whose local WebSocket ClipService.cs calls on
 * 127.0.0.1:13376 (a fixed port in the app). The app speaks Qt WebChannel messages to it: type 3 (init)
 * gets the published "meld" object, type 4 (idle) nothing, type 6 (invoke) a type 10 response with
 * the call's id. Invoking meld.sendCommand("meld.recordClip") does what the recorder does: it reads
 * the recorder's prefs where the app reads them (Documents/MeldStudio/prefs.json; Mono's Documents
 * folder is $HOME, so $HOME/MeldStudio/prefs.json here; a run makes this file) and, when clipping
 * is on, writes a new clip into the Clipper output's folder in its video format.
 * There is no stream to record, so the clip is a container header with no frames. Every message
 * is recorded on channel meld.messages; PUT /state/meld.status on the control port refuses the
 * connection with that status, as a stopped recorder would.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs.Routes;

public static class Meld
{
    public static readonly int Port = 13376;

    static string PrefsPath { get { return Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", "MeldStudio", "prefs.json"); } }

    public static void Map(WebApplication app)
    {
        Stub.OnPort(app, Port).Map("/", async (HttpContext ctx) =>
        {
            int refused = Stub.ForcedStatus("meld");
            if (refused != 0 || !ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = refused != 0 ? refused : 400; return; }
            using (WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync())
            {
                string text;
                while ((text = await Receive(ws, ctx.RequestAborted)) != null)
                {
                    Store.Record("meld.messages", text);
                    JsonNode msg = Stub.Parse(text);
                    int type = Stub.Int(msg, "type", 0);
                    if (type != 3 && type != 6) continue;
                    JsonNode data = null;
                    if (type == 3)
                        data = new JsonObject { ["meld"] = new JsonObject { ["methods"] = new JsonArray(new JsonArray("sendCommand", 0)), ["properties"] = new JsonArray(), ["signals"] = new JsonArray() } };
                    else if (Stub.Str(msg, "object") == "meld" && Stub.Str(msg, "method") == "sendCommand"
                        && (msg["args"] as JsonArray)?.FirstOrDefault()?.ToString() == "meld.recordClip")
                        RecordClip();
                    var reply = new JsonObject { ["type"] = 10, ["id"] = msg?["id"]?.DeepClone(), ["data"] = data };
                    await ws.SendAsync(Encoding.UTF8.GetBytes(reply.ToJsonString()), WebSocketMessageType.Text, true, ctx.RequestAborted);
                }
            }
        });
    }

    static async Task<string> Receive(WebSocket ws, CancellationToken ct)
    {
        var buf = new byte[8192];
        using (var ms = new MemoryStream())
        {
            WebSocketReceiveResult r;
            do
            {
                try { r = await ws.ReceiveAsync(buf, ct); } catch (Exception) { return null; }
                if (r.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(buf, 0, r.Count);
            } while (!r.EndOfMessage);
            return Encoding.UTF8.GetString(ms.ToArray());
        }
    }

    /// <summary>Writes the clip where the prefs say; nothing when they cannot be read, clipping
    /// is off or no Clipper output names an existing folder.</summary>
    static void RecordClip()
    {
        JsonNode output;
        try { output = JsonNode.Parse(File.ReadAllText(PrefsPath))?["user"]?["output"]; } catch (Exception) { return; }
        if (output == null || !string.Equals(output["clippingEnabled"]?.ToString(), "true", StringComparison.OrdinalIgnoreCase)) return;
        var clipper = (output["outputDescriptions"]?["outputs"] as JsonArray)?
            .FirstOrDefault(o => string.Equals(Stub.Str(o, "outputType"), "Clipper", StringComparison.OrdinalIgnoreCase));
        string uri = Stub.Str(clipper, "uri");
        string folder = uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(uri).LocalPath : uri;
        if (folder.Length == 0 || !Directory.Exists(folder)) return;
        string format = Stub.Str(clipper, "videoFormat").ToLowerInvariant();
        string ext = format.Contains("matroska") || format == "mkv" ? ".mkv" : format.Contains("webm") ? ".webm" : format.Contains("mov") ? ".mov" : ".mp4";
        string path = Path.Combine(folder, "Meld Clip " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss-fff") + ext);
        File.WriteAllBytes(path, ext == ".mkv" || ext == ".webm" ? EbmlHeader(ext == ".mkv" ? "matroska" : "webm") : Ftyp(ext == ".mov" ? "qt  " : "isom"));
    }

    /// <summary>An ISO media file's first box, which names its brand.</summary>
    static byte[] Ftyp(string brand)
    {
        var b = new List<byte> { 0, 0, 0, 20 };
        b.AddRange(Encoding.ASCII.GetBytes("ftyp" + brand));
        b.AddRange(new byte[] { 0, 0, 2, 0 });
        b.AddRange(Encoding.ASCII.GetBytes(brand));
        return b.ToArray();
    }

    /// <summary>A Matroska/WebM file's EBML header (versions 1, ids up to 4 bytes, sizes up to 8).</summary>
    static byte[] EbmlHeader(string docType)
    {
        var body = new List<byte> { 0x42, 0x86, 0x81, 1, 0x42, 0xF7, 0x81, 1, 0x42, 0xF2, 0x81, 4, 0x42, 0xF3, 0x81, 8, 0x42, 0x82, (byte)(0x80 | docType.Length) };
        body.AddRange(Encoding.ASCII.GetBytes(docType));
        body.AddRange(new byte[] { 0x42, 0x87, 0x81, 4, 0x42, 0x85, 0x81, 2 });
        var all = new List<byte> { 0x1A, 0x45, 0xDF, 0xA3, (byte)(0x80 | body.Count) };
        all.AddRange(body);
        return all.ToArray();
    }
}
