/*
 * Runs a loopback-only HTTP listener that lets the local game engine read sign-in state, open the
 * login dialog, read and adjust currency balances, join or leave voice rooms, report zone and
 * artifact events, and toggle a test shutter. Start stores the Chromium and tray managers, opens
 * the listener and starts one ServeLoop that takes requests one at a time and dispatches on method
 * and path. Any request that matches no route gets the identity reply. The balance routes go
 * through CallGameRewardsAsync, which adds the session and key itself, so callers send only
 * currency, amount and reason. SetLoggedIn and SetLoggedOut feed the email that /identity reports,
 * and Stop clears all state so that Start can run again.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using PrireRia.App.Browser;

namespace PrireRia.App;

/// <summary>
/// HTTP endpoint on localhost:19810 for Arbiter/engine status queries.
/// 
/// Serves:
///   - /identity: login status + session token
///   - /requestLogin: opens the login dialog
///   - /balance, /balances: read-only account reads
///   - /adjustBalance: single wallet-writer for PIA/DBL transfers
///   - /voice: SelvaTo voice/video join/leave in Chromium
///   - /artifact, /zoneRegistry, /teacherAgent: game-engine events
///   - /test/shutter: screen-time shutter test hook
///
/// Closed at shutdown.
/// </summary>
public static class ArbiterServer
{
    private const int Port = 19810;
    /// <summary>
    /// One shared client for all SelvaTo token requests, reused instead of created per call.
    /// </summary>
    private static readonly HttpClient TokenHttp = new HttpClient();
    /// <summary>
    /// Every lifecycle step, request and failure in this class is logged to arbiter.log under the
    /// configured log directory.
    /// </summary>
    private static readonly DailyLog Log = DailyLog.ForFile(Path.Combine(AppConfig.LogDir, "arbiter.log"), 7);
    /// <summary>
    /// Serializes Start, Stop and the sign-in setters so their field updates never interleave with
    /// each other.
    /// </summary>
    private static readonly object Gate = new object();

    // GameRewards: account ops are plugin calls through CAMERLENGO, not direct calls.
    private const string GameRewardsApiKeyV2 = "YOUR_GAMEREWARDS_API_KEY";
    /// <summary>
    /// Every GameRewards plugin call in CallGameRewardsAsync posts to this URL.
    /// </summary>
    private static readonly string CamerlengoUrl = AppConfig.CamerlengoUrl;
    /// <summary>
    /// Used only when forwarding zone state, and it posts to AppConfig.ContentBaseUrl rather than
    /// to CamerlengoUrl.
    /// </summary>
    private static readonly HttpClient FenleLioHttp = new HttpClient();
    /// <summary>
    /// Used only by CallGameRewardsAsync, which serves the three balance routes.
    /// </summary>
    private static readonly HttpClient GameRewardsHttp = new HttpClient();
    // Token service for SelvaTo voice join.
    private static readonly string TokenServiceUrl = AppConfig.TokenServiceUrl;
    /// <summary>
    /// Sent as the x-secret header on every SelvaTo token request.
    /// </summary>
    private const string TokenServiceSecret = "YOUR_TOKEN_SERVICE_SECRET";

    /// <summary>
    /// Null while the server is stopped, and Start checks it so that a second Start call does
    /// nothing.
    /// </summary>
    private static HttpListener? _listener;
    /// <summary>
    /// Reset by Start, incremented with Interlocked after each request that completes, and reported
    /// as a total by Stop.
    /// </summary>
    private static long _requestCount = 0;
    /// <summary>
    /// Set by Start and cleared by Stop; the voice handler throws while it is null, and that throw
    /// turns into a 502 reply.
    /// </summary>
    private static ChromiumWindowManager? _chromium;
    /// <summary>
    /// While this is null, /requestLogin skips the dialog and still answers ok.
    /// </summary>
    private static TrayIconManager? _tray;
    /// <summary>
    /// Reported by /identity only while a session token exists, and used as the default voice
    /// identity.
    /// </summary>
    private static string? _loggedInEmail;

    public static void Start(ChromiumWindowManager chromium, TrayIconManager tray)
    {
        lock (Gate)
        {
            // A second Start while the server is running keeps the existing listener and ignores
            // the managers passed in.
            if (_listener != null) return;

            try
            {
                _chromium = chromium;
                _tray = tray;

                _listener = new HttpListener();
                _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
                _listener.Start();
                Console.WriteLine($"[ArbiterServer] Listening on 127.0.0.1:{Port}");
                Log.Log("ArbiterServer", $"Listening on 127.0.0.1:{Port}");
                _requestCount = 0;
                // ServeLoop is started without being awaited, so Start returns at once; any
                // failure inside the loop shows up only through the loop's own logging.
                _ = ServeLoop(_listener);
            }
            catch (Exception ex)
            {
                // Start failures are logged and not rethrown, so the caller gets no sign that the
                // server failed to start.
                Console.Error.WriteLine("[ArbiterServer] Failed to start: " + ex.Message);
                Log.Log("ArbiterServer", "Failed to start: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Records the email that /identity returns, but /identity shows it only when AuthManager also
    /// holds a session token.
    /// </summary>
    public static void SetLoggedIn(string email)
    {
        lock (Gate)
        {
            _loggedInEmail = email;
        }
        Log.Log("ArbiterServer", $"Signed in as {email}");
    }

    /// <summary>
    /// Clears only the stored email; the loggedIn flag of /identity still follows
    /// AuthManager.SessionToken.
    /// </summary>
    public static void SetLoggedOut()
    {
        lock (Gate)
        {
            _loggedInEmail = null;
        }
        Log.Log("ArbiterServer", "Signed out");
    }

    public static void Stop()
    {
        lock (Gate)
        {
            if (_listener == null) return;

            // Each teardown call has its own try, so a throwing Stop cannot keep Close from
            // running or keep the fields below from being cleared.
            try { _listener.Stop(); } catch { }
            try { _listener.Close(); } catch { }
            // Clearing the listener and managers lets a later Start begin again with new ones.
            _listener = null;
            _chromium = null;
            _tray = null;
            _loggedInEmail = null;
            Console.WriteLine("[ArbiterServer] Stopped");
            Log.Log("ArbiterServer", $"Stopped (served {_requestCount} requests)");
        }
    }

    /// <summary>
    /// Handles one request at a time: every handler is awaited before the next GetContextAsync, so
    /// a slow GameRewards or token-service call delays all requests queued behind it.
    /// </summary>
    private static async Task ServeLoop(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try
            {
                // Throws once Stop has stopped or closed the listener, and the break below ends
                // the loop; this is how the loop shuts down.
                ctx = await listener.GetContextAsync();
            }
            catch (Exception)
            {
                break;
            }

            try
            {
                // A browser marks every cross-site request with Origin; the game engine sends none.
                if (ctx.Request.Headers["Origin"] != null)
                {
                    // Any request carrying an Origin header gets 403 here, before routing,
                    // whatever its path or method.
                    await WriteJsonAsync(ctx, 403, "{\"error\":\"cross-site requests are refused\"}");
                }
                else if (ctx.Request.HttpMethod == "POST" && ctx.Request.Url?.AbsolutePath == "/voice")
                {
                    await HandleVoiceCommand(ctx);
                }
                else if (ctx.Request.HttpMethod == "POST" && ctx.Request.Url?.AbsolutePath == "/test/shutter")
                {
                    await HandleTestShutterCommand(ctx);
                }
                else if (ctx.Request.HttpMethod == "POST" && ctx.Request.Url?.AbsolutePath == "/teacherAgent")
                {
                    await HandleTeacherAgentCommand(ctx);
                }
                else if (ctx.Request.HttpMethod == "POST" && ctx.Request.Url?.AbsolutePath == "/artifact")
                {
                    await HandleArtifactCommand(ctx);
                }
                else if (ctx.Request.HttpMethod == "POST" && ctx.Request.Url?.AbsolutePath == "/zoneRegistry")
                {
                    await HandleZoneRegistryCommand(ctx);
                }
                else if (ctx.Request.HttpMethod == "POST" && ctx.Request.Url?.AbsolutePath == "/requestLogin")
                {
                    await HandleRequestLoginCommand(ctx);
                }
                else if (ctx.Request.HttpMethod == "GET" && ctx.Request.Url?.AbsolutePath == "/balance")
                {
                    await HandleGetBalanceCommand(ctx);
                }
                else if (ctx.Request.HttpMethod == "GET" && ctx.Request.Url?.AbsolutePath == "/balances")
                {
                    await HandleGetAllBalancesCommand(ctx);
                }
                else if (ctx.Request.HttpMethod == "POST" && ctx.Request.Url?.AbsolutePath == "/adjustBalance")
                {
                    await HandleAdjustBalanceCommand(ctx);
                }
                else
                {
                    // Every unmatched method or path, including GET /identity and unknown routes,
                    // gets the identity JSON with status 200.
                    await HandleIdentityRequest(ctx);
                }
                // Counted only when the handler returns normally; a handler that throws skips this
                // line and is not counted.
                Log.Log("ArbiterServer", $"Served request #{Interlocked.Increment(ref _requestCount)} from {ctx.Request.RemoteEndPoint}: {ctx.Request.HttpMethod} {ctx.Request.Url?.AbsolutePath}");
            }
            catch (Exception ex)
            {
                // The error is only logged, the caller gets whatever the handler had already
                // written, and the loop goes on serving.
                Log.Log("ArbiterServer", "Request error: " + ex.Message);
            }
        }
    }

    private static async Task HandleIdentityRequest(HttpListenerContext ctx)
    {
        string? session = AuthManager.SessionToken;
        string? email = _loggedInEmail;

        // loggedIn depends only on the session token. For example, a session with no SetLoggedIn
        // call gives loggedIn true and email null.
        JsonObject payload = new JsonObject
        {
            ["loggedIn"] = session != null
        };

        if (session != null)
        {
            // The raw session token goes into the reply, and only when one exists.
            payload["session"] = session;
            payload["email"] = email;
        }

        byte[] body = Encoding.UTF8.GetBytes(payload.ToJsonString());
        ctx.Response.ContentType = "application/json";
        // The length must be set before the body is written, which is why every handler here sets
        // ContentLength64 first.
        ctx.Response.ContentLength64 = body.Length;
        await ctx.Response.OutputStream.WriteAsync(body);
        // Closing the output stream completes the response; every reply path in this class ends
        // this way.
        ctx.Response.OutputStream.Close();
    }

    private static async Task HandleRequestLoginCommand(HttpListenerContext ctx)
    {
        // Opens the dialog and answers ok at once, without waiting for the user to sign in.
        _tray?.ShowLoginDialog();

        byte[] body = Encoding.UTF8.GetBytes("{\"status\":\"ok\"}");
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = body.Length;
        await ctx.Response.OutputStream.WriteAsync(body);
        ctx.Response.OutputStream.Close();
    }

    private static async Task HandleVoiceCommand(HttpListenerContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        string body = await reader.ReadToEndAsync();

        // ExtractJsonStringField returns null for a missing, non-string or unparsable field, so a
        // bad body leads to the 400 reply below.
        string action = ExtractJsonStringField(body, "action") ?? "";
        string room = ExtractJsonStringField(body, "room") ?? "";
        // This sentinel marks a missing identity so that the signed-in email can replace it below.
        string identity = ExtractJsonStringField(body, "identity") ?? "(local player)";

        if ((action != "join" && action != "leave") || room.Length == 0)
        {
            ctx.Response.StatusCode = 400;
            byte[] error = Encoding.UTF8.GetBytes("{\"error\":\"expected {\\\"action\\\":\\\"join\\\"|\\\"leave\\\",\\\"room\\\":\\\"...\\\"[,\\\"identity\\\":\\\"...\\\"]}\"}");
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = error.Length;
            await ctx.Response.OutputStream.WriteAsync(error);
            ctx.Response.OutputStream.Close();
            return;
        }

        // Example: with no identity given and a user signed in, the email is used; with nobody
        // signed in, unknown is used; an explicit identity is kept as sent.
        string effectiveIdentity = (identity != "(local player)") ? identity : (_loggedInEmail ?? "unknown");
        Log.Log("ArbiterServer", $"Voice command: {effectiveIdentity} {action} room '{room}'");
        try
        {
            if (_chromium == null) throw new InvalidOperationException("ArbiterServer.Start was never given a ChromiumWindowManager");
            if (action == "join")
            {
                // Voice joins first; if the later video token or watch step throws, the caller
                // gets 502 even though the voice room was already joined.
                var (url, token) = await FetchSelvaToTokenAsync(room, effectiveIdentity);
                await _chromium.JoinVoiceRoomAsync(url, token, room);

                // Watch the designated video track in the same room
                var (videoUrl, videoToken) = await FetchSelvaToTokenAsync(room, $"{effectiveIdentity}:video");
                // The video stream uses its own token, issued for the same room under the identity
                // with :video appended.
                await ConcertVideoManager.WatchRoomAsync(videoUrl, videoToken, room, $"{effectiveIdentity}:video", true);
            }
            else
            {
                // Leaving also stops the video watch for the same room, in the reverse order of
                // joining.
                await _chromium.LeaveVoiceRoomAsync(room);
                await ConcertVideoManager.StopWatchingRoomAsync(room);
            }
        }
        catch (Exception ex)
        {
            Log.Log("ArbiterServer", "Voice command failed: " + ex.Message);
            // Any failure here, including a missing Chromium manager or a token-service error,
            // becomes a 502 whose message is JSON-escaped by JsonSerializer.
            ctx.Response.StatusCode = 502;
            byte[] error = Encoding.UTF8.GetBytes("{\"error\":" + JsonSerializer.Serialize(ex.Message) + "}");
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = error.Length;
            await ctx.Response.OutputStream.WriteAsync(error);
            ctx.Response.OutputStream.Close();
            return;
        }

        byte[] ok = Encoding.UTF8.GetBytes("{\"status\":\"ok\"}");
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = ok.Length;
        await ctx.Response.OutputStream.WriteAsync(ok);
        ctx.Response.OutputStream.Close();
    }

    /// <summary>
    /// Checks and logs a start or stop event for a room. Nothing else acts on it here, and identity
    /// may be empty.
    /// </summary>
    private static async Task HandleTeacherAgentCommand(HttpListenerContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        string body = await reader.ReadToEndAsync();

        string action = ExtractJsonStringField(body, "action") ?? "";
        string room = ExtractJsonStringField(body, "room") ?? "";
        string identity = ExtractJsonStringField(body, "identity") ?? "";

        if ((action != "start" && action != "stop") || room.Length == 0)
        {
            ctx.Response.StatusCode = 400;
            byte[] error = Encoding.UTF8.GetBytes("{\"error\":\"expected {\\\"action\\\":\\\"start\\\"|\\\"stop\\\",\\\"room\\\":\\\"...\\\",\\\"identity\\\":\\\"...\\\"}\"}");
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = error.Length;
            await ctx.Response.OutputStream.WriteAsync(error);
            ctx.Response.OutputStream.Close();
            return;
        }

        Log.Log("ArbiterServer", $"[teacherAgent] action={action} room={room} identity={identity}");

        var ok = Encoding.UTF8.GetBytes("{\"status\":\"ok\"}");
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = ok.Length;
        await ctx.Response.OutputStream.WriteAsync(ok);
        ctx.Response.OutputStream.Close();
    }

    /// <summary>
    /// Accepts only the discovered action with a non-empty artifactId, logs it and answers ok.
    /// </summary>
    private static async Task HandleArtifactCommand(HttpListenerContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        string body = await reader.ReadToEndAsync();

        string action = ExtractJsonStringField(body, "action") ?? "";
        string artifactId = ExtractJsonStringField(body, "artifactId") ?? "";

        if (action != "discovered" || artifactId.Length == 0)
        {
            ctx.Response.StatusCode = 400;
            byte[] error = Encoding.UTF8.GetBytes("{\"error\":\"expected {\\\"action\\\":\\\"discovered\\\",\\\"artifactId\\\":\\\"...\\\"}\"}");
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = error.Length;
            await ctx.Response.OutputStream.WriteAsync(error);
            ctx.Response.OutputStream.Close();
            return;
        }

        Log.Log("ArbiterServer", "[artifact] action=" + action + " artifactId=" + artifactId);

        var ok = Encoding.UTF8.GetBytes("{\"status\":\"ok\"}");
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = ok.Length;
        await ctx.Response.OutputStream.WriteAsync(ok);
        ctx.Response.OutputStream.Close();
    }

    private static async Task HandleZoneRegistryCommand(HttpListenerContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        string body = await reader.ReadToEndAsync();

        string action;
        string room;
        string level;
        int cellX;
        int cellY;
        // Parsing is strict here: a missing property, a name that is not a string, or a cellX or
        // cellY that is not an Int32 all lead to the 400 branch.
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            action = root.GetProperty("action").GetString() ?? "";
            room   = root.GetProperty("room").GetString() ?? "";
            level  = root.GetProperty("level").GetString() ?? "";
            cellX  = root.GetProperty("cellX").GetInt32();
            cellY  = root.GetProperty("cellY").GetInt32();
        }
        catch (Exception)
        {
            ctx.Response.StatusCode = 400;
            byte[] error = Encoding.UTF8.GetBytes("{\"error\":\"expected {\\\"action\\\":\\\"activated\\\"|\\\"deactivated\\\",\\\"room\\\":\\\"...\\\",\\\"level\\\":\\\"...\\\",\\\"cellX\\\":N,\\\"cellY\\\":N}\"}");
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = error.Length;
            await ctx.Response.OutputStream.WriteAsync(error);
            ctx.Response.OutputStream.Close();
            return;
        }

        // The value check comes after parsing; level may be empty, but room may not.
        if ((action != "activated" && action != "deactivated") || room.Length == 0)
        {
            ctx.Response.StatusCode = 400;
            byte[] error = Encoding.UTF8.GetBytes("{\"error\":\"action must be 'activated' or 'deactivated', room must be non-empty\"}");
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = error.Length;
            await ctx.Response.OutputStream.WriteAsync(error);
            ctx.Response.OutputStream.Close();
            return;
        }

        Log.Log("ArbiterServer", $"[zoneRegistry] action={action} room={room} level={level} cell=({cellX},{cellY})");

        try
        {
            // activated becomes active true and deactivated becomes false in the forwarded
            // command.
            await ForwardZoneStateToFenleLioAsync(room, level, cellX, cellY, action == "activated");
        }
        catch (Exception ex)
        {
            Log.Log("ArbiterServer", "zoneRegistry forward failed: " + ex.Message);
            // A failed forward, including a non-success status from the content server, is
            // reported to the caller as 502 with the message.
            ctx.Response.StatusCode = 502;
            byte[] error = Encoding.UTF8.GetBytes("{\"error\":" + JsonSerializer.Serialize(ex.Message) + "}");
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = error.Length;
            await ctx.Response.OutputStream.WriteAsync(error);
            ctx.Response.OutputStream.Close();
            return;
        }

        byte[] ok = Encoding.UTF8.GetBytes("{\"status\":\"ok\"}");
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = ok.Length;
        await ctx.Response.OutputStream.WriteAsync(ok);
        ctx.Response.OutputStream.Close();
    }

    /// <summary>
    /// Posts a zone:setActive command with the room, level and cell to AppConfig.ContentBaseUrl;
    /// EnsureSuccessStatusCode turns any non-2xx reply into an exception for the caller to handle.
    /// </summary>
    private static async Task ForwardZoneStateToFenleLioAsync(string room, string level, int cellX, int cellY, bool active)
    {
        var body = new JsonObject
        {
            ["command"] = "zone:setActive",
            ["key"]     = "YOUR_ZONE_REGISTRY_KEY",
            ["room"]    = room,
            ["level"]   = level,
            ["cellX"]   = cellX,
            ["cellY"]   = cellY,
            ["active"]  = active
        };
        using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await FenleLioHttp.PostAsync(AppConfig.ContentBaseUrl, content);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Calls the GameRewards plugin through CAMERLENGO with the api_key_v2 and the
    /// current session.</summary>
    private static async Task<JsonNode> CallGameRewardsAsync(string query, JsonObject extraFields)
    {
        // Throws before any network traffic when no one is signed in, and each balance handler
        // turns that into a 502.
        if (AuthManager.SessionToken == null)
            throw new InvalidOperationException("not signed in");
        var body = new JsonObject
        {
            ["command"] = "plugin:call",
            ["plugin"] = "GameRewards",
            ["query"] = query,
            ["key"] = GameRewardsApiKeyV2,
            ["session"] = AuthManager.SessionToken
        };
        // Each value is cloned because a JsonNode can have only one parent. A key that matches a
        // base field replaces that field.
        foreach (var (k, v) in extraFields) body[k] = v?.DeepClone();

        using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await GameRewardsHttp.PostAsync(CamerlengoUrl, content);
        response.EnsureSuccessStatusCode();

        var outer = JsonNode.Parse(await response.Content.ReadAsStringAsync())
            ?? throw new InvalidOperationException("empty response");
        // There are two failure layers: an outer .status of error from CAMERLENGO, then result.ok
        // false from GameRewards. Each one becomes an exception that carries its reason when one
        // is given.
        if (outer[".status"]?.GetValue<string>() == "error")
            throw new InvalidOperationException(outer[".reason"]?.GetValue<string>() ?? "GameRewards call failed");
        var result = outer["result"] ?? throw new InvalidOperationException("malformed GameRewards response");
        // A missing ok counts as success; only an explicit false throws.
        if (result["ok"]?.GetValue<bool>() == false)
            throw new InvalidOperationException(result["reason"]?.GetValue<string>() ?? "GameRewards rejected the call");
        return result;
    }

    /// <summary>
    /// Shared writer for the balance routes and the Origin refusal; json must already be serialized
    /// text.
    /// </summary>
    private static async Task WriteJsonAsync(HttpListenerContext ctx, int statusCode, string json)
    {
        ctx.Response.StatusCode = statusCode;
        byte[] buf = Encoding.UTF8.GetBytes(json);
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = buf.Length;
        await ctx.Response.OutputStream.WriteAsync(buf);
        ctx.Response.OutputStream.Close();
    }

    // TOKEN wallet facade, read side: a separate localhost surface from /identity (which
    // returns the session token itself). Callers never see the session or the API key.
    private static async Task HandleGetBalanceCommand(HttpListenerContext ctx)
    {
        // Falls back to PIA when the query string has no currency.
        string currency = ctx.Request.QueryString?["currency"] ?? "PIA";
        try
        {
            var result = await CallGameRewardsAsync("getBalance", new JsonObject { ["currency"] = currency });
            // The reply echoes the currency GameRewards returned, or the requested one if it
            // returned none.
            await WriteJsonAsync(ctx, 200, new JsonObject
            {
                ["status"] = "ok",
                ["balance"] = result["balance"]?.DeepClone(),
                ["currency"] = result["currency"]?.DeepClone() ?? currency
            }.ToJsonString());
        }
        catch (Exception ex)
        {
            Log.Log("ArbiterServer", "/balance failed: " + ex.Message);
            // Every failure, whether not signed in, HTTP or rejection, is reported as 502 with
            // status error and the exception message.
            await WriteJsonAsync(ctx, 502, new JsonObject { ["status"] = "error", ["reason"] = ex.Message }.ToJsonString());
        }
    }

    /// <summary>Reads all currency balances in one call.</summary>
    private static async Task HandleGetAllBalancesCommand(HttpListenerContext ctx)
    {
        try
        {
            var result = await CallGameRewardsAsync("getAllBalances", new JsonObject());
            // The balances node is passed through exactly as GameRewards returned it, or as null
            // if it returned none.
            await WriteJsonAsync(ctx, 200, new JsonObject { ["status"] = "ok", ["balances"] = result["balances"]?.DeepClone() }.ToJsonString());
        }
        catch (Exception ex)
        {
            Log.Log("ArbiterServer", "/balances failed: " + ex.Message);
            await WriteJsonAsync(ctx, 502, new JsonObject { ["status"] = "error", ["reason"] = ex.Message }.ToJsonString());
        }
    }

    // TOKEN wallet facade, write side: adjusts a balance through GameRewards. Caller never sees
    // the session or API key; the sign and size of the amount are left to GameRewards.
    private static async Task HandleAdjustBalanceCommand(HttpListenerContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        string body = await reader.ReadToEndAsync();

        string currency, reason;
        int delta;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // currency and reason are optional, defaulting to PIA and an empty string; delta is
            // required and must be an integer that fits Int32, or the reply is 400.
            currency = root.TryGetProperty("currency", out var cur) ? (cur.GetString() ?? "PIA") : "PIA";
            delta = root.GetProperty("delta").GetInt32();
            reason = root.TryGetProperty("reason", out var r) ? (r.GetString() ?? "") : "";
        }
        catch (Exception)
        {
            await WriteJsonAsync(ctx, 400, "{\"error\":\"expected {\\\"currency\\\":\\\"PIA\\\"|\\\"DBL\\\",\\\"delta\\\":N,\\\"reason\\\":\\\"...\\\"}\"}");
            return;
        }

        try
        {
            // delta is forwarded unchanged, positive or negative, so range checks rest with
            // GameRewards.
            var result = await CallGameRewardsAsync("adjustBalance", new JsonObject
            {
                ["currency"] = currency,
                ["delta"] = delta,
                ["reason"] = reason
            });
            // Only the resulting balance is returned to the caller.
            await WriteJsonAsync(ctx, 200, new JsonObject { ["status"] = "ok", ["balance"] = result["balance"]?.DeepClone() }.ToJsonString());
        }
        catch (Exception ex)
        {
            Log.Log("ArbiterServer", "/adjustBalance failed: " + ex.Message);
            await WriteJsonAsync(ctx, 502, new JsonObject { ["status"] = "error", ["reason"] = ex.Message }.ToJsonString());
        }
    }

    private static async Task HandleTestShutterCommand(HttpListenerContext ctx)
    {
        // When TestShutterMode is off, the route answers a bare 404 with no body and never reads
        // the request.
        if (!AppConfig.TestShutterMode)
        {
            ctx.Response.StatusCode = 404;
            ctx.Response.Close();
            return;
        }

        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        string body = await reader.ReadToEndAsync();

        string action = ExtractJsonStringField(body, "action") ?? "";

        if (action != "show" && action != "hide")
        {
            ctx.Response.StatusCode = 400;
            byte[] error = Encoding.UTF8.GetBytes("{\"error\":\"expected {\\\"action\\\":\\\"show\\\"|\\\"hide\\\"}\"}");
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = error.Length;
            await ctx.Response.OutputStream.WriteAsync(error);
            ctx.Response.OutputStream.Close();
            return;
        }

        Log.Log("ArbiterServer", "Test shutter command: " + action);
        // show turns the shutter on and hide turns it off.
        ScreenTimeShutter.TestSetActive(action == "show");

        byte[] ok = Encoding.UTF8.GetBytes("{\"status\":\"ok\"}");
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = ok.Length;
        await ctx.Response.OutputStream.WriteAsync(ok);
        ctx.Response.OutputStream.Close();
    }

    /// <summary>
    /// Used by the voice join for both the voice token and the video token; it returns the server
    /// URL and the token from the service's JSON.
    /// </summary>
    internal static async Task<(string url, string token)> FetchSelvaToTokenAsync(string room, string identity)
    {
        using var req = new HttpRequestMessage(
            HttpMethod.Get,
            $"{TokenServiceUrl}/selvato/token?room={Uri.EscapeDataString(room)}&identity={Uri.EscapeDataString(identity)}");
        // The service secret travels as a header, while room and identity travel URL-escaped in
        // the query.
        req.Headers.Add("x-secret", TokenServiceSecret);
        using var response = await TokenHttp.SendAsync(req);
        // A non-success reply throws here, before the body is parsed.
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return (doc.RootElement.GetProperty("url").GetString()!,
                doc.RootElement.GetProperty("token").GetString()!);
    }

    // A top-level string field of a small JSON body, or null
    private static string? ExtractJsonStringField(string json, string fieldName)
    {
        // Returns null unless the root is an object holding the field as a JSON string. For
        // example, {"room":5} gives null for room.
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(fieldName, out var value)
                && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
        catch (JsonException)
        {
            // An empty or malformed body ends up here, so callers see null and answer 400.
            return null;
        }
    }
}
