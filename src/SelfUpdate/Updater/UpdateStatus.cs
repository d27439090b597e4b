using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelfUpdate.Updater
{
    /// <summary>
    /// The states the updater may write to status.json.
    /// </summary>
    public static class UpdateStates
    {
        public const string Running = "running";
        public const string Ok = "ok";
        public const string Failed = "failed";
        public const string Error = "error";
        public const string Refused = "refused";
        public const string Idle = "idle";

        public static bool IsKnown(string? state)
            => state == Running || state == Ok || state == Failed || state == Error || state == Refused || state == Idle;
    }

    /// <summary>
    /// What the updater left in <c>status.json</c> about a run.
    /// </summary>
    public sealed class UpdateStatus
    {
        /// <summary>The state of the run: running, ok, failed, error, refused or idle.</summary>
        public string State { get; set; } = string.Empty;

        /// <summary>The result code the updater wrote.</summary>
        public string? Code { get; set; }

        /// <summary>The human-readable description the updater wrote.</summary>
        public string? Message { get; set; }

        /// <summary>The nonce of the request this result belongs to, or null when there was none.</summary>
        public string? Nonce { get; set; }

        /// <summary>When the result was written, or null when it could not be read.</summary>
        public DateTimeOffset? At { get; set; }

        /// <summary>Installed version, as the updater wrote it.</summary>
        public string? Installed { get; set; }

        /// <summary>Latest version the channel offers, as the updater wrote it.</summary>
        public string? Latest { get; set; }

        /// <summary>Versions the updater reported as available. Null when the run reported none.</summary>
        public string[]? Available { get; set; }

        /// <summary>The version installed before the run, as the updater wrote it.</summary>
        public string? Previous { get; set; }

        /// <summary>The version the run was installing, as the updater wrote it.</summary>
        public string? Target { get; set; }

        /// <summary>The backup the run refers to, as the updater wrote it.</summary>
        public string? Backup { get; set; }

        /// <summary>the updater's own error line, when the updater wrote one</summary>
        public string? Error { get; set; }
    }

    /// <summary>
    /// What <c>/var/lib/taldero-update/status.json</c> holds, if anything. <see cref="Corrupt"/>
    /// means the file exists but could not be read or is not on the shape the updater writes;
    /// <see cref="Exists"/> that there is a status file at all; <see cref="WrittenAt"/> when it was
    /// last changed on disk.
    /// </summary>
    public sealed class StatusSnapshot
    {
        /// <summary>True when the file is there to read.</summary>
        public bool Exists { get; set; }

        /// <summary>True when the file exists but could not be read or parsed.</summary>
        public bool Corrupt { get; set; }

        /// <summary>Why it was unreadable, when <see cref="Corrupt"/> is set.</summary>
        public string? ReadError { get; set; }

        /// <summary>When the file was last written on disk, when it exists.</summary>
        public DateTimeOffset? WrittenAt { get; set; }

        /// <summary>The reply the updater wrote, or null when none was readable.</summary>
        public UpdateStatus? Status { get; set; }
    }

    public static class StatusReader
    {
        /// <summary>
        /// Reads status.json defensively: anything unexpected becomes a corrupt snapshot, never an
        /// exception, so a half-written or tampered file cannot break the page it renders into.
        /// The resulting status must have a known state to mean anything; an unknown state is corrupt.
        /// </summary>
        public static StatusSnapshot Read(string path)
        {
            var snapshot = new StatusSnapshot();
            try
            {
                if (!File.Exists(path))
                {
                    return snapshot;
                }

                snapshot.Exists = true;
                snapshot.WrittenAt = new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);
                var text = File.ReadAllText(path);

                snapshot.Status = Parse(text, out var error);
                if (snapshot.Status == null)
                {
                    snapshot.Corrupt = true;
                    snapshot.ReadError = error;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                snapshot.Corrupt = true;
                snapshot.ReadError = e.Message;
            }

            return snapshot;
        }

        /// <summary>Parses the updater's status.json text, returning null with a reason when it is corrupt.</summary>
        public static UpdateStatus? Parse(string text, out string? error)
        {
            error = null;
            JsonObject? json;

            try
            {
                json = JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException e)
            {
                error = e.Message;
                return null;
            }

            if (json == null)
            {
                error = "status.json nu este un obiect JSON";
                return null;
            }

            var state = Str(json, "state");
            if (!UpdateStates.IsKnown(state))
            {
                error = "stare necunoscuta: " + (state ?? "(lipsa)");
                return null;
            }

            var status = new UpdateStatus
            {
                State = state!,
                Code = Str(json, "code"),
                Message = Str(json, "message"),
                Nonce = Str(json, "nonce"),
                Installed = Str(json, "installed"),
                Latest = Str(json, "latest"),
                Previous = Str(json, "previous"),
                Target = Str(json, "target"),
                Backup = Str(json, "backup"),
                Error = Str(json, "error"),
            };

            if (DateTimeOffset.TryParse(
                    Str(json, "at"),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var at))
            {
                status.At = at;
            }

            if (json["available"] is JsonArray available)
            {
                // Only non-blank string entries are kept; anything else is dropped.
                status.Available = available
                    .Select(node => node is JsonValue value && value.TryGetValue<string>(out var s) ? s : null)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(s => s!)
                    .ToArray();
            }

            // An empty nonce and an absent one mean the same thing to the page: nothing pending.
            if (string.IsNullOrEmpty(status.Nonce))
            {
                status.Nonce = null;
            }

            return status;
        }

        private static string? Str(JsonObject json, string key)
            => json[key] is JsonValue value && value.TryGetValue<string>(out var s) ? s : null;
    }
}
