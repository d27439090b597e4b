using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using SelfUpdate.Localization;

namespace SelfUpdate.Updater;

/// <summary>
/// Unde stă actualizatorul taldero: folderul de stare (request.json, status.json) și scriptul root.
/// </summary>
public sealed record UpdaterPaths(string StateDirectory, string Script)
{
    public static UpdaterPaths Default { get; } = new("/var/lib/taldero-update", "/usr/lib/taldero-server/update.sh");

    /// <summary>Cererea pe care o preia actualizatorul.</summary>
    public string RequestFile => Path.Combine(StateDirectory, "request.json");

    /// <summary>Răspunsul actualizatorului.</summary>
    public string StatusFile => Path.Combine(StateDirectory, "status.json");
}

/// <summary>Rezultatul unei cereri către actualizator.</summary>
public sealed class SubmitResult
{
    public bool Ok { get; init; }
    public string? Nonce { get; init; }
    public string? Action { get; init; }
    public string? Version { get; init; }
    /// <summary>Motivul refuzului, pentru oameni.</summary>
    public string? Error { get; init; }

    public static SubmitResult Fail(string error) => new() { Error = error };
}

/// <summary>Acțiunile pe care actualizatorul le acceptă.</summary>
public static class UpdateActions
{
    public const string Check = "check";
    public const string Update = "update";
    public const string Rollback = "rollback";

    public static bool IsValid(string? action) => action is Check or Update or Rollback;
}

/// <summary>request.json: mesajul către actualizatorul root.</summary>
public static class UpdateRequest
{
    // Ajunge la un script root: cifre și puncte, cel mult un sufix scurt -litere/cifre.
    private static readonly Regex VersionPattern = new(@"^[0-9]+(\.[0-9]+)*(-[A-Za-z0-9]{1,16})?\z");

    public static bool IsValidVersion(string? version) => version is { Length: <= 64 } && VersionPattern.IsMatch(version);

    public static string NewNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>Scrie cererea atomic: fișier temporar, apoi mutare.</summary>
    public static void Write(UpdaterPaths paths, string action, string? version, string nonce)
    {
        var text = JsonSerializer.Serialize(new Dictionary<string, string?>
        {
            ["action"] = action,
            ["version"] = version,
            ["nonce"] = nonce,
            ["at"] = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture),
        });
        var tmp = paths.RequestFile + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, paths.RequestFile, overwrite: true);
    }
}

/// <summary>O singură cerere pe rând: nici peste o rulare, nici peste o cerere nepreluată.</summary>
public static class RequestGuard
{
    /// <summary>Cât timp o cerere scrisă așteaptă actualizatorul.</summary>
    public static readonly TimeSpan PendingWindow = TimeSpan.FromMinutes(5);

    /// <summary>După atât, un status „running” nerescris e considerat mort.</summary>
    public static readonly TimeSpan RunningStale = TimeSpan.FromHours(2);

    public static bool IsBusy(StatusSnapshot snapshot, DateTimeOffset now)
        => snapshot.Status?.State == UpdateStates.Running && now - (snapshot.WrittenAt ?? now) < RunningStale;

    /// <summary>Motivul refuzului, sau null = cererea poate pleca.</summary>
    public static string? Check(StatusSnapshot snapshot, DateTimeOffset? pendingAt, DateTimeOffset now)
    {
        if (IsBusy(snapshot, now))
            return L.T("Actualizatorul lucrează deja. Așteaptă să termine.", "The updater is already running. Wait for it to finish.");
        if (pendingAt is { } at && now - at < PendingWindow)
            return L.T("O cerere anterioară așteaptă încă actualizatorul.", "An earlier request is still waiting for the updater.");
        return null;
    }
}
