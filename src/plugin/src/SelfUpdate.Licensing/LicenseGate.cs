using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SelfUpdate.Localization;

namespace SelfUpdate.Licensing;

/// <summary>
/// Poarta locală a licenței: ce permite clientul pornit de <see cref="LicenseEntryPoint"/>.
/// Fără client nu se permite nimic.
/// </summary>
public static class LicenseGate
{
    /// <summary>Clientul licențierii, setat la pornirea ei.</summary>
    public static LicenseClient? Client { get; set; }

    public static bool AllowsFull => Client?.AllowsFull ?? false;

    /// <summary>"no_key", "expired", "server_error" sau gol când licența e completă.</summary>
    public static string Reason => Client switch
    {
        null or { Mode: LicenseMode.None or LicenseMode.Pending } => "no_key",
        { AllowsFull: true } => string.Empty,
        { State.LastError: not null } => "server_error",
        _ => "expired",
    };

    /// <summary>Licență de dezvoltator, așa cum o marchează serverul.</summary>
    public static bool DevUnlocked => Client?.State.License?["dev"] is JsonValue dev && dev.TryGetValue<bool>(out var on) && on;

    /// <summary>Aruncă InvalidOperationException cu motivul, pentru oameni, când licența nu e completă.</summary>
    public static void Require()
    {
        if (!AllowsFull)
            throw new InvalidOperationException(Client?.LimitedCause
                ?? L.T("Licențierea nu a pornit.", "Licensing has not started."));
    }
}

/// <summary>Mascarea cheilor și tokenurilor înainte de orice afișare sau trimitere a jurnalului.</summary>
public static class LicenseSecurity
{
    // Chei de licență (grupuri separate de „-”), apoi valori după key=/token=/Bearer.
    private static readonly Regex Secrets = new(
        @"\b[A-Za-z0-9]{4,}(?:-[A-Za-z0-9]{4,}){3,}\b|(?i:\b(bearer\s+|\w*(?:key|token|secret|password)[""']?\s*[:=]\s*[""']?))[^\s""',;&]+",
        RegexOptions.Compiled);

    public static string Redact(string line)
        => Secrets.Replace(line, m => m.Groups[1].Value + "***");

    /// <summary>Rândurile care poartă un marcaj, mascate.</summary>
    public static IEnumerable<string> Select(IEnumerable<string> lines, IEnumerable<string> markers)
        => lines.Where(line => markers.Any(m => line.Contains(m, StringComparison.OrdinalIgnoreCase))).Select(Redact);
}
