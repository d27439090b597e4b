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

/// <summary>Body pentru POST License/Logs/Send.</summary>
public sealed class PostPluginLogSend
{
    /// <summary>Nota utilizatorului, trimisă cu jurnalul.</summary>
    public string? Note { get; set; }
}

/// <summary>Body pentru POST License/Logs/Consent.</summary>
public sealed class PostPluginLogConsent
{
    public bool Enabled { get; set; }
}

/// <summary>Query pentru GET License/Logs/Tail.</summary>
public sealed class GetPluginLogTail
{
    /// <summary>Câte rânduri (20–5000).</summary>
    public int Lines { get; set; } = 200;
}

/// <summary>Query pentru GET License/Logs/Export.</summary>
public sealed class GetPluginLogExport
{
    /// <summary>true = tot jurnalul Jellyfin, mascat.</summary>
    public bool Full { get; set; }

    /// <summary>„gz” = .txt.gz; altfel .zip.</summary>
    public string? Format { get; set; }
}

/// <summary>Coada jurnalului plugin-ului.</summary>
public sealed class PluginLogTail
{
    public string File { get; set; } = string.Empty;
    public int TotalLines { get; set; }
    public string Text { get; set; } = string.Empty;
}

/// <summary>Rezultatul trimiterii jurnalului / al consimțământului.</summary>
public sealed class PluginLogSendResult
{
    /// <summary>ok / refused / failed.</summary>
    public string Status { get; set; } = string.Empty;
    public bool AutoSendLogs { get; set; }
    public DateTimeOffset? LastLogUploadAt { get; set; }
}
