/*
 * Exposes the plugin's licensing actions as HTTP endpoints under SelfUpdate/License and requires
 * the RequiresElevation policy. Every endpoint hands its work to the LicenseClient held by
 * LicenseGate. Trial and checkout return the licensing server's JSON reply reshaped by Flow. The
 * other endpoints return a fresh LicenseStatusDto built by Status, tagged with the outcome string
 * the client action returned. Until LicenseGate has a client, every endpoint throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SelfUpdate.Localization;

namespace SelfUpdate.Licensing
{
    /// <summary>
    /// Binds no query fields, and the status endpoint does not read it.
    /// </summary>
    public sealed class GetLicenseStatus
    {
    }

    /// <summary>
    /// Any property the JSON body leaves out keeps the default shown here, and PlanProduct is later
    /// passed through JellyfinProduct.
    /// </summary>
    public sealed class PostLicenseTrial
    {
        public string Email { get; set; } = string.Empty;

        public string Plan { get; set; } = "monthly";

        public string PlanProduct { get; set; } = "jf-bundle";

        public string Locale { get; set; } = "en";
    }

    /// <summary>
    /// The controller adds the stored license key to this body before it calls the client, so the
    /// caller never sends a key.
    /// </summary>
    public sealed class PostLicenseCheckout
    {
        public string Email { get; set; } = string.Empty;

        public string Kind { get; set; } = "monthly";

        public string Product { get; set; } = "jf-selfupdate";

        public string Locale { get; set; } = "en";
    }

    /// <summary>
    /// Built by Flow from the licensing server's JSON reply; Errors stays null when the reply lists
    /// no field errors.
    /// </summary>
    public sealed class LicenseFlowResult
    {
        public string Status { get; set; } = string.Empty;

        public string? CheckoutUrl { get; set; }

        public string? Message { get; set; }

        public Dictionary<string, string[]>? Errors { get; set; }
    }

    /// <summary>
    /// The key goes to ActivateAsync as sent, without trimming.
    /// </summary>
    public sealed class PostLicenseActivate
    {
        public string Key { get; set; } = string.Empty;
    }

    /// <summary>
    /// This and the other empty body types below carry no data; their endpoints act on the stored
    /// license state alone.
    /// </summary>
    public sealed class PostLicenseCheck
    {
    }

    public sealed class PostLicenseDeactivate
    {
    }

    public sealed class PostLicenseClaim
    {
    }

    public sealed class PostLicenseRollback
    {
    }

    public sealed class PostLicenseUpdate
    {
    }

    public sealed class PostLicenseForget
    {
    }

    /// <summary>
    /// Status fills this afresh on every call from the client and its state. AccountUrl and
    /// PricingUrl keep their defaults because Status never sets them.
    /// </summary>
    public sealed class LicenseStatusDto
    {
        public string Mode { get; set; } = string.Empty;

        public bool AllowsFull { get; set; }

        public string Reason { get; set; } = string.Empty;

        public string? Cause { get; set; }

        public string Product { get; set; } = "jf-selfupdate";

        public string PluginVersion { get; set; } = LicenseConfig.PluginVersion;

        public string ServerId { get; set; } = string.Empty;

        /// <summary>
        /// Holds the first nine characters of the key, an ellipsis and the last five, or null when
        /// no key is stored.
        /// </summary>
        public string? KeyMasked { get; set; }

        /// <summary>The package names the license state lists for this server.</summary>
        public string[] Products { get; set; } = Array.Empty<string>();

        public string? Kind { get; set; }

        public string? Status { get; set; }

        public DateTimeOffset? ExpiresAt { get; set; }

        public DateTimeOffset? GraceUntil { get; set; }

        public DateTimeOffset? UpdatesUntil { get; set; }

        public DateTimeOffset? LastCheckAt { get; set; }

        public DateTimeOffset? LastCheckOkAt { get; set; }

        public string? LastError { get; set; }

        public string? CheckoutUrl { get; set; }

        public bool ClaimPending { get; set; }

        public string? LatestVersion { get; set; }

        /// <summary>true dacă e o versiune mai nouă decât cea instalată (comparație numerică)</summary>
        public bool UpdateAvailable { get; set; }

        /// <summary>true dacă cea mai nouă versiune se poate descărca acum</summary>
        public bool LatestDownloadAllowed { get; set; }

        public string? LockedRunning { get; set; }

        public string? RollbackVersion { get; set; }

        /// <summary>
        /// Status also sets this when the client is locked and a rollback URL is stored, even if
        /// the state itself does not allow a rollback.
        /// </summary>
        public bool RollbackAllowed { get; set; }

        public string? LatestReason { get; set; }

        /// <summary>The client's action error when the last action was refused, failed or did nothing; null otherwise.</summary>
        public string? ActionError { get; set; }

        /// <summary>Whether automatic updates are on, or null when it is not known.</summary>
        public bool? AutoUpdate { get; set; }

        public string? UpgradeUrl { get; set; }

        /// <summary>Outcome of the action that produced this status, or null when there was none.</summary>
        public string? LastAction { get; set; }

        /// <summary>Whether an automatic ticket may carry this server's logs.</summary>
        public bool AutoSendLogs { get; set; }

        /// <summary>When logs were last uploaded, or null if never.</summary>
        public DateTimeOffset? LastLogUploadAt { get; set; }

        public string AccountUrl { get; set; } = "https://portal.example/account";

        public string PricingUrl { get; set; } = "https://portal.example/pricing";
    }

    [ApiController]
    [Route("SelfUpdate")]
    [Authorize(Policy = "RequiresElevation")]
    public sealed class LicenseController : ControllerBase
    {
        /// <summary>
        /// Reads LicenseGate.Client on each access, so one request can see a different client
        /// between two reads. When there is none, it throws InvalidOperationException with a
        /// localized message.
        /// </summary>
        private static LicenseClient Client =>
            LicenseGate.Client ?? throw new InvalidOperationException(
                L.T("Licențierea nu a pornit încă.", "Licensing has not started yet."));

        [HttpGet("License/Status")]
        public object GetLicenseStatus([FromQuery] GetLicenseStatus request)
        {
            // With a null outcome, ActionError is left null.
            return Status(null);
        }

        [HttpPost("License/Trial")]
        public async Task<object> PostLicenseTrial([FromBody] PostLicenseTrial request)
        {
            // A missing body becomes the defaults, so Email.Trim() trims an empty string instead
            // of dereferencing null.
            request ??= new PostLicenseTrial();
            // CancellationToken.None keeps the call to the licensing server running even if the
            // HTTP caller goes away.
            var response = await Client.StartTrialAsync(
                request.Email.Trim(),
                request.Plan,
                JellyfinProduct(request.PlanProduct),
                request.Locale,
                CancellationToken.None).ConfigureAwait(false);
            return Flow(response);
        }

        [HttpPost("License/Checkout")]
        public async Task<object> PostLicenseCheckout([FromBody] PostLicenseCheckout request)
        {
            request ??= new PostLicenseCheckout();

            // Sends the currently stored key along with the normalized product, trimmed email,
            // kind and locale.
            var response = await Client.StartCheckoutAsync(
                request.Email.Trim(),
                request.Kind,
                JellyfinProduct(request.Product),
                Client.State.LicenseKey,
                request.Locale,
                CancellationToken.None).ConfigureAwait(false);
            return Flow(response);
        }

        [HttpPost("License/Activate")]
        public async Task<object> PostLicenseActivate([FromBody] PostLicenseActivate request)
        {
            request ??= new PostLicenseActivate();
            // The string ActivateAsync returns becomes LastAction; "refused", "failed" or "none"
            // also fills ActionError.
            return Status(await Client.ActivateAsync(request.Key, CancellationToken.None).ConfigureAwait(false));
        }

        [HttpPost("License/Check")]
        public async Task<object> PostLicenseCheck([FromBody] PostLicenseCheck request)
        {
            return Status(await Client.ManualCheckAsync(CancellationToken.None).ConfigureAwait(false));
        }

        [HttpPost("License/Deactivate")]
        public async Task<object> PostLicenseDeactivate([FromBody] PostLicenseDeactivate request)
        {
            return Status(await Client.DeactivateAsync(CancellationToken.None).ConfigureAwait(false));
        }

        [HttpPost("License/Claim")]
        public async Task<object> PostLicenseClaim([FromBody] PostLicenseClaim request)
        {
            return Status(await Client.ClaimAsync(CancellationToken.None).ConfigureAwait(false));
        }

        [HttpPost("License/Rollback")]
        public async Task<object> PostLicenseRollback([FromBody] PostLicenseRollback request)
        {
            return Status(await Client.RollbackAsync(CancellationToken.None).ConfigureAwait(false));
        }

        [HttpPost("License/Update")]
        public async Task<object> PostLicenseUpdate([FromBody] PostLicenseUpdate request)
        {
            return Status(await Client.UpdateAsync(CancellationToken.None).ConfigureAwait(false));
        }

        [HttpPost("License/Forget")]
        public object PostLicenseForget([FromBody] PostLicenseForget request)
        {
            // Forget runs synchronously, and its "forgotten" outcome is not one that copies the
            // client's ActionError.
            Client.Forget();
            return Status("forgotten");
        }

        /// <summary>
        /// Each member of the reply's "errors" object becomes one dictionary entry. An array value
        /// keeps its strings, with null entries turned into empty strings, and any other value
        /// becomes a one-element array of its text. When the reply has no "status" string, the
        /// status comes from "http": 201 gives "pending", and anything else, including a missing
        /// code read as 0, gives "error".
        /// </summary>
        private static LicenseFlowResult Flow(JsonObject response)
        {
            var errors = new Dictionary<string, string[]>();
            if (response["errors"] is JsonObject errorObject)
            {
                foreach (var field in errorObject)
                {
                    errors[field.Key] = field.Value is JsonArray array
                        ? array.Select(x => (string?)x ?? string.Empty).ToArray()
                        : new[] { field.Value?.ToString() ?? string.Empty };
                }
            }

            return new LicenseFlowResult
            {
                Status = (string?)response["status"]
                         ?? (((int?)response["http"] ?? 0) == 201 ? "pending" : "error"),
                CheckoutUrl = (string?)response["checkout_url"],
                Message = (string?)response["message"],
                Errors = errors.Count > 0 ? errors : null,
            };
        }

        /// <param name="lastAction">the outcome of the action just taken, or null when there was none;
        /// a "refused", "failed" or "none" outcome carries the client's action error</param>
        private static LicenseStatusDto Status(string? lastAction)
        {
            // The client and its state are read once, so every field of the DTO comes from the
            // same client even if LicenseGate swaps it mid-build.
            var client = Client;
            var state = client.State;
            var key = state.LicenseKey;

            // The masked key takes key[..9] and key[^5..], so "ABCD-EFGH-IJKL-MNOP" shows as
            // "ABCD-EFGH…-MNOP". UpdateAvailable compares System.Version values, so "1.2.10" beats
            // "1.2.9", while an unparsable latest or installed version gives false.
            return new LicenseStatusDto
            {
                Mode = client.Mode.ToString(),
                AllowsFull = client.AllowsFull,
                Reason = LicenseGate.Reason,
                Cause = client.LimitedCause,
                ServerId = client.ServerId,
                KeyMasked = string.IsNullOrEmpty(key) ? null : key[..Math.Min(9, key.Length)] + "…" + key[^5..],
                Kind = state.Kind,
                Status = (string?)state.License?["status"],
                Products = state.Products,
                ExpiresAt = state.ExpiresAt,
                GraceUntil = state.GraceUntil,
                UpdatesUntil = state.UpdatesUntil,
                LastCheckAt = state.LastCheckAt,
                LastCheckOkAt = state.LastCheckOkAt,
                LastError = state.LastError,
                CheckoutUrl = state.CheckoutUrl,
                ClaimPending = !string.IsNullOrEmpty(state.ClaimToken),
                LatestVersion = state.LatestVersion,
                LatestDownloadAllowed = state.LatestDownloadAllowed,
                UpdateAvailable =
                    state.LatestVersion != null &&
                    Version.TryParse(state.LatestVersion, out var latest) &&
                    Version.TryParse(LicenseConfig.PluginVersion, out var installed) &&
                    latest > installed,
                LockedRunning = state.LockedRunning,
                RollbackVersion = state.RollbackVersion,
                RollbackAllowed = state.RollbackAllowed ||
                    (client.IsLocked && state.RollbackUrl != null),
                LatestReason = state.LatestReason,
                ActionError = lastAction is "refused" or "failed" or "none" ? client.ActionError : null,
                AutoUpdate = LicenseEntryPoint.Instance?.AutoUpdate,
                UpgradeUrl = state.UpgradeUrl,
                LastAction = lastAction,
                AutoSendLogs = state.AutoSendLogs,
                LastLogUploadAt = state.LastLogUploadAt,
            };
        }

        /// <summary>
        /// Gives a normalized product id with a "jf-" prefix: blank input becomes "jf-selfupdate",
        /// "Bundle " becomes "jf-bundle", and "JF-Bundle" is lowercased to "jf-bundle" first, so it
        /// is not prefixed twice.
        /// </summary>
        private static string JellyfinProduct(string? product)
        {
            var value = string.IsNullOrWhiteSpace(product)
                ? "jf-selfupdate"
                : product.Trim().ToLowerInvariant();

            return value.StartsWith("jf-", StringComparison.Ordinal)
                ? value
                : "jf-" + value;
        }
    }
}
