namespace SelfUpdate.Updater;

/// <summary>
/// Mediile recunoscute de plugin.
/// </summary>
public static class EnvironmentKinds
{
    /// <summary>Mediu taldero (kernel cu actualizările).</summary>
    public const string Taldero = "taldero";
    /// <summary>Mediu taldero fără actualizator instalat.</summary>
    public const string TalderoNoUpdater = "taldero-no-updater";
    /// <summary>Jellyfin simplu.</summary>
    public const string Jellyfin = "jellyfin";
}
