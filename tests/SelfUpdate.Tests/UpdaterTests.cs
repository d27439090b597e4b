using System.Text.Json.Nodes;
using SelfUpdate.Localization;
using SelfUpdate.Updater;

namespace SelfUpdate.Tests;

/// <summary>The updater side on a temp state folder: what reaches the root updater, and what does not.</summary>
public sealed class UpdaterTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selfupdate").FullName;

    public UpdaterTests() => L.UseCulture("en-US");

    private UpdaterPaths Paths => new(_dir, Path.Combine(_dir, "update.sh"));

    public void Dispose() => Directory.Delete(_dir, true);

    private UpdaterService Taldero(bool script = true, bool writable = true, string? lastCheck = null)
        => new(new FakeProbe("taldero", script, writable), Paths, lastCheckFile: () => lastCheck);

    private JsonNode Request() => JsonNode.Parse(File.ReadAllText(Paths.RequestFile))!;

    private void Age(string file, TimeSpan age) => File.SetLastWriteTimeUtc(file, DateTime.UtcNow - age - TimeSpan.FromMinutes(1));

    [Fact]
    public void CheckUpdateAndRollbackBecomeRequestsForTheRootUpdater()
    {
        var updater = Taldero();
        var check = updater.Submit("check");
        Assert.True(check.Ok);
        Assert.Equal("check", (string?)Request()["action"]);
        Assert.Equal(check.Nonce, (string?)Request()["nonce"]);
        Assert.Null((string?)Request()["version"]);

        foreach (var action in new[] { "update", "rollback" })
        {
            Age(Paths.RequestFile, RequestGuard.PendingWindow);
            Assert.True(updater.Submit(action, " 10.11.2 ").Ok);
            Assert.Equal(action, (string?)Request()["action"]);
            Assert.Equal("10.11.2", (string?)Request()["version"]);
        }
    }

    [Fact]
    public void SubmitSaysWhyNot()
    {
        Assert.Contains("Unknown action", Taldero().Submit("install").Error);
        Assert.Contains("Invalid version", Taldero().Submit("update", "1.2;reboot").Error);
        Assert.Contains("official Jellyfin", new UpdaterService(new FakeProbe(null), Paths).Submit("check").Error);
        Assert.Contains("not writable", Taldero(writable: false).Submit("check").Error);
        Assert.Contains("not installed", Taldero(script: false).Submit("check").Error);
        Assert.False(File.Exists(Paths.RequestFile));
    }

    [Fact]
    public void GuardRefusesWhileBusyOrPendingUntilTheyGoStale()
    {
        var updater = Taldero();
        Assert.True(updater.Submit("check").Ok);
        Assert.Contains("still waiting", updater.Submit("check").Error);
        Age(Paths.RequestFile, RequestGuard.PendingWindow);
        File.WriteAllText(Paths.StatusFile, """{"state":"running"}""");
        Assert.Contains("already running", updater.Submit("check").Error);
        Age(Paths.StatusFile, RequestGuard.RunningStale);
        Assert.True(updater.Submit("check").Ok);
    }

    [Theory]
    [InlineData(null, true, true, EnvironmentKinds.Jellyfin)]
    [InlineData("jellyfin", true, true, EnvironmentKinds.Jellyfin)]
    [InlineData("taldero", true, true, EnvironmentKinds.Taldero)]
    [InlineData("taldero", false, true, EnvironmentKinds.TalderoNoUpdater)]
    [InlineData("taldero", true, false, EnvironmentKinds.TalderoNoUpdater)]
    public void DetectsTheEnvironment(string? edition, bool script, bool writable, string kind)
    {
        var environment = EnvironmentDetector.Detect(new FakeProbe(edition, script, writable), Paths);
        Assert.Equal(kind, environment.Kind);
        Assert.Equal(kind == EnvironmentKinds.Taldero, environment.UpdaterInstalled);
        Assert.Equal(edition is null ? null : "Server-20261201", environment.Revision);
    }

    [Fact]
    public void SystemProbeReadsTheEditionFileAndTriesTheFolder()
    {
        var file = Path.Combine(_dir, "edition.json");
        var probe = new SystemProbe(file);
        Assert.Null(probe.Edition());
        File.WriteAllText(file, """{"kind":"taldero","revision":"Server-20261201","features":["updater"]}""");
        Assert.Equal("taldero", probe.Edition()!.Value.kind);
        Assert.Equal(["updater"], probe.Edition()!.Value.features);
        Assert.Equal("Server-20261201", probe.Revision());
        File.WriteAllText(file, """{"kind":""");
        Assert.Null(probe.Edition());

        Assert.True(probe.DirectoryWritable(_dir));
        Assert.False(probe.DirectoryWritable(Path.Combine(_dir, "missing")));
        Assert.Equal([file], Directory.GetFiles(_dir));
    }

    [Theory]
    [InlineData("10.11.2", true)]
    [InlineData("10.11.2-rc1", true)]
    [InlineData("v10.11", false)]
    [InlineData("10..11", false)]
    [InlineData("10.11.2\n", false)]
    [InlineData("10.11-rc1;reboot", false)]
    [InlineData("10.11-averyveryverylongsuffix", false)]
    public void OnlySafeVersionsReachTheScript(string version, bool valid)
        => Assert.Equal(valid, UpdateRequest.IsValidVersion(version));

    [Fact]
    public void StatusFileIsReadDefensivelyAndAFullCheckIsRemembered()
    {
        var updater = Taldero(lastCheck: Path.Combine(_dir, "data", "lastcheck.json"));
        Assert.False(updater.ReadStatus().Exists);
        foreach (var corrupt in new[] { "{not json", "[]", """{"state":"exploded"}""" })
        {
            File.WriteAllText(Paths.StatusFile, corrupt);
            var snapshot = updater.ReadStatus();
            Assert.True(snapshot.Exists && snapshot.Corrupt && snapshot.ReadError != null);
        }

        File.WriteAllText(Paths.StatusFile,
            """{"state":"ok","installed":"10.11.1","latest":"10.11.2","available":["10.11.2",3," "],"nonce":"","at":"2026-12-10T03:00:00Z"}""");
        var status = updater.ReadStatus().Status!;
        Assert.Equal(["10.11.2"], status.Available!);
        Assert.Null(status.Nonce);
        Assert.Equal(new DateTimeOffset(2026, 12, 10, 3, 0, 0, TimeSpan.Zero), status.At);
        File.Delete(Paths.StatusFile);
        Assert.Equal("10.11.2", updater.LastCheck()!.Latest);
    }

    [Fact]
    public void AutoUpdatePicksANewerAvailableVersionOnlyWhenEverythingAgrees()
    {
        var now = new DateTime(2026, 12, 10, 4, 30, 0);
        var status = new UpdateStatus { State = UpdateStates.Ok, Installed = "10.11.1", Latest = "10.11.2", Available = ["10.11.2"] };
        var snapshot = new StatusSnapshot { Exists = true, WrittenAt = DateTimeOffset.Now, Status = status };
        string? Pick(bool on = true, int hour = 4, DateOnly? lastRun = null, string kind = EnvironmentKinds.Taldero, bool licensed = true)
            => AutoUpdatePolicy.VersionToInstall(on, hour, now, lastRun, kind, licensed, snapshot);

        Assert.Equal("10.11.2", Pick());
        Assert.Null(Pick(on: false));
        Assert.Null(Pick(hour: 5));
        Assert.Null(Pick(lastRun: DateOnly.FromDateTime(now)));
        Assert.Equal("10.11.2", Pick(lastRun: DateOnly.FromDateTime(now).AddDays(-1)));
        Assert.Null(Pick(kind: EnvironmentKinds.TalderoNoUpdater));
        Assert.Null(Pick(licensed: false));
        status.Available = ["10.11.1"];
        Assert.Null(Pick());
        status.Available = ["10.11.2"];
        status.Installed = "10.11.2";
        Assert.Null(Pick());
        status.Installed = "10.11.1";
        status.State = UpdateStates.Running;
        Assert.Null(Pick());
    }

    [Fact]
    public void TextsFollowTheServerCulture()
    {
        foreach (var (culture, expected) in new[] { ("", "ro"), ("ro-RO", "ro"), ("en-US", "en") })
        {
            L.UseCulture(culture);
            Assert.Equal(expected, L.T("ro", "en"));
        }
    }

    private sealed class FakeProbe(string? edition, bool script = true, bool writable = true) : IEnvironmentProbe
    {
        public (string kind, string[] features)? Edition() => edition is null ? null : (edition, ["updater"]);

        public string? Revision() => "Server-20261201";

        public bool FileExists(string path) => script;

        public bool DirectoryWritable(string path) => writable;
    }
}
