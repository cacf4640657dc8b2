// Stand-in for the PeldeFen platform (the web service that the add-in publishes to): every route that
// Core's PeldeFenClient calls, with the JSON that its [DataContract] classes read, doing the work in memory.
// Users and projects come from seed.json beside it (or --seed <file>); --refuseIfczip=true refuses .ifczip
// uploads, so that the fallback to the plain .ifc can be run. Start it with
//   dotnet run --project stubs/PeldeFenServer -- --urls http://127.0.0.1:5080
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace PeldeFenServer;

public static class PlatformServer
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The app as Main runs it; tests start it in-process on port 0.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = Platform.MaxUpload);
        var seedPath = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), Platform.JsonOptions)!;
        var platform = new Platform(seed, builder.Configuration.GetValue<bool>("refuseIfczip"),
            builder.Configuration.GetValue<long?>("chunkSize") ?? 8 * 1024 * 1024);
        builder.Services.AddSingleton(platform);
        var app = builder.Build();
        platform.Map(app);
        return app;
    }
}

public sealed record Seed(List<SeedUser> Users, List<SeedProject> Projects);
public sealed record SeedUser(string Id, string Key, string Name, long MaxUploadBytes);
public sealed record SeedProject(string Id, string Name, Dictionary<string, string> Roles, Coordinates? Reference);
public sealed record Coordinates(double Angle, double EastWest, double NorthSouth, double Elevation);

/// <summary>What the add-in sends as upload meta (PublishMeta, with its property names).</summary>
public sealed record Meta(string? ModelId, string? Name, string? Discipline, string? Comment, string? Fingerprint,
    bool DocumentModified, Coordinates? Coordinates, string? CoordinateOverride);

public sealed record InitRequest(string FileName, long Size, Meta? Meta);
public sealed record CheckRequest(string? ModelId, string? Discipline, string? Fingerprint, bool DocumentModified, Coordinates? Coordinates);
public sealed record Signal(string RunId, string? ModelId, string? ModelName, int Step, string? StartedAt, double[]? StepSeconds, string? Outcome);

public sealed class Model
{
    public required string Id, ProjectId, Name;
    public string? Discipline;
    public List<ModelVersion> Versions = new();
}

public sealed class ModelVersion
{
    public required string Id, ModelId, Status;
    public required int Number;
    public required byte[] Content;
    public string? Fingerprint, Error, ContentWarning;
}

public sealed class Upload
{
    public required string Id, UserId, ProjectId, FileName;
    public required long Size;
    public required Meta Meta;
    public MemoryStream Data = new();
}

public sealed class Platform
{
    public const long MaxUpload = 128L * 1024 * 1024;
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    // Kleine marge: wat daarbinnen valt, is dezelfde plek.
    const double AngleTolerance = 0.01, MmTolerance = 1;

    readonly Seed _seed;
    readonly bool _refuseIfczip;
    readonly long _chunkSize;
    readonly object _gate = new();
    readonly Dictionary<string, Coordinates?> _references;
    readonly List<Model> _models = new();
    readonly Dictionary<string, Upload> _uploads = new();
    int _next;

    /// <summary>Every signal received, per run, in arrival order.</summary>
    public Dictionary<string, List<Signal>> Signals { get; } = new();

    public Platform(Seed seed, bool refuseIfczip, long chunkSize)
    {
        _seed = seed;
        _refuseIfczip = refuseIfczip;
        _chunkSize = chunkSize;
        _references = seed.Projects.ToDictionary(p => p.Id, p => p.Reference);
    }

    // Teksten in de taal van het verzoek: wachten, klaar, fout, geen IFC, geen verdieping, afwijkende coördinaten.
    static readonly Dictionary<string, string[]> Texts = new()
    {
        ["nl"] = new[] { "Wacht op verwerking", "Klaar", "Mislukt", "Dit is geen IFC-bestand.", "Het model bevat geen verdieping (IfcBuildingStorey).", "De coördinaten wijken af van die van het project ({0})." },
        ["en"] = new[] { "Waiting to be processed", "Ready", "Failed", "This is not an IFC file.", "The model holds no storey (IfcBuildingStorey).", "The coordinates differ from the project's ({0})." },
        ["de"] = new[] { "Wartet auf Verarbeitung", "Fertig", "Fehlgeschlagen", "Dies ist keine IFC-Datei.", "Das Modell enthält kein Geschoss (IfcBuildingStorey).", "Die Koordinaten weichen von denen des Projekts ab ({0})." },
    };

    static string[] TextsFor(HttpContext http)
    {
        var lang = http.Request.Headers.AcceptLanguage.ToString();
        return Texts.TryGetValue(lang.Length >= 2 ? lang[..2].ToLowerInvariant() : "", out var t) ? t : Texts["nl"];
    }

    static IResult Error(int status, string detail) => Results.Json(new { detail }, JsonOptions, statusCode: status);

    SeedUser? UserOf(HttpContext http)
    {
        var auth = http.Request.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ", StringComparison.Ordinal)
            ? _seed.Users.FirstOrDefault(u => u.Key == auth["Bearer ".Length..].Trim()) : null;
    }

    static string? RoleOf(SeedUser user, SeedProject project) => project.Roles.GetValueOrDefault(user.Id);

    static bool CanPublish(string? role) => role == "editor" || role == "admin";

    object VersionJson(ModelVersion v, HttpContext http)
    {
        var t = TextsFor(http);
        return new { id = v.Id, number = v.Number, status = v.Status,
            statusText = v.Status == "klaar" ? t[1] : v.Status == "fout" ? t[2] : t[0],
            error = v.Error, contentWarning = v.ContentWarning };
    }

    object ModelJson(Model m, HttpContext http) => new { id = m.Id, name = m.Name, discipline = m.Discipline,
        latest = m.Versions.Count == 0 ? null : VersionJson(m.Versions[^1], http) };

    public void Map(WebApplication app)
    {
        // Elke /api-route hoort bij de gebruiker van de sleutel; zonder bekende sleutel 401.
        var api = app.MapGroup("/api").AddEndpointFilter(async (ctx, next) =>
            UserOf(ctx.HttpContext) == null ? Error(401, "Onbekende API-sleutel.") : await next(ctx));

        api.MapGet("/auth/me", (HttpContext http) =>
        {
            var u = UserOf(http)!;
            return Results.Json(new { name = u.Name, maxUploadBytes = u.MaxUploadBytes }, JsonOptions);
        });

        api.MapGet("/projects", (HttpContext http) =>
        {
            var u = UserOf(http)!;
            return Results.Json(_seed.Projects.Where(p => RoleOf(u, p) != null)
                .Select(p => new { id = p.Id, name = p.Name, canPublish = CanPublish(RoleOf(u, p)) }), JsonOptions);
        });

        api.MapGet("/projects/{id}", (string id, HttpContext http) =>
        {
            var u = UserOf(http)!;
            var p = _seed.Projects.FirstOrDefault(x => x.Id == id && RoleOf(u, x) != null);
            if (p == null) return Error(404, "Project onbekend.");
            lock (_gate)
                return Results.Json(new { id = p.Id, name = p.Name, canPublish = CanPublish(RoleOf(u, p)),
                    models = _models.Where(m => m.ProjectId == id).Select(m => ModelJson(m, http)).ToList() }, JsonOptions);
        });

        api.MapPost("/projects/{id}/uploads/init", (string id, InitRequest req, HttpContext http) =>
        {
            var u = UserOf(http)!;
            var p = _seed.Projects.FirstOrDefault(x => x.Id == id && RoleOf(u, x) != null);
            if (p == null) return Error(404, "Project onbekend.");
            if (!CanPublish(RoleOf(u, p))) return Error(403, "Met alleen leesrechten kan er niet gepubliceerd worden.");
            if (req.Size > u.MaxUploadBytes) return Error(413, $"Het bestand is te groot: maximaal {u.MaxUploadBytes / (1024 * 1024)} MB.");
            if (_refuseIfczip && req.FileName.EndsWith(".ifczip", StringComparison.OrdinalIgnoreCase))
                return Error(415, "Alleen losse .ifc-bestanden worden aangenomen.");
            lock (_gate)
            {
                // Dezelfde open upload van deze gebruiker gaat verder waar hij was.
                var up = _uploads.Values.FirstOrDefault(x => x.UserId == u.Id && x.ProjectId == id && x.FileName == req.FileName && x.Size == req.Size)
                         ?? new Upload { Id = "up" + ++_next, UserId = u.Id, ProjectId = id, FileName = req.FileName, Size = req.Size,
                                         Meta = req.Meta ?? new Meta(null, null, null, null, null, false, null, null) };
                _uploads[up.Id] = up;
                return Results.Json(new { uploadId = up.Id, chunkSize = _chunkSize, maxChunk = 64L * 1024 * 1024,
                    maxUpload = MaxUpload, size = up.Size, received = up.Data.Length }, JsonOptions);
            }
        });

        api.MapPut("/uploads/{id}", async (string id, long offset, HttpContext http) =>
        {
            var body = new MemoryStream();
            await http.Request.Body.CopyToAsync(body);
            lock (_gate)
            {
                if (!_uploads.TryGetValue(id, out var up) || up.UserId != UserOf(http)!.Id) return Error(404, "Upload onbekend.");
                if (offset != up.Data.Length) return Error(409, $"offset {offset} klopt niet; ontvangen: {up.Data.Length}");
                if (offset + body.Length > up.Size) return Error(400, "Meer bytes dan aangekondigd.");
                body.WriteTo(up.Data);
                return Results.Json(new { received = up.Data.Length }, JsonOptions);
            }
        });

        api.MapDelete("/uploads/{id}", (string id, HttpContext http) =>
        {
            lock (_gate)
                if (_uploads.TryGetValue(id, out var up) && up.UserId == UserOf(http)!.Id) _uploads.Remove(id);
            return Results.NoContent();
        });

        api.MapPost("/uploads/{id}/complete", (string id, HttpContext http) =>
        {
            var u = UserOf(http)!;
            lock (_gate)
            {
                if (!_uploads.TryGetValue(id, out var up) || up.UserId != u.Id) return Error(404, "Upload onbekend.");
                if (up.Data.Length < up.Size) return Error(400, $"Nog niet alles binnen: {up.Data.Length} van {up.Size} bytes.");
                var project = _seed.Projects.First(p => p.Id == up.ProjectId);
                var meta = up.Meta;
                var blocked = Blocked(project.Id, meta.Coordinates, http);
                if (blocked != null && !(RoleOf(u, project) == "admin" && !string.IsNullOrWhiteSpace(meta.CoordinateOverride)))
                    return Error(403, blocked);
                var model = meta.ModelId == null ? null : _models.FirstOrDefault(m => m.Id == meta.ModelId && m.ProjectId == project.Id);
                if (meta.ModelId != null && model == null) return Error(404, "Model onbekend.");
                if (model == null)
                {
                    model = new Model { Id = "m" + ++_next, ProjectId = project.Id, Discipline = meta.Discipline,
                        Name = string.IsNullOrWhiteSpace(meta.Name) ? Path.GetFileNameWithoutExtension(up.FileName) : meta.Name.Trim() };
                    _models.Add(model);
                }
                _uploads.Remove(id);
                var content = IfcBytes(up.FileName, up.Data.ToArray());
                var latest = model.Versions.LastOrDefault();
                if (latest != null && latest.Content.AsSpan().SequenceEqual(content))
                    return Results.Json(new { model = ModelJson(model, http), version = VersionJson(latest, http), unchanged = true }, JsonOptions);
                var version = new ModelVersion { Id = "v" + ++_next, ModelId = model.Id, Number = (latest?.Number ?? 0) + 1,
                    Status = "wachten", Content = content, Fingerprint = meta.Fingerprint };
                model.Versions.Add(version);
                // De eerste gepubliceerde coördinaten worden die van het project, als de seed er geen gaf.
                if (_references[project.Id] == null) _references[project.Id] = meta.Coordinates;
                return Results.Json(new { model = ModelJson(model, http), version = VersionJson(version, http), unchanged = false }, JsonOptions);
            }
        });

        api.MapGet("/versions/{id}", (string id, HttpContext http) =>
        {
            var u = UserOf(http)!;
            lock (_gate)
            {
                var model = _models.FirstOrDefault(m => m.Versions.Any(v => v.Id == id)
                    && RoleOf(u, _seed.Projects.First(p => p.Id == m.ProjectId)) != null);
                if (model == null) return Error(404, "Versie onbekend.");
                var version = model.Versions.First(v => v.Id == id);
                var json = VersionJson(version, http);
                // Eerst een keer "wachten", zodat het volgen te zien is; daarna het echte oordeel.
                if (version.Status == "wachten") Process(version, TextsFor(http));
                return Results.Json(json, JsonOptions);
            }
        });

        api.MapPost("/projects/{id}/publish/check", (string id, CheckRequest req, HttpContext http) =>
        {
            var u = UserOf(http)!;
            var p = _seed.Projects.FirstOrDefault(x => x.Id == id && RoleOf(u, x) != null);
            if (p == null) return Error(404, "Project onbekend.");
            lock (_gate)
            {
                var model = _models.FirstOrDefault(m => m.Id == req.ModelId && m.ProjectId == id);
                var latest = model?.Versions.LastOrDefault();
                var unchanged = latest != null && req.Fingerprint != null && latest.Fingerprint == req.Fingerprint
                    ? new { modelId = model!.Id, modelName = model.Name, versionId = latest.Id, number = latest.Number } : null;
                var blocked = Blocked(id, req.Coordinates, http);
                var coordinates = req.Coordinates == null ? null : new
                {
                    status = blocked != null ? "afwijkend" : _references[id] == null ? "nieuw" : "ok",
                    blocked = blocked != null,
                    message = blocked,
                    canOverride = blocked != null && RoleOf(u, p) == "admin",
                };
                return Results.Json(new { unchanged, coordinates }, JsonOptions);
            }
        });

        api.MapPost("/projects/{id}/publish/signal", (string id, Signal signal) =>
        {
            lock (_gate)
            {
                if (!Signals.TryGetValue(signal.RunId, out var list)) Signals[signal.RunId] = list = new List<Signal>();
                list.Add(signal);
            }
            Console.WriteLine($"signaal {id}/{signal.RunId}: {signal.ModelName}, stap {signal.Step}, " +
                $"[{string.Join(", ", signal.StepSeconds ?? Array.Empty<double>())}] s{(signal.Outcome != null ? ", " + signal.Outcome : "")}");
            return Results.NoContent();
        });

        app.MapGet("/projecten/{id}/viewer", (string id, string? modellen) =>
            Page($"Viewer: project {_seed.Projects.FirstOrDefault(p => p.Id == id)?.Name ?? id}, model {modellen}"));
        app.MapGet("/account", () => Page("Account: the API keys of this platform stand-in are in its seed.json"));
    }

    static IResult Page(string text) => Results.Content(
        $"<!doctype html><title>PeldeFen</title><h1>PeldeFen (stand-in)</h1><p>{System.Net.WebUtility.HtmlEncode(text)}</p>", "text/html");

    /// <summary>The message when the coordinates differ from the project's reference; null when they fit or none is known.</summary>
    string? Blocked(string projectId, Coordinates? c, HttpContext http)
    {
        var r = _references.GetValueOrDefault(projectId);
        if (c == null || r == null) return null;
        var fits = Math.Abs(c.Angle - r.Angle) <= AngleTolerance && Math.Abs(c.EastWest - r.EastWest) <= MmTolerance
                   && Math.Abs(c.NorthSouth - r.NorthSouth) <= MmTolerance && Math.Abs(c.Elevation - r.Elevation) <= MmTolerance;
        return fits ? null : string.Format(TextsFor(http)[5],
            FormattableString.Invariant($"{r.Angle}°, {r.EastWest} / {r.NorthSouth} / {r.Elevation} mm"));
    }

    /// <summary>The IFC text's bytes: an .ifczip is unpacked first; what can't be unpacked stays as it is.</summary>
    static byte[] IfcBytes(string fileName, byte[] data)
    {
        if (!fileName.EndsWith(".ifczip", StringComparison.OrdinalIgnoreCase)) return data;
        try
        {
            using var zip = new ZipArchive(new MemoryStream(data));
            using var entry = zip.Entries.First().Open();
            var copy = new MemoryStream();
            entry.CopyTo(copy);
            return copy.ToArray();
        }
        catch (Exception) { return data; }
    }

    static void Process(ModelVersion v, string[] texts)
    {
        var text = Encoding.UTF8.GetString(v.Content).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
        if (!text.StartsWith("ISO-10303-21;", StringComparison.Ordinal))
        {
            v.Status = "fout";
            v.Error = texts[3];
            return;
        }
        v.Status = "klaar";
        if (text.IndexOf("IFCBUILDINGSTOREY", StringComparison.OrdinalIgnoreCase) < 0) v.ContentWarning = texts[4];
    }
}
