/*
 * Drives the overlay HTTP server over raw TCP to check host and verb filtering, the preview feed
 * and page options, the move to a higher port when the chosen one is taken, and the album-art
 * store that re-encodes images as JPEG. The constructor and Dispose both stop the server and clear
 * state and art, so each test starts and ends with nothing running. Request writes a minimal
 * HTTP/1.1 request, reads until the server closes the connection, and splits headers from body at
 * the first blank line.
 */
using System;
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
    /// <summary>
    /// Clearing here as well as in Dispose means leftovers from another class that used the same
    /// statics cannot affect the first test.
    /// </summary>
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

    /// <summary>
    /// Returns false instead of throwing when the port is already bound, so the caller's loop can
    /// try another.
    /// </summary>
    static bool TryStart(TcpListener l)
    {
        try { l.Start(); return true; } catch (SocketException) { return false; }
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
            // CopyTo returns only when the server closes the connection, so this relies on the
            // server closing after one response.
            s.CopyTo(all);
            byte[] raw = all.ToArray();
            // ASCII decoding maps each byte to one char, so the index found in the text is also a
            // valid offset into the raw bytes.
            string text = Encoding.ASCII.GetString(raw);
            int split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            headers = text.Substring(0, split);
            // The body is whatever follows the four-byte blank line. Example: 100 raw bytes with
            // the split at 40 give a 56-byte body copied from offset 44.
            body = new byte[raw.Length - split - 4];
            Array.Copy(raw, split + 4, body, 0, body.Length);
            // The headers start with the status line, so splitting "HTTP/1.1 403 Forbidden" on
            // spaces gives "403" as the second item.
            return int.Parse(headers.Split(' ')[1]);
        }
    }

    static int Get(string path, out string headers, out string body)
    {
        byte[] b;
        // The Host header carries the bound port, because the server checks the host before
        // anything else.
        int code = Request("GET", path, "127.0.0.1:" + OverlayServer.Port, out headers, out b);
        body = Encoding.UTF8.GetString(b);
        return code;
    }

    static Dictionary<string, object> Parse(string json)
    {
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
    }

    [Fact]
    public void RefusesForeignHostsAndOtherVerbs()
    {
        Assert.True(OverlayServer.Start(Stub.FreePort()));
        string headers; byte[] body;
        Assert.Equal(403, Request("GET", "/overlay", "evil.example", out headers, out body));
        // A loopback host with the wrong port is refused too, so the host check compares the port
        // as well.
        Assert.Equal(403, Request("GET", "/overlay", "127.0.0.1:1", out headers, out body));
        // The host check comes first, so a foreign POST is still a 403.
        Assert.Equal(403, Request("POST", "/overlay", "evil.example", out headers, out body));
        // A local POST passes the host check and is refused as a wrong verb, with an Allow header
        // naming GET and HEAD.
        Assert.Equal(405, Request("POST", "/overlay/state", "127.0.0.1:" + OverlayServer.Port, out headers, out body));
        Assert.Contains("Allow: GET, HEAD", headers);
        // No art has been set, so the art route is a 404.
        Assert.Equal(404, Request("GET", "/art/current.jpg", "127.0.0.1:" + OverlayServer.Port, out headers, out body));
    }

    [Fact]
    public void PreviewGetsSampleOnlyWhileNothingPlays()
    {
        Assert.True(OverlayServer.Start(Stub.FreePort()));
        string headers, body;
        // preview=1 gets a sample title while nothing plays, and the plain feed reports playing as
        // false.
        Get("/overlay/state?preview=1", out headers, out body);
        Assert.Equal("Sample Song", Parse(body)["title"]);
        Get("/overlay/state", out headers, out body);
        Assert.Equal(false, Parse(body)["playing"]);

        // Preview pages keep the design's own size and point at the preview feed.
        Assert.Equal(200, Get("/overlay", out headers, out body));
        Assert.Contains("text/html", headers);
        Assert.Contains("stateUrl:'/overlay/state'", body);
        Assert.Contains("--scale:2", body);
        // With bg=dark a dark background colour goes into the page, and the preview flag is
        // carried into the state URL the page polls.
        Get("/overlay/2?preview=1&bg=dark", out headers, out body);
        Assert.DoesNotContain("--scale:2", body);
        Assert.Contains("stateUrl:'/overlay/state?preview=1'", body);
        Assert.Contains("#12141a", body);
    }

    [Fact]
    public void TakenPortMovesToTheNextFreeOne()
    {
        // A port with room above it for the four next tries.
        TcpListener taken;
        // FreePort() % 50000 + 1024 gives a port from 1024 to 51023, which leaves the next few
        // ports within range. Example: 60000 gives 11024. The loop repeats until the listener
        // binds.
        do { taken = new TcpListener(IPAddress.Loopback, Stub.FreePort() % 50000 + 1024); } while (!TryStart(taken));
        try
        {
            int port = ((IPEndPoint)taken.LocalEndpoint).Port;
            Assert.True(OverlayServer.Start(port));
            Assert.NotEqual(port, OverlayServer.Port);
            // Start succeeds on a higher port, from port+1 to port+4, while the taken one stays
            // bound.
            Assert.InRange(OverlayServer.Port, port + 1, port + 4);
        }
        finally { taken.Stop(); }
        OverlayServer.Stop();
        // Port 80 is refused, and the error text names 1024.
        Assert.False(OverlayServer.Start(80));
        Assert.Contains("1024", OverlayServer.LastError);
    }

    [Fact]
    public void ArtIsResizedToJpegAndRejectsNonImages()
    {
        // Bytes that do not decode as an image are rejected and leave no art behind.
        Assert.False(OverlayArt.SetFromBytes(Encoding.ASCII.GetBytes("not an image")));
        Assert.False(OverlayArt.HasArt);
        // A 1280×640 PNG is stored as a 640×320 JPEG: the width shrinks and the 2:1 ratio is kept.
        using (System.Drawing.Bitmap big = new System.Drawing.Bitmap(1280, 640))
        using (MemoryStream ms = new MemoryStream())
        {
            big.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            Assert.True(OverlayArt.SetFromBytes(ms.ToArray()));
        }
        byte[] held = OverlayArt.Bytes();
        // ContentType judges the format from the bytes themselves.
        Assert.Equal("image/jpeg", OverlayArt.ContentType(held));
        using (System.Drawing.Image img = System.Drawing.Image.FromStream(new MemoryStream(held)))
        {
            Assert.Equal(640, img.Width);
            Assert.Equal(320, img.Height);
        }
    }
}
