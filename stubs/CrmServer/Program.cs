// Stand-in for the suite's CRM web service, for running and testing CalveVan; not the real service.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace CrmServer;

public static class Server
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// The tests call this to start the stand-in in-process; Main runs it the same way.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var sessions = new ConcurrentDictionary<string, bool>();

        // Read at each request, so an edit shows at the client's next refresh.
        JsonNode Data() => JsonNode.Parse(File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, "crm.json")))!;
        static IResult Error(string message, int status) => Results.Json(new { error = message }, statusCode: status);

        app.MapPost("/api/login", (Login login, HttpContext ctx) =>
        {
            if (string.IsNullOrWhiteSpace(login.Email) || string.IsNullOrEmpty(login.Password))
                return Error("Email and password are required.", 400);
            var known = Data()["users"]!.AsArray().Any(u =>
                string.Equals((string?)u!["email"], login.Email, StringComparison.OrdinalIgnoreCase)
                && (string?)u["password"] == login.Password);
            if (!known) return Error("Invalid email or password.", 401);
            var token = Guid.NewGuid().ToString("N");
            sessions[token] = true;
            ctx.Response.Cookies.Append("session", token, new CookieOptions { HttpOnly = true });
            return Results.Json(new { email = login.Email });
        });

        app.MapGet("/api/version", () => Results.Json(Data()["version"]));

        app.MapGet("/api/{module}", (string module, HttpContext ctx) =>
        {
            if (!sessions.ContainsKey(ctx.Request.Cookies["session"] ?? "")) return Error("Not signed in.", 401);
            var items = Data()["modules"]![module];
            return items is null ? Error("No such module.", 404) : Results.Json(new { items });
        });

        return app;
    }

    private sealed record Login(string? Email, string? Password);
}
