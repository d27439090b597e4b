using MediaBrowser.Controller;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SelfUpdate.Licensing;
using SelfUpdate.Localization;
using SelfUpdate.Updater;

namespace SelfUpdate.Api;

/// <summary>Query pentru GET Status.</summary>
public sealed class GetSelfUpdateStatus
{
}

/// <summary>Model request/răspuns pentru status-ul actualizărilor.</summary>
public sealed class SelfUpdateStatusDto
{
    /// <summary>taldero | jellyfin.</summary>
    public string Environment { get; set; } = EnvironmentKinds.Jellyfin;

    /// <summary>Featurile kernelului.</summary>
    public string[] Features { get; set; } = Array.Empty<string>();
    /// <summary>Revizia sistemului taldero (Server-YYYYmmdd).</summary>
    public string? Revision { get; set; }
    /// <summary>Versiunea serverului Jellyfin.</summary>
    public string? ServerVersion { get; set; }
    /// <summary>Actualizatorul taldero e instalat?</summary>
    public bool UpdaterInstalled { get; set; }
    /// <summary>update.sh e prezent?</summary>
    public bool ScriptPresent { get; set; }
    /// <summary>Scrierea e posibilă în directorul taldero?</summary>
    public bool DirectoryWritable { get; set; }

    /// <summary>Status-ul curent (din status.json).</summary>
    public UpdateStatus? Status { get; set; }
    /// <summary>Ultima verificare (din lastcheck.json).</summary>
    public UpdateStatus? LastCheck { get; set; }

    /// <summary>status.json există?</summary>
    public bool StatusExists { get; set; }
    /// <summary>status.json e corupt?</summary>
    public bool StatusCorrupt { get; set; }
    /// <summary>Eroarea rămasă din status.json.</summary>
    public string? StatusError { get; set; }

    /// <summary>Actualizatorul e ocupat.</summary>
    public bool Busy { get; set; }
    /// <summary>O cerere recentă așteaptă să fie preluată.</summary>
    public bool RequestPending { get; set; }

    /// <summary>Why plugin is limited: "expired"/"no_key"/"server_error".</summary>
    public string LicenseReason { get; set; } = string.Empty;
    /// <summary>
    /// This is copied from LicenseGate.AllowsFull, and LicenseReason carries the limiting cause.
    /// </summary>
    public bool AllowsFull { get; set; }

    /// <summary>
    /// This is copied from the plugin configuration, or from its defaults when no plugin instance
    /// is set.
    /// </summary>
    public bool AutoUpdate { get; set; }
    public int AutoUpdateHour { get; set; }

    /// <summary>Ora serverului (refresh-ul barei de progres).</summary>
    public DateTimeOffset Now { get; set; }
}

/// <summary>Body pentru POST Check.</summary>
public sealed class PostSelfUpdateCheck
{
}

/// <summary>Body pentru POST Update/Rollback.</summary>
public sealed class PostSelfUpdateAction
{
    /// <summary>Versiunea explicită (opțională).</summary>
    public string? Version { get; set; }
}

/// <summary>
/// Panoul de control taldero + acțiunile verificare/update/rollback.
/// Comunică cu kernelul doar prin UpdaterService.
/// </summary>
[ApiController]
[Route("SelfUpdate")]
[Authorize(Policy = "RequiresElevation")]
public sealed class SelfUpdateController : ControllerBase
{
    private readonly IServerApplicationHost _appHost;

    /// <summary>Construiește controller-ul din gazda Jellyfin.</summary>
    public SelfUpdateController(IServerApplicationHost appHost)
    {
        _appHost = appHost;
    }

    /// <summary>
    /// Every request goes through the one shared UpdaterService.Default, so all controller
    /// instances see the same state.
    /// </summary>
    private static UpdaterService Updater => UpdaterService.Default;

    /// <summary>Starea panoului: revizie, status.json, disponibilitate actualizator.</summary>
    [HttpGet("Status")]
    public object GetStatus([FromQuery] GetSelfUpdateStatus request)
    {
        var env = Updater.Environment();
        var snap = Updater.ReadStatus();
        // Before the plugin instance exists, a fresh PluginConfiguration supplies the default
        // auto-update settings.
        var cfg = Plugin.Instance?.Configuration ?? new PluginConfiguration();
        // This is captured once, so Busy, RequestPending and Now are all judged against the same
        // instant.
        var now = DateTimeOffset.UtcNow;

        // This stays null if the host throws InvalidOperationException or NullReferenceException;
        // any other exception still fails the request.
        string? version = null;
        try
        {
            version = _appHost.ApplicationVersionString;
        }
        catch (Exception ex) when (ex is InvalidOperationException or NullReferenceException)
        {
            // versiunea e afișată informativ; indisponibilitatea ei nu blochează panoul
        }

        // RequestPending is false when no request time is recorded, and also once PendingWindow
        // has fully elapsed, because the comparison is strict.
        return new SelfUpdateStatusDto
        {
            Environment = env.Kind,
            Revision = env.Revision,
            Features = env.Features,
            ServerVersion = version,
            UpdaterInstalled = env.UpdaterInstalled,
            ScriptPresent = env.ScriptPresent,
            DirectoryWritable = env.DirectoryWritable,
            Status = snap.Status,
            LastCheck = Updater.LastCheck(),
            StatusExists = snap.Exists,
            StatusCorrupt = snap.Corrupt,
            StatusError = snap.ReadError,
            Busy = RequestGuard.IsBusy(snap, now),
            RequestPending = Updater.PendingRequestAt() is { } at
                && now - at < RequestGuard.PendingWindow,
            AllowsFull = LicenseGate.AllowsFull,
            LicenseReason = LicenseGate.Reason,
            AutoUpdate = cfg.AutoUpdate,
            AutoUpdateHour = cfg.AutoUpdateHour,
            Now = now
        };
    }

    /// <summary>Cere verificarea actualizărilor.</summary>
    [HttpPost("Check")]
    public object PostCheck([FromBody] PostSelfUpdateCheck request)
    {
        // Verificarea nu trece prin licență.
        return Updater.Submit("check");
    }

    /// <summary>Cere instalarea taldero Server (coadă + nonce).</summary>
    [HttpPost("Update")]
    public async Task<object> PostUpdate([FromBody] PostSelfUpdateAction? request)
        => await SubmitLicensedAsync("update", request?.Version).ConfigureAwait(false);

    /// <summary>Cere rollback la o versiune a taldero Server.</summary>
    [HttpPost("Rollback")]
    public async Task<object> PostRollback([FromBody] PostSelfUpdateAction? request)
        => await SubmitLicensedAsync("rollback", request?.Version).ConfigureAwait(false);

    /// <summary>
    /// Actualizarea și rollback-ul sunt acțiunile licențiate ale plugin-ului:
    /// licență refuzată → nu se pornește nimic; verificarea rămâne liberă.
    /// </summary>
    private async Task<SubmitResult> SubmitLicensedAsync(string type, string? version)
    {
        // versiunea sosește din UI: se validează înainte de trimitere
        if (!string.IsNullOrWhiteSpace(version) && !UpdateRequest.IsValidVersion(version.Trim()))
            return SubmitResult.Fail(L.T("Versiune invalidă: ",
                "Invalid version: ") + version);
        // The version is validated before the license check, so a malformed version fails without
        // a license call. An aborted HTTP request cancels the check.
        var reason = await ActionLicense.CheckAsync(type, HttpContext.RequestAborted)
            .ConfigureAwait(false);
        // A non-null reason means refusal. It becomes the failure message, and nothing is
        // submitted.
        if (reason is not null)
            return SubmitResult.Fail(reason);
        // A null or blank version skips validation and reaches Submit as given.
        return Updater.Submit(type, version);
    }
}
