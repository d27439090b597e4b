/*
 * Creates the licence client when the host builds its hosted services, then publishes it through
 * LicenseGate and a static Instance once the host starts them. It also collects the plugin's
 * recent log lines and uploads them through that client.
 */
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using Microsoft.Extensions.Hosting;
using SelfUpdate.Localization;

namespace SelfUpdate.Licensing;

/// <summary>
/// Pornește licențierea: creează clientul și îl publică (LicenseGate, Instance).
/// </summary>
public sealed class LicenseEntryPoint : IHostedService
{
    private readonly IApplicationPaths _paths;

    public LicenseEntryPoint(IServerApplicationHost appHost, IApplicationPaths paths,
        IHttpClientFactory httpClientFactory, IServerConfigurationManager configuration)
    {
        L.Use(configuration);
        _paths = paths;
        // The plugin object must exist before this service is built, because its data folder holds
        // license.json and its assembly folder is the one a rollback edits.
        var plugin = Plugin.Instance!;
        Client = new LicenseClient(httpClientFactory.CreateClient("SelfUpdate"), appHost.SystemId, plugin.DataFolderPath,
            paths.PluginsPath, Path.GetDirectoryName(plugin.AssemblyFilePath)!, appHost.NotifyPendingRestart);
    }

    /// <summary>Punctul de intrare pornit, sau null.</summary>
    public static LicenseEntryPoint? Instance { get; private set; }

    public LicenseClient Client { get; }

    /// <summary>Setarea AutoUpdate a plugin-ului.</summary>
    public bool AutoUpdate => Plugin.Instance?.Configuration.AutoUpdate ?? false;

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Until this runs, LicenseGate has no client and allows nothing, even though the client
        // already exists.
        LicenseGate.Client = Client;
        Instance = this;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Trimite rândurile plugin-ului (ce arată Logs/Tail, mascate) la serverul de licențe.</summary>
    public async Task<string> SendLogsAsync(string reason, string? note)
    {
        // Takes the last 5000 lines the log tail would show and sends them without a cancellation
        // token.
        var tail = (PluginLogTail)new LogsController(_paths).GetPluginLogTail(new GetPluginLogTail { Lines = 5000 });
        return await Client.UploadLogsAsync(reason, note, tail.Text, CancellationToken.None).ConfigureAwait(false);
    }
}
