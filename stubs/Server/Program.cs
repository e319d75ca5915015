/*
 * Stand-in for the outside servers the app calls; no machine here reaches them. One Kestrel
 * process on 127.0.0.1 (started by stubs/start.sh):
 *  - HTTPS on STUB_HTTPS_PORT (443) for the host names in stubs/hosts.txt, which start.sh maps to
 *    127.0.0.1, with the certificate start.sh made (stubs/run/server.pem, server.key);
 *  - plain HTTP on each port a route class declares (a static int field or property `Port`),
 *    such as Ollama's 11434 and the control port.
 * Routes: every public static class in namespace Stubs.Routes (one file each in Routes/) with
 * `public static void Map(WebApplication app)` is found here and called; it limits its routes to
 * its host names or port with Stub.OnHost / Stub.OnPort. Nothing here lists them.
 */
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Stubs;

var routes = typeof(Stub).Assembly.GetTypes()
    .Where(t => t.Namespace == "Stubs.Routes" && t.IsAbstract && t.IsSealed && t.GetMethod("Map", BindingFlags.Public | BindingFlags.Static) != null)
    .OrderBy(t => t.Name).ToList();
var ports = new SortedSet<int>();
foreach (var t in routes)
{
    object p = t.GetField("Port", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
        ?? t.GetProperty("Port", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
    if (p is int port) ports.Add(port);
}

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var cert = X509Certificate2.CreateFromPemFile(Path.Combine(Stub.RunDir, "server.pem"), Path.Combine(Stub.RunDir, "server.key"));
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, Stub.HttpsPort, o => o.UseHttps(cert));
    foreach (int port in ports) k.Listen(IPAddress.Loopback, port);
});
var app = builder.Build();
app.UseWebSockets();
// One line a request in stubs/run/server.log (the query is left out: it can hold a key).
app.Use(async (ctx, next) =>
{
    await next();
    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + ctx.Connection.LocalPort + " " + ctx.Request.Method + " "
        + ctx.Request.Host + ctx.Request.Path + " -> " + ctx.Response.StatusCode);
});
foreach (var t in routes) t.GetMethod("Map", BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { app });
app.MapFallback(ctx =>
{
    ctx.Response.StatusCode = 404;
    return ctx.Response.WriteAsync("No stand-in route for " + ctx.Request.Method + " " + ctx.Request.Host + ctx.Request.Path);
});
Console.WriteLine("stand-in server: https " + Stub.HttpsPort + ", http " + string.Join(", ", ports)
    + ", routes " + string.Join(", ", routes.Select(t => t.Name)));
app.Run();
