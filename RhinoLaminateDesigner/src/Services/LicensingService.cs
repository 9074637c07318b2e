/*
 * Keeps the plugin's licence or trial record in a signed JSON state file and decides from it, plus
 * a JSON config, whether use is allowed. Activation and saved-licence checks call a validation
 * delegate outside the state lock. They then re-enter the lock and commit only if a save counter
 * and the record are unchanged. Every write goes through SaveState, which re-signs the record with
 * a salted SHA-256 hash and bumps that counter. GetStatus re-reads both files and checks the
 * signature and a machine fingerprint hash before judging expiry, offline grace or trial days. A
 * one-minute timer drives non-forced checks, and LicenseChanged is raised around each change.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RhinoLaminateDesigner.Models;

namespace RhinoLaminateDesigner.Services;

public sealed class LicensingService
{
    /// <summary>
    /// Shared process-wide instance built with the default storage root, the real clock and the
    /// network validator.
    /// </summary>
    public static LicensingService Instance { get; } = new();

    /// <summary>
    /// Camel-case names on write and case-insensitive matching on read, so hand-edited config files
    /// with other casing still deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Appended as the last field of both signature strings, so a matching hash needs this value as
    /// well as the record fields.
    /// </summary>
    private const string TrialSignatureSalt = "<TRIAL_SIGNATURE_SALT>";
    /// <summary>
    /// Clock source; every "now" in this class comes from here rather than from DateTimeOffset
    /// directly.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Validator taking config, licence key, optional machine fingerprint and a token. Activation
    /// passes null for the fingerprint on its first call.
    /// </summary>
    private readonly Func<LicensingConfig, string, string, CancellationToken, Task<KeygenLicenseValidationResult>> _validate;
    /// <summary>
    /// Null means the default application folder. Only in that case are legacy files copied in on
    /// first read.
    /// </summary>
    private readonly string? _storageRoot;
    private Timer? _checkTimer;
    private CancellationTokenSource? _automaticChecks;
    /// <summary>
    /// Time of the last check that got past the early exits. It throttles non-forced checks to one
    /// every 15 minutes and is cleared on local deactivation.
    /// </summary>
    private DateTimeOffset? _lastAttemptUtc;
    /// <summary>
    /// Guards file reads and writes and the mutable fields. Monitor locks are reentrant, so the
    /// public wrappers can call each other while already holding it.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// Allows one saved-licence check at a time. It is try-acquired with a zero timeout, so a
    /// second caller is refused instead of queued.
    /// </summary>
    private readonly SemaphoreSlim _validationLock = new(1, 1);
    /// <summary>
    /// Incremented by every SaveState. Callers record it before awaiting the network and compare
    /// afterwards, to detect that the state file was rewritten meanwhile.
    /// </summary>
    private long _revision;
    /// <summary>
    /// Message from the last non-definitive (transient) validation failure. While set, the
    /// Activated status text adds an offline-access note; a successful or definitive check clears
    /// it.
    /// </summary>
    private string? _connectionMessage;

    private string StorageRoot => _storageRoot ?? AppStoragePaths.RootFolder;

    public LicensingService() : this(null, () => DateTimeOffset.UtcNow, KeygenLicenseClient.ValidateLicenseKeyAsync) { }

    internal LicensingService(
        string? storageRoot,
        Func<DateTimeOffset> utcNow,
        Func<LicensingConfig, string, string, CancellationToken, Task<KeygenLicenseValidationResult>> validate)
    {
        _storageRoot = storageRoot;
        _utcNow = utcNow;
        _validate = validate;
    }

    public string ConfigPath => Path.Combine(StorageRoot, "licensing.json");
    public string StatePath => Path.Combine(StorageRoot, "license-state.json");
    public event EventHandler? LicenseChanged;
    /// <summary>
    /// True while a check holds the semaphore. Subscribers notified at the start of a check see
    /// true here.
    /// </summary>
    public bool IsChecking => _validationLock.CurrentCount == 0;

    /// <summary>
    /// Idempotent: a second call while a timer exists does nothing. The timer fires immediately and
    /// then every minute, and each tick runs a non-forced check. The 15-minute throttle and the
    /// freshness test inside the check keep most ticks from reaching the network.
    /// </summary>
    public void StartAutomaticValidation()
    {
        CancellationToken token;
        lock (_stateLock)
        {
            if (_checkTimer is not null) return;
            _automaticChecks = new CancellationTokenSource();
            token = _automaticChecks.Token;
            // The callback is an async void lambda. It relies on CheckSavedLicenseAsync catching
            // its own exceptions, including cancellation from the captured token.
            _checkTimer = new Timer(async _ => await CheckSavedLicenseAsync(force: false, cancellationToken: token), null, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }
    }

    /// <summary>
    /// Disposes the timer and cancels any in-flight automatic check. A later
    /// StartAutomaticValidation builds a fresh timer and token source.
    /// </summary>
    public void StopAutomaticValidation()
    {
        lock (_stateLock)
        {
            _checkTimer?.Dispose();
            _checkTimer = null;
            _automaticChecks?.Cancel();
            _automaticChecks?.Dispose();
            _automaticChecks = null;
        }
    }

    /// <summary>
    /// Manual callers use force true and skip the throttle and freshness test. The method returns a
    /// result instead of throwing, and the finally block always releases the semaphore and raises
    /// LicenseChanged, including on the early returns.
    /// </summary>
    public async Task<LicenseOperationResult> CheckSavedLicenseAsync(
        bool force = true,
        CancellationToken cancellationToken = default)
    {
        if (!await _validationLock.WaitAsync(0).ConfigureAwait(false))
            return new LicenseOperationResult(false, "A licence check is already in progress.");
        try
        {
            // Inside the try, so cancellation before any work still takes the "cancelled" path and
            // releases the semaphore.
            cancellationToken.ThrowIfCancellationRequested();
            LicenseState snapshot;
            long revision;
            LicensingConfig config;
            lock (_stateLock)
            {
                snapshot = LoadState();
                config = LoadConfig();
                // Revision taken together with the snapshot. The commit step below compares
                // against this exact pair.
                revision = _revision;
                if (string.IsNullOrWhiteSpace(snapshot.LicenseKey) || snapshot.ActivatedUtc is null)
                    return new LicenseOperationResult(false, "Activate a licence before checking its status.");
                if (!string.Equals(snapshot.MachineFingerprintHash, MachineFingerprintHash(), StringComparison.Ordinal))
                    return new LicenseOperationResult(false, "This licence was activated on a different Windows user or machine. Activate it here first.");
                var now = _utcNow();
                if (!force)
                {
                    // Example: a tick 5 minutes after the last attempt returns here without
                    // contacting the server.
                    if (_lastAttemptUtc is { } recentAttempt && now - recentAttempt < TimeSpan.FromMinutes(15))
                        return new LicenseOperationResult(false, "The next automatic check will retry shortly.");
                    // Skips the network when the record is intact, has no stored failure and was
                    // validated recently. The window is Min(1, Max(1, OfflineGraceDays)/2) days:
                    // grace 7 gives Min(1, 3.5) = 1 day, and grace 1 gives 0.5 day. The test also
                    // requires the clock not to be earlier than the last check and the licence not
                    // to be past expiry.
                    if (snapshot.ExpiryKnown && snapshot.ValidationFailure is null
                        && IsStateSignatureValid(snapshot)
                        && snapshot.LastValidatedUtc is { } lastChecked
                        && now >= lastChecked
                        && now - lastChecked < TimeSpan.FromDays(Math.Min(1, Math.Max(1, config.OfflineGraceDays) / 2d))
                        && (snapshot.LicenseExpiresUtc is null || now < snapshot.LicenseExpiresUtc.Value))
                        return new LicenseOperationResult(true, "Licence status is up to date.");
                }
                // Recorded before the network call, so a forced check also delays the next
                // automatic one by 15 minutes.
                _lastAttemptUtc = now;
            }
            // Lets subscribers refresh while IsChecking is true.
            NotifyLicenseChanged();
            if (string.IsNullOrWhiteSpace(config.KeygenAccountId))
                return new LicenseOperationResult(false, "Online licensing is not configured for this build. Contact Brightfield Software.");

            // Runs without the state lock so status reads stay responsive during the request. The
            // plain fingerprint is sent, while only its hash is stored.
            var result = await _validate(config, snapshot.LicenseKey, MachineFingerprint(), cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            lock (_stateLock)
            {
                var current = LoadState();
                // If any save happened, or the signature or key differs from the snapshot, the
                // result is discarded rather than written over a newer record.
                if (_revision != revision || current.Signature != snapshot.Signature || current.LicenseKey != snapshot.LicenseKey)
                    return new LicenseOperationResult(false, "The local licence changed during the check. Please check again.");
                if (result.Success)
                {
                    // The fresh time is taken after the await, so the grace window starts when the
                    // answer arrived.
                    current.LastValidatedUtc = _utcNow();
                    current.LicenseExpiresUtc = result.ExpiresUtc;
                    current.ExpiryKnown = true;
                    current.ValidationFailure = null;
                    current.ValidationCode = result.ValidationCode;
                    current.KeygenLicenseId = result.LicenseId;
                    SaveState(current);
                    _connectionMessage = null;
                    // Status is recomputed from the saved file, so an expired licence reported as
                    // successfully validated still ends up not allowing use.
                    var status = GetStatus();
                    return new LicenseOperationResult(status.AllowsUse, status.Message);
                }
                // A definitive failure is persisted and makes GetStatus report Invalid or
                // LicenseExpired until a later success clears it. Anything else is treated as
                // connectivity and only sets the in-memory message, so offline grace continues.
                if (result.DefinitiveFailure)
                {
                    current.ValidationFailure = result.Message;
                    current.ValidationCode = result.ValidationCode;
                    // Expiry is only overwritten when the server identified the licence, so an
                    // unknown-licence failure keeps the earlier expiry.
                    if (result.LicenseId is not null)
                    {
                        current.LicenseExpiresUtc = result.ExpiresUtc;
                        current.ExpiryKnown = true;
                    }
                    SaveState(current);
                    _connectionMessage = null;
                }
                else _connectionMessage = result.Message;
                return new LicenseOperationResult(false, result.Message);
            }
        }
        catch (OperationCanceledException)
        {
            return new LicenseOperationResult(false, "Licence check cancelled. Your saved activation has been retained.");
        }
        catch (Exception)
        {
            // Any other failure, such as I/O or JSON errors, is treated as a connection problem,
            // so the saved record is kept untouched.
            _connectionMessage = "Unable to complete the licence check. Check your connection and local storage, then try again.";
            return new LicenseOperationResult(false, _connectionMessage);
        }
        finally
        {
            _validationLock.Release();
            NotifyLicenseChanged();
        }
    }

    /// <summary>
    /// Calls each subscriber separately. A subscriber throwing ObjectDisposedException or
    /// InvalidOperationException does not stop the others; other exception types propagate to the
    /// caller.
    /// </summary>
    private void NotifyLicenseChanged()
    {
        var handler = LicenseChanged;
        if (handler is null) return;

        foreach (EventHandler subscriber in handler.GetInvocationList())
        {
            try
            {
                subscriber(this, EventArgs.Empty);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    public LicensingConfig LoadConfig()
    {
        // May be called while the lock is already held; the reentrant lock allows it.
        lock (_stateLock) return ReadConfig();
    }

    private LicensingConfig ReadConfig()
    {
        // Creates or back-fills the config before reading, so the read below always finds a file.
        EnsureConfigExists();
        var json = File.ReadAllText(ConfigPath);
        // A literal JSON null yields defaults. Either way the result is normalised by CleanConfig.
        return CleanConfig(JsonSerializer.Deserialize<LicensingConfig>(json, JsonOptions) ?? new LicensingConfig());
    }

    public LicenseState LoadState()
    {
        lock (_stateLock) return ReadState();
    }

    /// <summary>
    /// A missing file or any read or parse error gives an empty record, which GetStatus reports as
    /// NotStarted. The signature is not checked here.
    /// </summary>
    private LicenseState ReadState()
    {
        if (_storageRoot is null) AppStoragePaths.CopyLegacyFileIfMissing("license-state.json");
        if (!File.Exists(StatePath)) return new LicenseState();

        try
        {
            var json = File.ReadAllText(StatePath);
            return JsonSerializer.Deserialize<LicenseState>(json, JsonOptions) ?? new LicenseState();
        }
        catch
        {
            return new LicenseState();
        }
    }

    public LicenseStatus GetStatus()
    {
        lock (_stateLock) return GetStatusCore();
    }

    /// <summary>
    /// Licence branch first: a record with both a key and an activation time is judged only as a
    /// licence, in this order: signature, fingerprint, stored failure, expiry, offline grace.
    /// Otherwise trial fields decide. A record without trial dates is NotStarted before any
    /// signature check.
    /// </summary>
    private LicenseStatus GetStatusCore()
    {
        var config = LoadConfig();
        var state = LoadState();
        var now = _utcNow();

        var machineFingerprintHash = MachineFingerprintHash();

        if (!string.IsNullOrWhiteSpace(state.LicenseKey) && state.ActivatedUtc is not null)
        {
            if (!IsStateSignatureValid(state))
                return new(LicenseStatusKind.Invalid, "The local licence/trial record appears to have been edited.");

            if (!string.Equals(state.MachineFingerprintHash, machineFingerprintHash, StringComparison.Ordinal))
                return new(LicenseStatusKind.Invalid, "This licence was activated on a different Windows user or machine.");

            if (state.ValidationFailure is not null)
                return new(state.ValidationCode == "EXPIRED" ? LicenseStatusKind.LicenseExpired : LicenseStatusKind.Invalid, state.ValidationFailure, state.LicenseExpiresUtc);

            if (state.LicenseExpiresUtc is { } licenseExpires && now >= licenseExpires)
            {
                return new(LicenseStatusKind.LicenseExpired, $"Your paid licence expired on {licenseExpires.LocalDateTime:d}. Renew it, then check licence status.", licenseExpires, 0);
            }

            // A record never validated online counts its grace from activation.
            var lastValidated = state.LastValidatedUtc ?? state.ActivatedUtc.Value;
            var offlineLimit = lastValidated.AddDays(Math.Max(1, config.OfflineGraceDays));
            // Offline access never outlasts the licence. Example: last validated 2 days ago with
            // grace 7 gives a limit 5 days ahead, but an expiry 3 days ahead lowers the limit to 3
            // days.
            if (state.LicenseExpiresUtc is { } expiry && expiry < offlineLimit) offlineLimit = expiry;
            if (now < offlineLimit)
            {
                // ExpiryKnown false means no check has yet reported an expiry. Known with a null
                // expiry means the licence has none.
                var expirySummary = !state.ExpiryKnown
                    ? "Expiry will be confirmed by the next online check. "
                    : state.LicenseExpiresUtc is { } stateExpiry
                        ? $"Expires {stateExpiry.LocalDateTime:d}. "
                        : "No expiry date. ";
                var connection = _connectionMessage is null ? string.Empty : $" Online check unavailable. Offline access until {offlineLimit.LocalDateTime:g}.";
                return new(LicenseStatusKind.Activated, $"Licence activated. {expirySummary}Last checked {lastValidated.LocalDateTime:g}.{connection}", state.LicenseExpiresUtc);
            }

            return new(LicenseStatusKind.OfflineGraceExpired, $"An online licence check is required. Connect to the internet and select Check Licence Status.", state.LicenseExpiresUtc);
        }

        if (state.TrialStartedUtc is null || state.TrialExpiresUtc is null)
            return new(LicenseStatusKind.NotStarted, $"Trial not started. A {config.TrialDays}-day trial is available.");

        if (!IsStateSignatureValid(state))
            return new(LicenseStatusKind.Invalid, "The local licence/trial record appears to have been edited.");

        if (!string.Equals(state.MachineFingerprintHash, machineFingerprintHash, StringComparison.Ordinal))
            return new(LicenseStatusKind.Invalid, "This trial was started on a different Windows user or machine.");

        // Ceiling rounds partial days up. 0.2 days left shows "1 day remaining", and exactly zero
        // or a negative span falls through to TrialExpired.
        var remainingDays = (int)Math.Ceiling((state.TrialExpiresUtc.Value - now).TotalDays);
        if (remainingDays > 0)
            return new(LicenseStatusKind.TrialActive, $"Trial active. {remainingDays} day{(remainingDays == 1 ? string.Empty : "s")} remaining.", state.TrialExpiresUtc, remainingDays);

        return new(LicenseStatusKind.TrialExpired, $"The 14-day trial has expired. Please activate BelvaTra to continue.", state.TrialExpiresUtc, 0);
    }

    public LicenseOperationResult StartTrial()
    {
        lock (_stateLock) return StartTrialCore();
    }

    /// <summary>
    /// Holds the lock across status, load and save, so two concurrent calls cannot both start a
    /// trial.
    /// </summary>
    private LicenseOperationResult StartTrialCore()
    {
        var current = GetStatus();
        if (current.Kind == LicenseStatusKind.TrialActive) return new(true, current.Message);
        if (current.Kind == LicenseStatusKind.Activated) return new(true, "BelvaTra is already activated.");

        var state = LoadState();
        // The trial fields are never cleared by DeactivateLocal. Once started, a trial cannot be
        // restarted from this record, even if it is now Invalid or expired.
        if (state.TrialStartedUtc is not null) return new(false, "The trial has already been used on this Windows user account.");

        var config = LoadConfig();
        var now = _utcNow();

        state.TrialStartedUtc = now;
        // Length clamped to at least one day, repeating CleanConfig's rule. Example: TrialDays 14
        // started now expires 14 days later.
        state.TrialExpiresUtc = now.AddDays(Math.Max(1, config.TrialDays));
        // Binds the trial to this machine and user. GetStatus reports Invalid if the fingerprint
        // later differs.
        state.MachineFingerprintHash = MachineFingerprintHash();
        SaveState(state);
        NotifyLicenseChanged();
        return new(true, $"Trial started. It will expire on {state.TrialExpiresUtc.Value.LocalDateTime:d}.");
    }

    /// <summary>
    /// Three network steps, all outside the state lock. The first validates the key without a
    /// fingerprint to learn the licence ID. The second registers this machine against that ID. The
    /// third validates again with the fingerprint. The call does not take the validation semaphore;
    /// the revision comparison is what rejects a commit after a concurrent save.
    /// </summary>
    public async Task<LicenseOperationResult> ActivateAsync(string email, string licenseKey, CancellationToken cancellationToken = default)
    {
        // Trims both inputs before use; a null argument throws here rather than returning a
        // result.
        email = email.Trim();
        licenseKey = licenseKey.Trim();

        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(licenseKey))
            return new(false, "Enter both the purchaser email address and licence key.");

        var config = LoadConfig();
        if (string.IsNullOrWhiteSpace(config.KeygenAccountId))
            return new(false, "Keygen is not configured for this build yet. Add the Keygen account and product IDs to licensing.json before commercial activation.");

        long revision;
        // Snapshot of the save counter before any awaits, checked again just before writing.
        lock (_stateLock) revision = _revision;
        var machineFingerprint = MachineFingerprint();
        var initialValidation = await _validate(config, licenseKey, null, cancellationToken).ConfigureAwait(true);
        if (!initialValidation.Success)
            return new(false, initialValidation.Message);
        if (string.IsNullOrWhiteSpace(initialValidation.LicenseId))
            return new(false, "Keygen validated the licence but did not return a licence ID.");

        var machineActivation = await KeygenLicenseClient.ActivateMachineAsync(
            config,
            licenseKey,
            initialValidation.LicenseId,
            machineFingerprint,
            cancellationToken).ConfigureAwait(true);
        if (!machineActivation.Success)
            return new(false, machineActivation.Message);

        var result = await _validate(config, licenseKey, machineFingerprint, cancellationToken).ConfigureAwait(true);
        if (!result.Success)
            return new(false, result.Message);

        lock (_stateLock)
        {
            if (_revision != revision)
                return new(false, "The local licence changed during activation. Please try again.");
            var state = LoadState();
            state.Email = email;
            state.LicenseKey = licenseKey;
            // Activation and last-validated times both come from the clock at commit, so the
            // offline grace period starts now.
            state.ActivatedUtc = _utcNow();
            state.LastValidatedUtc = _utcNow();
            state.LicenseExpiresUtc = result.ExpiresUtc;
            state.ExpiryKnown = true;
            state.ValidationFailure = null;
            _connectionMessage = null;
            state.MachineFingerprintHash = MachineFingerprintHash();
            // Falls back to the message when the server gave no code, so the field is non-null
            // after activation.
            state.ValidationCode = result.ValidationCode ?? result.Message;
            // Prefers the ID from the fingerprinted validation and otherwise keeps the one from
            // the first step.
            state.KeygenLicenseId = result.LicenseId ?? initialValidation.LicenseId;
            state.KeygenMachineId = machineActivation.MachineId;
            SaveState(state);
            NotifyLicenseChanged();
        }
        return new(true, "BelvaTra licence activated.");
    }

    public LicenseOperationResult DeactivateLocal()
    {
        lock (_stateLock) return DeactivateLocalCore();
    }

    /// <summary>
    /// Clears only licence fields and the in-memory check state, so status falls back to the trial
    /// fields. Those are kept, along with the fingerprint hash.
    /// </summary>
    private LicenseOperationResult DeactivateLocalCore()
    {
        var state = LoadState();
        state.LicenseKey = null;
        state.Email = null;
        state.ActivatedUtc = null;
        state.LastValidatedUtc = null;
        state.LicenseExpiresUtc = null;
        state.ExpiryKnown = false;
        state.ValidationFailure = null;
        _connectionMessage = null;
        _lastAttemptUtc = null;
        state.ValidationCode = null;
        state.KeygenLicenseId = null;
        state.KeygenMachineId = null;
        SaveState(state);
        NotifyLicenseChanged();
        return new(true, "Local activation details have been removed.");
    }

    /// <summary>
    /// Central write path: the signature is recomputed on every save, so callers never set it
    /// themselves.
    /// </summary>
    private void SaveState(LicenseState state)
    {
        lock (_stateLock)
        {
            Directory.CreateDirectory(StorageRoot);
            // Computed before serialising so the stored signature covers the values written in the
            // same file.
            state.Signature = SignatureFor(state);
            var temporaryPath = StatePath + ".tmp";
            // Writes a temporary file and then moves it over the real one with overwrite. A reader
            // sees either the complete old file or the complete new one.
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(state, JsonOptions));
            File.Move(temporaryPath, StatePath, overwrite: true);
            // Incremented even for identical content; pending network checks treat any save as a
            // change.
            _revision++;
        }
    }

    /// <summary>
    /// Three cases. If a config exists, only blank IDs are filled from the seed. If none exists,
    /// the seed is copied when present. Otherwise a default config is written.
    /// </summary>
    private void EnsureConfigExists()
    {
        if (_storageRoot is null) AppStoragePaths.CopyLegacyFileIfMissing("licensing.json");
        if (File.Exists(ConfigPath))
        {
            FillMissingConfigFromSeed(ConfigPath);
            return;
        }

        Directory.CreateDirectory(StorageRoot);
        // The seed is looked up in a resources folder next to the executing assembly.
        var pluginDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
        var seedPath = Path.Combine(pluginDirectory, "resources", "licensing.seed.json");

        if (File.Exists(seedPath))
        {
            File.Copy(seedPath, ConfigPath);
            return;
        }

        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(new LicensingConfig(), JsonOptions));
    }

    /// <summary>
    /// Only the account, product and policy IDs are filled, and only when blank locally and set in
    /// the seed. Other settings stay as the user left them. Any read, parse or write error leaves
    /// the file unchanged.
    /// </summary>
    private static void FillMissingConfigFromSeed(string configPath)
    {
        var pluginDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
        var seedPath = Path.Combine(pluginDirectory, "resources", "licensing.seed.json");
        if (!File.Exists(seedPath)) return;

        try
        {
            var config = JsonSerializer.Deserialize<LicensingConfig>(File.ReadAllText(configPath), JsonOptions) ?? new();
            var seed = JsonSerializer.Deserialize<LicensingConfig>(File.ReadAllText(seedPath), JsonOptions) ?? new();
            var changed = false;

            if (string.IsNullOrWhiteSpace(config.KeygenAccountId) && !string.IsNullOrWhiteSpace(seed.KeygenAccountId))
            {
                config.KeygenAccountId = seed.KeygenAccountId;
                changed = true;
            }
            if (string.IsNullOrWhiteSpace(config.KeygenProductId) && !string.IsNullOrWhiteSpace(seed.KeygenProductId))
            {
                config.KeygenProductId = seed.KeygenProductId;
                changed = true;
            }
            if (string.IsNullOrWhiteSpace(config.KeygenPolicyId) && !string.IsNullOrWhiteSpace(seed.KeygenPolicyId))
            {
                config.KeygenPolicyId = seed.KeygenPolicyId;
                changed = true;
            }

            if (changed)
                File.WriteAllText(configPath, JsonSerializer.Serialize(CleanConfig(config), JsonOptions));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Mutates and returns the same object. Blank provider becomes "Keygen", IDs are trimmed with
    /// null mapped to empty, and both day counts are raised to at least 1. For example, TrialDays 0
    /// becomes 1.
    /// </summary>
    private static LicensingConfig CleanConfig(LicensingConfig config)
    {
        config.Provider = string.IsNullOrWhiteSpace(config.Provider) ? "Keygen" : config.Provider.Trim();
        config.KeygenAccountId = config.KeygenAccountId?.Trim() ?? string.Empty;
        config.KeygenProductId = config.KeygenProductId?.Trim() ?? string.Empty;
        config.KeygenPolicyId = config.KeygenPolicyId?.Trim() ?? string.Empty;
        config.TrialDays = Math.Max(1, config.TrialDays);
        config.OfflineGraceDays = Math.Max(1, config.OfflineGraceDays);
        return config;
    }

    /// <summary>
    /// Accepts the current signature or the older one without the two Keygen IDs, so records saved
    /// under the older format still verify. A blank signature is never valid.
    /// </summary>
    private static bool IsStateSignatureValid(LicenseState state)
    {
        if (string.IsNullOrWhiteSpace(state.Signature)) return false;

        return string.Equals(state.Signature, SignatureFor(state), StringComparison.Ordinal)
               || string.Equals(state.Signature, LegacySignatureFor(state), StringComparison.Ordinal);
    }

    /// <summary>
    /// Covers trial, activation and validation times as Unix seconds, the fingerprint hash and both
    /// Keygen IDs. Empty strings stand for nulls. The licence key, email, expiry and failure fields
    /// are not part of it.
    /// </summary>
    private static string SignatureFor(LicenseState state)
    {
        const string separator = "|";
        var promoted = string.Join(separator,
            state.TrialStartedUtc?.ToUnixTimeSeconds().ToString() ?? string.Empty,
            state.TrialExpiresUtc?.ToUnixTimeSeconds().ToString() ?? string.Empty,
            state.ActivatedUtc?.ToUnixTimeSeconds().ToString() ?? string.Empty,
            state.LastValidatedUtc?.ToUnixTimeSeconds().ToString() ?? string.Empty,
            state.MachineFingerprintHash ?? string.Empty,
            state.KeygenLicenseId ?? string.Empty,
            state.KeygenMachineId ?? string.Empty,
            TrialSignatureSalt);

        return Sha256(promoted);
    }

    private static string LegacySignatureFor(LicenseState state)
    {
        const string separator = "|";
        var legacy = string.Join(separator,
            state.TrialStartedUtc?.ToUnixTimeSeconds().ToString() ?? string.Empty,
            state.TrialExpiresUtc?.ToUnixTimeSeconds().ToString() ?? string.Empty,
            state.ActivatedUtc?.ToUnixTimeSeconds().ToString() ?? string.Empty,
            state.LastValidatedUtc?.ToUnixTimeSeconds().ToString() ?? string.Empty,
            state.MachineFingerprintHash ?? string.Empty,
            TrialSignatureSalt);

        return Sha256(legacy);
    }

    /// <summary>
    /// Plain-text identity of machine, domain, user and OS version string. A change to any of them,
    /// such as an OS version update, yields a different hash and an Invalid status until the
    /// licence is activated or the trial started on this machine.
    /// </summary>
    private static string MachineFingerprint()
    {
        return string.Join("|",
            Environment.MachineName,
            Environment.UserDomainName,
            Environment.UserName,
            Environment.OSVersion.VersionString);
    }

    private static string MachineFingerprintHash()
    {
        return Sha256(MachineFingerprint());
    }

    /// <summary>
    /// UTF-8 bytes hashed with SHA-256 and rendered as 64 lowercase hex characters. Comparisons
    /// elsewhere are ordinal, so the casing must stay consistent.
    /// </summary>
    private static string Sha256(string text)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
