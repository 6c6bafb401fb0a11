// Stand-in for PrireRia's servers, in memory on 127.0.0.1: the SW API (sign-in, groups, chat files,
// call records), the content server (plugin:call SquirrelEduBalance, zone:setActive, attendance,
// the update files), the GameRewards gateway and the SelvaTo token service. Its voice tokens are in
// the form the SelvaTo engine stand-in reads.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PrireriaBackend;

public sealed class Pupil
{
    public string Password = "";
    public Dictionary<string, long> Balances = new();
    public bool Enforce;
    public List<string> AllowedApps = new();
}

public sealed class BackendState
{
    public readonly Dictionary<string, Pupil> Pupils = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, string> Sessions = new();
    /// <summary>Group id → name and members.</summary>
    public readonly Dictionary<string, (string Name, HashSet<string> Members)> Groups = new();
    public readonly Dictionary<string, byte[]> Files = new();
    public readonly Dictionary<string, JsonNode?> Vars = new();
    public readonly Dictionary<string, bool> Zones = new();
    public readonly List<JsonObject> Attendance = new();
    private int _seq;
    public string NewId(string prefix) => $"{prefix}{Interlocked.Increment(ref _seq)}";
}

public static class Backend
{
    public static WebApplication Create(string[] args, BackendState state)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var cfg = app.Configuration;
        string Setting(string key, string fallback) => cfg[$"Backend:{key}"] ?? fallback;
        var swKey = Setting("SwApiKey", "YOUR_SW_API_KEY");
        var pluginKey = Setting("PluginKey", "YOUR_PLUGIN_KEY");
        var rewardsKey = Setting("GameRewardsKey", "YOUR_GAMEREWARDS_API_KEY");
        var zoneKey = Setting("ZoneRegistryKey", "YOUR_ZONE_REGISTRY_KEY");
        var tokenSecret = Setting("TokenServiceSecret", "YOUR_TOKEN_SERVICE_SECRET");
        var selvatoUrl = Setting("SelvatoUrl", "ws://127.0.0.1:7880");
        var startBalance = long.Parse(Setting("StartBalance", "10"));
        var updateDir = Setting("UpdateDir", Path.Combine(AppContext.BaseDirectory, "updates"));

        IResult Ok(JsonObject body) { body[".status"] = "ok"; return Results.Text(body.ToJsonString(), "application/json"); }
        IResult Fail(string reason) => Results.Text(new JsonObject { [".status"] = "error", [".reason"] = reason }.ToJsonString(), "application/json");
        static string? S(JsonObject b, string key) => b[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        static async Task<JsonObject?> Body(HttpRequest req)
        {
            try { return JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()) as JsonObject; }
            catch (JsonException) { return null; }
        }
        Pupil NewPupil(string password) => new() { Password = password, Balances = { ["PIA"] = startBalance, ["DBL"] = 0 } };

        // ---------- SW API ----------
        app.MapPost("/sw", async (HttpRequest req) =>
        {
            var b = await Body(req);
            if (b == null) return Fail("bad request");
            if (S(b, "key") != swKey) return Fail("invalid key");
            lock (state)
            {
                switch (S(b, "command"))
                {
                    case "user:register":
                        if (S(b, "email") is not { Length: > 0 } newEmail || S(b, "password") is not { Length: > 0 } newPass) return Fail("email and password are required");
                        if (state.Pupils.ContainsKey(newEmail)) return Fail("already registered");
                        state.Pupils[newEmail] = NewPupil(newPass);
                        return Ok(new JsonObject());
                    case "user:login":
                        if (S(b, "email") is not { } email || !state.Pupils.TryGetValue(email, out var p) || p.Password != S(b, "password"))
                            return Fail("invalid email or password");
                        var session = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
                        state.Sessions[session] = email;
                        return Ok(new JsonObject { ["session"] = session });
                    case "group:create":
                        var gid = state.NewId("g");
                        var members = (b["members"] as JsonArray)?.Select(m => m?.GetValue<string>() ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new();
                        state.Groups[gid] = (S(b, "name") ?? gid, members);
                        return Ok(new JsonObject { ["group_id"] = gid });
                    case "group:getUserGroups":
                        var user = S(b, "user") ?? "";
                        return Ok(new JsonObject { ["groups"] = new JsonArray(state.Groups.Where(g => g.Value.Members.Contains(user)).Select(g => (JsonNode)g.Key).ToArray()) });
                    case "group:get":
                        return S(b, "group_id") is { } id && state.Groups.TryGetValue(id, out var group)
                            ? Ok(new JsonObject { ["group"] = new JsonObject { ["group_id"] = id, ["meta"] = new JsonObject { ["name"] = group.Name } } })
                            : Fail("group not found");
                    case "file:read":
                        return S(b, "path") is { } rp && state.Files.TryGetValue(rp, out var data)
                            ? Ok(new JsonObject { ["content"] = Convert.ToBase64String(data) })
                            : Fail("file not found");
                    case "file:append":
                        if (S(b, "path") is not { Length: > 0 } ap) return Fail("path is required");
                        var add = Convert.FromBase64String(S(b, "content") ?? "");
                        state.Files[ap] = state.Files.TryGetValue(ap, out var old) ? [.. old, .. add] : add;
                        return Ok(new JsonObject());
                    case "var:get":
                        return S(b, "path") is { } vp && state.Vars.TryGetValue(vp, out var value)
                            ? Ok(new JsonObject { [".value"] = value?.DeepClone() })
                            : Fail("not found");
                    case "var:set":
                        if (S(b, "path") is not { Length: > 0 } sp) return Fail("path is required");
                        state.Vars[sp] = b["value"]?.DeepClone();
                        return Ok(new JsonObject());
                    default:
                        return Fail("unknown command");
                }
            }
        });

        // ---------- content server ----------
        app.MapPost("/", async (HttpRequest req) =>
        {
            var b = await Body(req);
            if (b == null) return Results.BadRequest();
            lock (state)
            {
                switch (S(b, "command"))
                {
                    case "plugin:call" when S(b, "plugin") == "SquirrelEduBalance":
                    {
                        if (S(b, "key") != pluginKey) return Plugin(new JsonObject { ["ok"] = false, ["reason"] = "invalid key" });
                        if (S(b, "email") is not { } email || !state.Pupils.TryGetValue(email, out var p) || p.Password != S(b, "password"))
                            return Plugin(new JsonObject { ["ok"] = false, ["reason"] = "invalid credentials" });
                        switch (S(b, "query"))
                        {
                            case "getLimits":
                                return Plugin(new JsonObject { ["ok"] = true, ["rules"] = new JsonObject
                                {
                                    ["enforce"] = p.Enforce, ["allowed_apps"] = new JsonArray(p.AllowedApps.Select(a => (JsonNode)a).ToArray()),
                                } });
                            case "setLimits":
                                p.Enforce = b["enforce"]?.GetValue<bool>() ?? p.Enforce;
                                if (b["allowed_apps"] is JsonArray apps) p.AllowedApps = apps.Select(a => a?.GetValue<string>() ?? "").ToList();
                                return Plugin(new JsonObject { ["ok"] = true });
                            case "getBalance":
                                return Plugin(new JsonObject { ["ok"] = true, ["balance"] = p.Balances["PIA"] });
                            case "adjustBalance":
                                return Adjust(p, "PIA", long.TryParse(S(b, "delta"), out var d) ? d : 0);
                            default:
                                return Plugin(new JsonObject { ["ok"] = false, ["reason"] = "unknown query" });
                        }
                    }
                    case "zone:setActive":
                        if (S(b, "key") != zoneKey) return Results.StatusCode(403);
                        if (string.IsNullOrEmpty(S(b, "room")) || string.IsNullOrEmpty(S(b, "level"))) return Results.BadRequest();
                        state.Zones[$"{S(b, "room")}/{S(b, "level")}/{b["cellX"]},{b["cellY"]}"] = b["active"]?.GetValue<bool>() ?? false;
                        return Ok(new JsonObject());
                    case "schedule:attendance":
                        if (string.IsNullOrEmpty(S(b, "email"))) return Results.BadRequest();
                        state.Attendance.Add((JsonObject)b.DeepClone());
                        return Ok(new JsonObject());
                    default:
                        return Results.BadRequest();
                }
            }
        });
        app.MapGet("/PrireRia/{file}", (string file) =>
        {
            var path = Path.Combine(updateDir, Path.GetFileName(file));
            return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        });

        // ---------- GameRewards gateway ----------
        app.MapPost("/rewards/", async (HttpRequest req) =>
        {
            var b = await Body(req);
            if (b == null || S(b, "command") != "plugin:call" || S(b, "plugin") != "GameRewards") return Fail("bad request");
            if (S(b, "key") != rewardsKey) return Fail("invalid key");
            lock (state)
            {
                if (S(b, "session") is not { } session || !state.Sessions.TryGetValue(session, out var email)) return Fail("invalid session");
                var p = state.Pupils[email];
                var currency = S(b, "currency") ?? "PIA";
                switch (S(b, "query"))
                {
                    case "getBalance":
                        return p.Balances.TryGetValue(currency, out var bal)
                            ? Plugin(new JsonObject { ["ok"] = true, ["balance"] = bal, ["currency"] = currency }, true)
                            : Plugin(new JsonObject { ["ok"] = false, ["reason"] = $"unknown currency {currency}" }, true);
                    case "getAllBalances":
                        var all = new JsonObject();
                        foreach (var (c, v) in p.Balances) all[c] = v;
                        return Plugin(new JsonObject { ["ok"] = true, ["balances"] = all }, true);
                    case "adjustBalance":
                        return Adjust(p, currency, b["delta"]?.GetValue<long>() ?? 0, true);
                    default:
                        return Fail("unknown query");
                }
            }
        });

        // ---------- SelvaTo token service ----------
        app.MapGet("/selvato/token", (HttpRequest req, string room, string identity) =>
        {
            if (req.Headers["x-secret"] != tokenSecret) return Results.Unauthorized();
            var token = $"room={Uri.EscapeDataString(room)}&identity={Uri.EscapeDataString(identity)}&name={Uri.EscapeDataString(identity)}";
            return Results.Json(new { url = selvatoUrl, token });
        });
        return app;

        IResult Plugin(JsonObject result, bool status = false)
        {
            var body = new JsonObject { ["result"] = result };
            if (status) body[".status"] = "ok";
            return Results.Text(body.ToJsonString(), "application/json");
        }

        IResult Adjust(Pupil p, string currency, long delta, bool status = false)
        {
            var balance = p.Balances.GetValueOrDefault(currency);
            if (balance + delta < 0) return Plugin(new JsonObject { ["ok"] = false, ["reason"] = "insufficient balance", ["balance"] = balance }, status);
            p.Balances[currency] = balance + delta;
            return Plugin(new JsonObject { ["ok"] = true, ["balance"] = balance + delta, ["currency"] = currency }, status);
        }
    }
}
