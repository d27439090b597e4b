namespace SelfUpdate.Licensing;

/// <summary>
/// Modurile licențierii, de la permisiv la blocat.
/// </summary>
public enum LicenseMode
{
    /// <summary>0 = gratuit.</summary>
    None = 0,
    Pending,
    Trial,
    Active,
    PastDue,
    Limited,
    Locked
}
