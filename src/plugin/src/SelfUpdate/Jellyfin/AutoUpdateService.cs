/*
 * Hosted service that wakes every ten minutes, starting two minutes after start, and reads the
 * plugin configuration. It asks AutoUpdatePolicy for a version to install and, after a licensing
 * check through ActionLicense, submits an "update" request to UpdaterService. Ticks share three
 * fields: _busy keeps them from overlapping, _lastRunDay feeds the policy, and _shutdown cancels a
 * pending license check on stop.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SelfUpdate.Licensing;
using SelfUpdate.Localization;
using SelfUpdate.Updater;

namespace SelfUpdate.Jellyfin;

/// <summary>
/// Autoactualizarea taldero Server.
/// La ora setată în config, dacă există versiune nouă și nu rulează nimic,
/// cere instalarea (coadă + nonce). Nu cere niciodată rollback-ul: rollback
/// fără țintă ar re-instala ce tocmai s-a instalat.
/// </summary>
public sealed class AutoUpdateService : IHostedService, IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(10);

    private readonly ILogger _logger;
    private Timer? _timer;
    private DateOnly? _lastRunDay;
    private int _busy;
    private readonly CancellationTokenSource _shutdown = new();

    public AutoUpdateService(
        ILoggerFactory loggerFactory,
        MediaBrowser.Controller.Configuration.IServerConfigurationManager configuration)
    {
        L.Use(configuration);
        _logger = loggerFactory.CreateLogger("SelfUpdate");   // jurnalul Jellyfin: conține Self-Update
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The environment is read here only to log it.
        var env = UpdaterService.Default.Environment();
        _logger.LogInformation("Self-Update pornit: mediu {0}, revizie {1}, actualizator {2}",
            env.Kind, env.Revision ?? "-", env.UpdaterInstalled ? "instalat" : "lipsa");
        _timer = new Timer(
            _ => _ = TickAsync(),
            null,
            TimeSpan.FromMinutes(2),                // să nu concureze boot-ul
            Interval);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    private async Task TickAsync()
    {
        // Timer callbacks can fire while a previous tick still awaits the license check. The
        // exchange lets only one tick through and the rest return at once.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            // Setările se citesc la fiecare bătaie, deci schimbările se văd imediat.
            var c = Plugin.Instance?.Configuration;
            if (c is null || !c.AutoUpdate) return;

            var updater = UpdaterService.Default;
            // Local time is what the policy receives alongside the configured hour.
            var now = DateTime.Now;
            var version = AutoUpdatePolicy.VersionToInstall(
                c.AutoUpdate, c.AutoUpdateHour, now, _lastRunDay,
                updater.Environment().Kind, LicenseGate.AllowsFull, updater.ReadStatus());
            if (version is null) return;

            // Recorded before the license check and the submit, so the day counts as used even if
            // either refuses or throws afterwards.
            _lastRunDay = DateOnly.FromDateTime(now);

            // Și actualizarea automată trece prin licență; refuzată → ziua
            // aceasta se omite.
            var denied = await ActionLicense.CheckAsync("update", _shutdown.Token).ConfigureAwait(false);
            if (denied is not null) {
                _logger.LogWarning(
                    "Actualizarea automata la {0} nu porneste: {1}", version, denied);
                return;
            }

            var r = updater.Submit("update", version);
            if (r.Ok)
                _logger.LogInformation(
                    "Actualizare automata ceruta: taldero Server {0} (nonce {1})", version, r.Nonce);
            else
                _logger.LogWarning(
                    "Actualizarea automata la {0} a fost refuzata: {1}", version, r.Error);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or OperationCanceledException or HttpRequestException)
        {
            _logger.LogWarning("Actualizarea automata a esuat: {0}", ex.Message);
        }
        finally
        {
            // Runs on every exit path, including the early returns, so the next tick can proceed.
            Volatile.Write(ref _busy, 0);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Cancelling _shutdown aborts a license check in progress. Running this twice, as
        // StopAsync and host disposal may, is harmless: the token source is only cancelled, never
        // disposed.
        _shutdown.Cancel();
        _timer?.Dispose();
    }
}
