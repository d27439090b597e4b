/*
 * Keeps the plugin's licence state on disk, talks to the licence server with JSON POSTs, turns
 * that state into a licence mode, and installs plugin packages. Every request goes through
 * SendAsync, which adds the product, the running version and the server id to the body. PostAsync
 * turns transport failures into status 0 with no answer, and Result maps a status and answer to an
 * outcome string while setting ActionError. CallAsync and FlowAsync copy what the server sent into
 * the shared LicenseState and save it to license.json after each call, so Mode and the update and
 * rollback actions read the last saved answer. Update and rollback unpack a zip into the plugins
 * folder and then ask the host for a restart.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using SelfUpdate.Localization;

namespace SelfUpdate.Licensing;

/// <summary>Constantele licențierii. Adresa serverului nu se schimbă din setări.</summary>
public static class LicenseConfig
{
    /// <summary>Versiunea plugin-ului care rulează.</summary>
    public static readonly string PluginVersion = typeof(LicenseConfig).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    /// <summary>
    /// Sent as "plugin" with every request by SendAsync.
    /// </summary>
    public const string Product = "jf-selfupdate";

    /// <summary>API-ul serverului de licențe, pe același site cu contul (AccountUrl).</summary>
    public const string ServerUrl = "https://portal.example/api/license/";
}

/// <summary>Ce ține clientul despre licență; JSON în folderul de date al plugin-ului.</summary>
public sealed class LicenseState
{
    public string? LicenseKey { get; set; }
    /// <summary>Licența, așa cum a trimis-o ultima dată serverul.</summary>
    public JsonObject? License { get; set; }
    public string? Kind { get; set; }
    /// <summary>
    /// Empty rather than null when the server's licence has no products array, and Read keeps it
    /// that way.
    /// </summary>
    public string[] Products { get; set; } = [];
    /// <summary>
    /// ExpiresAt and GraceUntil decide Mode for a trial or active status. A null date never
    /// compares as later than now, so a missing date counts as already passed.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? GraceUntil { get; set; }
    public DateTimeOffset? UpdatesUntil { get; set; }
    /// <summary>
    /// LastCheckAt is set on every CallAsync. LastCheckOkAt is set only on an ok outcome, so the
    /// two differ after a refused or failed call.
    /// </summary>
    public DateTimeOffset? LastCheckAt { get; set; }
    public DateTimeOffset? LastCheckOkAt { get; set; }
    /// <summary>Ultima eroare de comunicare cu serverul, sau null.</summary>
    public string? LastError { get; set; }
    public string? CheckoutUrl { get; set; }
    /// <summary>Se schimbă pe cheie după comandă sau perioada de probă.</summary>
    public string? ClaimToken { get; set; }
    public string? LatestVersion { get; set; }
    /// <summary>
    /// False when the server's latest block leaves out download_allowed, and UpdateAsync installs
    /// nothing while it is false.
    /// </summary>
    public bool LatestDownloadAllowed { get; set; }
    public string? LatestReason { get; set; }
    /// <summary>Versiunea plugin-ului pe care licența n-o mai acoperă.</summary>
    public string? LockedRunning { get; set; }
    /// <summary>
    /// These three come together from the server's rollback block. RollbackAsync needs the version
    /// and URL, and a Locked mode stands in for RollbackAllowed.
    /// </summary>
    public string? RollbackVersion { get; set; }
    public bool RollbackAllowed { get; set; }
    public string? RollbackUrl { get; set; }
    public string? UpgradeUrl { get; set; }
    /// <summary>
    /// AutoSendLogs and LastLogUploadAt survive Forget, unlike the licence fields.
    /// </summary>
    public bool AutoSendLogs { get; set; }
    public DateTimeOffset? LastLogUploadAt { get; set; }

    /// <summary>
    /// A missing, unreadable or malformed file, or a file holding JSON null, gives an empty state
    /// instead of an error. With no key and no claim token, that state reads as mode None.
    /// </summary>
    public static LicenseState Load(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(path)) ?? new LicenseState();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new LicenseState();
        }
    }

    /// <summary>
    /// Writes to a .tmp sibling and then moves it over the target, so an interrupted write leaves
    /// the previous file in place rather than a half-written one.
    /// </summary>
    public void Save(string path)
    {
        // Assumes the path has a directory part; the ! takes that as given.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}

/// <summary>
/// Clientul serverului de licențe: câte un POST JSON pe acțiune. Acțiunile întorc
/// "ok", "refused" (serverul a spus nu), "failed" (nu s-a ajuns / răspuns greșit)
/// sau "none" (nimic de făcut); ultimele trei lasă motivul în <see cref="ActionError"/>.
/// </summary>
public sealed class LicenseClient
{
    private readonly HttpClient _http;
    private readonly string _stateFile;
    private readonly string _pluginsPath;
    /// <summary>
    /// The folder of the loaded plugin assembly, whose meta.json a rollback edits.
    /// </summary>
    private readonly string _runningFolder;
    private readonly Action _notifyPendingRestart;

    public LicenseClient(HttpClient http, string serverId, string dataFolder, string pluginsPath,
        string runningFolder, Action notifyPendingRestart)
    {
        _http = http;
        ServerId = serverId;
        _stateFile = Path.Combine(dataFolder, "license.json");
        _pluginsPath = pluginsPath;
        _runningFolder = runningFolder;
        _notifyPendingRestart = notifyPendingRestart;
        // State is read only here. Later changes go through Save, so the file follows memory as
        // long as only this instance writes it.
        State = LicenseState.Load(_stateFile);
    }

    /// <summary>SystemId-ul serverului Jellyfin.</summary>
    public string ServerId { get; }

    public LicenseState State { get; private set; }

    /// <summary>Motivul ultimei acțiuni refuzate, eșuate sau fără efect.</summary>
    public string? ActionError { get; private set; }

    /// <summary>
    /// The order of the checks matters. No key gives None, or Pending when a claim token waits. A
    /// Locked mark for exactly the running version beats any status. A status other than trial or
    /// active is Limited, and after that the dates decide. For example, status active with
    /// ExpiresAt yesterday and GraceUntil tomorrow gives PastDue; once GraceUntil has also passed
    /// it gives Limited.
    /// </summary>
    public LicenseMode Mode
    {
        get
        {
            if (string.IsNullOrEmpty(State.LicenseKey))
                return string.IsNullOrEmpty(State.ClaimToken) ? LicenseMode.None : LicenseMode.Pending;
            if (State.LockedRunning == LicenseConfig.PluginVersion) return LicenseMode.Locked;
            // The status is read from the raw licence object the server sent, not from a typed
            // field.
            var status = (string?)State.License?["status"];
            if (status is not ("trial" or "active")) return LicenseMode.Limited;
            var now = DateTimeOffset.UtcNow;
            if (now < State.ExpiresAt) return status == "trial" ? LicenseMode.Trial : LicenseMode.Active;
            return now < State.GraceUntil ? LicenseMode.PastDue : LicenseMode.Limited;
        }
    }

    /// <summary>
    /// PastDue still counts as full, so a lapsed licence keeps working until GraceUntil.
    /// </summary>
    public bool AllowsFull => Mode is LicenseMode.Trial or LicenseMode.Active or LicenseMode.PastDue;

    public bool IsLocked => Mode == LicenseMode.Locked;

    /// <summary>De ce nu e licență completă, pentru oameni; null când este.</summary>
    public string? LimitedCause => Mode switch
    {
        LicenseMode.Trial or LicenseMode.Active or LicenseMode.PastDue => null,
        LicenseMode.None => NoLicence,
        LicenseMode.Pending => L.T("Licența așteaptă încheierea comenzii sau a perioadei de probă.",
            "The licence is waiting for the checkout or trial to complete."),
        LicenseMode.Locked => L.T("Licența nu acoperă versiunea plugin-ului care rulează.",
            "The licence does not cover the plugin version that is running."),
        _ => State.LastError ?? L.T("Licența a expirat sau nu mai este valabilă.", "The licence has expired or is no longer valid."),
    };

    /// <summary>
    /// Trial and checkout go through FlowAsync. It returns the server's raw answer instead of an
    /// outcome string and records any claim token for ClaimAsync.
    /// </summary>
    public Task<JsonObject> StartTrialAsync(string email, string plan, string product, string locale, CancellationToken ct)
        => FlowAsync("trial", new JsonObject
        {
            ["email"] = email, ["plan"] = plan, ["plan_product"] = product, ["locale"] = locale,
        }, ct);

    public Task<JsonObject> StartCheckoutAsync(string email, string kind, string product, string? key, string locale,
        CancellationToken ct)
        => FlowAsync("checkout", new JsonObject
        {
            ["email"] = email, ["kind"] = kind, ["product"] = product, ["key"] = key, ["locale"] = locale,
        }, ct);

    /// <summary>Cheia se păstrează doar după ce serverul o confirmă.</summary>
    public async Task<string> ActivateAsync(string key, CancellationToken ct)
    {
        // Blank input never reaches the server; the outcome is none, with a prompt in ActionError.
        if (string.IsNullOrWhiteSpace(key))
            return Outcome("none", L.T("Introdu cheia de licență.", "Enter the licence key."));
        key = key.Trim();
        // The answer is ignored here because CallAsync has already copied its licence, latest and
        // rollback blocks into State.
        var (outcome, _) = await CallAsync("activate", new JsonObject { ["key"] = key }, ct).ConfigureAwait(false);
        // A refused or failed activation leaves any earlier key in place.
        if (outcome == "ok")
        {
            State.LicenseKey = key;
            Save();
        }

        return outcome;
    }

    public Task<string> ManualCheckAsync(CancellationToken ct) => CheckAsync("manual", ct);

    /// <summary>null când serverul confirmă licența pentru <paramref name="purpose"/>, altfel motivul.</summary>
    public async Task<string?> EnsureFreshAsync(string purpose, CancellationToken ct)
        => await CheckAsync(purpose, ct).ConfigureAwait(false) == "ok" && AllowsFull ? null : ActionError ?? LimitedCause;

    public async Task<string> DeactivateAsync(CancellationToken ct)
    {
        // Without a stored key nothing is sent, and the outcome is none.
        if (State.LicenseKey is null) return NoKey();
        var (outcome, _) = await CallAsync("deactivate", new JsonObject { ["key"] = State.LicenseKey }, ct).ConfigureAwait(false);
        // The key is forgotten locally only when the server confirms the deactivation; after
        // refused or failed it stays stored.
        if (outcome == "ok") Forget();
        return outcome;
    }

    /// <summary>Schimbă ClaimToken-ul pe cheie.</summary>
    public async Task<string> ClaimAsync(CancellationToken ct)
    {
        if (string.IsNullOrEmpty(State.ClaimToken))
            return Outcome("none", L.T("Nicio comandă sau perioadă de probă nu așteaptă.", "No checkout or trial is waiting to be claimed."));
        var (outcome, answer) = await CallAsync("claim", new JsonObject { ["claim_token"] = State.ClaimToken }, ct)
            .ConfigureAwait(false);
        // The ! holds because Result gives ok only for a non-null answer. An ok answer without a
        // string key changes nothing, yet the outcome is still ok.
        if (outcome == "ok" && (string?)answer!["key"] is { } key)
        {
            State.LicenseKey = key;
            // Clearing the claim token moves Mode out of Pending and into the key-based modes.
            State.ClaimToken = null;
            State.CheckoutUrl = null;
            Save();
        }

        return outcome;
    }

    /// <summary>Instalează cea mai nouă versiune a plugin-ului pe care o permite licența.</summary>
    public async Task<string> UpdateAsync(CancellationToken ct)
    {
        var latest = State.LatestVersion;
        if (State.LicenseKey is null || latest is null || !State.LatestDownloadAllowed
            || !(Version.TryParse(latest, out var next) && Version.TryParse(LicenseConfig.PluginVersion, out var running) && next > running))
            return Outcome("none", L.T("Nu există o versiune mai nouă care se poate instala.", "There is no newer version that may be installed."));
        // Updates come from the server's download action, while rollbacks use the URL the server
        // named.
        return await InstallAsync(LicenseConfig.ServerUrl + "download", latest, false, ct).ConfigureAwait(false);
    }

    /// <summary>Instalează versiunea de rollback numită de server.</summary>
    public async Task<string> RollbackAsync(CancellationToken ct)
    {
        // A Locked mode allows a rollback even when the server marked it not allowed, so a version
        // the licence no longer covers can step back.
        if (State.LicenseKey is null || State.RollbackVersion is null || State.RollbackUrl is null || !(State.RollbackAllowed || IsLocked))
            return Outcome("none", L.T("Nu există o versiune la care se poate reveni.", "There is no version to roll back to."));
        return await InstallAsync(State.RollbackUrl, State.RollbackVersion, true, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Despachetează pachetul în folderul de plugin-uri, ca versiune proprie; la rollback versiunea care
    /// rulează e marcată să plece la pornire (meta.json, status Deleted). Jellyfin o ia la repornire.
    /// </summary>
    public void Install(Stream package, string version, bool rollback)
    {
        // Each version unpacks into its own Self-Update_ plus version folder. Overwriting lets a
        // repeated install of the same version replace its files.
        ZipFile.ExtractToDirectory(package, Path.Combine(_pluginsPath, "Self-Update_" + version), overwriteFiles: true);
        if (rollback)
        {
            var meta = Path.Combine(_runningFolder, "meta.json");
            // Keeps the other fields of meta.json. A missing file, or one whose root is not an
            // object, starts from an empty object.
            var json = File.Exists(meta) ? JsonNode.Parse(File.ReadAllText(meta)) as JsonObject ?? new JsonObject() : new JsonObject();
            json["status"] = "Deleted";
            File.WriteAllText(meta, json.ToJsonString());
        }

        // Called after every unpack, whether it was an update or a rollback.
        _notifyPendingRestart();
    }

    /// <summary>Uită cheia și licența doar pe acest server.</summary>
    public void Forget()
    {
        // Builds a fresh state but carries over the pending claim token, checkout URL and log
        // settings, so a checkout in progress and the log choice survive.
        State = new LicenseState
        {
            ClaimToken = State.ClaimToken,
            CheckoutUrl = State.CheckoutUrl,
            AutoSendLogs = State.AutoSendLogs,
            LastLogUploadAt = State.LastLogUploadAt,
        };
        Save();
    }

    public void SetAutoSendLogs(bool enabled)
    {
        State.AutoSendLogs = enabled;
        Save();
    }

    /// <summary>Trimite rândurile de jurnal (deja mascate) la serverul de licențe.</summary>
    public async Task<string> UploadLogsAsync(string reason, string? note, string log, CancellationToken ct)
    {
        // Log uploads bypass CallAsync, so they leave LastCheckAt, LastError and the stored
        // licence alone. With no stored key, the key is sent as JSON null.
        var (http, answer) = await PostAsync(LicenseConfig.ServerUrl + "logs", new JsonObject
        {
            ["key"] = State.LicenseKey, ["reason"] = reason, ["note"] = note, ["log"] = log,
        }, ct).ConfigureAwait(false);
        var outcome = Result(http, answer);
        if (outcome == "ok")
        {
            State.LastLogUploadAt = DateTimeOffset.UtcNow;
            Save();
        }

        return outcome;
    }

    private static string NoLicence => L.T("Nicio licență nu este activată pe acest server.", "No licence is activated on this server.");

    private string NoKey() => Outcome("none", NoLicence);

    /// <summary>
    /// The purpose goes to the server as given, and State is updated through CallAsync.
    /// </summary>
    private async Task<string> CheckAsync(string purpose, CancellationToken ct)
    {
        if (State.LicenseKey is null) return NoKey();
        var (outcome, _) = await CallAsync("check", new JsonObject { ["key"] = State.LicenseKey, ["purpose"] = purpose }, ct)
            .ConfigureAwait(false);
        return outcome;
    }

    /// <summary>Pornirea unei comenzi / perioade de probă: răspunsul serverului, cu "http" = codul lui.</summary>
    private async Task<JsonObject> FlowAsync(string action, JsonObject body, CancellationToken ct)
    {
        // Unlike CallAsync, this sets neither ActionError nor LastCheckAt, and a refusing answer
        // is returned like any other.
        var (http, answer) = await PostAsync(LicenseConfig.ServerUrl + action, body, ct).ConfigureAwait(false);
        // When the server can't be reached or sends no JSON object, the caller still gets an
        // object with a message.
        answer ??= new JsonObject { ["message"] = L.T("Serverul de licențe nu a putut fi contactat.", "The licence server could not be reached.") };
        // The response status, or 0 when the request failed before any answer came back.
        answer["http"] = http;
        // Only values present as strings replace stored ones; a missing checkout_url or
        // claim_token keeps the earlier value.
        if ((string?)answer["checkout_url"] is { } url) State.CheckoutUrl = url;
        if ((string?)answer["claim_token"] is { } token) State.ClaimToken = token;
        Save();
        return answer;
    }

    /// <summary>O verificare a licenței: se notează momentul, eroarea și ce a trimis serverul.</summary>
    private async Task<(string Outcome, JsonObject? Answer)> CallAsync(string action, JsonObject body, CancellationToken ct)
    {
        var (http, answer) = await PostAsync(LicenseConfig.ServerUrl + action, body, ct).ConfigureAwait(false);
        var outcome = Result(http, answer);
        State.LastCheckAt = DateTimeOffset.UtcNow;
        // Only a failed outcome records LastError, and ok and refused both clear it. A
        // server_error reason from LicenseGate therefore reflects only the last call.
        State.LastError = outcome == "failed" ? ActionError : null;
        if (outcome == "ok") State.LastCheckOkAt = State.LastCheckAt;
        // A refusing answer that carries JSON is read too, so the server can change the stored
        // licence while refusing.
        if (answer is not null) Read(answer);
        Save();
        return (outcome, answer);
    }

    /// <summary>
    /// Each block replaces its fields only when it is present as an object; inside a block, a
    /// missing field becomes null or false. locked_running is read from every answer, so an answer
    /// without it clears the lock. upgrade_url keeps its old value when absent.
    /// </summary>
    private void Read(JsonObject answer)
    {
        if (answer["license"] is JsonObject license)
        {
            State.License = license;
            State.Kind = (string?)license["kind"];
            State.Products = license["products"] is JsonArray products ? products.Select(p => (string?)p ?? string.Empty).ToArray() : [];
            // The cast parses the JSON date string; a missing field gives null.
            State.ExpiresAt = (DateTimeOffset?)license["expires_at"];
            State.GraceUntil = (DateTimeOffset?)license["grace_until"];
            State.UpdatesUntil = (DateTimeOffset?)license["updates_until"];
        }

        if (answer["latest"] is JsonObject latest)
        {
            State.LatestVersion = (string?)latest["version"];
            State.LatestDownloadAllowed = (bool?)latest["download_allowed"] ?? false;
            State.LatestReason = (string?)latest["reason"];
        }

        if (answer["rollback"] is JsonObject rollback)
        {
            State.RollbackVersion = (string?)rollback["version"];
            State.RollbackAllowed = (bool?)rollback["allowed"] ?? false;
            State.RollbackUrl = (string?)rollback["url"];
        }

        State.LockedRunning = (string?)answer["locked_running"];
        State.UpgradeUrl = (string?)answer["upgrade_url"] ?? State.UpgradeUrl;
    }

    private async Task<string> InstallAsync(string url, string version, bool rollback, CancellationToken ct)
    {
        try
        {
            // The body is the key and the requested version, plus the fields SendAsync adds.
            using var response = await SendAsync(url, new JsonObject { ["key"] = State.LicenseKey, ["version"] = version }, ct)
                .ConfigureAwait(false);
            // A non-success status gives refused with the server's message when the body is a JSON
            // object, and failed when it is not.
            if (!response.IsSuccessStatusCode) return Result((int)response.StatusCode, await ReadAsync(response, ct).ConfigureAwait(false));
            await using var package = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            Install(package, version, rollback);
            return "ok";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException
            or InvalidDataException or UnauthorizedAccessException)
        {
            // Network errors, cancellation, HttpClient timeouts, a corrupt zip and file access
            // errors become failed, with the exception's message in ActionError.
            return Outcome("failed", e.Message);
        }
    }

    private async Task<(int Http, JsonObject? Answer)> PostAsync(string url, JsonObject body, CancellationToken ct)
    {
        try
        {
            using var response = await SendAsync(url, body, ct).ConfigureAwait(false);
            // Any status, success or not, comes back with its body parsed.
            return ((int)response.StatusCode, await ReadAsync(response, ct).ConfigureAwait(false));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Status 0 with no answer marks an unreachable server, which Result turns into failed.
            return (0, null);
        }
    }

    private Task<HttpResponseMessage> SendAsync(string url, JsonObject body, CancellationToken ct)
    {
        // These keys are written into the caller's own body object, replacing any value already
        // there under the same name.
        body["plugin"] = LicenseConfig.Product;
        body["plugin_version"] = LicenseConfig.PluginVersion;
        body["server_id"] = ServerId;
        return _http.PostAsJsonAsync(url, body, ct);
    }

    private static async Task<JsonObject?> ReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // An empty body, text that isn't JSON, or JSON whose root isn't an object all give
            // null.
            return JsonNode.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Status 0 never reaches the middle branch because its answer is null. For example, 403 with
    /// {"message":"x"} gives refused with ActionError x, while 200 with an HTML page gives failed.
    /// </summary>
    private string Result(int http, JsonObject? answer) => answer is null
        ? Outcome("failed", L.T("Serverul de licențe nu a putut fi contactat sau a răspuns greșit.",
            "The licence server could not be reached or gave a bad answer."))
        : http is < 200 or > 299
            ? Outcome("refused", (string?)answer["message"] ?? L.T("Serverul de licențe a refuzat cererea.", "The licence server refused the request."))
            : Outcome("ok", null);

    /// <summary>
    /// Result and the guard clauses set ActionError here, so after an ok from them it is null.
    /// </summary>
    private string Outcome(string outcome, string? error)
    {
        ActionError = error;
        return outcome;
    }

    private void Save() => State.Save(_stateFile);
}
