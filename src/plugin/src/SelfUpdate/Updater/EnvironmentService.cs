using System.Text.Json;

namespace SelfUpdate.Updater;

/// <summary>
/// Sursele de date ale mediului, abstractizate pentru teste.
/// </summary>
public interface IEnvironmentProbe
{
    /// <summary>null = ediția lipsește sau e malformată.</summary>
    (string kind, string[] features)? Edition();
    bool FileExists(string path);
    bool DirectoryWritable(string path);
    /// <summary>Revizia din ediție (Server-YYYYmmdd), sau null.</summary>
    string? Revision();
}

/// <summary>
/// Sistemul real: ediția din /etc/taldero/edition.json și fișierele actualizatorului.
/// </summary>
public sealed class SystemProbe(string editionFile = "/etc/taldero/edition.json") : IEnvironmentProbe
{
    private sealed record EditionFile(string? Kind, string? Revision, string[]? Features);

    /// <inheritdoc />
    public (string kind, string[] features)? Edition()
        => Read() is { Kind: { } kind } edition ? (kind, edition.Features ?? []) : null;

    /// <inheritdoc />
    public string? Revision() => Read()?.Revision;

    /// <inheritdoc />
    public bool FileExists(string path) => File.Exists(path);

    /// <inheritdoc />
    public bool DirectoryWritable(string path)
    {
        try
        {
            // The unique name keeps concurrent probes from colliding. Only IO and access errors
            // count as not writable; other exceptions propagate.
            var probe = Path.Combine(path, ".write-test-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private EditionFile? Read()
    {
        try
        {
            // Web options match camelCase property names case-insensitively. An unreadable or
            // malformed file gives null, and so does a JSON literal null.
            return JsonSerializer.Deserialize<EditionFile>(File.ReadAllText(editionFile), JsonSerializerOptions.Web);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}

/// <summary>Configurația serverului, așa cum o vede actualizatorul.</summary>
public sealed class EnvironmentInfo
{
    /// <summary>Unul din <see cref="EnvironmentKinds"/>.</summary>
    public string Kind { get; init; } = EnvironmentKinds.Jellyfin;
    public string? Revision { get; init; }
    public string[] Features { get; init; } = [];
    public bool ScriptPresent { get; init; }
    public bool DirectoryWritable { get; init; }
    /// <summary>Scriptul există și folderul de stare se poate scrie.</summary>
    public bool UpdaterInstalled => Kind == EnvironmentKinds.Taldero;
}

/// <summary>Deduce mediul din ediție și din fișierele actualizatorului.</summary>
public static class EnvironmentDetector
{
    /// <summary>
    /// All three probes always run, even without an edition. A missing edition or any kind other
    /// than taldero gives jellyfin. Taldero needs both the script and a writable state directory,
    /// otherwise it is taldero-no-updater.
    /// </summary>
    public static EnvironmentInfo Detect(IEnvironmentProbe probe, UpdaterPaths paths)
    {
        var edition = probe.Edition();
        var script = probe.FileExists(paths.Script);
        var writable = probe.DirectoryWritable(paths.StateDirectory);
        return new EnvironmentInfo
        {
            Kind = edition?.kind != EnvironmentKinds.Taldero ? EnvironmentKinds.Jellyfin
                : script && writable ? EnvironmentKinds.Taldero : EnvironmentKinds.TalderoNoUpdater,
            Revision = edition is null ? null : probe.Revision(),
            Features = edition?.features ?? [],
            ScriptPresent = script,
            DirectoryWritable = writable,
        };
    }
}
