using SelfUpdate.Licensing;
using SelfUpdate.Localization;

namespace SelfUpdate.Licensing;

/// <summary>
/// Stratul licențierii pentru acțiunile plugin-ului de pe server:
/// autoactualizarea și acțiunile manuale.
///
/// Întâi poarta locală a licenței, apoi verificarea la serverul de
/// licență. Licență dezvoltator sau client neinițializat: fără
/// verificare la server.
/// </summary>
public static class ActionLicense
{
    /// <summary>
    /// Motivul refuzului, sau null = se poate.
    /// <paramref name="purpose"/> e scopul transmis verificării la server
    /// (de ex. "update"/"rollback").
    /// </summary>
    public static async Task<string?> CheckAsync(string purpose, CancellationToken ct)
    {
        try { LicenseGate.Require(); }
        catch (InvalidOperationException ex) { return ex.Message; }

        if (LicenseGate.DevUnlocked || LicenseGate.Client is null) return null;
        return await LicenseGate.Client.EnsureFreshAsync(purpose, ct).ConfigureAwait(false);
    }
}
