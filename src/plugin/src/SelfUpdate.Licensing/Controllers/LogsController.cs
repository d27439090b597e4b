/*
 * Serves endpoints behind the RequiresElevation policy over the newest Jellyfin log. There is a
 * tail view and a zip or gzip export, both read with shared access, plus two endpoints that hand
 * manual sending and the auto-send switch to the licensing entry point. CurrentLog picks the file,
 * ReadShared streams it, and Markers tells LicenseSecurity.Select which lines are the plugin's.
 * Send and Consent throw InvalidOperationException while LicenseEntryPoint.Instance is null.
 */
using System.IO.Compression;
using System.Text;
using MediaBrowser.Common.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SelfUpdate.Localization;

namespace SelfUpdate.Licensing;

/// <summary>
/// Jurnalul plugin-ului + trimiterea lui. Doar din jurnalul Jellyfin
/// se afișează și se pleacă rândurile noastre; cheile/tokenurile se
/// mascheză mereu înainte de orice afișare sau export.
/// </summary>
[ApiController]
[Route("SelfUpdate")]
[Authorize(Policy = "RequiresElevation")]
public sealed class LogsController : ControllerBase
{
    /// <summary>
    /// Matching is a case-insensitive substring test. The second entry becomes "SelfUpdate", and
    /// the third falls back to "Self-Update" when the namespace is null, which duplicates an entry
    /// without effect.
    /// </summary>
    private static readonly string[] Markers =
    [
        "Self-Update",
        "Self-Update".Replace(" ", string.Empty),
        typeof(Plugin).Namespace ?? "Self-Update",
    ];

    private readonly IApplicationPaths _paths;

    public LogsController(IApplicationPaths paths) { _paths = paths; }

    /// <summary>Cel mai recent fișier de jurnal Jellyfin disponibil.</summary>
    private FileInfo? CurrentLog()
    {
        // Returns null when the directory is missing or neither pattern matches. Otherwise it
        // returns the newest file by UTC write time across both patterns.
        var dir = new DirectoryInfo(_paths.LogDirectoryPath);
        if (!dir.Exists) return null;
        return dir.GetFiles("embyserver*.txt").Concat(dir.GetFiles("*.log"))
            .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
    }

    /// <summary>Jurnalul e deschis de procesul Jellyfin: il citim asa.</summary>
    private static IEnumerable<string> ReadShared(FileInfo f)
    {
        // ReadWrite and Delete sharing let this open a file Jellyfin is still writing, and let
        // Jellyfin rotate or delete it meanwhile. The iterator is lazy: the file opens on first
        // enumeration and closes when enumeration ends.
        using var fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var sr = new StreamReader(fs, Encoding.UTF8);
        while (sr.ReadLine() is { } line) yield return line;
    }

    /// <summary>Doar rândurile care aparțin plugin-ului.</summary>
    private static bool IsOurs(string line)
        => Markers.Any(m => line.Contains(m, StringComparison.OrdinalIgnoreCase));

    /// <summary>Trimite jurnalul redactat către licențiere.</summary>
    [HttpPost("License/Logs/Send")]
    public async Task<object> PostPluginLogSend([FromBody] PostPluginLogSend request)
    {
        request ??= new PostPluginLogSend();
        var ep = LicenseEntryPoint.Instance
            ?? throw new InvalidOperationException(L.T("Licențierea nu a pornit.", "Licensing has not started."));
        // State is read after the await, so it reflects anything the send changed.
        var status = await ep.SendLogsAsync("manual", request.Note).ConfigureAwait(false);
        return new PluginLogSendResult
        {
            Status = status,
            AutoSendLogs = ep.Client.State.AutoSendLogs,
            LastLogUploadAt = ep.Client.State.LastLogUploadAt,
        };
    }

    /// <summary>Activează/dezactivează trimiterea automată și întoarce starea la zi.</summary>
    [HttpPost("License/Logs/Consent")]
    public object PostPluginLogConsent([FromBody] PostPluginLogConsent request)
    {
        request ??= new PostPluginLogConsent();
        var ep = LicenseEntryPoint.Instance
            ?? throw new InvalidOperationException(L.T("Licențierea nu a pornit.", "Licensing has not started."));
        ep.Client.SetAutoSendLogs(request.Enabled);
        return new PluginLogSendResult
        {
            Status = "ok",
            AutoSendLogs = ep.Client.State.AutoSendLogs,
            LastLogUploadAt = ep.Client.State.LastLogUploadAt,
        };
    }

    /// <summary>Coada rândurilor plugin-ului, mascheate.</summary>
    [HttpGet("License/Logs/Tail")]
    public object GetPluginLogTail([FromQuery] GetPluginLogTail request)
    {
        request ??= new GetPluginLogTail();
        var f = CurrentLog();
        if (f is null) return new PluginLogTail { File = "—",
            Text = L.T("Jurnalul Jellyfin nu a fost găsit.", "The Jellyfin log was not found.") };
        var ours = LicenseSecurity.Select(ReadShared(f), Markers).ToList();
        // For example, Lines=5 becomes 20 and 9000 becomes 5000. With 300 matching lines and n=200
        // the first 100 are skipped, and fewer than n lines skip none. TotalLines still reports
        // all 300.
        var n = Math.Clamp(request.Lines, 20, 5000);
        return new PluginLogTail
        {
            File = f.Name,
            TotalLines = ours.Count,
            Text = string.Join('\n', ours.Skip(Math.Max(0, ours.Count - n))),
        };
    }

    /// <summary>Exportă jurnalul pentru Settings → Export Logs. Format redactat
    /// (implicit, „Redacted Logs"): doar rândurile plugin-ului. Format complet
    /// (Request.Full=true): fișierul Jellyfin integral, tot mascat.</summary>
    [HttpGet("License/Logs/Export")]
    public object GetPluginLogExport([FromQuery] GetPluginLogExport request)
    {
        request ??= new GetPluginLogExport();
        var f = CurrentLog()
            ?? throw new FileNotFoundException(L.T("Jurnalul Jellyfin nu a fost găsit.",
                "The Jellyfin log was not found."));
        // A null LicenseGate.Client leaves the server field empty.
        var header = $"# Self-Update {LicenseConfig.PluginVersion} · " +
            $"Jellyfin log {f.Name} · exportat {DateTimeOffset.UtcNow:u} · server {LicenseGate.Client?.ServerId}\n";
        var body = request.Full
            ? string.Join('\n', ReadShared(f).Select(LicenseSecurity.Redact))          // integral, mascat
            : string.Join('\n', LicenseSecurity.Select(ReadShared(f), Markers));       // redactat (plugin)
        var data = Encoding.UTF8.GetBytes(header + body);

        var name = $"jf-selfupdate-log-{DateTime.UtcNow:yyyyMMdd-HHmmss}";
        using var ms = new MemoryStream();
        string fileName, mime;
        // Any other value, null included, takes the zip branch.
        if (string.Equals(request.Format, "gz", StringComparison.OrdinalIgnoreCase)) {
            // leaveOpen keeps ms usable after the compressor is disposed. That dispose writes the
            // final gzip block, so ms must be read only after this line.
            using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true)) gz.Write(data);
            fileName = name + ".txt.gz"; mime = "application/gzip";
        } else {
            // The archive's central directory is written when the archive is disposed, so ToArray
            // runs after this block.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true)) {
                var entry = zip.CreateEntry(name + ".txt", CompressionLevel.Optimal);
                using var es = entry.Open(); es.Write(data);
            }
            fileName = name + ".zip"; mime = "application/zip";
        }
        return File(ms.ToArray(), mime, fileName);
    }
}
