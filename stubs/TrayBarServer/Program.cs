// STAND-IN: a small replacement for TrayBar's update and usage-statistics server, which is the
// maker's and cannot be had here. It answers exactly the two requests the program sends:
//   GET  /api/update  the latest release that whoever runs the stub gives it, from latest.json in
//                     the folder it runs in or from the command line (--Version, --DownloadUrl,
//                     --ReleaseNotesUrl); 404 while no version is given.
//   POST /api/events  one usage event; appended as a line to events.jsonl (--EventsFile) and printed.
// It listens on 127.0.0.1 only, on --Port (5077 by default).
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
// The command line wins over the file.
builder.Configuration.AddJsonFile("latest.json", optional: true).AddCommandLine(args);
builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration.GetValue("Port", 5077)}");
var app = builder.Build();

var eventsFile = Path.GetFullPath(app.Configuration["EventsFile"] ?? "events.jsonl");
var gate = new object();

app.MapGet("/api/update", (IConfiguration config) => config["Version"] is { } version
    ? Results.Json(new { version, downloadUrl = config["DownloadUrl"], releaseNotesUrl = config["ReleaseNotesUrl"] })
    : Results.NotFound());

app.MapPost("/api/events", async (HttpRequest request) =>
{
    using var body = await JsonDocument.ParseAsync(request.Body);
    var line = JsonSerializer.Serialize(body.RootElement);
    lock (gate) File.AppendAllText(eventsFile, line + Environment.NewLine);
    Console.WriteLine("event " + line);
    return Results.NoContent();
});

app.Run();
