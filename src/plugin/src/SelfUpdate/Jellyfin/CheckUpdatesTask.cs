using Microsoft.Extensions.Logging;
using MediaBrowser.Model.Tasks;
using SelfUpdate.Localization;
using SelfUpdate.Updater;

namespace SelfUpdate.Jellyfin;

/// <summary>
/// Task programat: ruleaza zilnic (3:00) si CERE verificarea actualizarilor.
///
/// Nu executa nimic: trimite o cerere prin UpdaterService, iar kernel-ul
/// decide ce se face.
/// </summary>
public sealed class CheckUpdatesTask : IScheduledTask, IConfigurableScheduledTask
{
    private readonly ILogger _logger;

    /// <summary>Initializează cu configurarea serverului și loggerul.</summary>
    public CheckUpdatesTask(
        MediaBrowser.Controller.Configuration.IServerConfigurationManager configuration,
        ILoggerFactory loggerFactory)
    {
        L.Use(configuration);
        _logger = loggerFactory.CreateLogger("SelfUpdate");   // jurnalul Jellyfin: conține Self-Update
    }

    /// <inheritdoc />
    public string Name => L.T("Verifică actualizările taldero Server", "Check for taldero Server updates");

    /// <inheritdoc />
    public string Key => "SelfUpdateCheck";

    /// <inheritdoc />
    public string Description => L.T(
        "Verifică în depozitul taldero dacă există o versiune nouă a serverului. Nu instalează nimic (în afară de cazul în care actualizarea automată e pornită în pagina plugin-ului).",
        "Checks the taldero repository for a new server version. Installs nothing (unless automatic update is turned on in the plugin page).");

    /// <inheritdoc />
    public string Category => "taldero";

    /// <inheritdoc />
    public bool IsHidden => false;

    /// <inheritdoc />
    public bool IsEnabled => true;

    /// <inheritdoc />
    public bool IsLogged => true;

    /// <inheritdoc />
    public Task ExecuteAsync(IProgress<double> progress, CancellationToken cancellationToken)
    {
        var updater = UpdaterService.Default;
        var env = updater.Environment(refresh: true);

        // In afara mediului taldero nu exista kernel care sa verifice,
        // deci task-ul nu face nimic.
        if (env.Kind != EnvironmentKinds.Taldero)
        {
            _logger.LogInformation("Verificarea actualizarilor sarita: mediu {0}", env.Kind);
            progress.Report(100);
            return Task.CompletedTask;
        }

        var r = updater.Submit("check");

        if (r.Ok)
            _logger.LogInformation("Verificare taldero Server ceruta (nonce {0})", r.Nonce);
        else
            _logger.LogInformation("Verificarea taldero Server nu a fost ceruta: {0}", r.Error);

        // Nu asteptam executia cererii.
        progress.Report(100);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public IEnumerable<TaskTriggerInfo> GetDefaultTriggers()
    {
        // Zilnic, 3:00 local.
        yield return new TaskTriggerInfo
        {
            Type = TaskTriggerInfoType.DailyTrigger,
            TimeOfDayTicks = TimeSpan.FromHours(3).Ticks
        };
    }
}
