using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;
using Microsoft.Extensions.DependencyInjection;
using SelfUpdate.Jellyfin;
using SelfUpdate.Licensing;

namespace SelfUpdate;

/// <summary>
/// Plugin-ul Self-Update: creat de Jellyfin la pornire.
/// </summary>
public sealed class Plugin : BasePlugin<PluginConfiguration>
{
    public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
        : base(applicationPaths, xmlSerializer)
    {
        Instance = this;
    }

    /// <summary>Instanța creată de Jellyfin, sau null înainte de încărcare.</summary>
    public static Plugin? Instance { get; private set; }

    /// <inheritdoc />
    public override string Name => "Self-Update";

    /// <inheritdoc />
    public override Guid Id => new("5e1f0a7d-3c2b-4d8e-9f61-7a2b4c8d9e10");
}

/// <summary>Setările plugin-ului, salvate de Jellyfin ca XML.</summary>
public sealed class PluginConfiguration : BasePluginConfiguration
{
    /// <summary>Actualizarea automată a taldero Server; oprită implicit.</summary>
    public bool AutoUpdate { get; set; }

    /// <summary>Ora locală (0–23) la care rulează actualizarea automată.</summary>
    public int AutoUpdateHour { get; set; } = 4;
}

/// <summary>Înregistrează serviciile plugin-ului în gazda Jellyfin.</summary>
public sealed class PluginServiceRegistrator : IPluginServiceRegistrator
{
    /// <inheritdoc />
    public void RegisterServices(IServiceCollection serviceCollection, IServerApplicationHost applicationHost)
    {
        serviceCollection.AddHostedService<LicenseEntryPoint>();
        serviceCollection.AddHostedService<AutoUpdateService>();
    }
}
