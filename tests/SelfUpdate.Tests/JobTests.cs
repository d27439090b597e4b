using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SelfUpdate.Licensing;
using SelfUpdate.Updater;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelfUpdate.Tests;

/// <summary>The plugin as the Jellyfin host stand-in loads it, on a data folder of its own.</summary>
public sealed class HostFixture : IAsyncLifetime
{
    private readonly string _dataDir = Directory.CreateTempSubdirectory("selfupdate-host").FullName;
    private Microsoft.AspNetCore.Builder.WebApplication _app = null!;

    public HttpClient Http { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        _app = JellyfinHost.Program.Build(["--datadir", _dataDir, "--urls", "http://127.0.0.1:0", "--UICulture", "en-US"]);
        await _app.StartAsync();
        Http = new HttpClient { BaseAddress = new Uri(_app.Urls.First()) };
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        Directory.Delete(_dataDir, true);
    }
}

/// <summary>Each job from its start, over HTTP, on a machine without taldero and without a licence.</summary>
public sealed class JobTests(HostFixture host) : IClassFixture<HostFixture>
{
    private async Task<JsonElement> Post(string path, object body)
    {
        var response = await host.Http.PostAsJsonAsync("/SelfUpdate/" + path, body);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private async Task<JsonElement> Get(string path) => await host.Http.GetFromJsonAsync<JsonElement>("/SelfUpdate/" + path);

    [Fact]
    public void PluginLoadsWithItsConfigurationAndLicensing()
    {
        var plugin = Plugin.Instance!;
        Assert.False(plugin.Configuration.AutoUpdate);
        Assert.InRange(plugin.Configuration.AutoUpdateHour, 0, 23);
        Assert.EndsWith(Path.Combine("plugins", "SelfUpdate"), plugin.DataFolderPath);
        Assert.Same(LicenseEntryPoint.Instance!.Client, LicenseGate.Client);
    }

    [Fact]
    public async Task StatusShowsEnvironmentAndLicence()
    {
        var status = await Get("Status");
        Assert.Equal(EnvironmentKinds.Jellyfin, status.GetProperty("Environment").GetString());
        Assert.False(status.GetProperty("UpdaterInstalled").GetBoolean());
        Assert.False(status.GetProperty("AllowsFull").GetBoolean());
        Assert.Equal("no_key", status.GetProperty("LicenseReason").GetString());
        Assert.Equal(Plugin.Instance!.Configuration.AutoUpdateHour, status.GetProperty("AutoUpdateHour").GetInt32());
    }

    [Fact]
    public async Task CheckSaysWhyNotOnPlainJellyfin()
    {
        var result = await Post("Check", new { });
        Assert.False(result.GetProperty("Ok").GetBoolean());
        Assert.Contains("official Jellyfin", result.GetProperty("Error").GetString());
    }

    [Theory]
    [InlineData("Update")]
    [InlineData("Rollback")]
    public async Task UpdateAndRollbackCheckTheVersionThenStopAtTheLicence(string action)
    {
        Assert.Contains("Invalid version", (await Post(action, new { Version = "10.11;reboot" })).GetProperty("Error").GetString());
        var result = await Post(action, new { Version = "10.11.2" });
        Assert.False(result.GetProperty("Ok").GetBoolean());
        Assert.Equal(LicenseGate.Client!.LimitedCause, result.GetProperty("Error").GetString());
    }

    [Fact]
    public async Task CheckTaskRunsAndIsSkippedOutsideTaldero()
    {
        var run = await host.Http.PostAsync("/ScheduledTasks/Running/SelfUpdateCheck", null);
        Assert.Equal(HttpStatusCode.NoContent, run.StatusCode);
        var tail = await Get("License/Logs/Tail?Lines=50");
        Assert.Contains("Verificarea actualizarilor sarita: mediu jellyfin", tail.GetProperty("Text").GetString());
    }

    [Fact]
    public async Task AutoUpdateStopsAtTheLicence()
        => Assert.Equal(LicenseGate.Client!.LimitedCause, await ActionLicense.CheckAsync("update", CancellationToken.None));

    [Fact]
    public async Task LicenseStatusShowsNoLicence()
    {
        var status = await Get("License/Status");
        Assert.Equal("None", status.GetProperty("Mode").GetString());
        Assert.Equal(LicenseConfig.PluginVersion, status.GetProperty("PluginVersion").GetString());
        Assert.Equal(LicenseGate.Client!.ServerId, status.GetProperty("ServerId").GetString());
    }

    [Theory]
    [InlineData("Trial")]
    [InlineData("Checkout")]
    public async Task TrialAndCheckoutAreAnsweredByTheLicenceServer(string flow)
    {
        var result = await Post("License/" + flow, new { Email = "admin@example.org", Locale = "en" });
        Assert.Equal("refused", result.GetProperty("Status").GetString());
        Assert.False(string.IsNullOrEmpty(result.GetProperty("Message").GetString()));
    }

    [Fact]
    public async Task ActivationKeepsNoKeyTheServerRefuses()
    {
        var refused = await Post("License/Activate", new { Key = "SUJF-ABCD-EFGH-IJKL" });
        Assert.Equal("refused", refused.GetProperty("LastAction").GetString());
        Assert.Equal(JsonValueKind.Null, refused.GetProperty("KeyMasked").ValueKind);
        Assert.NotNull(refused.GetProperty("LastCheckAt").GetString());
        Assert.Equal("none", (await Post("License/Activate", new { Key = " " })).GetProperty("LastAction").GetString());
    }

    [Theory]
    [InlineData("Check")]
    [InlineData("Deactivate")]
    [InlineData("Claim")]
    [InlineData("Update")]
    [InlineData("Rollback")]
    public async Task LicenceActionsWithoutAKeyDoNothing(string action)
    {
        var status = await Post("License/" + action, new { });
        Assert.Equal("none", status.GetProperty("LastAction").GetString());
        Assert.False(string.IsNullOrEmpty(status.GetProperty("ActionError").GetString()));
    }

    [Fact]
    public async Task ForgetAnswersTheStatus()
        => Assert.Equal("forgotten", (await Post("License/Forget", new { })).GetProperty("LastAction").GetString());

    [Fact]
    public async Task LogsAreSentAndConsentIsKept()
    {
        Assert.Equal("refused", (await Post("License/Logs/Send", new { Note = "help" })).GetProperty("Status").GetString());
        Assert.True((await Post("License/Logs/Consent", new { Enabled = true })).GetProperty("AutoSendLogs").GetBoolean());
        Assert.False((await Post("License/Logs/Consent", new { Enabled = false })).GetProperty("AutoSendLogs").GetBoolean());
    }
}
