// Stand-in for the Jellyfin server: no Jellyfin server can be installed here, so this small ASP.NET Core
// program does Jellyfin's part for the Self-Update plugin and no more. It gives the plugin the host services
// it calls (the other members throw NotSupportedException), logs like Jellyfin to log/log_yyyyMMdd.log,
// creates the plugin, calls its service registrator, serves its controllers (every caller counts as an
// administrator), runs its hosted services and runs a scheduled task on request by its Key.
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Serialization;
using MediaBrowser.Model.Tasks;
using SelfUpdate;
using Serilog;
using Serilog.Events;
using XmlSerializer = System.Xml.Serialization.XmlSerializer;

namespace JellyfinHost;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <param name="args">--datadir (default: jellyfin/ beside this project), --urls, --UICulture</param>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:8096");
        var root = Path.GetFullPath(builder.Configuration["datadir"] ?? Path.Combine(builder.Environment.ContentRootPath, "jellyfin"));
        var log = Path.Combine(root, "log");
        var plugins = Path.Combine(root, "plugins");
        var configurations = Path.Combine(plugins, "configurations");
        var data = Path.Combine(root, "data");
        foreach (var folder in new[] { log, configurations, data })
            Directory.CreateDirectory(folder);

        const string format = "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz}] [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}";
        builder.Host.UseSerilog((_, logger) => logger.MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning).MinimumLevel.Override("System", LogEventLevel.Warning)
            .WriteTo.Console(outputTemplate: format)
            .WriteTo.File(Path.Combine(log, "log_.log"), rollingInterval: RollingInterval.Day, outputTemplate: format));

        var idFile = Path.Combine(data, "device.txt");
        if (!File.Exists(idFile)) File.WriteAllText(idFile, Guid.NewGuid().ToString("N"));
        var systemId = File.ReadAllText(idFile);
        var serverConfiguration = new ServerConfiguration { UICulture = builder.Configuration["UICulture"] ?? "en-US" };

        var paths = Stand.For<IServerApplicationPaths>(new()
        {
            ["ProgramDataPath"] = _ => root,
            ["DataPath"] = _ => data,
            ["LogDirectoryPath"] = _ => log,
            ["PluginsPath"] = _ => plugins,
            ["PluginConfigurationsPath"] = _ => configurations,
        });
        var appHost = Stand.For<IServerApplicationHost>(new()
        {
            ["SystemId"] = _ => systemId,
            ["ApplicationVersionString"] = _ => typeof(IServerApplicationHost).Assembly.GetName().Version!.ToString(3),
            ["NotifyPendingRestart"] = _ =>
            {
                // Only prints a message; Jellyfin itself records that a restart is pending.
                Console.WriteLine("Jellyfin: a plugin was installed; it takes effect at the next start.");
                return null;
            },
        });
        var xml = Stand.For<IXmlSerializer>(new()
        {
            ["SerializeToFile"] = a =>
            {
                using var file = File.Create((string)a[1]!);
                new XmlSerializer(a[0]!.GetType()).Serialize(file, a[0]);
                return null;
            },
            ["DeserializeFromFile"] = a =>
            {
                using var file = File.OpenRead((string)a[1]!);
                return new XmlSerializer((Type)a[0]!).Deserialize(file);
            },
        });

        builder.Services.AddSingleton(appHost).AddSingleton<IApplicationPaths>(paths).AddSingleton(paths).AddSingleton(xml)
            .AddSingleton(Stand.For<IServerConfigurationManager>(new() { ["Configuration"] = _ => serverConfiguration }));
        builder.Services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() => new LicenseServerStandIn()));

        // What Jellyfin does with a plugin.
        var plugin = new Plugin(paths, xml);
        var assembly = plugin.GetType().Assembly;
        foreach (var type in assembly.GetExportedTypes().Where(typeof(IPluginServiceRegistrator).IsAssignableFrom))
            ((IPluginServiceRegistrator)Activator.CreateInstance(type)!).RegisterServices(builder.Services, appHost);
        builder.Services.AddControllers().AddApplicationPart(assembly)
            .AddJsonOptions(options => options.JsonSerializerOptions.PropertyNamingPolicy = null);
        builder.Services.AddAuthorization(options => options.AddPolicy("RequiresElevation", policy => policy.RequireAssertion(_ => true)));

        var app = builder.Build();
        app.MapControllers();
        var tasks = assembly.GetExportedTypes().Where(typeof(IScheduledTask).IsAssignableFrom)
            .Select(type => (IScheduledTask)ActivatorUtilities.CreateInstance(app.Services, type)).ToList();
        app.MapPost("/ScheduledTasks/Running/{key}", async (string key, CancellationToken ct) =>
        {
            if (tasks.FirstOrDefault(task => task.Key == key) is not { } task) return Results.NotFound();
            // Waits for the task to finish before answering and ignores its progress. Jellyfin's
            // own endpoint finds the task by its Id rather than its Key, starts it in the
            // background and answers at once.
            await task.ExecuteAsync(new Progress<double>(), ct);
            return Results.NoContent();
        });
        return app;
    }
}
