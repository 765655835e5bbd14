// Stand-in for the update server: it serves one update manifest and its file, as published on its
// command line. It is not the real service and listens on loopback only.
using System.Security.Cryptography;

namespace StubServer;

/// <summary>
/// The agent-update endpoints of the management server. What is published comes from the command
/// line: --update-file PATH and --update-version X.Y.Z; the manifest's size and SHA-256 are
/// computed from the file unless --update-sha256 HEX publishes another hash. Without a file no
/// manifest is published (404).
/// </summary>
internal static class UpdateEndpoints
{
    public static void MapUpdates(this WebApplication app)
    {
        var filePath = app.Configuration["update-file"];
        var version = app.Configuration["update-version"];
        if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(version))
        {
            app.MapGet("/manage/v1/agent-updates/latest", () => Results.NotFound(new { code = "manifest_unavailable" }));
            return;
        }

        var fileName = Path.GetFileName(filePath);
        var content = File.ReadAllBytes(filePath);
        var sha256 = app.Configuration["update-sha256"] ?? Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();

        app.MapGet("/manage/v1/agent-updates/latest", () => Results.Json(new
        {
            version,
            sha256,
            sizeBytes = content.LongLength,
            downloadUrl = $"manage/v1/agent-updates/files/{Uri.EscapeDataString(fileName)}"
        }));
        app.MapGet("/manage/v1/agent-updates/files/{name}", (string name) =>
            string.Equals(name, fileName, StringComparison.Ordinal)
                ? Results.File(content, "application/octet-stream", fileName)
                : Results.NotFound(new { code = "update_file_not_found" }));
    }
}
