// Stands in for the game's report server, which can't be had here. Listens on 127.0.0.1 only,
// takes POST /api/reports as VoxelGame.Reports.ReportSender sends it (a multipart form with the
// field "report" holding the JSON, the file "log" and the file "screenshots"), stores each report
// in its own numbered folder with every part as a file, and answers 201 {"number", "url"}, or an
// error status with {"error"} for a report it refuses. GET /reports/N gives a stored report's JSON.
// Usage: ReportServer [--port N] [--folder DIR]   (defaults: 5080, ./reports)
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;

const int MaxLogBytes = 1 << 20;        // GameReport.MaxLogBytes
const int MaxScreenshotBytes = 5 << 20; // GameReport.MaxScreenshotBytes

int port = 5080;
string folder = Path.GetFullPath("reports");
for (int i = 0; i + 1 < args.Length; i += 2) {
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--folder") folder = Path.GetFullPath(args[i + 1]);
    else { Console.Error.WriteLine($"Unknown option {args[i]}; use --port N and --folder DIR."); return 2; }
}
Directory.CreateDirectory(folder);
var numberLock = new object();
int last = Directory.GetDirectories(folder).Select(d => int.TryParse(Path.GetFileName(d), out int n) ? n : 0)
    .DefaultIfEmpty(0).Max();

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
// A report is at most a small JSON, a log and a screenshot; anything larger is refused.
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = MaxLogBytes + MaxScreenshotBytes + (1 << 20));
builder.Services.Configure<FormOptions>(o => o.ValueLengthLimit = 1 << 20);
var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{port}");

app.MapPost("/api/reports", async (HttpRequest request) => {
    if (!request.HasFormContentType) return Error(415, "A report is sent as multipart/form-data.");
    IFormCollection form;
    try {
        form = await request.ReadFormAsync();
    } catch (BadHttpRequestException e) {
        return Error(e.StatusCode, "The report could not be read: " + e.Message);
    } catch (InvalidDataException e) {
        return Error(413, "The report is too large: " + e.Message);
    }
    string unknown = form.Keys.FirstOrDefault(k => k != "report")
                     ?? form.Files.FirstOrDefault(f => f.Name is not ("log" or "screenshots"))?.Name;
    if (unknown != null) return Error(400, $"Unknown part '{unknown}'.");
    if (form["report"].Count != 1) return Error(400, "A report has exactly one 'report' part.");
    JsonObject json;
    try {
        json = JsonNode.Parse(form["report"][0]) as JsonObject;
    } catch (System.Text.Json.JsonException) {
        json = null;
    }
    if (json == null) return Error(400, "The 'report' part is not a JSON object.");
    string refusal = CheckReport(json);
    if (refusal != null) return Error(400, refusal);

    var logs = form.Files.GetFiles("log");
    if (logs.Count > 1) return Error(400, "A report has at most one log.");
    if (logs.Count == 1 && logs[0].Length > MaxLogBytes) return Error(413, $"The log is longer than {MaxLogBytes} bytes.");
    var shots = new List<(byte[] Bytes, string Extension)>();
    foreach (var file in form.Files.GetFiles("screenshots")) {
        if (file.Length > MaxScreenshotBytes) return Error(413, $"A screenshot is longer than {MaxScreenshotBytes} bytes.");
        byte[] bytes = await ReadAll(file);
        string extension = ImageExtension(bytes);
        if (extension == null) return Error(415, "A screenshot is a PNG or a JPEG.");
        shots.Add((bytes, extension));
    }

    int number;
    string dir;
    lock (numberLock) {
        number = ++last;
        dir = Path.Combine(folder, number.ToString());
        Directory.CreateDirectory(dir);
    }
    await File.WriteAllTextAsync(Path.Combine(dir, "report.json"), json.ToJsonString());
    if (logs.Count == 1) await File.WriteAllBytesAsync(Path.Combine(dir, Path.GetFileName(logs[0].FileName)), await ReadAll(logs[0]));
    for (int i = 0; i < shots.Count; i++)
        await File.WriteAllBytesAsync(Path.Combine(dir, $"screenshot{(i == 0 ? "" : "-" + (i + 1))}{shots[i].Extension}"), shots[i].Bytes);
    string url = $"{request.Scheme}://{request.Host}/reports/{number}";
    Console.WriteLine($"Report {number} ({json["type"]}): {json["title"]} -> {dir}");
    return Results.Json(new { number, url }, statusCode: 201);
});

app.MapGet("/reports/{number:int}", (int number) => {
    string path = Path.Combine(folder, number.ToString(), "report.json");
    return File.Exists(path) ? Results.Text(File.ReadAllText(path), "application/json") : Error(404, "No such report.");
});

Console.WriteLine($"Report server on http://127.0.0.1:{port}, storing in {folder}");
app.Run();
return 0;

static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

// The fields GameReport.ToJson writes, checked against the limits GameReport.Create applies.
static string CheckReport(JsonObject json)
{
    string type = Text(json["type"]);
    if (type is not ("bug" or "enhancement")) return "The type is 'bug' or 'enhancement'.";
    if (Text(json["title"])?.Trim().Length is not (>= 3 and <= 200)) return "A title has 3 to 200 characters.";
    if (Text(json["description"])?.Trim().Length is not (>= 1 and <= 10000)) return "A description has 1 to 10000 characters.";
    foreach (string key in new[] { "version", "os", "playerName" })
        if (json[key] != null && Text(json[key])?.Length is not (>= 1 and <= 100)) return $"'{key}' is a text of 1 to 100 characters.";
    if (json["build"] != null && !(json["build"] is JsonValue b && b.TryGetValue(out int _))) return "'build' is a whole number.";
    return null;
}

static string Text(JsonNode node) => node is JsonValue v && v.TryGetValue(out string s) ? s : null;

static string ImageExtension(byte[] b) =>
    b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47 && b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A ? ".png"
    : b.Length >= 8 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF ? ".jpg"
    : null;

static async Task<byte[]> ReadAll(IFormFile file)
{
    using var memory = new MemoryStream();
    await file.CopyToAsync(memory);
    return memory.ToArray();
}
