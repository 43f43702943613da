// Stand-in for the BELRORIA web service (workouts, biometrics, preferences, levels, game documents,
// widgets, short-code login, websocket pushes), its Firebase-like identity service (password,
// custom-token and Google id-token sign-in, token refresh, password-reset e-mail) and Google's
// OAuth endpoints (authorize + code exchange), as one in-memory program.
//
// Run: dotnet run --project stubs/Server -- --urls http://127.0.0.1:<port> [--TokenLifetimeSeconds 3600]
// Point every base URL of the plug-in (RootUrl, the identity URLs, the Google OAuth hosts) at it:
// only the path part of each URL matters. Loopback addresses only.
//
// Seed data (the only canned data; everything else comes from what is posted):
//   account  test@belroria.example / password123, uid stub-user-1, "Test User"
//   Google   google.user@example.com (sub 109876543210987654321), linked to uid stub-google-user
//   levels 0..60 (required_xp = 225*(n-1)^1.3, level 60 = 90000), game document "beatsaber",
//   a three-entry game blacklist, default bio data / watch preferences for every new account,
//   no widget apps, no widget data, no ML model (404, the plug-in then uses its shipped model).
//   Widget app resources listed without a url are served from GET /widgets/<app>/<version>/<resource>.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;
using BelroriaStub;
using static BelroriaStub.Store;

var builder = WebApplication.CreateBuilder(args);
var urls = (builder.Configuration["urls"] ?? "http://127.0.0.1:5000").Split(';', StringSplitOptions.RemoveEmptyEntries);
foreach (var u in urls)
    if (!Uri.TryCreate(u, UriKind.Absolute, out var uri) || !(uri.IsLoopback || uri.Host == "localhost"))
    {
        Console.Error.WriteLine($"Refusing to bind {u}: loopback addresses only (e.g. http://127.0.0.1:5000).");
        return 2;
    }
builder.WebHost.UseUrls(urls);
TokenLifetimeSeconds = builder.Configuration.GetValue("TokenLifetimeSeconds", 3600);
var app = builder.Build();
Seed();
app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });

// While "offline" the BELRORIA API (/api/..., /status, /ws) answers 503, or drops the connection (mode=refuse).
app.Use(async (ctx, next) =>
{
    var p = ctx.Request.Path.Value ?? "";
    if (Offline && (p.StartsWith("/api/") || p == "/status" || p == "/ws"))
    {
        if (OfflineMode == "refuse") { ctx.Abort(); return; }
        ctx.Response.StatusCode = 503;
        await ctx.Response.WriteAsJsonAsync(new { error = "SERVICE_UNAVAILABLE", message = "stub server is offline" });
        return;
    }
    await next();
});

IResult Unauthorized() => Results.Json(new { error = "UNAUTHORIZED", message = "missing, invalid or expired id token" }, statusCode: 401);
IResult FbError(string message, int code = 400) => Results.Json(new JsonObject
{
    ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["errors"] = new JsonArray(new JsonObject { ["message"] = message, ["domain"] = "global", ["reason"] = "invalid" }) }
}, statusCode: code);
IResult OAuthError(string error, string desc, int code = 400) => Results.Json(new { error, error_description = desc }, statusCode: code);
Account? Who(HttpContext ctx) => ByUid(AuthUid(ctx));
string BaseUrl(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";
async Task<Dictionary<string, string>> ReadForm(HttpRequest req)
{
    if (req.HasFormContentType) return (await req.ReadFormAsync()).ToDictionary(k => k.Key, k => k.Value.ToString());
    var o = await ReadJson(req);
    return o == null ? new() : o.Where(kv => kv.Value is JsonValue).ToDictionary(kv => kv.Key, kv => S(kv.Value) ?? "");
}

// ======================= identity service (Firebase-like) =======================
JsonObject SignInResult(Account a, string kind, string provider, bool isNew = false)
{
    var (id, refresh) = IssueSession(a, provider);
    return new JsonObject
    {
        ["kind"] = kind, ["localId"] = a.Uid, ["email"] = a.Email, ["displayName"] = a.Name, ["idToken"] = id, ["registered"] = !isNew,
        ["refreshToken"] = refresh, ["expiresIn"] = TokenLifetimeSeconds.ToString(), ["profilePicture"] = a.Photo, ["isNewUser"] = isNew
    };
}

async Task<IResult> PasswordSignIn(HttpRequest req)
{
    var b = await ReadJson(req);
    string? email = S(b?["email"]), pw = S(b?["password"]);
    if (string.IsNullOrWhiteSpace(email)) return FbError("INVALID_EMAIL");
    if (string.IsNullOrEmpty(pw)) return FbError("MISSING_PASSWORD");
    var a = ByEmail(email);
    if (a == null) return FbError("EMAIL_NOT_FOUND");
    if (a.Password != pw) return FbError("INVALID_PASSWORD");
    return Results.Json(SignInResult(a, "identitytoolkit#VerifyPasswordResponse", "password"));
}
app.MapPost("/identitytoolkit/v3/relyingparty/verifyPassword", PasswordSignIn);
app.MapPost("/v1/accounts:signInWithPassword", PasswordSignIn);

async Task<IResult> CustomTokenSignIn(HttpRequest req)
{
    var t = S((await ReadJson(req))?["token"]);
    (string Uid, long ExpMs) ct = default;
    bool ok;
    // Only custom tokens that this server issued and holds in CustomTokens are accepted, matched
    // as plain strings, whereas Firebase verifies the signature of the custom token it is given.
    lock (Gate) ok = t != null && CustomTokens.TryGetValue(t, out ct);   // reusable until it expires (1 h)
    if (!ok) return FbError("INVALID_CUSTOM_TOKEN");
    if (ct.ExpMs < NowMs) return FbError("INVALID_CUSTOM_TOKEN : custom token has expired");
    var a = ByUid(ct.Uid);
    if (a == null) return FbError("USER_NOT_FOUND");
    var r = SignInResult(a, "identitytoolkit#VerifyCustomTokenResponse", "custom");
    return Results.Json(new JsonObject { ["kind"] = r["kind"]!.DeepClone(), ["idToken"] = r["idToken"]!.DeepClone(), ["refreshToken"] = r["refreshToken"]!.DeepClone(), ["expiresIn"] = r["expiresIn"]!.DeepClone(), ["isNewUser"] = false });
}
app.MapPost("/v1/accounts:signInWithCustomToken", CustomTokenSignIn);

// Token refresh: form grant_type=refresh_token&refresh_token=... (a 400 tells the plug-in the refresh token is dead).
app.MapPost("/v1/token", async (HttpRequest req) =>
{
    var f = await ReadForm(req);
    if (f.GetValueOrDefault("grant_type") != "refresh_token") return FbError("INVALID_GRANT_TYPE");
    string rt = f.GetValueOrDefault("refresh_token") ?? "";
    string? uid;
    lock (Gate) uid = RefreshTokens.GetValueOrDefault(rt);
    var a = ByUid(uid);
    if (a == null) return FbError(string.IsNullOrEmpty(rt) ? "MISSING_REFRESH_TOKEN" : "INVALID_REFRESH_TOKEN");
    var (id, _) = IssueSession(a, "refresh", rt);
    return Results.Json(new { access_token = id, expires_in = TokenLifetimeSeconds.ToString(), token_type = "Bearer", refresh_token = rt, id_token = id, user_id = a.Uid, project_id = "stub-project" });
});

// Google id-token exchange: {"requestUri":..,"postBody":"id_token=<jwt>&providerId=google.com",...}
async Task<IResult> IdpSignIn(HttpRequest req)
{
    var b = await ReadJson(req);
    var q = QueryHelpers.ParseQuery(S(b?["postBody"]) ?? "");
    string idt = q.TryGetValue("id_token", out var v) ? v.ToString() : "";
    if (q.TryGetValue("providerId", out var prov) && prov != "google.com") return FbError("INVALID_PROVIDER_ID : Provider Id is not supported.");
    (string Sub, long ExpMs) gt = default;
    bool ok;
    // A Google id token passes only if this server issued it and it is still in GoogleIdTokens,
    // whereas Firebase checks the token's Google signature and audience.
    lock (Gate) ok = GoogleIdTokens.TryGetValue(idt, out gt);
    if (!ok || gt.ExpMs < NowMs) return FbError("INVALID_IDP_RESPONSE : Invalid Idp Response: the Google id_token is not allowed to be used with this application.");
    GoogleIdentity g;
    lock (Gate) g = GoogleIdentities.First(x => x.Sub == gt.Sub);
    Account? a;
    lock (Gate) a = Accounts.FirstOrDefault(x => x.GoogleSub == g.Sub);
    bool isNew = false;
    if (a == null && (a = ByEmail(g.Email)) == null) { a = AddAccount(g.Email, null, g.Name); isNew = true; }
    a.GoogleSub = g.Sub;
    var r = SignInResult(a, "identitytoolkit#VerifyAssertionResponse", "google.com", isNew);
    r["federatedId"] = "google:" + g.Sub; r["providerId"] = "google.com"; r["emailVerified"] = true;
    r["fullName"] = g.Name; r["photoUrl"] = a.Photo ?? g.Picture; r["oauthIdToken"] = idt;
    r["rawUserInfo"] = new JsonObject { ["sub"] = g.Sub, ["email"] = g.Email, ["name"] = g.Name }.ToJsonString();
    return Results.Json(r);
}
app.MapPost("/v1/accounts:signInWithIdp", IdpSignIn);

// Password-reset e-mail: {"requestType":"PASSWORD_RESET","email":...}; recorded, listed by GET /stub/emails.
async Task<IResult> SendOob(HttpRequest req)
{
    var b = await ReadJson(req);
    string? type = S(b?["requestType"]), email = S(b?["email"]);
    if (type != "PASSWORD_RESET") return FbError("INVALID_REQ_TYPE : Unsupported request type");
    if (string.IsNullOrWhiteSpace(email)) return FbError("MISSING_EMAIL");
    if (!email.Contains('@')) return FbError("INVALID_EMAIL");
    var a = ByEmail(email);
    if (a == null) return FbError("EMAIL_NOT_FOUND");
    lock (Gate)
    {
        if (Emails.Count(e => S(e["to"]) == a.Email && L(e["sentAt"]) > NowMs - 3_600_000) >= 5) return FbError("RESET_PASSWORD_EXCEED_LIMIT");
        Emails.Add(new JsonObject { ["to"] = a.Email, ["requestType"] = type, ["sentAt"] = NowMs });
    }
    return Results.Json(new { kind = "identitytoolkit#GetOobConfirmationCodeResponse", email = a.Email });
}
app.MapPost("/identitytoolkit/v3/relyingparty/getOobConfirmationCode", SendOob);

// ======================= Google OAuth =======================
GoogleIdentity GoogleFor(string? hint)
{
    lock (Gate)
    {
        if (string.IsNullOrWhiteSpace(hint)) return GoogleIdentities[0];
        var g = GoogleIdentities.FirstOrDefault(x => string.Equals(x.Email, hint, StringComparison.OrdinalIgnoreCase));
        // An unknown login_hint address creates a new Google identity on the spot, with a random
        // sub and the text before '@' as its name, which Google's real authorization endpoint
        // never does.
        if (g == null) GoogleIdentities.Add(g = new GoogleIdentity("1" + RandomNumberGenerator.GetInt32(100000000, 999999999) + "0000000000", hint, hint.Split('@')[0], ""));
        return g;
    }
}
JsonObject GoogleTokens(GoogleIdentity g, string clientId)
{
    string rt = RandomToken(30);
    lock (Gate) GoogleRefreshTokens[rt] = g.Sub;
    return new JsonObject { ["access_token"] = "ya29.stub-" + RandomToken(24), ["expires_in"] = 3599, ["refresh_token"] = rt,
        ["scope"] = "openid email profile", ["token_type"] = "Bearer", ["id_token"] = IssueGoogleIdToken(g, clientId) };
}

// Consent is automatic: redirects to the (loopback) redirect_uri with code and state.
// Optional: login_hint=<email> picks (or creates) another Google identity; deny=1 answers access_denied.
app.MapGet("/o/oauth2/v2/auth", (HttpRequest req) =>
{
    var q = req.Query;
    string redirect = q["redirect_uri"].ToString(), state = q["state"].ToString();
    // Any loopback redirect_uri is accepted and client_id is never checked, whereas Google only
    // redirects to URIs registered for the client; consent is also given without any page being
    // shown.
    if (!Uri.TryCreate(redirect, UriKind.Absolute, out var ru) || !(ru.IsLoopback || ru.Host == "localhost"))
        return Results.Text("Error 400: redirect_uri_mismatch (the stub only redirects to loopback addresses)", statusCode: 400);
    string sep = redirect.Contains('?') ? "&" : "?";
    if (q["deny"] == "1") return Results.Redirect($"{redirect}{sep}error=access_denied&state={Uri.EscapeDataString(state)}");
    if (q["response_type"] != "code") return Results.Redirect($"{redirect}{sep}error=unsupported_response_type&state={Uri.EscapeDataString(state)}");
    string method = q["code_challenge_method"].ToString();
    var g = GoogleFor(q["login_hint"]);
    string code = "4/stub-" + RandomToken(24);
    lock (Gate) AuthCodes[code] = new AuthCode(g.Sub, redirect, q["code_challenge"].ToString() is { Length: > 0 } c ? c : null, method == "" ? "plain" : method, NowMs + 600_000);
    return Results.Redirect($"{redirect}{sep}code={Uri.EscapeDataString(code)}&scope={Uri.EscapeDataString(q["scope"].ToString())}&state={Uri.EscapeDataString(state)}");
});

async Task<IResult> GoogleToken(HttpRequest req)
{
    var f = await ReadForm(req);
    string grant = f.GetValueOrDefault("grant_type") ?? "", clientId = f.GetValueOrDefault("client_id") ?? "";
    if (grant == "authorization_code")
    {
        string code = f.GetValueOrDefault("code") ?? "";
        AuthCode? ac;
        lock (Gate) AuthCodes.Remove(code, out ac);
        if (ac == null || ac.ExpiresMs < NowMs) return OAuthError("invalid_grant", "Malformed auth code.");
        // The redirect_uri must equal the one stored with the code as an exact string, so a
        // trailing slash or different port given at exchange time is refused.
        if (f.GetValueOrDefault("redirect_uri") != ac.RedirectUri) return OAuthError("redirect_uri_mismatch", "Bad Request");
        if (ac.Challenge != null)
        {
            string verifier = f.GetValueOrDefault("code_verifier") ?? "";
            string expect = ac.Method == "S256" ? B64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) : verifier;
            if (expect != ac.Challenge) return OAuthError("invalid_grant", "Invalid code verifier.");
        }
        GoogleIdentity g;
        lock (Gate) g = GoogleIdentities.First(x => x.Sub == ac.Sub);
        return Results.Json(GoogleTokens(g, clientId));
    }
    if (grant == "refresh_token")
    {
        string? sub;
        lock (Gate) sub = GoogleRefreshTokens.GetValueOrDefault(f.GetValueOrDefault("refresh_token") ?? "");
        if (sub == null) return OAuthError("invalid_grant", "Bad Request");
        GoogleIdentity g;
        lock (Gate) g = GoogleIdentities.First(x => x.Sub == sub);
        var t = GoogleTokens(g, clientId); t.Remove("refresh_token");
        return Results.Json(t);
    }
    return OAuthError("unsupported_grant_type", "Invalid grant_type: " + grant);
}
app.MapPost("/oauth2/v4/token", GoogleToken);


// ======================= BELRORIA API =======================
app.MapGet("/status", () => Results.Json(new { status = "ok", time = NowMs }));

app.MapGet("/api/v2/open/levels/all", () => { lock (Gate) return Results.Json(Levels.DeepClone()); });
app.MapGet("/api/v2/open/gameblacklist", () => { lock (Gate) return Results.Json(Blacklist.DeepClone()); });

// Open path, but the plug-in sends its bearer token; unknown games are 404 (the plug-in then uses its default document).
app.MapPost("/api/v2/open/calories/games/document", async (HttpRequest req) =>
{
    string id = S((await ReadJson(req))?["gameID"]) ?? "";
    lock (Gate) return GameDocs.TryGetValue(id, out var doc) ? Results.Json(doc.DeepClone()) : Results.Json(new { error = "NOT_FOUND", message = $"no game document for '{id}'" }, statusCode: 404);
});

app.MapGet("/api/v2/secure/user/biometrics/retrieve", (HttpContext ctx) =>
    Who(ctx) is { } a ? Results.Json(a.Bio.DeepClone()) : Unauthorized());
app.MapGet("/api/v2/secure/user/preferences", (HttpContext ctx) =>
    Who(ctx) is { } a ? Results.Json(a.Prefs.DeepClone()) : Unauthorized());
// No per-user model is held: 404, after which the plug-in asks for a default model (404 again) and uses its shipped one.
app.MapGet("/api/v2/secure/user/mlmodel", (HttpContext ctx) =>
    Who(ctx) is null ? Unauthorized() : Results.Json(new { error = "NOT_FOUND", message = "no ML model for this user/game" }, statusCode: 404));
app.MapGet("/api/v3/platforms/{platform}/client/upgrade", (HttpContext ctx, string platform) =>
    Who(ctx) is null ? Unauthorized() : Results.Json(new { error = "NOT_FOUND", message = $"no client upgrade offered for {platform}" }, statusCode: 404));
// A resource given without a "url" is served by this server (GET /widgets/<app>/<version>/<resource>).
app.MapGet("/api/v3/user/me/apps", (HttpContext ctx) =>
{
    if (Who(ctx) is not { } a) return Unauthorized();
    JsonArray apps;
    lock (Gate) apps = new JsonArray(GlobalApps.Concat(a.Apps).Select(x => x!.DeepClone()).ToArray());
    foreach (var x in apps.OfType<JsonObject>())
        foreach (var r in (x["resources"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            r["url"] ??= $"{BaseUrl(ctx)}/widgets/{S(x["widgetAppID"])}/{S(x["appVersion"])}/{S(r["widgetAppResourceID"])}";
    return Results.Json(apps);
});
// A widget app's resource file: its path as text, with an ETag (304 when If-None-Match has it).
app.MapGet("/widgets/{**file}", (HttpContext ctx, string file) =>
{
    string etag = "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(file)))[..16] + "\"";
    if (ctx.Request.Headers.IfNoneMatch == etag) return Results.StatusCode(304);
    ctx.Response.Headers.ETag = etag;
    return Results.Bytes(Encoding.UTF8.GetBytes("widget resource " + file), "application/octet-stream");
});
app.MapGet("/api/v3/user/me/apps/all/widgetdata", (HttpContext ctx) =>
{
    if (Who(ctx) is not { } a) return Unauthorized();
    lock (Gate)
    {
        var all = GlobalWidgetData.DeepClone().AsObject();
        foreach (var kv in a.WidgetData) all[kv.Key] = kv.Value?.DeepClone();
        return Results.Json(all);
    }
});

// ---- workouts: startTime/endTime/fromTime/toTime in seconds, last_modified and activity timestamps in ms ----
void LogPost(string route, string uid, JsonObject body) { lock (Gate) Posts.Add(new JsonObject { ["route"] = route, ["uid"] = uid, ["receivedAt"] = NowMs, ["body"] = body.DeepClone() }); }

app.MapPost("/api/v2/secure/workout/start", async (HttpContext ctx) =>
{
    if (Who(ctx) is not { } a) return Unauthorized();
    if (await ReadJson(ctx.Request) is not { } b) return Results.BadRequest(new { error = "INVALID_JSON" });
    LogPost("start", a.Uid, b);
    var w = b.DeepClone().AsObject();
    w.Remove("bioData");
    w["workoutID"] = "wo_" + RandomToken(12);
    w["uid"] = a.Uid;
    if (L(w["startTime"]) <= 0) w["startTime"] = NowS;
    w["isWorkoutActive"] = true;
    MergeActivity(w, b);
    w["last_modified"] = NowMs;
    lock (Gate) Workouts.Add(w);
    return Results.Json(Out(w));
});

// update: delta activity for a started workout. Unknown id -> 404; workout already finalized -> 409.
app.MapPost("/api/v2/secure/workout/update", async (HttpContext ctx) =>
{
    if (Who(ctx) is not { } a) return Unauthorized();
    if (await ReadJson(ctx.Request) is not { } b) return Results.BadRequest(new { error = "INVALID_JSON" });
    LogPost("update", a.Uid, b);
    string id = S(b["workoutID"]) ?? "";
    lock (Gate)
    {
        var w = Workouts.FirstOrDefault(x => S(x["workoutID"]) == id && S(x["uid"]) == a.Uid);
        if (w == null) return Results.Json(new { error = "NOT_FOUND", message = $"no workout {id}" }, statusCode: 404);
        if (w["isWorkoutActive"]?.GetValue<bool>() != true) return Results.Json(new { error = "CONFLICT", message = "workout already finalized" }, statusCode: 409);
        CopyClientFields(w, b);
        MergeActivity(w, b);
        w["last_modified"] = NowMs;
        return Results.Json(Out(w));
    }
});

// finalize: with workoutID -> closes that workout (delta appended); without -> a new (offline) workout.
// Answers the Workout plus "bioData" (XP gained = calories), and pushes UserWorkoutChanged + UserProfileChanged.
app.MapPost("/api/v2/secure/workout/finalize", async (HttpContext ctx) =>
{
    if (Who(ctx) is not { } a) return Unauthorized();
    if (await ReadJson(ctx.Request) is not { } b) return Results.BadRequest(new { error = "INVALID_JSON" });
    LogPost("finalize", a.Uid, b);
    string id = S(b["workoutID"]) ?? "";
    JsonObject w, bio;
    string change;
    lock (Gate)
    {
        if (id != "")
        {
            var found = Workouts.FirstOrDefault(x => S(x["workoutID"]) == id && S(x["uid"]) == a.Uid);
            if (found == null) return Results.Json(new { error = "NOT_FOUND", message = $"no workout {id}" }, statusCode: 404);
            if (found["isWorkoutActive"]?.GetValue<bool>() != true) return Results.Json(new { error = "CONFLICT", message = "workout already finalized" }, statusCode: 409);
            w = found; change = "Updated";
            CopyClientFields(w, b);
            MergeActivity(w, b);
        }
        else
        {
            w = b.DeepClone().AsObject(); w.Remove("bioData");
            w["workoutID"] = "wo_" + RandomToken(12); w["uid"] = a.Uid; change = "Created";
            MergeActivity(w, b);
            if (L(w["startTime"]) <= 0) w["startTime"] = L(w["activity"]?.AsArray().FirstOrDefault()?["timestamp"]) / 1000 is > 0 and var st ? st : NowS;
            if (D(w["calories"]) < 1) return Results.BadRequest(new { error = "INVALID_WORKOUT", message = "a workout needs at least one calorie" });
            Workouts.Add(w);
        }
        if (L(w["endTime"]) <= 0) w["endTime"] = NowS;
        w["isWorkoutActive"] = false;
        w["last_modified"] = NowMs;
        int xp = (int)L(a.Bio["totalXP"]) + (int)Math.Round(D(w["calories"]));
        a.Bio["totalXP"] = xp; a.Bio["rank"] = LevelFor(xp); a.Bio["levelingProgress"] = Progress(xp); a.Bio["last_modified"] = NowMs;
        bio = a.Bio.DeepClone().AsObject();
        w = Out(w);
    }
    var pushed = w.DeepClone().AsObject(); pushed.Remove("activity");
    var profile = bio.DeepClone();
    _ = Task.Run(async () =>   // in order, without holding up the answer
    {
        await Push("UserWorkoutChanged", new JsonObject { ["uid"] = a.Uid, ["timestamp"] = NowMs, ["changedWorkout"] = pushed, ["changeType"] = change }, a.Uid);
        await Push("UserProfileChanged", new JsonObject { ["uid"] = a.Uid, ["timestamp"] = NowMs, ["newProfile"] = profile }, a.Uid);
    });
    w["bioData"] = bio;
    return Results.Json(w);
});

// Day workouts: startTime within [fromTime, toTime] (seconds); optional last_modified (ms) = changed after.
app.MapGet("/api/v2/secure/workout/get", (HttpContext ctx, long? fromTime, long? toTime, int? limit, long? last_modified) =>
{
    if (Who(ctx) is not { } a) return Unauthorized();
    lock (Gate)
    {
        var all = Workouts.Where(w => S(w["uid"]) == a.Uid && L(w["startTime"]) >= (fromTime ?? 0) && L(w["startTime"]) <= (toTime ?? long.MaxValue)
                                      && (last_modified is not > 0 || L(w["last_modified"]) > last_modified)).OrderBy(w => L(w["startTime"])).ToList();
        var docs = all.Take(Math.Clamp(limit ?? 1000, 1, 1000)).Select(w => (JsonNode)Out(w)).ToArray();
        return Results.Json(new JsonObject { ["documents"] = new JsonArray(docs), ["success"] = true, ["count"] = docs.Length, ["total"] = all.Count });
    }
});

// ---- short-code login: code -> user opens <verification_url>?code=... -> poll gets a custom token ----
app.MapGet("/api/v2/open/auth/code", (HttpContext ctx) =>
{
    const string A = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    var lc = new LoginCode { Code = new string(Enumerable.Range(0, 6).Select(_ => A[RandomNumberGenerator.GetInt32(A.Length)]).ToArray()), DeviceCode = RandomToken(24), ExpiresMs = NowMs + 600_000 };
    lock (Gate) ShortCodes.Add(lc);
    return Results.Json(new { shortcode = lc.Code, expires = lc.ExpiresMs, interval = 2000, devicecode = lc.DeviceCode, verification_url = BaseUrl(ctx) + "/login" });
});
// 204 = not redeemed yet; 200 text/plain = the custom token (once); 400 text = failure reason.
app.MapPost("/api/v2/open/auth/token", async (HttpRequest req) =>
{
    var b = await ReadJson(req);
    string sc = S(b?["shortcode"]) ?? "", dc = S(b?["devicecode"]) ?? "";
    LoginCode? lc;
    lock (Gate) lc = ShortCodes.FirstOrDefault(x => string.Equals(x.Code, sc, StringComparison.OrdinalIgnoreCase) && x.DeviceCode == dc);
    if (lc == null || lc.Redeemed) return Results.Text("INVALID_SHORTCODE", statusCode: 400);
    if (lc.ConfirmedFor == null)
        return lc.ExpiresMs < NowMs ? Results.Text("ERROR_SHORTCODE_EXPIRED", statusCode: 400) : Results.StatusCode(204);
    var a = ByUid(lc.ConfirmedFor);
    if (a == null) return Results.Text("USER_NOT_FOUND", statusCode: 400);
    lc.Redeemed = true;
    return Results.Text(IssueCustomToken(a), "text/plain");
});
IResult ConfirmShortcode(string? code, string? email)
{
    LoginCode? lc;
    lock (Gate) lc = ShortCodes.FirstOrDefault(x => string.Equals(x.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase) && !x.Redeemed && x.ExpiresMs > NowMs);
    if (lc == null) return Results.Text("Unknown or expired code.", statusCode: 404);
    Account? a;
    lock (Gate) a = string.IsNullOrWhiteSpace(email) ? Accounts[0] : ByEmail(email);
    if (a == null) return Results.Text($"No account {email}.", statusCode: 404);
    lc.ConfirmedFor = a.Uid;
    return Results.Text($"Code {lc.Code} confirmed for {a.Email}. Return to the game.");
}
// The address the plug-in opens: /login?switch=1&code=<code>[&email=<account>]
app.MapMethods("/login", new[] { "GET", "POST" }, (HttpRequest req) => ConfirmShortcode(req.Query["code"], req.Query["email"]));

// ---- websocket: /ws, id token in "Authorization: Bearer" or ?token=; frames {"type":..,"data":{..}} ----
app.Map("/ws", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; await ctx.Response.WriteAsync("websocket upgrade expected"); return; }
    string? uid = AuthUid(ctx, allowQuery: true);
    if (uid == null) { ctx.Response.StatusCode = 401; return; }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var conn = new SocketConn(uid, ws);
    lock (Gate) Sockets.Add(conn);
    var buf = new byte[4096];
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            var r = await ws.ReceiveAsync(buf, ctx.RequestAborted);
            if (r.MessageType == WebSocketMessageType.Close) { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); break; }
        }
    }
    catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    finally { lock (Gate) Sockets.Remove(conn); }
});

// ======================= stub control routes =======================
app.MapPost("/stub/offline", async (string? mode) => { OfflineMode = mode == "refuse" ? "refuse" : "503"; Offline = true; await CloseAllSockets(); return Results.Json(new { offline = true, mode = OfflineMode }); });
app.MapPost("/stub/online", () => { Offline = false; return Results.Json(new { offline = false }); });
app.MapGet("/stub/workouts", () => { lock (Gate) return Results.Json(new JsonObject { ["posts"] = new JsonArray(Posts.Select(p => p.DeepClone()).ToArray()), ["workouts"] = new JsonArray(Workouts.Select(w => w.DeepClone()).ToArray()) }); });
app.MapGet("/stub/emails", () => { lock (Gate) return Results.Json(new JsonArray(Emails.Select(e => e.DeepClone()).ToArray())); });
// Expire id tokens (all, or one account's with {"email"} / {"uid"}) so the next API call gets 401.
app.MapPost("/stub/tokens/expire", async (HttpRequest req) =>
{
    var b = req.ContentLength > 0 ? await ReadJson(req) : null;
    string? uid = S(b?["uid"]) ?? ByEmail(S(b?["email"]))?.Uid;
    int n = 0;
    lock (Gate) foreach (var k in IdTokens.Keys.ToList()) if (uid == null || IdTokens[k].Uid == uid) { IdTokens[k] = (IdTokens[k].Uid, 0); n++; }
    return Results.Json(new { expired = n });
});
// Widget app list: body = JSON array; ?email= (or ?uid=) for one user, otherwise the global list. Pushes AppListChange.
app.MapPost("/stub/apps", async (HttpRequest req, string? email, string? uid) =>
{
    if (await JsonNode.ParseAsync(req.Body) is not JsonArray arr) return Results.BadRequest(new { error = "body must be a JSON array" });
    var a = ByUid(uid) ?? ByEmail(email);
    if ((uid ?? email) != null && a == null) return Results.NotFound();
    lock (Gate) { if (a != null) a.Apps = arr; else GlobalApps = arr; }
    int n = await Push("AppListChange", new JsonObject { ["timestamp"] = NowMs, ["isGlobal"] = a == null }, a?.Uid);
    return Results.Json(new { apps = arr.Count, pushedTo = n });
});
// Push any message type; the body is its data (camelCase). The state it describes is stored too, so later GETs agree.
app.MapPost("/stub/push/{type}", async (string type, HttpRequest req) =>
{
    string? t = MessageTypes.FirstOrDefault(m => string.Equals(m, type, StringComparison.OrdinalIgnoreCase));
    if (t == null) return Results.BadRequest(new { error = "unknown type", types = MessageTypes });
    if (await ReadJson(req) is not { } b) return Results.BadRequest(new { error = "INVALID_JSON" });
    string? uid = S(b["uid"]);
    var a = ByUid(uid);
    if (uid != null && a == null) return Results.NotFound(new { error = $"no account {uid}" });
    lock (Gate)
    {
        if (t == "UserProfileChanged" && a != null && b["newProfile"] is JsonObject p) a.Bio = p.DeepClone().AsObject();
        if (t == "UserSettingsChanged" && a != null && b["newSettings"] is JsonObject s) a.Prefs = s.DeepClone().AsObject();
        if (t == "UserWidgetAppDataChangeMessage" && a != null && S(b["widgetAppId"]) is { } wid) a.WidgetData[wid] = b["newWidgetAppData"]?.DeepClone();
        if (t == "GlobalWidgetAppDataChangeMessage" && S(b["widgetAppId"]) is { } gid) GlobalWidgetData[gid] = b["newWidgetAppData"]?.DeepClone();
    }
    int n = await Push(t, b, t == "GlobalWidgetAppDataChangeMessage" ? null : uid);
    return Results.Json(new { type = t, pushedTo = n });
});

app.Run();
return 0;

// Fields the client may change while a workout runs (everything except ids, times owned by the server and totals).
static void CopyClientFields(JsonObject stored, JsonObject posted)
{
    foreach (var kv in posted.ToList())
        if (kv.Key.ToLowerInvariant() is not ("workoutid" or "uid" or "starttime" or "endtime" or "activity" or "calories" or "squats" or "last_modified" or "isworkoutactive" or "biodata" or "internalidentifier"))
            stored[kv.Key] = kv.Value?.DeepClone();
}
