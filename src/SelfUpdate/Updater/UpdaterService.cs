using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using SelfUpdate.Localization;

namespace SelfUpdate.Updater
{
    /// <summary>
    /// The stable API the <i>Check for updates</i> feature is built against. It reads the updater's
    /// system status, and turns a "check" or "update" request from the web UI into the
    /// /var/lib/taldero-update/request.json message the root updater watches - after the
    /// environment, the version and the in-flight guard have all said yes.
    /// </summary>
    public sealed class UpdaterService
    {
        /// <summary>
        /// The last-check path is resolved on every call. While Plugin.Instance is not set it is
        /// null, and the last-check cache is neither read nor written.
        /// </summary>
        public static UpdaterService Default { get; } = new(
            new SystemProbe(),
            UpdaterPaths.Default,
            lastCheckFile: () => Plugin.Instance is { } plugin
                ? Path.Combine(plugin.DataFolderPath, "lastcheck.json")
                : null);

        /// <summary>
        /// A detection is reused while it is at most 30 seconds old. Detected at 12:00:00, it is
        /// reused through 12:00:30 and redone after that.
        /// </summary>
        private static readonly TimeSpan EnvironmentCache = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Guards the environment cache and makes the guard check and request write in Submit a
        /// single step.
        /// </summary>
        private readonly object _lock = new();
        private readonly Func<string?> _lastCheckFile;
        private EnvironmentInfo? _environment;
        private DateTimeOffset _environmentAt;

        public UpdaterService(
            IEnvironmentProbe probe,
            UpdaterPaths paths,
            Func<DateTimeOffset>? clock = null,
            Func<string?>? lastCheckFile = null)
        {
            Probe = probe;
            Paths = paths;
            Clock = clock ?? (() => DateTimeOffset.UtcNow);
            _lastCheckFile = lastCheckFile ?? (() => null);
        }

        public IEnvironmentProbe Probe { get; }

        public UpdaterPaths Paths { get; }

        public Func<DateTimeOffset> Clock { get; }

        /// <summary>The server's setup, as the root updater needs it.</summary>
        public EnvironmentInfo Environment(bool refresh = false)
        {
            lock (_lock)
            {
                var now = Clock();
                // refresh forces a new detection even when the cached one is still fresh.
                if (refresh || _environment == null || now - _environmentAt > EnvironmentCache)
                {
                    _environment = EnvironmentDetector.Detect(Probe, Paths);
                    _environmentAt = now;
                }

                return _environment;
            }
        }

        /// <summary>
        /// Reads status.json: the last <i>check</i> the updater did, or the update it is running.
        /// A corrupt file is reported as corrupt, not absent.
        /// </summary>
        public StatusSnapshot ReadStatus()
        {
            // Only a status with Available set is remembered as a full check.
            var snapshot = StatusReader.Read(Paths.StatusFile);

            // Remember what a full check found, so a later page load can show it.
            if (snapshot.Status is { Available: not null } status)
            {
                RememberCheck(status);
            }

            return snapshot;
        }

        /// <summary>What the last full check found, or null if there has not been one (yet).</summary>
        public UpdateStatus? LastCheck()
        {
            var path = _lastCheckFile();
            if (path == null)
            {
                return null;
            }

            try
            {
                // I/O and permission errors read the same as "no check yet".
                return File.Exists(path) ? StatusReader.Parse(File.ReadAllText(path), out _) : null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        private void RememberCheck(UpdateStatus status)
        {
            var path = _lastCheckFile();
            if (path == null)
            {
                return;
            }

            try
            {
                var text = JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["state"] = status.State,
                    ["code"] = status.Code,
                    ["message"] = status.Message,
                    ["nonce"] = status.Nonce,
                    ["at"] = status.At?.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                    ["installed"] = status.Installed,
                    ["latest"] = status.Latest,
                    ["available"] = status.Available,
                });

                // An identical file is left alone, so repeated page loads do not rewrite it.
                if (File.Exists(path) && File.ReadAllText(path) == text)
                {
                    return;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The text is written to a side file and moved over the target, so LastCheck does
                // not read a half-written file.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, text);
                File.Move(tmp, path, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A cache is not worth a failed page render.
            }
        }

        /// <summary>When the last request was handed over, or null if none is pending.</summary>
        public DateTimeOffset? PendingRequestAt()
        {
            try
            {
                // A pending request's time is the file's last write time, taken as UTC. No file
                // means nothing is pending.
                return File.Exists(Paths.RequestFile)
                    ? new DateTimeOffset(File.GetLastWriteTimeUtc(Paths.RequestFile), TimeSpan.Zero)
                    : null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Turns a "check" or "update" click into a request for the updater. A given
        /// <paramref name="version"/> must be a valid version.
        /// </summary>
        public SubmitResult Submit(string action, string? version = null)
        {
            // A blank version is treated as no version at all, before it is validated.
            version = string.IsNullOrWhiteSpace(version) ? null : version.Trim();

            if (!UpdateActions.IsValid(action))
            {
                return SubmitResult.Fail(L.T("Acțiune necunoscută.", "Unknown action."));
            }

            if (version != null && !UpdateRequest.IsValidVersion(version))
            {
                return SubmitResult.Fail(L.T("Versiune invalidă: ", "Invalid version: ") + version);
            }

            // Forced: a newly installed updater must be picked up by this very click.
            var environment = Environment(refresh: true);
            // Checks run in order: action, then version, then environment, then the in-flight
            // guard. The first failure decides the message.
            if (environment.Kind == EnvironmentKinds.Jellyfin)
            {
                return SubmitResult.Fail(L.T(
                    "Acest server rulează Jellyfin oficial: actualizarea din interfață funcționează doar pe taldero Server.",
                    "This server runs official Jellyfin: updating from the web UI only works on taldero Server."));
            }

            if (!environment.UpdaterInstalled)
            {
                // The script being there but the folder not writable needs a reinstall, not an install.
                return SubmitResult.Fail(environment.ScriptPresent
                    ? L.T(
                        "Folderul /var/lib/taldero-update nu poate fi scris de serviciul Jellyfin. Reinstalează pachetul taldero-server.",
                        "The folder /var/lib/taldero-update is not writable by the Jellyfin service. Reinstall the taldero-server package.")
                    : L.T(
                        "Actualizatorul taldero nu este instalat (lipsește /usr/lib/taldero-server/update.sh). Instalează taldero Server din pachetul taldero-server.",
                        "The taldero updater is not installed (/usr/lib/taldero-server/update.sh is missing). Install taldero Server from the taldero-server package."));
            }

            // Holding the lock across the guard check and the write keeps two clicks in this
            // process from both passing the guard.
            lock (_lock)
            {
                // ReadStatus here also refreshes the remembered last check.
                var refusal = RequestGuard.Check(ReadStatus(), PendingRequestAt(), Clock());
                if (refusal != null)
                {
                    return SubmitResult.Fail(refusal);
                }

                // The nonce goes back to the caller and into the request, so a later status can be
                // matched to this click.
                var nonce = UpdateRequest.NewNonce();
                try
                {
                    UpdateRequest.Write(Paths, action, version, nonce);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // A write failure becomes a failed result carrying the exception text, not an
                    // exception.
                    return SubmitResult.Fail(L.T("Cererea nu a putut fi scrisă: ", "The request could not be written: ") + e.Message);
                }

                return new SubmitResult { Ok = true, Nonce = nonce, Action = action, Version = version };
            }
        }
    }
}
