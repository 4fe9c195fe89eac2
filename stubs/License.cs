// Stands in for the licence server (billing): every request under /license is refused.
namespace TorvoTor.Stubs;

internal static class License {
    public static void Map(WebApplication app) {
        var refusal = new { valid = false, plan = "basic", reason = "no licence for this machine" };
        app.Map("/license/{**rest}", () => Results.Json(refusal, statusCode: 403));
    }
}
