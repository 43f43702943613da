// Stand-in for the state behind the BELRORIA web service, its Firebase-like identity service and
// Google's OAuth server: accounts, tokens, workouts, per-user profile data, login codes and the
// websocket connections that changes are pushed to. Everything lives in memory for one run.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelroriaStub;

public sealed class Account
{
    public required string Uid, Email, Name;
    public string? Password, Photo, GoogleSub;
    public JsonObject Bio = new(), Prefs = new(), WidgetData = new();
    public JsonArray Apps = new();
    public long CreatedMs = Store.NowMs;
}

/// <summary>A Google-side identity (what Google's id_token describes).</summary>
public sealed record GoogleIdentity(string Sub, string Email, string Name, string Picture);

public sealed class LoginCode
{
    public required string Code, DeviceCode;   // shortcode + devicecode
    public long ExpiresMs;
    public string? ConfirmedFor;                // BELRORIA uid
    public bool Redeemed;
}

public sealed record AuthCode(string Sub, string RedirectUri, string? Challenge, string? Method, long ExpiresMs);

public sealed class SocketConn(string uid, WebSocket ws)
{
    public string Uid { get; } = uid;
    public WebSocket Ws { get; } = ws;
    readonly SemaphoreSlim _send = new(1, 1);
    public async Task Send(string text)
    {
        await _send.WaitAsync();
        try { if (Ws.State == WebSocketState.Open) await Ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch { /* a dead socket is dropped by its receive loop */ }
        finally { _send.Release(); }
    }
}

public static class Store
{
    public static readonly object Gate = new();
    public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public static long NowS => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public static int TokenLifetimeSeconds = 3600;
    public static readonly JsonNodeOptions CaseInsensitive = new() { PropertyNameCaseInsensitive = true };

    public static readonly List<Account> Accounts = new();
    public static readonly List<GoogleIdentity> GoogleIdentities = new();
    public static readonly Dictionary<string, (string Uid, long ExpMs)> IdTokens = new();
    public static readonly Dictionary<string, string> RefreshTokens = new();              // token -> uid
    public static readonly Dictionary<string, (string Uid, long ExpMs)> CustomTokens = new();
    public static readonly Dictionary<string, (string Sub, long ExpMs)> GoogleIdTokens = new();
    public static readonly Dictionary<string, string> GoogleRefreshTokens = new();        // token -> sub
    public static readonly Dictionary<string, AuthCode> AuthCodes = new();
    public static readonly List<LoginCode> ShortCodes = new();
    public static readonly List<JsonObject> Emails = new(), Posts = new(), Workouts = new();
    public static readonly List<SocketConn> Sockets = new();
    public static readonly Dictionary<string, JsonObject> GameDocs = new(StringComparer.OrdinalIgnoreCase);
    public static JsonArray Levels = new(), Blacklist = new(), GlobalApps = new();
    public static JsonObject GlobalWidgetData = new();
    public static bool Offline;
    public static string OfflineMode = "503";

    // ---------- seed data (documented in Program.cs) ----------
    public static void Seed()
    {
        for (int n = 0; n <= 60; n++)
        {
            int xp = n <= 1 ? 0 : n == 60 ? 90000 : (int)Math.Round(225 * Math.Pow(n - 1, 1.3));
            string color = n == 0 ? "#ffffff" : n <= 20 ? "#2cba53" : n <= 40 ? "#3b97e4" : n < 60 ? "#b770dd" : "#df803d";
            Levels.Add(new JsonObject { ["name"] = n == 0 ? "" : $"Level {n}", ["level"] = n, ["required_xp"] = xp, ["colorHex"] = color });
        }
        foreach (var id in new[] { "openvr.tool.steamvr_environments", "quest.com.oculus.vrshell", "rift.oculusdash" }) Blacklist.Add(id);
        GameDocs["beatsaber"] = new JsonObject
        {
            ["gameID"] = "beatsaber", ["gameName"] = "Beat Saber", ["YURcoeff"] = 20.89, ["sdkCalorieSubmission"] = false,
            ["disableCalorieTracking"] = false, ["coverURL"] = null, ["last_modified"] = NowMs
        };
        AddAccount("test@belroria.example", "password123", "Test User", "stub-user-1");
        var g = new GoogleIdentity("109876543210987654321", "google.user@example.com", "Google User", "");
        GoogleIdentities.Add(g);
        AddAccount(g.Email, null, g.Name, "stub-google-user").GoogleSub = g.Sub;
    }

    public static Account AddAccount(string email, string? password, string name, string? uid = null)
    {
        var a = new Account { Uid = uid ?? "u" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(), Email = email, Name = name, Password = password };
        int age = DateTime.UtcNow.Year - 1990; // born 1990-01-01
        a.Bio = new JsonObject
        {
            ["metric_units"] = true, ["last_modified"] = NowMs, ["birthdate"] = new JsonArray(1990, 1, 1), ["photoURL"] = null,
            ["age"] = age, ["sex"] = 1, ["name"] = name, ["timezone"] = null, ["rank"] = 1, ["totalXP"] = 0,
            ["dailyGoal"] = new JsonArray(Goal(250, "#18B14C"), Goal(500, "#2885EB"), Goal(750, "#792EEB"), Goal(1000, "#FF701C")),
            ["overrideDailyGoal"] = false, ["badges"] = new JsonArray(), ["levelingProgress"] = Progress(0),
            ["metric"] = new JsonObject { ["height"] = 177, ["weight"] = 86 }, ["customary"] = new JsonObject { ["height"] = 70, ["weight"] = 190 },
            ["isValid"] = true, ["restingHeartRate"] = 75
        };
        a.Prefs = new JsonObject
        {
            ["watchConfig"] = new JsonObject { ["widgets"] = new JsonObject {
                ["Face"] = W("BELRORIA_TodayCalories"), ["Sleeve1"] = W("BELRORIA_Squats"), ["Sleeve2"] = W("BELRORIA_Time"),
                ["Sleeve3"] = W("BELRORIA_HeartRate"), ["Sleeve4"] = W("BELRORIA_Level") } },
            ["last_modified"] = NowMs
        };
        lock (Gate) Accounts.Add(a);
        return a;
        static JsonObject Goal(int g, string c) => new() { ["goal"] = g, ["color"] = c };
        static JsonObject W(string id) => new() { ["widgetTypeID"] = id };
    }

    public static int LevelFor(int xp) =>
        Levels.Select(l => l!.AsObject()).Where(l => (int)l["level"]! >= 1 && (int)l["required_xp"]! <= xp).Select(l => (int)l["level"]!).DefaultIfEmpty(1).Max();

    public static JsonObject Progress(int xp)
    {
        int cur = LevelFor(xp), next = Math.Min(cur + 1, Levels.Count - 1);
        JsonObject LevelAt(int n) => Levels[n]!.AsObject();
        int curReq = (int)LevelAt(cur)["required_xp"]!, nextReq = (int)LevelAt(next)["required_xp"]!;
        double pct = nextReq > curReq ? Math.Round(100.0 * (xp - curReq) / (nextReq - curReq), 1) : 100;
        return new JsonObject
        {
            ["currentLevel"] = cur, ["currentXP"] = xp, ["currentLevelRequiredXP"] = curReq, ["currentLevelColor"] = ((string)LevelAt(cur)["colorHex"]!).TrimStart('#'),
            ["nextLevel"] = next, ["nextLevelProgressPercent"] = pct, ["nextLevelRequiredXP"] = nextReq, ["nextRankColor"] = ((string)LevelAt(next)["colorHex"]!).TrimStart('#')
        };
    }

    public static Account? ByUid(string? uid) { lock (Gate) return Accounts.FirstOrDefault(a => a.Uid == uid); }
    public static Account? ByEmail(string? email) { lock (Gate) return Accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase)); }

    // ---------- tokens ----------
    public static string RandomToken(int bytes = 32) => B64Url(RandomNumberGenerator.GetBytes(bytes));
    public static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static string B64Url(string s) => B64Url(Encoding.UTF8.GetBytes(s));

    /// <summary>JWT-shaped but unsigned: base64url(header).base64url(payload).placeholder. The server
    /// checks tokens by looking them up, never by signature.</summary>
    public static string Jwt(JsonObject payload) =>
        B64Url("{\"alg\":\"RS256\",\"kid\":\"stub-key\",\"typ\":\"JWT\"}") + "." + B64Url(payload.ToJsonString()) + "." + B64Url("stub-signature-not-verified");

    /// <summary>A new id token + refresh token for the account (Firebase-like sign-in).</summary>
    public static (string IdToken, string RefreshToken) IssueSession(Account a, string provider, string? refresh = null)
    {
        long iat = NowS, exp = iat + TokenLifetimeSeconds;
        var payload = new JsonObject
        {
            ["iss"] = "stub-identity", ["aud"] = "stub-project", ["auth_time"] = iat, ["user_id"] = a.Uid, ["sub"] = a.Uid,
            ["iat"] = iat, ["exp"] = exp, ["email"] = a.Email, ["email_verified"] = true, ["name"] = a.Name, ["jti"] = RandomToken(8),
            ["firebase"] = new JsonObject { ["identities"] = new JsonObject { ["email"] = new JsonArray(a.Email) }, ["sign_in_provider"] = provider }
        };
        // Unlike Firebase, whose ID tokens are signed by Google and name the project in iss and
        // aud, this token carries fixed iss and aud strings and counts as valid only while
        // IdTokens holds it.
        string id = Jwt(payload);
        refresh ??= RandomToken(40);
        lock (Gate) { IdTokens[id] = (a.Uid, exp * 1000); RefreshTokens[refresh] = a.Uid; }
        return (id, refresh);
    }

    public static string IssueCustomToken(Account a)
    {
        long iat = NowS;
        // Firebase custom tokens are signed with the service account's private key; this one is
        // not, and only its entry in CustomTokens, with a one-hour expiry, makes it usable.
        string t = Jwt(new JsonObject { ["iss"] = "stub-service-account", ["sub"] = "stub-service-account", ["aud"] = "stub-identity", ["iat"] = iat, ["exp"] = iat + 3600, ["uid"] = a.Uid, ["jti"] = RandomToken(8) });
        lock (Gate) CustomTokens[t] = (a.Uid, (iat + 3600) * 1000);
        return t;
    }

    public static string IssueGoogleIdToken(GoogleIdentity g, string clientId)
    {
        long iat = NowS;
        // Google's real id tokens are signed with its published keys and name Google as issuer.
        // Here the issuer is a fixed string, the signature is a placeholder, and the token is
        // known only through GoogleIdTokens.
        string t = Jwt(new JsonObject { ["iss"] = "stub-google-accounts", ["azp"] = clientId, ["aud"] = clientId, ["sub"] = g.Sub, ["email"] = g.Email,
            ["email_verified"] = true, ["name"] = g.Name, ["picture"] = g.Picture, ["iat"] = iat, ["exp"] = iat + 3600, ["jti"] = RandomToken(8) });
        lock (Gate) GoogleIdTokens[t] = (g.Sub, (iat + 3600) * 1000);
        return t;
    }

    /// <summary>The uid behind a valid, unexpired id token from "Authorization: Bearer" (or ?token=).</summary>
    public static string? AuthUid(HttpContext ctx, bool allowQuery = false)
    {
        string? h = ctx.Request.Headers.Authorization.ToString();
        string? tok = h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : null;
        if (string.IsNullOrEmpty(tok) && allowQuery) tok = ctx.Request.Query["token"];
        if (string.IsNullOrEmpty(tok)) return null;
        lock (Gate) return IdTokens.TryGetValue(tok, out var t) && t.ExpMs > NowMs && ByUid(t.Uid) != null ? t.Uid : null;
    }

    // ---------- JSON helpers ----------
    public static string? S(JsonNode? n) => n is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : null;
    public static long L(JsonNode? n)
    {
        if (n is not JsonValue v) return 0;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<double>(out var d)) return (long)d;
        return long.TryParse(S(v), out l) ? l : 0;
    }
    public static double D(JsonNode? n)
    {
        if (n is not JsonValue v) return 0;
        if (v.TryGetValue<double>(out var d)) return d;
        return double.TryParse(S(v), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) ? d : 0;
    }

    public static async Task<JsonObject?> ReadJson(HttpRequest req)
    {
        try { return (await JsonNode.ParseAsync(req.Body, CaseInsensitive)) as JsonObject; }
        catch (JsonException) { return null; }
    }

    // ---------- workouts ----------
    /// <summary>Appends activity entries not seen before (by timestamp and duration: a stretch of
    /// 0 ms shares its start with the next one), keeps them in time order and
    /// recomputes calories/squats (sum of activity) and endTime (seconds, at least the end of the last
    /// activity).</summary>
    public static void MergeActivity(JsonObject stored, JsonObject posted)
    {
        var acts = stored["activity"] as JsonArray ?? new JsonArray();
        stored["activity"] = acts;
        var seen = acts.Select(x => (L(x?["timestamp"]), L(x?["duration"]))).ToHashSet();
        if (posted["activity"] is JsonArray incoming && !ReferenceEquals(incoming, acts))
            foreach (var a in incoming.ToList())
                if (a is JsonObject o && seen.Add((L(o["timestamp"]), L(o["duration"])))) acts.Add(o.DeepClone());
        var sorted = acts.OrderBy(x => L(x?["timestamp"])).Select(x => x!.DeepClone()).ToList();
        acts.Clear();
        foreach (var a in sorted) acts.Add(a);
        if (acts.Count > 0)
        {
            stored["calories"] = Math.Round(acts.Sum(x => D(x?["calories"])), 3);
            stored["squats"] = Math.Round(acts.Sum(x => D(x?["squats"])), 3);
            var last = acts[^1]!;
            long actEnd = (long)Math.Ceiling((L(last["timestamp"]) + L(last["duration"])) / 1000.0);
            stored["endTime"] = Math.Max(Math.Max(L(stored["endTime"]), L(posted["endTime"])), actEnd);
        }
        else stored["endTime"] = Math.Max(L(stored["endTime"]), L(posted["endTime"]));
    }

    /// <summary>A copy of a stored workout as the API answers it (without the owner field).</summary>
    public static JsonObject Out(JsonObject w) { var c = w.DeepClone().AsObject(); c.Remove("uid"); return c; }

    // ---------- websocket pushes ----------
    public static readonly string[] MessageTypes = { "UserProfileChanged", "UserSettingsChanged", "UserWorkoutChanged",
        "GlobalWidgetAppDataChangeMessage", "UserWidgetAppDataChangeMessage", "AppListChange", "NotificationUserMessage" };

    /// <summary>Sends {"type":type,"data":data} as one text frame to every socket of uid (all sockets when uid is null).</summary>
    public static async Task<int> Push(string type, JsonObject data, string? uid)
    {
        data["timestamp"] ??= NowMs;
        string frame = new JsonObject { ["type"] = type, ["data"] = data.DeepClone() }.ToJsonString();
        List<SocketConn> targets;
        lock (Gate) targets = Sockets.Where(s => uid == null || s.Uid == uid).ToList();
        foreach (var s in targets) await s.Send(frame);
        return targets.Count;
    }

    public static async Task CloseAllSockets()
    {
        List<SocketConn> all;
        lock (Gate) all = Sockets.ToList();
        foreach (var s in all)
            try { await s.Ws.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "server offline", CancellationToken.None); } catch { }
    }
}
