/*
 * Drives a browser page over one DevTools WebSocket. The constructor connects synchronously, and
 * each Send or Eval serializes a JSON command with a fresh id, writes it, then reads whole
 * messages until the one carrying that id comes back. Commands run one at a time under a lock, so
 * events the browser pushes in between are read and discarded rather than queued. Every wait is
 * bounded, and timeouts, protocol errors and page exceptions all reach the caller as plain
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

// One DevTools connection to the browser page.
internal sealed class Cdp : ICdp, System.IDisposable
{
    private readonly ClientWebSocket ws;
    private int nextId;
    private readonly object gate = new object();

    internal Cdp(string wsUrl)
    {
        ws = new ClientWebSocket();
        Task connect = ws.ConnectAsync(new Uri(wsUrl), CancellationToken.None);
        // Blocks for up to 10 seconds. A connect that times out, or that leaves the socket in any
        // state but Open, fails construction, so a built instance always started open.
        if (!connect.Wait(10000) || ws.State != WebSocketState.Open) throw new Exception("could not attach to the browser page");
    }

    public object Send(string method, Dictionary<string, object> parameters)
    {
        // Null parameters become an empty object, so the serialized command always carries a
        // params field.
        return Call(method, parameters ?? new Dictionary<string, object>());
    }

    public object Eval(string expression)
    {
        // returnByValue asks for the result as a JSON value rather than a remote object handle.
        // awaitPromise makes an expression that yields a promise answer with the settled value.
        return Call("Runtime.evaluate", new Dictionary<string, object> {
            {"expression", expression}, {"returnByValue", true}, {"awaitPromise", true}
        });
    }

    // Sends one command and returns its result.
    private object Call(string method, Dictionary<string, object> parameters)
    {
        // The lock keeps one command's send and its read loop together; two callers reading at
        // once could each consume the other's answer.
        lock (gate)
        {
            int id = ++nextId;
            Dictionary<string, object> message = new Dictionary<string, object> {
                {"id", id}, {"method", method}, {"params", parameters}
            };
            string json = new JavaScriptSerializer().Serialize(message);
            byte[] send = Encoding.UTF8.GetBytes(json);
            Task sending = ws.SendAsync(new ArraySegment<byte>(send), WebSocketMessageType.Text, true, CancellationToken.None);
            if (!sending.Wait(10000)) throw new Exception("the browser did not accept the command");

            // The browser interleaves its own events between answers, so keep reading
            // until our own answer comes back.
            while (true)
            {
                byte[] buffer = new byte[262144];
                StringBuilder got = new StringBuilder();
                WebSocketReceiveResult frame;
                do
                {
                    Task<WebSocketReceiveResult> receiving = ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (!receiving.Wait(30000)) throw new Exception("the browser did not answer");
                    frame = receiving.Result;
                    got.Append(Encoding.UTF8.GetString(buffer, 0, frame.Count));
                } while (!frame.EndOfMessage);

                Dictionary<string, object> answer = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(got.ToString());
                if (!answer.ContainsKey("id") || Convert.ToInt32(answer["id"]) != id) continue;
                if (answer.ContainsKey("error")) throw new Exception(Convert.ToString(answer["error"]));
                // Only the nested result.value is returned, which is the shape Runtime.evaluate
                // answers with. A command whose result lacks that nesting returns null even when
                // it succeeded.
                Dictionary<string, object> result = answer.ContainsKey("result") ? answer["result"] as Dictionary<string, object> : null;
                if (result == null) return null;
                if (result.ContainsKey("exceptionDetails")) throw new Exception("page error: " + Convert.ToString(result["exceptionDetails"]));
                Dictionary<string, object> value = result.ContainsKey("result") ? result["result"] as Dictionary<string, object> : null;
                return value != null && value.ContainsKey("value") ? value["value"] : null;
            }
        }
    }

    public void Dispose()
    {
        try { ws.Dispose(); } catch { }
    }
}
