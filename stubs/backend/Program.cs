// Stand-in of the program's backend server (not shipped with the sources): the REST endpoints the
// 006 backend client calls and the identity server UserManager signs in at, on 127.0.0.1, with
// in-memory state and uploaded bytes in a folder.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;

public static partial class BackendServer
{
    public static void Main(string[] args)
    {
        string Arg(string name, string fallback)
        {
            int i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }
        var app = Start(Arg("--urls", "http://127.0.0.1:5080"), Arg("--data", null), Arg("--min-version", null),
            double.Parse(Arg("--blob-ttl", "86400"), CultureInfo.InvariantCulture));
        Console.WriteLine("Stand-in backend listening on " + string.Join(", ", app.Urls));
        app.WaitForShutdown();
    }

    /// <summary>Starts the server on url (127.0.0.1 only; port 0 picks a free port, see app.Urls).
    /// Bytes go to dataDir (a new temp folder when null). Clients below minVersion get 426.
    /// Blob URL signatures expire after blobTtlSeconds. The state is app.Services' BackendState.</summary>
    public static WebApplication Start(string url, string dataDir = null, string minVersion = null, double blobTtlSeconds = 86400)
    {
        if (new Uri(url).Host != "127.0.0.1")
        {
            throw new ArgumentException("The stand-in backend binds to 127.0.0.1 only: " + url);
        }
        dataDir ??= Path.Combine(Path.GetTempPath(), "backend-stand-in-" + Guid.NewGuid().ToString("N"));
        dataDir = Path.GetFullPath(dataDir);
        Directory.CreateDirectory(dataDir);
        var state = new BackendState(AppContext.BaseDirectory, dataDir, minVersion, TimeSpan.FromSeconds(blobTtlSeconds));
        SeedEnvironment(state);

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(url);
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = long.MaxValue);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        builder.Services.AddSingleton(state);
        var app = builder.Build();

        app.Use(async (ctx, next) =>
        {
            // Every /api/v3 call needs a bearer token of this server, except those the client sends
            // without one (it signs them with a ?hash= that is accepted as it comes).
            string path = ctx.Request.Path.Value ?? "";
            if (path.StartsWith("/api/v3/", StringComparison.OrdinalIgnoreCase) && !OpenPaths.Contains(path.Substring(7)))
            {
                var user = state.UserForToken(ctx.Request.Headers.Authorization.ToString());
                if (user == null)
                {
                    ctx.Response.StatusCode = 401;
                    return;
                }
                ctx.Items["user"] = user;
            }
            await next();
        });

        MapUsers(app, state);
        MapFiles(app, state);
        MapIot(app, state);
        MapMisc(app, state);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    private static readonly HashSet<string> OpenPaths = new(StringComparer.OrdinalIgnoreCase)
    {
        "/users/version-check", "/Lms/createsession", "/Lms/report", "/Lms/keepsessionalive", "/log/logs", "/debug/log"
    };

    private static JsonObject User(HttpContext ctx) => (JsonObject)ctx.Items["user"];

    private static void MapUsers(WebApplication app, BackendState s)
    {
        // Ping: the client GETs its base address.
        app.MapGet("/", () => "stand-in backend");

        // The identity server: a token for a password, a refresh token or a one-time Entra ID code
        // (with its PKCE verifier); each answer carries a refresh token.
        app.MapPost("/auth/token", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            string email = form["grant_type"].ToString() switch
            {
                "refresh_token" => s.Redeem(s.RefreshTokens, form["refresh_token"], false),
                "authorization_code" => s.RedeemCode(form["code"], form["code_verifier"], form["username"]),
                _ => s.CheckPassword(form["username"], form["password"]),
            };
            if (email == null)
            {
                return form.ContainsKey("grant_type") ? Results.BadRequest(new JsonObject { ["error"] = "invalid_grant" }) : Results.Unauthorized();
            }
            return Results.Json(new JsonObject
            {
                ["access_token"] = s.Issue(s.Tokens, email, s.TokenTtl), ["expires_in"] = (int)s.TokenTtl.TotalSeconds,
                ["refresh_token"] = s.Issue(s.RefreshTokens, email, s.RefreshTtl)
            });
        });

        // The Entra ID sign-in page's part: a user who signs in there gets a one-time code for the
        // given PKCE challenge (base64url SHA-256 of the verifier).
        app.MapPost("/auth/authorize", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            string email = s.CheckPassword(form["username"], form["password"]);
            return email == null || string.IsNullOrEmpty(form["code_challenge"]) ? Results.Unauthorized()
                : Results.Json(new JsonObject { ["code"] = s.Issue(s.Codes, email + "\n" + form["code_challenge"], TimeSpan.FromMinutes(5)) });
        });

        app.MapPost("/auth/recovery-mail", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            string email = form["email"];
            if (string.IsNullOrWhiteSpace(email))
            {
                return Results.BadRequest();
            }
            if (s.FindUser(email) == null)
            {
                return Results.NotFound();
            }
            s.RecoveryMails.Enqueue(email);
            return Results.Ok();
        });

        app.MapDelete("/auth/account", (HttpRequest req) =>
        {
            var user = s.UserForToken(req.Headers.Authorization.ToString());
            if (user == null)
            {
                return Results.Unauthorized();
            }
            s.DeleteUser(user);
            return Results.NoContent();
        });

        app.MapGet("/api/v3/users/version-check", (HttpRequest req) =>
        {
            if (s.MinVersion != null && (!Version.TryParse(req.Headers["US-App-Version"], out var v) || v < Version.Parse(s.MinVersion)))
            {
                return Results.StatusCode(426);
            }
            string self = req.Scheme + "://" + req.Host;
            return Results.Json(new JsonObject
            {
                ["identityServerBaseUrl"] = self, ["storageBaseUrl"] = self, ["webPortalBaseUrl"] = self,
                ["watermark"] = "Stand-in backend", ["quickARAdressable"] = QuickAREnvironment, ["HostCheckList"] = new JsonArray(),
                ["minimumLiveVersion"] = s.MinVersion, ["maximumLiveVersion"] = null, ["platformLiveVersion"] = null
            });
        });

        app.MapGet("/api/v3/users/info", (HttpContext ctx) =>
        {
            var u = User(ctx);
            var ws = BackendState.WorkspacesOf(u);
            lock (u)
            {
                return Results.Json(new JsonObject
                {
                    ["email"] = u["email"]?.DeepClone(), ["name"] = u["name"]?.DeepClone(), ["customData"] = u["customData"]?.DeepClone(),
                    ["userAccessResponse"] = new JsonObject
                    {
                        ["organizationAccess"] = u["organizationAccess"]?.DeepClone(),
                        ["meetings"] = Meetings(s, m => ws.Contains((string)m["workspace"])),
                        ["editLocked"] = u["editLocked"]?.DeepClone() ?? false
                    }
                });
            }
        });

        app.MapPost("/api/v3/users/update-name", (HttpRequest req) => SetUserField(req.HttpContext, "name", "name"));
        app.MapPost("/api/v3/users/update-custom-data", (HttpRequest req) => SetUserField(req.HttpContext, "customData", "customData"));

        app.MapGet("/api/v3/Settings/settings", () => Results.Json(s.Settings));

        app.MapGet("/api/v3/Meetings/list", (HttpContext ctx) =>
        {
            var ws = s.Workspace(ctx);
            return ws == null ? Results.StatusCode(403) : Results.Json(Meetings(s, m => (string)m["workspace"] == ws));
        });
    }

    private static async Task<IResult> SetUserField(HttpContext ctx, string formField, string userField)
    {
        var form = await ctx.Request.ReadFormAsync();
        if (!form.ContainsKey(formField))
        {
            return Results.BadRequest();
        }
        var u = User(ctx);
        lock (u)
        {
            u[userField] = form[formField].ToString();
        }
        return Results.Ok();
    }

    private static JsonArray Meetings(BackendState s, Func<JsonNode, bool> filter) =>
        new(s.Seed["meetings"].AsArray().Where(filter)
            .Select(m => (JsonNode)new JsonObject { ["id"] = m["id"].DeepClone(), ["spaceId"] = m["spaceId"].DeepClone(), ["title"] = m["title"].DeepClone() })
            .ToArray());

    private static void MapMisc(WebApplication app, BackendState s)
    {
        app.MapPost("/api/v3/Lms/authenticate", (HttpContext ctx, string pin) =>
        {
            var ws = BackendState.WorkspacesOf(User(ctx));
            var entry = s.Seed["pins"].AsArray().FirstOrDefault(p => (string)p["pin"] == pin && ws.Contains((string)p["workspace"]));
            if (entry == null)
            {
                return Results.NotFound("Unknown PIN");
            }
            string session = Guid.NewGuid().ToString();
            s.LmsSessions[session] = entry.ToJsonString();
            return Results.Json(new JsonObject { ["trainingSessionId"] = session, ["spaceId"] = entry["spaceId"].DeepClone() });
        });
        app.MapPost("/api/v3/Lms/createsession", async (HttpRequest req) =>
        {
            string session = Guid.NewGuid().ToString();
            s.LmsSessions[session] = await ReadText(req);
            return Results.Json(new JsonObject { ["trainingSessionId"] = session });
        });
        app.MapPost("/api/v3/Lms/report", async (HttpRequest req) => Store(s.LmsReports, await ReadText(req)));
        app.MapPost("/api/v3/Lms/keepsessionalive", async (HttpRequest req) => Store(s.LmsKeepAlives, await ReadText(req)));
        app.MapPost("/api/v3/log/logs", async (HttpRequest req) => Store(s.AnalyticsLogs, await ReadText(req)));
        app.MapPost("/api/v3/debug/log", async (HttpRequest req) => Store(s.DebugLogs, await ReadText(req)));

        app.MapGet("/api/v3/speech/list-voices", () => Results.Json(s.Seed["voices"]));
        // Speech is silence as long as the text would take to say (its SSML tags left out).
        app.MapPost("/api/v3/speech/text-to-speech", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            string spoken = System.Text.RegularExpressions.Regex.Replace(form["ssmlText"].ToString(), "<[^>]*>", "").Trim();
            return spoken.Length == 0 ? Results.BadRequest() : Results.Bytes(SilentWav(spoken.Length * SecondsPerCharacter), "audio/wav");
        });

        app.MapPost("/api/v3/cache/set", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            var part = form.Files["value"];
            if (part == null || string.IsNullOrEmpty(part.FileName))
            {
                return Results.BadRequest();
            }
            using var ms = new MemoryStream();
            await part.CopyToAsync(ms);
            s.Temp[part.FileName] = ms.ToArray();
            return Results.Text(req.Scheme + "://" + req.Host + "/temp/" + Uri.EscapeDataString(part.FileName));
        });
        app.MapGet("/temp/{key}", (string key) => s.Temp.TryGetValue(key, out var b) ? Results.Bytes(b) : Results.NotFound());

        // Tips: the client GETs {tips base}/index.json, /index_offline.json and each tip's image path.
        app.MapGet("/tips/index.json", () => Results.Json(s.Tips));
        app.MapGet("/tips/index_offline.json", () => Results.Json(s.Tips));
        app.MapGet("/tips/{**image}", (string image) =>
            s.Tips["tips"].AsArray().Any(t => (string)t["image"] == "/" + image) ? Results.Bytes(TinyPng, "image/png") : Results.NotFound());
    }

    private static async Task<string> ReadText(HttpRequest req)
    {
        using var reader = new StreamReader(req.Body, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    private static IResult Store(ConcurrentQueue<string> queue, string body)
    {
        queue.Enqueue(body);
        return Results.Text("{}", "application/json");
    }

    private const double SecondsPerCharacter = 0.06;

    private static byte[] SilentWav(double seconds)
    {
        const int rate = 16000;
        int data = (int)(rate * seconds) * 2;
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data); w.Write(new byte[data]);
        return ms.ToArray();
    }

    private static readonly byte[] TinyPng = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
}

/// <summary>The server's in-memory state, seeded from the JSON files beside the program.</summary>
public class BackendState
{
    public readonly string DataDir;
    public readonly string MinVersion;
    public readonly TimeSpan BlobTtl;
    public readonly TimeSpan TokenTtl = TimeSpan.FromHours(1), RefreshTtl = TimeSpan.FromDays(30);
    public readonly JsonObject Seed, Settings, Iot, Tips;
    public readonly ConcurrentDictionary<string, (string Email, DateTime Expires)> Tokens = new(), RefreshTokens = new(), Codes = new();
    public readonly ConcurrentQueue<string> RecoveryMails = new();
    public readonly ConcurrentDictionary<string, StoredFile> Files = new();
    public readonly ConcurrentDictionary<string, byte[]> Temp = new();
    public readonly ConcurrentDictionary<string, string> LmsSessions = new();
    public readonly ConcurrentQueue<string> LmsReports = new(), LmsKeepAlives = new(), AnalyticsLogs = new(), DebugLogs = new();
    private readonly byte[] _signKey = RandomNumberGenerator.GetBytes(32);

    public BackendState(string seedDir, string dataDir, string minVersion, TimeSpan blobTtl)
    {
        DataDir = dataDir;
        MinVersion = minVersion;
        BlobTtl = blobTtl;
        JsonObject Load(string name)
        {
            return JsonNode.Parse(File.ReadAllText(Path.Combine(seedDir, name)), null,
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }).AsObject();
        }
        Seed = Load("users.json");
        Settings = Load("settings.json");
        Iot = Load("iot.json");
        Tips = Load("tips.json");
    }

    public string SharedWorkspace => (string)Seed["sharedWorkspace"];

    /// <summary>The user's address when the password is theirs, else null.</summary>
    public string CheckPassword(string email, string password)
    {
        var u = FindUser(email);
        return u == null || (string)u["password"] != password ? null : (string)u["email"];
    }

    /// <summary>A new random token in the given table, standing for value until ttl has passed.</summary>
    public string Issue(ConcurrentDictionary<string, (string Email, DateTime Expires)> table, string value, TimeSpan ttl)
    {
        string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        table[token] = (value, DateTime.UtcNow + ttl);
        return token;
    }

    /// <summary>A token's value while unexpired and its user still exists, else null; spent, it is gone.</summary>
    public string Redeem(ConcurrentDictionary<string, (string Email, DateTime Expires)> table, string token, bool spend = true)
    {
        (string Email, DateTime Expires) t = default;
        bool found = token != null && (spend ? table.TryRemove(token, out t) : table.TryGetValue(token, out t));
        return found && t.Expires > DateTime.UtcNow && FindUser(t.Email.Split('\n')[0]) != null ? t.Email : null;
    }

    /// <summary>Spends an Entra ID code: its user when the verifier hashes to the code's challenge and
    /// the name given is that user's, else null.</summary>
    public string RedeemCode(string code, string verifier, string username)
    {
        var parts = Redeem(Codes, code)?.Split('\n');
        if (parts == null || verifier == null || !string.Equals(parts[0], username, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        string challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return challenge == parts[1] ? parts[0] : null;
    }

    /// <summary>Removes the user and every token issued to them.</summary>
    public void DeleteUser(JsonObject user)
    {
        string email = (string)user["email"];
        lock (Seed)
        {
            Seed["users"].AsArray().Remove(user);
        }
        foreach (var table in new[] { Tokens, RefreshTokens })
        {
            foreach (var t in table.Where(t => string.Equals(t.Value.Email, email, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                table.TryRemove(t.Key, out _);
            }
        }
    }

    public JsonObject UserForToken(string authorization)
    {
        const string prefix = "Bearer ";
        if (authorization == null || !authorization.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            || !Tokens.TryGetValue(authorization.Substring(prefix.Length).Trim(), out var t) || t.Expires < DateTime.UtcNow)
        {
            return null;
        }
        return FindUser(t.Email);
    }

    public JsonObject FindUser(string email) =>
        Seed["users"].AsArray().FirstOrDefault(u => string.Equals((string)u["email"], email, StringComparison.OrdinalIgnoreCase))?.AsObject();

    public static List<string> WorkspacesOf(JsonObject user) =>
        user["organizationAccess"].AsArray().SelectMany(o => o["workspaceAccess"].AsArray())
            .Select(w => (string)w["workspaceIdentifier"]).ToList();

    /// <summary>The request's US-Workspace (the user's first workspace when empty); null when the
    /// user has no access to it.</summary>
    public string Workspace(HttpContext ctx)
    {
        var all = WorkspacesOf((JsonObject)ctx.Items["user"]);
        string ws = ctx.Request.Headers["US-Workspace"].ToString();
        if (string.IsNullOrEmpty(ws))
        {
            return all.FirstOrDefault();
        }
        return all.Contains(ws) ? ws : null;
    }

    /// <summary>Signature for a blob URL: "expiry.hmac", valid until the expiry (unix seconds).</summary>
    public string Sign(string id, string kind, long expires = 0)
    {
        if (expires == 0)
        {
            expires = DateTimeOffset.UtcNow.Add(BlobTtl).ToUnixTimeSeconds();
        }
        var mac = HMACSHA256.HashData(_signKey, Encoding.UTF8.GetBytes(id + "/" + kind + "/" + expires));
        return expires + "." + Convert.ToHexString(mac, 0, 16);
    }

    public bool CheckSignature(string id, string kind, string sig)
    {
        var parts = (sig ?? "").Split('.');
        return parts.Length == 2 && long.TryParse(parts[0], out long expires)
            && expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds() && Sign(id, kind, expires) == sig;
    }
}
