/*
 * Drives the local HTTP API on port 19810 the way a client would and checks both the status codes
 * and the JSON bodies. Each test first sets the sign-in state through AuthManager and
 * ArbiterServer.SetLoggedIn, then calls an endpoint through CallAsync and compares the result with
 * the wallet and zone data held in TestSetup.Backend. Failures reported by the backend come back
 * as 502 with a reason. Malformed bodies get 400, and requests that carry an Origin get 403. The
 * class shares the "session" collection with SessionTests, so the two never run in parallel over
 * the shared AuthManager state.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using PrireRia.App;
using Xunit;

namespace PrireRia.Tests;

/// <summary>ArbiterServer's local API on 127.0.0.1:19810, as the game engine calls it, against the backend stand-in.</summary>
[Collection("session")]
public class LocalApiTests
{
    /// <summary>
    /// One client serves every test; the 10-second timeout makes a hung endpoint fail its test
    /// instead of stalling the whole collection.
    /// </summary>
    private static readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1:19810"), Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// The server is started exactly once, in the static constructor, so it is listening before the
    /// first test sends a request.
    /// </summary>
    static LocalApiTests() => ArbiterServer.Start(null!, null!);

    /// <summary>
    /// Returns the status together with the parsed root element, so callers can assert on either or
    /// both.
    /// </summary>
    private static async Task<(HttpStatusCode Status, JsonElement Body)> CallAsync(string method, string path, string? body = null, string? origin = null)
    {
        using var req = new HttpRequestMessage(new HttpMethod(method), path);
        // Without an origin argument no Origin header is sent at all, which is what lets the
        // server accept the request (see the 403 case in AdjustBalance).
        if (origin != null) req.Headers.Add("Origin", origin);
        if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var res = await Http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        // An empty response body yields a default JsonElement. Clone detaches the root element
        // from the parsed document so that it stays valid after the method returns.
        return (res.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    /// <summary>
    /// The order matters: LoginAsync must succeed first so that AuthManager.SessionToken is set,
    /// and only then is the server told which pupil is signed in.
    /// </summary>
    private static async Task SignInAsync()
    {
        await AuthManager.LoginAsync(TestSetup.Pupil, TestSetup.Password);
        ArbiterServer.SetLoggedIn(TestSetup.Pupil);
    }

    [Fact]
    public async Task Identity_FollowsSignInAndOut()
    {
        // Starting from a signed-out state means the identity response has loggedIn false and no
        // session field at all.
        AuthManager.Logout();
        var (status, body) = await CallAsync("GET", "/identity");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(body.GetProperty("loggedIn").GetBoolean());
        Assert.False(body.TryGetProperty("session", out _));

        await SignInAsync();
        (_, body) = await CallAsync("GET", "/identity");
        Assert.True(body.GetProperty("loggedIn").GetBoolean());
        // The session reported by the server must be the very token AuthManager obtained in
        // SignInAsync.
        Assert.Equal(AuthManager.SessionToken, body.GetProperty("session").GetString());
        Assert.Equal(TestSetup.Pupil, body.GetProperty("email").GetString());

        // A wrong password throws InvalidOperationException rather than returning a failure value.
        await Assert.ThrowsAsync<InvalidOperationException>(() => AuthManager.LoginAsync(TestSetup.Pupil, "wrong"));
    }

    [Fact]
    public async Task Balance_ReadsTheWallet_AndAnUnknownCurrencyIs502()
    {
        await SignInAsync();
        var (status, body) = await CallAsync("GET", "/balance");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("PIA", body.GetProperty("currency").GetString());
        // The expected value is read from the backend's wallet instead of being hard-coded, so
        // earlier writes by other tests cannot break it.
        Assert.Equal(TestSetup.Backend.Pupils[TestSetup.Pupil].Balances["PIA"], body.GetProperty("balance").GetInt64());

        (status, body) = await CallAsync("GET", "/balance?currency=XYZ");
        Assert.Equal(HttpStatusCode.BadGateway, status);
        Assert.Equal("unknown currency XYZ", body.GetProperty("reason").GetString());
    }

    [Fact]
    public async Task Balances_ReadsEveryCurrency_AndSignedOutIs502()
    {
        await SignInAsync();
        var (status, body) = await CallAsync("GET", "/balances");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(body.GetProperty("balances").TryGetProperty("DBL", out _));

        // This test ends signed out; every other test that needs a session signs in again itself.
        AuthManager.Logout();
        (status, body) = await CallAsync("GET", "/balances");
        Assert.Equal(HttpStatusCode.BadGateway, status);
        Assert.Equal("not signed in", body.GetProperty("reason").GetString());
    }

    [Fact]
    public async Task AdjustBalance_WritesTheWallet_RefusesOverdraftAndBadBodies()
    {
        await SignInAsync();
        var before = TestSetup.Backend.Pupils[TestSetup.Pupil].Balances["DBL"];
        var (status, body) = await CallAsync("POST", "/adjustBalance", "{\"currency\":\"DBL\",\"delta\":5,\"reason\":\"quest\"}");
        Assert.Equal(HttpStatusCode.OK, status);
        // The returned balance is the new one: for example, 0 + 5 gives 5 on the first run.
        Assert.Equal(before + 5, body.GetProperty("balance").GetInt64());

        (status, body) = await CallAsync("POST", "/adjustBalance", "{\"currency\":\"DBL\",\"delta\":-100000}");
        Assert.Equal(HttpStatusCode.BadGateway, status);
        Assert.Equal("insufficient balance", body.GetProperty("reason").GetString());
        Assert.Equal(before + 5, TestSetup.Backend.Pupils[TestSetup.Pupil].Balances["DBL"]);

        (status, _) = await CallAsync("POST", "/adjustBalance", "{\"currency\":\"DBL\"}");
        Assert.Equal(HttpStatusCode.BadRequest, status);

        // A web page's request carries its Origin and is refused.
        (status, _) = await CallAsync("POST", "/adjustBalance", "{\"currency\":\"DBL\",\"delta\":5}", "http://game.example");
        Assert.Equal(HttpStatusCode.Forbidden, status);
        // The refused request must not have moved the wallet.
        Assert.Equal(before + 5, TestSetup.Backend.Pupils[TestSetup.Pupil].Balances["DBL"]);
    }

    [Fact]
    public async Task ZoneRegistry_ForwardsToTheContentServer()
    {
        // The zone is stored in the backend under the key room/level/cellX,cellY, which here gives
        // "lab/L1/2,3".
        var (status, _) = await CallAsync("POST", "/zoneRegistry", "{\"action\":\"activated\",\"room\":\"lab\",\"level\":\"L1\",\"cellX\":2,\"cellY\":3}");
        Assert.Equal(HttpStatusCode.OK, status);
        // The shared Backend object is read under a lock on itself.
        lock (TestSetup.Backend) Assert.True(TestSetup.Backend.Zones["lab/L1/2,3"]);

        (status, _) = await CallAsync("POST", "/zoneRegistry", "{\"action\":\"activated\",\"room\":\"lab\"}");
        Assert.Equal(HttpStatusCode.BadRequest, status);
        (status, _) = await CallAsync("POST", "/zoneRegistry", "{\"action\":\"toggled\",\"room\":\"lab\",\"level\":\"L1\",\"cellX\":2,\"cellY\":3}");
        Assert.Equal(HttpStatusCode.BadRequest, status);
        // The content server refuses a zone without a level: the refusal comes back as 502.
        (status, _) = await CallAsync("POST", "/zoneRegistry", "{\"action\":\"deactivated\",\"room\":\"lab\",\"level\":\"\",\"cellX\":2,\"cellY\":3}");
        Assert.Equal(HttpStatusCode.BadGateway, status);
    }

    [Theory]
    [InlineData("/artifact", "{\"action\":\"discovered\",\"artifactId\":\"a1\"}", "{\"action\":\"discovered\"}")]
    // A value that names another field is no field.
    [InlineData("/artifact", "{\"note\":\"artifactId\",\"action\":\"discovered\",\"artifactId\":\"a\\\"1\"}", "{\"note\":\"artifactId\",\"action\":\"discovered\"}")]
    [InlineData("/teacherAgent", "{\"action\":\"start\",\"room\":\"lab\",\"identity\":\"t1\"}", "{\"action\":\"pause\",\"room\":\"lab\"}")]
    public async Task EngineEvents_AreAcceptedOrRefused(string path, string good, string bad)
    {
        // In the second case the artifactId value contains an escaped quote, and the matching bad
        // body carries "artifactId" only as the value of note.
        var (status, body) = await CallAsync("POST", path, good);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("ok", body.GetProperty("status").GetString());
        (status, _) = await CallAsync("POST", path, bad);
        Assert.Equal(HttpStatusCode.BadRequest, status);
    }
}
