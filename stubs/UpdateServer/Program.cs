/*
 * Stands in for the ZENNEBEX update server that UpdateService reads. It serves the manifest of
 * the version it is given and the installer file it is given, both from command-line arguments:
 *   dotnet run --project stubs/UpdateServer -- --urls http://127.0.0.1:5058 --Version 2.8.0
 *       --Installer path/to/setup.exe [--ReleaseNotes "text"] [--Mandatory true]
 * GET /api/update/manifest returns the JSON manifest, whose installerUrl points back at this
 * server; GET /api/update/files/{name} sends the installer with its length.
 */
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var version = app.Configuration["Version"] ?? throw new InvalidOperationException("Pass --Version.");
var installer = Path.GetFullPath(app.Configuration["Installer"] ?? throw new InvalidOperationException("Pass --Installer."));
var installerName = Path.GetFileName(installer);

app.MapGet("/api/update/manifest", (HttpRequest request) => Results.Json(new
{
    version,
    releaseNotes = app.Configuration["ReleaseNotes"] ?? "",
    mandatory = app.Configuration.GetValue<bool>("Mandatory"),
    installerUrl = $"{request.Scheme}://{request.Host}/api/update/files/{Uri.EscapeDataString(installerName)}"
}));

// The file is sent from disk, so the response carries Content-Length for the progress bar.
app.MapGet("/api/update/files/{name}", (string name) =>
    name == installerName ? Results.File(installer, "application/octet-stream", installerName) : Results.NotFound());

app.Run();
