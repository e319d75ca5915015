using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

// EventSub frames as TwitchChat's socket loop hands them to Handle (private; reached by reflection).
public class TwitchTests : IDisposable
{
    readonly List<string> subscribed = new List<string>();
    readonly List<string> log = new List<string>();
    readonly List<string> asked = new List<string>();
    readonly AutoResetEvent answered = new AutoResetEvent(false);
    readonly TwitchChat chat;

    public TwitchTests()
    {
        TwitchChat.SubscribeTest = id => { lock (subscribed) subscribed.Add(id); };
        chat = new TwitchChat((q, v) =>
        {
            lock (asked) asked.Add(q + "|" + v.Name + "|" + v.Moderator);
            answered.Set();
            // A silent answer posts nothing, so no Helix call leaves the test.
            return new ConfigEditor.BotAnswer { Silent = true };
        }, line => { lock (log) log.Add(line); });
    }

    public void Dispose() { TwitchChat.SubscribeTest = null; }

    void Frame(string type, string payload)
    {
        string raw = "{\"metadata\":{\"message_type\":\"" + type + "\"},\"payload\":" + payload + "}";
        typeof(TwitchChat).GetMethod("Handle", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(chat, new object[] { raw });
    }

    void Chat(string text, string userId)
    {
        Frame("notification", "{\"event\":{\"chatter_user_name\":\"Viewer\",\"chatter_user_id\":\"" + userId +
            "\",\"message_id\":\"m-" + Guid.NewGuid() + "\",\"message\":{\"text\":\"" + text +
            "\"},\"badges\":[{\"set_id\":\"moderator\",\"id\":\"1\"}]}}");
    }

    [Fact]
    public void WelcomeSubscribesButTheWelcomeAfterAMoveDoesNot()
    {
        Frame("session_welcome", "{\"session\":{\"id\":\"s1\"}}");
        Assert.Equal(new[] { "s1" }, subscribed);

        // A move to a URL that is neither wss nor loopback is refused and the socket kept.
        Frame("session_reconnect", "{\"session\":{\"reconnect_url\":\"ws://example.com/ws\"}}");
        Assert.Contains("Twitch reconnect URL rejected", log);

        using (var server = new LoopbackSocket())
        {
            Frame("session_reconnect", "{\"session\":{\"reconnect_url\":\"ws://127.0.0.1:" + server.Port + "/ws\"}}");
            Assert.Contains("reconnected", log);
            Frame("session_welcome", "{\"session\":{\"id\":\"s2\"}}");
            Assert.Equal(new[] { "s1" }, subscribed);
        }
        Frame("session_welcome", "{\"session\":{\"id\":\"s3\"}}");
        Assert.Equal(new[] { "s1", "s3" }, subscribed);
    }

    [Fact]
    public void TriggerLineIsAskedOtherLinesAndOwnEchoesAreNot()
    {
        Chat("!ai what is a gecko", "v1");
        Assert.True(answered.WaitOne(5000));
        Assert.Equal(new[] { "what is a gecko|Viewer|True" }, asked);

        Chat("hello there", "v2");
        SentReplyGuard.RememberText("twitch", "!ai our own reply");
        Chat("!ai our own reply", "v3");
        Assert.False(answered.WaitOne(1000));
        Assert.Single(asked);
        Assert.Contains(log, l => l.StartsWith("ignored our own sent message", StringComparison.Ordinal));
    }

    // Accepts one WebSocket handshake on loopback so ReconnectTo has somewhere to move.
    sealed class LoopbackSocket : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        TcpClient client;
        internal int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        internal LoopbackSocket()
        {
            listener.Start();
            listener.AcceptTcpClientAsync().ContinueWith(t =>
            {
                client = t.Result;
                var stream = client.GetStream();
                var request = new StringBuilder();
                var buf = new byte[1];
                while (!request.ToString().EndsWith("\r\n\r\n") && stream.Read(buf, 0, 1) == 1) request.Append((char)buf[0]);
                string key = "";
                foreach (string line in request.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None))
                    if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)) key = line.Substring(18).Trim();
                string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(
                    Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\n" +
                    "Connection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                stream.Write(reply, 0, reply.Length);
            });
        }

        public void Dispose() { listener.Stop(); if (client != null) client.Close(); }
    }
}
