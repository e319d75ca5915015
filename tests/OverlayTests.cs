using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

// The overlay server, its state and art are process-wide statics: these tests run one at a time.
[Collection("Overlay server")]
public class OverlayTests : IDisposable
{
    static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");

    public OverlayTests()
    {
        OverlayServer.Stop();
        OverlayState.Clear();
        OverlayArt.Clear();
    }

    public void Dispose()
    {
        OverlayServer.Stop();
        OverlayState.Clear();
        OverlayArt.Clear();
    }

    static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Sends one raw request and returns the status code, the headers and the body.
    static int Request(string verb, string path, string host, out string headers, out byte[] body)
    {
        using (TcpClient c = new TcpClient())
        {
            c.Connect(IPAddress.Loopback, OverlayServer.Port);
            NetworkStream s = c.GetStream();
            byte[] req = Encoding.ASCII.GetBytes(verb + " " + path + " HTTP/1.1\r\nHost: " + host + "\r\n\r\n");
            s.Write(req, 0, req.Length);
            MemoryStream all = new MemoryStream();
            s.CopyTo(all);
            byte[] raw = all.ToArray();
            string text = Encoding.ASCII.GetString(raw);
            int split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            headers = text.Substring(0, split);
            body = new byte[raw.Length - split - 4];
            Array.Copy(raw, split + 4, body, 0, body.Length);
            return int.Parse(headers.Split(' ')[1]);
        }
    }

    static int Get(string path, out string headers, out string body)
    {
        byte[] b;
        int code = Request("GET", path, "127.0.0.1:" + OverlayServer.Port, out headers, out b);
        body = Encoding.UTF8.GetString(b);
        return code;
    }

    static Dictionary<string, object> Parse(string json)
    {
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
    }

    static OverlaySnapshot Track(string uri, string title)
    {
        OverlaySnapshot s = new OverlaySnapshot { Uri = uri, Playing = true, Title = title, Artist = "Band", Requester = "alice", ElapsedBase = 10, Duration = 100 };
        s.Queue.Add(new OverlayQueueItem { Title = "Next", Artist = "Other", Requester = "bob" });
        return s;
    }

    [Fact]
    public void ServesOverlayStateAndArtOnLoopback()
    {
        Assert.True(OverlayServer.Start(FreePort()));
        OverlayState.Set(Track("spotify:track:1", "Song One"));
        OverlayArt.Set(Png);
        OverlayState.SetArtFor("spotify:track:1", OverlayServer.BaseUrl() + "/art/current.jpg");
        string headers, body;

        Assert.Equal(200, Get("/overlay", out headers, out body));
        Assert.Contains("text/html", headers);
        Assert.Contains("stateUrl:'/overlay/state'", body);
        Assert.Contains("--scale:2", body);

        Assert.Equal(200, Get("/overlay/state", out headers, out body));
        Dictionary<string, object> state = Parse(body);
        Assert.Equal("Song One", state["title"]);
        Assert.Equal(true, state["playing"]);
        Assert.Equal(OverlayServer.BaseUrl() + "/art/current.jpg", state["art"]);

        byte[] art;
        Assert.Equal(200, Request("GET", "/art/current.jpg", "localhost:" + OverlayServer.Port, out headers, out art));
        Assert.Contains("Content-Type: image/png", headers);
        Assert.Equal(Png, art);
    }

    [Fact]
    public void RefusesForeignHostsAndOtherVerbs()
    {
        Assert.True(OverlayServer.Start(FreePort()));
        string headers; byte[] body;
        Assert.Equal(403, Request("GET", "/overlay", "evil.example", out headers, out body));
        Assert.Equal(403, Request("GET", "/overlay", "127.0.0.1:1", out headers, out body));
        // The host check comes first, so a foreign POST is still a 403.
        Assert.Equal(403, Request("POST", "/overlay", "evil.example", out headers, out body));
        Assert.Equal(405, Request("POST", "/overlay/state", "127.0.0.1:" + OverlayServer.Port, out headers, out body));
        Assert.Contains("Allow: GET, HEAD", headers);
        Assert.Equal(404, Request("GET", "/art/current.jpg", "127.0.0.1:" + OverlayServer.Port, out headers, out body));
    }

    [Fact]
    public void PreviewGetsSampleOnlyWhileNothingPlays()
    {
        Assert.True(OverlayServer.Start(FreePort()));
        string headers, body;
        Get("/overlay/state?preview=1", out headers, out body);
        Assert.Equal("Sample Song", Parse(body)["title"]);
        Get("/overlay/state", out headers, out body);
        Assert.Equal(false, Parse(body)["playing"]);

        OverlayState.Set(Track("spotify:track:2", "Real Song"));
        Get("/overlay/state?sample=1", out headers, out body);
        Assert.Equal("Real Song", Parse(body)["title"]);

        // Preview pages keep the design's own size and point at the preview feed.
        Get("/overlay/2?preview=1&bg=dark", out headers, out body);
        Assert.DoesNotContain("--scale:2", body);
        Assert.Contains("stateUrl:'/overlay/state?preview=1'", body);
        Assert.Contains("#12141a", body);
    }

    [Fact]
    public void TakenPortMovesToTheNextFreeOne()
    {
        TcpListener taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        try
        {
            int port = ((IPEndPoint)taken.LocalEndpoint).Port;
            if (port >= 65531) return;
            Assert.True(OverlayServer.Start(port));
            Assert.NotEqual(port, OverlayServer.Port);
            Assert.InRange(OverlayServer.Port, port + 1, port + 4);
        }
        finally { taken.Stop(); }
        OverlayServer.Stop();
        Assert.False(OverlayServer.Start(80));
        Assert.Contains("1024", OverlayServer.LastError);
    }

    [Fact]
    public void StateJsonHidesRequestersAndKeepsArtToItsTrack()
    {
        OverlayState.Set(Track("spotify:track:1", "Song One"));
        Dictionary<string, object> shown = Parse(OverlayState.Json(true));
        Assert.Equal("alice", shown["requester"]);
        Assert.Equal("bob", ((Dictionary<string, object>)((ArrayList)shown["queue"])[0])["requester"]);

        Dictionary<string, object> hidden = Parse(OverlayState.Json(false));
        Assert.Equal("", hidden["requester"]);
        Assert.Equal("", ((Dictionary<string, object>)((ArrayList)hidden["queue"])[0])["requester"]);

        // A cover that finishes downloading after the track changed is not attached.
        OverlayState.SetArtFor("spotify:track:0", "http://127.0.0.1/art/current.jpg");
        Assert.Equal("", OverlayState.Get().ArtUrl);
        OverlayState.SetArtFor("SPOTIFY:track:1", "http://127.0.0.1/art/current.jpg");
        Assert.Equal("http://127.0.0.1/art/current.jpg", OverlayState.Get().ArtUrl);

        OverlayState.Set(new OverlaySnapshot { Uri = "x", Playing = true, Title = "" });
        Assert.Equal(false, Parse(OverlayState.Json(true))["playing"]);
    }

    [Fact]
    public void ElapsedRunsOnlyWhilePlayingAndStopsAtTheEnd()
    {
        OverlaySnapshot s = new OverlaySnapshot { ElapsedBase = 50, Duration = 60, Playing = true, CapturedUtc = DateTime.UtcNow.AddSeconds(-5) };
        Assert.InRange(s.ElapsedNow(), 54.9, 56);
        s.CapturedUtc = DateTime.UtcNow.AddSeconds(-30);
        Assert.Equal(60, s.ElapsedNow());
        s.Playing = false;
        Assert.Equal(50, s.ElapsedNow());
    }

    [Fact]
    public void ArtIsResizedToJpegAndRejectsNonImages()
    {
        Assert.False(OverlayArt.SetFromBytes(Encoding.ASCII.GetBytes("not an image")));
        Assert.False(OverlayArt.HasArt);
        using (System.Drawing.Bitmap big = new System.Drawing.Bitmap(1280, 640))
        using (MemoryStream ms = new MemoryStream())
        {
            big.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            Assert.True(OverlayArt.SetFromBytes(ms.ToArray()));
        }
        byte[] held = OverlayArt.Bytes();
        Assert.Equal("image/jpeg", OverlayArt.ContentType(held));
        using (System.Drawing.Image img = System.Drawing.Image.FromStream(new MemoryStream(held)))
        {
            Assert.Equal(640, img.Width);
            Assert.Equal(320, img.Height);
        }
    }
}
