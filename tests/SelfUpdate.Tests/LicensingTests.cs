using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using JellyfinHost;
using MediaBrowser.Common.Configuration;
using Microsoft.AspNetCore.Mvc;
using SelfUpdate.Licensing;
using SelfUpdate.Localization;

namespace SelfUpdate.Tests;

/// <summary>The licence client against the licence server's stand-in (it refuses) or no server at all.</summary>
public sealed class LicensingTests : IDisposable
{
    private const string Key = "SUJF-ABCD-EFGH-IJKL";
    private readonly string _dir = Directory.CreateTempSubdirectory("selfupdate-licence").FullName;
    private int _restarts;

    public LicensingTests() => L.UseCulture("en-US");

    public void Dispose() => Directory.Delete(_dir, true);

    private LicenseClient Client(HttpMessageHandler? server = null)
        => new(new HttpClient(server ?? new LicenseServerStandIn()), "server-1", Path.Combine(_dir, "data"),
            Path.Combine(_dir, "plugins"), Path.Combine(_dir, "running"), () => _restarts++);

    [Fact]
    public void ModeFollowsTheStateAndTheClock()
    {
        var client = Client();
        var state = client.State;
        Assert.Equal(LicenseMode.None, client.Mode);
        state.ClaimToken = "claim";
        Assert.Equal(LicenseMode.Pending, client.Mode);
        state.LicenseKey = Key;
        state.License = new JsonObject { ["status"] = "trial" };
        state.ExpiresAt = DateTimeOffset.UtcNow.AddDays(1);
        Assert.Equal(LicenseMode.Trial, client.Mode);
        state.License["status"] = "active";
        Assert.Equal(LicenseMode.Active, client.Mode);
        state.ExpiresAt = DateTimeOffset.UtcNow.AddDays(-1);
        state.GraceUntil = DateTimeOffset.UtcNow.AddDays(1);
        Assert.True(client.Mode == LicenseMode.PastDue && client.AllowsFull && client.LimitedCause == null);
        state.GraceUntil = DateTimeOffset.UtcNow.AddMinutes(-1);
        Assert.True(client.Mode == LicenseMode.Limited && !client.AllowsFull && client.LimitedCause != null);
        state.GraceUntil = DateTimeOffset.UtcNow.AddDays(1);
        state.LockedRunning = LicenseConfig.PluginVersion;
        Assert.True(client.IsLocked && !client.AllowsFull);
        state.LockedRunning = null;
        state.License["status"] = "revoked";
        Assert.Equal(LicenseMode.Limited, client.Mode);
    }

    [Fact]
    public async Task ServerRefusalsKeepTheKeyAndGrantNothing()
    {
        var client = Client();
        client.State.LicenseKey = Key;
        client.State.ClaimToken = "claim";
        client.State.LatestVersion = "99.0.0.0";
        client.State.LatestDownloadAllowed = true;
        client.State.RollbackVersion = "0.9.0.0";
        client.State.RollbackUrl = LicenseConfig.ServerUrl + "download";
        client.State.RollbackAllowed = true;

        Assert.Equal("refused", await client.ManualCheckAsync(CancellationToken.None));
        Assert.True(client.State.LastCheckAt != null && client.State.LastCheckOkAt == null && client.State.LastError == null);
        Assert.Equal("The licence server refused the request.", client.ActionError);
        Assert.Equal(client.ActionError, await client.EnsureFreshAsync("update", CancellationToken.None));
        foreach (var action in new Func<CancellationToken, Task<string>>[] { client.DeactivateAsync, client.ClaimAsync, client.UpdateAsync, client.RollbackAsync })
            Assert.Equal("refused", await action(CancellationToken.None));
        Assert.Equal(Key, client.State.LicenseKey);
        Assert.Equal("claim", client.State.ClaimToken);
        Assert.False(Directory.Exists(Path.Combine(_dir, "plugins")));
        Assert.Equal(0, _restarts);
    }

    [Fact]
    public async Task AnUnreachableServerIsAFailureNotARefusal()
    {
        var client = Client(new Unreachable());
        client.State.LicenseKey = Key;
        Assert.Equal("failed", await client.ManualCheckAsync(CancellationToken.None));
        Assert.Equal(client.ActionError, client.State.LastError);
        var flow = await client.StartTrialAsync("admin@example.org", "monthly", "jf-bundle", "en", CancellationToken.None);
        Assert.Equal(0, (int)flow["http"]!);
        Assert.NotNull((string?)flow["message"]);
    }

    [Fact]
    public void PackageInstallsAsItsOwnVersionAndARollbackRetiresTheRunningOne()
    {
        var client = Client();
        Directory.CreateDirectory(Path.Combine(_dir, "running"));
        File.WriteAllText(Path.Combine(_dir, "running", "meta.json"), """{"name":"Self-Update","status":"Active"}""");
        client.Install(Package(), "1.1.0.0", rollback: false);
        Assert.True(File.Exists(Path.Combine(_dir, "plugins", "Self-Update_1.1.0.0", "SelfUpdate.dll")));
        Assert.Contains("Active", File.ReadAllText(Path.Combine(_dir, "running", "meta.json")));

        client.Install(Package(), "0.9.0.0", rollback: true);
        var meta = JsonNode.Parse(File.ReadAllText(Path.Combine(_dir, "running", "meta.json")))!;
        Assert.Equal("Deleted", (string?)meta["status"]);
        Assert.Equal("Self-Update", (string?)meta["name"]);
        Assert.Equal(2, _restarts);
    }

    [Fact]
    public void ForgetDropsKeyAndLicenceButKeepsLogConsent()
    {
        var client = Client();
        client.State.LicenseKey = Key;
        client.State.License = new JsonObject { ["status"] = "active" };
        client.SetAutoSendLogs(true);
        client.Forget();
        var reloaded = Client().State;
        Assert.True(reloaded.LicenseKey == null && reloaded.License == null && reloaded.AutoSendLogs);
    }

    [Fact]
    public void KeysAndTokensAreMaskedWhereverTheyStand()
    {
        Assert.Equal("activated ***", LicenseSecurity.Redact("activated " + Key));
        Assert.Equal("LicenseKey=*** token: \"***\" Authorization: Bearer ***",
            LicenseSecurity.Redact("LicenseKey=abc123 token: \"xyz\" Authorization: Bearer eyJhbGc.x"));
        Assert.Equal(["SelfUpdate: key=***"], LicenseSecurity.Select(["other: key=1", "SelfUpdate: key=2"], ["selfupdate"]));
    }

    [Fact]
    public void LogTailAndExportShowOnlyOurLinesMasked()
    {
        var logs = new LogsController(Stand.For<IApplicationPaths>(new() { ["LogDirectoryPath"] = _ => Path.Combine(_dir, "log") }));
        Assert.Equal("—", ((PluginLogTail)logs.GetPluginLogTail(new GetPluginLogTail())).File);
        Assert.Throws<FileNotFoundException>(() => logs.GetPluginLogExport(new GetPluginLogExport()));

        Directory.CreateDirectory(Path.Combine(_dir, "log"));
        File.WriteAllLines(Path.Combine(_dir, "log", "log_20261210.log"),
            ["[INF] Main: started", $"[INF] SelfUpdate: activated {Key}", "[INF] SelfUpdate: check requested"]);
        var tail = (PluginLogTail)logs.GetPluginLogTail(new GetPluginLogTail { Lines = 20 });
        Assert.Equal(("log_20261210.log", 2), (tail.File, tail.TotalLines));
        Assert.Equal("[INF] SelfUpdate: activated ***\n[INF] SelfUpdate: check requested", tail.Text);

        var zip = (FileContentResult)logs.GetPluginLogExport(new GetPluginLogExport());
        using var entry = new ZipArchive(new MemoryStream(zip.FileContents)).Entries.Single().Open();
        var redacted = new StreamReader(entry).ReadToEnd();
        Assert.EndsWith(".zip", zip.FileDownloadName);
        Assert.EndsWith(tail.Text, redacted);
        Assert.DoesNotContain("Main: started", redacted);

        var gz = (FileContentResult)logs.GetPluginLogExport(new GetPluginLogExport { Full = true, Format = "gz" });
        var full = new StreamReader(new GZipStream(new MemoryStream(gz.FileContents), CompressionMode.Decompress)).ReadToEnd();
        Assert.EndsWith(".txt.gz", gz.FileDownloadName);
        Assert.Contains("Main: started", full);
        Assert.DoesNotContain(Key, full);
    }

    private static MemoryStream Package()
    {
        var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        using (var dll = zip.CreateEntry("SelfUpdate.dll").Open())
            dll.Write(Encoding.UTF8.GetBytes("plugin"));
        stream.Position = 0;
        return stream;
    }

    private sealed class Unreachable : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => throw new HttpRequestException("no route to the licence server");
    }
}
