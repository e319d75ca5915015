/*
 * Stands in for the product's service host (https://api.service.example): the health page's
 * version check, GET /v1/version (ConfigEditor.HealthTab.cs, read by HealthService.cs, which only asks
 * whether any text came back). It answers {"version":...} with the value of
 * PUT /state/version.latest on the control port, "0.0.0" when unset: it never claims a newer
 * app than anyone set. PUT /state/service.status makes it fail with that status. Each call is
 * recorded on service.version.
 */
namespace Stubs.Routes;

public static class ServiceVersion
{
    public static void Map(WebApplication app)
    {
        var g = Stub.OnHost(app, "api.service.example");
        g.MapGet("/v1/version", (HttpRequest req) =>
        {
            Store.Record("service.version", req.Headers.UserAgent.ToString());
            int forced = Stub.ForcedStatus("service");
            if (forced != 0) return Stub.Json(new { ok = false, error = "stand-in set to fail with " + forced }, forced);
            return Stub.Json(new { version = Store.Get("version.latest") ?? "0.0.0" });
        });
    }
}
