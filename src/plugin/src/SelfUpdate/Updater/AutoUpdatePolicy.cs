namespace SelfUpdate.Updater;

/// <summary>
/// Decide dacă autoactualizarea pornește acum și spre ce versiune.
/// </summary>
public static class AutoUpdatePolicy
{
    /// <summary>
    /// Ultima versiune din status.json, sau null dacă: e oprită, nu e ora setată, a rulat azi,
    /// nu e taldero, licența nu permite, rulează ceva, ori versiunea nu e mai nouă și disponibilă.
    /// </summary>
    public static string? VersionToInstall(bool autoUpdate, int hour, DateTime now, DateOnly? lastRunDay,
        string kind, bool allowsFull, StatusSnapshot snapshot)
    {
        if (!autoUpdate || now.Hour != hour || lastRunDay == DateOnly.FromDateTime(now)
            || kind != EnvironmentKinds.Taldero || !allowsFull || RequestGuard.IsBusy(snapshot, new DateTimeOffset(now)))
            return null;

        var status = snapshot.Status;
        return status?.Latest is { } latest && status.Available?.Contains(latest) == true
            && IsNewer(latest, status.Installed) ? latest : null;
    }

    /// <summary>Comparație numerică; sufixul de după „-” nu contează.</summary>
    private static bool IsNewer(string latest, string? installed)
        => Version.TryParse(latest.Split('-')[0], out var a)
            && Version.TryParse(installed?.Split('-')[0], out var b) && a > b;
}
