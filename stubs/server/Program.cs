// Stand-in for the parents' server (a Supabase-style Auth + PostgREST service), for running SavePoint
// on this machine. Everything is kept in memory. It answers what the project's server contract (shared/server-api.md) describes:
// a plain sign-in without passwords, pairing codes, and generic tables under /rest/v1/.
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var anonKey = app.Configuration["AnonKey"] ?? "local-anon-key";

var gate = new object();
var readable = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var accessTokens = new Dictionary<string, string>();   // access token → user id
var refreshTokens = new Dictionary<string, string>();  // refresh token → user id
var tables = new Dictionary<string, List<JsonObject>>();

List<JsonObject> Table(string name)
{
    if (!tables.TryGetValue(name, out var rows)) tables[name] = rows = new List<JsonObject>();
    return rows;
}

string Now() => DateTimeOffset.UtcNow.ToString("O");
string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

object Session(string userId)
{
    var access = NewToken();
    var refresh = NewToken();
    accessTokens[access] = userId;
    refreshTokens[refresh] = userId;
    return new { access_token = access, token_type = "bearer", refresh_token = refresh, user = new { id = userId } };
}

string? CallerOf(HttpContext ctx) => ctx.Items["user"] as string;

// apikey on every call; a Bearer token must be one this server issued.
app.Use(async (ctx, next) =>
{
    if (ctx.Request.Headers["apikey"] != anonKey)
    {
        ctx.Response.StatusCode = 401;
        return;
    }
    var auth = ctx.Request.Headers.Authorization.ToString();
    if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
    {
        lock (gate)
        {
            if (!accessTokens.TryGetValue(auth[7..].Trim(), out var user))
            {
                ctx.Response.StatusCode = 401;
                return;
            }
            ctx.Items["user"] = user;
        }
    }
    await next();
});

app.MapPost("/auth/v1/signup", () =>
{
    lock (gate) return Results.Ok(Session(Guid.NewGuid().ToString()));
});

app.MapPost("/auth/v1/token", async (HttpContext ctx) =>
{
    if (ctx.Request.Query["grant_type"] != "refresh_token") return Results.BadRequest();
    var body = await JsonNode.ParseAsync(ctx.Request.Body);
    var old = body?["refresh_token"]?.GetValue<string>() ?? "";
    lock (gate)
    {
        if (!refreshTokens.Remove(old, out var user)) return Results.BadRequest(new { error = "invalid_grant" });
        return Results.Ok(Session(user));
    }
});

app.MapPost("/rest/v1/rpc/request_pairing", (HttpContext ctx) =>
{
    if (CallerOf(ctx) is not { } user) return Results.Unauthorized();
    lock (gate)
    {
        var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        Table("pairings").Add(new JsonObject
        {
            ["code"] = code, ["device_user_id"] = user, ["expires_at"] = DateTimeOffset.UtcNow.AddMinutes(10).ToString("O")
        });
        return Results.Json(code);
    }
});

app.MapPost("/rest/v1/rpc/claim_pairing", async (HttpContext ctx) =>
{
    var body = await JsonNode.ParseAsync(ctx.Request.Body);
    var code = body?["code"]?.ToString();
    lock (gate)
    {
        var pairing = Table("pairings").FirstOrDefault(p => p["code"]?.ToString() == code);
        if (pairing is null) return Results.BadRequest(new { error = "unknown or used code" });
        Table("pairings").Remove(pairing);
        if (DateTimeOffset.Parse(pairing["expires_at"]!.ToString()) < DateTimeOffset.UtcNow)
            return Results.BadRequest(new { error = "expired code" });
        var id = Guid.NewGuid().ToString();
        Table("devices").Add(new JsonObject
        {
            ["id"] = id, ["device_user_id"] = pairing["device_user_id"]!.ToString(),
            ["nickname"] = body?["nickname"]?.ToString() ?? "", ["created_at"] = Now()
        });
        return Results.Json(id);
    }
});

// Generic tables: col=eq.value filters, select=a,b, order=col.asc|desc.
bool Matches(JsonObject row, IQueryCollection query) => query
    .Where(q => q.Key is not ("select" or "order") && q.Value.ToString().StartsWith("eq."))
    .All(q => Text(row[q.Key]) == q.Value.ToString()[3..]);

string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : node?.ToJsonString();

app.MapGet("/rest/v1/{table}", (string table, HttpContext ctx) =>
{
    lock (gate)
    {
        IEnumerable<JsonObject> rows = Table(table).Where(r => Matches(r, ctx.Request.Query));
        if (ctx.Request.Query["order"].ToString() is { Length: > 0 } order)
        {
            var parts = order.Split('.');
            rows = parts.ElementAtOrDefault(1) == "desc"
                ? rows.OrderByDescending(r => Text(r[parts[0]]), StringComparer.Ordinal)
                : rows.OrderBy(r => Text(r[parts[0]]), StringComparer.Ordinal);
        }
        var select = ctx.Request.Query["select"].ToString();
        var result = new JsonArray();
        foreach (var row in rows)
        {
            var copy = (JsonObject)row.DeepClone();
            if (select is { Length: > 0 } && select != "*")
            {
                var keep = select.Split(',');
                foreach (var key in copy.Select(p => p.Key).Where(k => !keep.Contains(k)).ToList()) copy.Remove(key);
            }
            result.Add(copy);
        }
        return Results.Content(result.ToJsonString(readable), "application/json");
    }
});

IResult Answer(HttpContext ctx, List<JsonObject> rows, int status) =>
    ctx.Request.Headers["Prefer"].ToString().Contains("return=representation")
        ? Results.Content(new JsonArray(rows.Select(r => (JsonNode)r.DeepClone()).ToArray()).ToJsonString(readable), "application/json", null, status)
        : Results.StatusCode(status == 200 ? 204 : status);

app.MapPost("/rest/v1/{table}", async (string table, HttpContext ctx) =>
{
    var body = await JsonNode.ParseAsync(ctx.Request.Body);
    var rows = body is JsonArray array ? array.OfType<JsonObject>().ToList() : new List<JsonObject> { body!.AsObject() };
    lock (gate)
    {
        foreach (var row in rows)
        {
            row["id"] ??= Guid.NewGuid().ToString();
            row["created_at"] ??= Now();
            row["updated_at"] ??= Now();
        }
        Table(table).AddRange(rows);
        return Answer(ctx, rows, 201);
    }
});

app.MapMethods("/rest/v1/{table}", new[] { "PATCH" }, async (string table, HttpContext ctx) =>
{
    var body = (await JsonNode.ParseAsync(ctx.Request.Body))!.AsObject();
    lock (gate)
    {
        var rows = Table(table).Where(r => Matches(r, ctx.Request.Query)).ToList();
        foreach (var row in rows)
        {
            foreach (var (key, value) in body) row[key] = value?.DeepClone();
            row["updated_at"] = Now();
        }
        return Answer(ctx, rows, 200);
    }
});

app.MapDelete("/rest/v1/{table}", (string table, HttpContext ctx) =>
{
    lock (gate)
    {
        var rows = Table(table).Where(r => Matches(r, ctx.Request.Query)).ToList();
        Table(table).RemoveAll(rows.Contains);
        return Answer(ctx, rows, 200);
    }
});

app.Run();
