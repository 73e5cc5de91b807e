// Stand-in of the program's backend server (not shipped with the sources): files, blobs, metadata.
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Primitives;

/// <summary>A stored file: its info fields, and one blob per form part the client sent.</summary>
public class StoredFile
{
    public string Id, Workspace, OriginalFileName, Extension, ContentType, CustomMetaData, ETag;
    public List<string> Containers = new(), Tags = new(), Languages = new();
    public DateTime LastModified;
    public readonly Dictionary<string, (string Name, int Size, string Md5)> Parts = new();
}

public static partial class BackendServer
{
    // The form part names the client writes, each also the blob kind in /blobs/{id}/{kind}.
    private static readonly string[] Kinds = { "File", "Thumbnail", "PanoramaThumbnail", "ContentMetadataFile", "VanillaFile" };
    private static readonly FileExtensionContentTypeProvider Mime = new();

    private static void MapFiles(WebApplication app, BackendState s)
    {
        app.MapPost("/api/v3/Files/upload", (HttpRequest req) => SaveFile(req.HttpContext, s, false));
        app.MapPut("/api/v3/Files/update", (HttpRequest req) => SaveFile(req.HttpContext, s, true));

        app.MapGet("/api/v3/Files/search", (HttpContext ctx) =>
        {
            var q = ctx.Request.Query;
            bool Any(StringValues wanted, IEnumerable<string> have) => have.Any(h => wanted.Any(w => Same(w, h)));
            return Visible(ctx, s, q["IncludeSharedWorkspace"], files => files
                .Where(f => (q["Containers"].Count == 0 || Any(q["Containers"], f.Containers))
                    && q["Tags"].All(t => f.Tags.Any(h => Same(t, h)))
                    && (q["Languages"].Count == 0 || Any(q["Languages"], f.Languages))
                    && (q["FileExtensions"].Count == 0 || Any(q["FileExtensions"], new[] { f.Extension }))
                    && !Any(q["ContainersExcluded"], f.Containers) && !Any(q["TagsExcluded"], f.Tags)
                    && !Any(q["LanguagesExcluded"], f.Languages) && !Any(q["FileExtensionsExcluded"], new[] { f.Extension }))
                .Select(f => Info(ctx, s, f)).ToList());
        });

        app.MapGet("/api/v3/Files/refresh", (HttpContext ctx, string id) =>
        {
            var ws = s.Workspace(ctx);
            if (ws == null)
            {
                return Results.StatusCode(403);
            }
            return id != null && s.Files.TryGetValue(id, out var f) && CanSee(s, f, ws, ctx.Request.Query["IncludeSharedWorkspace"])
                ? Results.Json(Info(ctx, s, f)) : Results.NotFound();
        });

        app.MapPost("/api/v3/Files/refresh-multiple", async (HttpRequest req) =>
        {
            var ctx = req.HttpContext;
            var ids = (await ctx.Request.ReadFormAsync())["id"];
            return Visible(ctx, s, ctx.Request.Query["IncludeSharedWorkspace"],
                files => files.Where(f => ids.Contains(f.Id)).Select(f => Info(ctx, s, f)).ToList());
        });

        app.MapDelete("/api/v3/Files/delete", (HttpContext ctx, string id) =>
        {
            var ws = s.Workspace(ctx);
            if (ws == null || (id != null && s.Files.TryGetValue(id, out var f) && f.Workspace != ws))
            {
                return Results.StatusCode(403);
            }
            if (id == null || !s.Files.TryRemove(id, out _))
            {
                return Results.NotFound();
            }
            if (Directory.Exists(Path.Combine(s.DataDir, id)))
            {
                Directory.Delete(Path.Combine(s.DataDir, id), true);
            }
            return Results.Ok();
        });

        // Blob URLs need no token, only a signature that /Files/refresh renews: 401 when it is
        // missing, wrong or expired.
        app.MapGet("/blobs/{id}/{kind}", (string id, string kind, string sig) =>
        {
            if (!s.CheckSignature(id, kind, sig))
            {
                return Results.Unauthorized();
            }
            string path = Path.Combine(s.DataDir, id, kind);
            return s.Files.TryGetValue(id, out var f) && f.Parts.TryGetValue(kind, out var part) && File.Exists(path)
                ? Results.File(path, ContentTypeOf(part.Name)) : Results.NotFound();
        });

        app.MapGet("/api/v3/MetaData/containers", (HttpContext ctx) => Counts(ctx, s, f => f.Containers));
        app.MapGet("/api/v3/MetaData/tags", (HttpContext ctx) => Counts(ctx, s, f => f.Tags));
        app.MapGet("/api/v3/MetaData/languages", (HttpContext ctx) => Counts(ctx, s, f => f.Languages));
    }

    /// <summary>Id of the quick-AR replacement environment named in the version answer: an index
    /// (FilePlatformWrapper) in the shared workspace whose platform ids all name a blank glTF
    /// binary, one empty node.</summary>
    public const string QuickAREnvironment = "quick-ar-environment";

    /// <summary>Id of the seeded space in the shared workspace that the seed's meeting and PIN name.</summary>
    public const string DemoSpace = "space-demo";

    private static void SeedEnvironment(BackendState s)
    {
        void Seed(string id, string name, byte[] bytes, string metaData = null, string tag = null)
        {
            Directory.CreateDirectory(Path.Combine(s.DataDir, id));
            File.WriteAllBytes(Path.Combine(s.DataDir, id, "File"), bytes);
            string md5 = Convert.ToBase64String(MD5.HashData(bytes));
            var f = new StoredFile { Id = id, Workspace = s.SharedWorkspace, OriginalFileName = name, Extension = Path.GetExtension(name).TrimStart('.'),
                ContentType = ContentTypeOf(name), ETag = md5, LastModified = DateTime.UtcNow, CustomMetaData = metaData };
            if (tag != null)
            {
                f.Containers.Add("main");
                f.Tags.Add(tag);
            }
            f.Parts["File"] = (name, bytes.Length, md5);
            s.Files[id] = f;
        }
        string model = QuickAREnvironment + "-model";
        string json = "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"name\":\"Environment\"}]}";
        json = json.PadRight((json.Length + 3) / 4 * 4);
        using var glb = new MemoryStream();
        using var w = new BinaryWriter(glb);
        w.Write(0x46546C67); w.Write(2); w.Write(20 + json.Length); w.Write(json.Length); w.Write(0x4E4F534A); w.Write(Encoding.ASCII.GetBytes(json));
        Seed(model, "Environment.glb", glb.ToArray());
        Seed(QuickAREnvironment, "Environment.findex", Encoding.UTF8.GetBytes(
            $"{{\"PCBundleId\":\"{model}\",\"AndroidBundleId\":\"{model}\",\"iOSBundleId\":\"{model}\",\"MacBundleId\":\"{model}\",\"VisionOSBundleId\":\"{model}\"}}"));
        // The quick-AR space that the seed's meeting, PIN and links name (users.json), as the client saves one.
        Seed(DemoSpace, "Demo.space", Encoding.UTF8.GetBytes("{\"EnvironmentViewers\":[],\"PermanentContentViewers\":[],\"Scenarios\":[],\"Title\":\"Demo\",\"IsQuickAR\":true}"),
            "{\"Title\":\"Demo\"}", "|milarex|ar_without_scan");
    }

    private static bool Same(string a, string b) =>
        string.Equals(a.Trim().TrimStart('.'), b?.Trim().TrimStart('.'), StringComparison.OrdinalIgnoreCase);

    private static bool CanSee(BackendState s, StoredFile f, string ws, string includeShared) =>
        f.Workspace == ws || (f.Workspace == s.SharedWorkspace && bool.TryParse(includeShared, out bool b) && b);

    private static IResult Visible<T>(HttpContext ctx, BackendState s, string includeShared, Func<IEnumerable<StoredFile>, T> select)
    {
        var ws = s.Workspace(ctx);
        if (ws == null)
        {
            return Results.StatusCode(403);
        }
        lock (s.Files)
        {
            return Results.Json(select(s.Files.Values.Where(f => CanSee(s, f, ws, includeShared)).OrderBy(f => f.LastModified)));
        }
    }

    private static IResult Counts(HttpContext ctx, BackendState s, Func<StoredFile, List<string>> values) =>
        Visible(ctx, s, ctx.Request.Query["IncludeSharedWorkspace"], files => files.SelectMany(values)
            .Where(v => !string.IsNullOrEmpty(v)).GroupBy(v => v).ToDictionary(g => g.Key, g => g.Count()));

    private static string ContentTypeOf(string name) =>
        Mime.TryGetContentType(name ?? "", out var type) ? type : "application/octet-stream";

    private static async Task<IResult> SaveFile(HttpContext ctx, BackendState s, bool update)
    {
        var ws = s.Workspace(ctx);
        if (ws == null)
        {
            return Results.StatusCode(403);
        }
        var form = await ctx.Request.ReadFormAsync();
        var parts = new Dictionary<string, (string Name, byte[] Bytes)>();
        foreach (var kind in Kinds)
        {
            var part = form.Files[kind];
            if (part != null)
            {
                using var ms = new MemoryStream();
                await part.CopyToAsync(ms);
                parts[kind] = (part.FileName, ms.ToArray());
            }
        }

        StoredFile f;
        if (update)
        {
            if (!s.Files.TryGetValue(form["Id"].ToString(), out f))
            {
                return Results.NotFound();
            }
            if (f.Workspace != ws)
            {
                return Results.StatusCode(403);
            }
        }
        else
        {
            if (!parts.ContainsKey("File"))
            {
                return Results.BadRequest("File part missing");
            }
            f = new StoredFile { Id = Guid.NewGuid().ToString("N"), Workspace = ws };
        }

        lock (s.Files)
        {
            f.Containers = form["Containers"].Where(v => !string.IsNullOrEmpty(v)).ToList();
            f.Tags = form["Tags"].Where(v => !string.IsNullOrEmpty(v)).ToList();
            f.Languages = form["Languages"].Where(v => !string.IsNullOrEmpty(v)).ToList();
            if (form.ContainsKey("CustomMetaData"))
            {
                f.CustomMetaData = form["CustomMetaData"];
            }
            if (!string.IsNullOrEmpty(form["OverrideOriginalFilename"]))
            {
                f.OriginalFileName = form["OverrideOriginalFilename"];
            }
            Directory.CreateDirectory(Path.Combine(s.DataDir, f.Id));
            foreach (var (kind, (name, bytes)) in parts)
            {
                File.WriteAllBytes(Path.Combine(s.DataDir, f.Id, kind), bytes);
                f.Parts[kind] = (name, bytes.Length, Convert.ToBase64String(MD5.HashData(bytes)));
                if (kind == "File")
                {
                    f.OriginalFileName = name;
                    f.Extension = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
                    f.ContentType = ContentTypeOf(name);
                }
            }
            // One eTag for the info, so a change of any part changes it and the client's cache
            // of every branch compares unequal.
            f.ETag = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                string.Join("|", f.Parts.OrderBy(p => p.Key).Select(p => p.Key + ":" + p.Value.Md5)))), 0, 16);
            f.LastModified = DateTime.UtcNow;
            s.Files[f.Id] = f;
            return Results.Json(Info(ctx, s, f));
        }
    }

    /// <summary>BackendFileInfo as the client declares it. fileName, originalFileName and tags are
    /// sent escaped, as the client unescapes them after reading.</summary>
    private static Dictionary<string, object> Info(HttpContext ctx, BackendState s, StoredFile f)
    {
        string self = ctx.Request.Scheme + "://" + ctx.Request.Host;
        string Url(string kind) => f.Parts.ContainsKey(kind) ? $"{self}/blobs/{f.Id}/{kind}?sig={s.Sign(f.Id, kind)}" : null;
        string Md5(string kind) => f.Parts.TryGetValue(kind, out var p) ? p.Md5 : null;
        string Ext(string kind) => f.Parts.TryGetValue(kind, out var p) ? Path.GetExtension(p.Name) : null;
        string Esc(string v) => v == null ? null : Uri.EscapeDataString(v);
        lock (s.Files)
        {
            return new Dictionary<string, object>
            {
                ["id"] = f.Id,
                ["fileName"] = Esc(f.OriginalFileName),
                ["fileExtension"] = f.Extension,
                ["uri"] = Url("File"),
                ["fileSize"] = f.Parts.TryGetValue("File", out var main) ? main.Size : 0,
                ["md5"] = Md5("File"),
                ["eTag"] = f.ETag,
                ["contentType"] = f.ContentType,
                ["originalFileName"] = Esc(f.OriginalFileName),
                ["containers"] = f.Containers,
                ["languages"] = f.Languages,
                ["tags"] = f.Tags.Select(Esc).ToList(),
                ["Thumbnail"] = Url("Thumbnail"),
                ["PanoramaThumbnail"] = Url("PanoramaThumbnail"),
                ["ThumbnailExtension"] = Ext("Thumbnail"),
                ["ThumbnailMd5"] = Md5("Thumbnail"),
                ["ContentMetadataFile"] = Url("ContentMetadataFile"),
                ["ContentMetadataFileMd5"] = Md5("ContentMetadataFile"),
                ["lastModified"] = f.LastModified,
                ["VanillaFile"] = Url("VanillaFile"),
                ["VanillaFileExtension"] = Ext("VanillaFile"),
                ["VanillaFileMd5"] = Md5("VanillaFile"),
                ["sharedReadOnlyFile"] = f.Workspace == s.SharedWorkspace && f.Workspace != s.Workspace(ctx),
                ["customMetaData"] = f.CustomMetaData
            };
        }
    }
}
