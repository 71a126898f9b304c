using System.Globalization;
using System.Text.Json;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;

namespace NorlaRix.Core.Settings;

/// <summary>
/// The default UI language as established by the operating system: French
/// for a French system, English whenever the system is in any other
/// language — unpinned English is otherwise an invitation to a per-machine
/// race the UI locale wins on (UPSTREAM FINDING U12).
///
/// A statement of fact at the edge, deliberately outside
/// <see cref="AppSettings.Default"/>: the Default record stays
/// deterministic — no OS probe inside a pure value (the invariant
/// <c>ProjectIdentity.Resolve</c> keeps for its clock) and no flip-flop
/// session to session while the user has expressed nothing. The answer is
/// pinned once, on first run, before any settings file exists.
/// An explicit choice always wins — this is only ever the default.
/// </summary>
public static class OperatingSystemLanguage
{
    /// <summary>
    /// Any failure reading the culture falls back to English, so first-run Load never fails on this
    /// probe.
    /// </summary>
    public static AppLanguage Detect()
    {
        try
        {
            // Compares only the two-letter code, so fr-FR, fr-CA and fr-BE all give French. Every
            // other culture, including the invariant one, gives English.
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
                       .Equals("fr", StringComparison.OrdinalIgnoreCase)
                ? AppLanguage.French
                : AppLanguage.English;
        }
        catch
        {
            return AppLanguage.English;
        }
    }
}

/// <summary>
/// Global user settings: language, theme and appearance. A single JSON
/// document in the user's home (%USERPROFILE%\.ambihcode\settings.json) —
/// never inside a project, which belongs to its team rather than to its
/// current user.
///
/// Immutable and copy-on-modify: <see cref="Default"/> is the base
/// and every real instance is built with the C# 15 <c>with</c> operator,
/// exactly as the Identity Abstraction pipeline does. Load and Save are
/// lock-guarded for the model's parallel identification work.
/// </summary>
public sealed record AppSettings
{
    /// <summary>
    /// Has no initializer, so Default carries the enum's zero value. Load replaces it with the OS
    /// language only when no file exists yet.
    /// </summary>
    public AppLanguage Language { get; init; }
    public AppTheme Theme { get; init; } = AppTheme.Dark;
    public bool IsSidebarCollapsed { get; init; }
    public string? LastRepositoryPath { get; init; }
    public bool AutoReindex { get; init; } = true;
    public bool ShowDemoProject { get; init; } = true;
    /// <summary>
    /// The per-project header and its own close button. ⚙ flips it, but
    /// only when the active project is a real one: the Demo announces
    /// itself through what it is, and its header would claim otherwise.
    /// </summary>
    public bool ShowProjectHeader { get; init; } = true;
    public Guid? ActiveProjectId { get; init; }
    public string DefaultShell { get; init; } = "cmd.exe /K";
    public double TerminalFontSize { get; init; } = 13;
    public double TerminalDrawerHeight { get; init; } = 260;

    /// <summary>
    /// Multi-Project Explorer: the newest upstream release whose
    /// user offer was dismissed. The offer appears once, on the first
    /// session where an upgrade is available, and never again until a
    /// NEWER tag is offered — so real use in a build that never upgrades
    /// cannot plant its own re-ask the way "offer on every launch" would.
    /// </summary>
    public string? HighestOfferedVersion { get; init; }

    /// <summary>
    /// Multi-Project Explorer: when projects are ADDED, locally
    /// or by an upgrade's new manifest entries. The offer to index them
    /// appears only when RecentlyAdded holds at least
    /// <c>MultiProjectOffer.ThresholdCount</c> dates inside a week
    /// (the React brief's "≥3 in a week") and never interrupts a live
    /// operation. Trimmed to the window on read so the file holds no
    /// stale history.
    /// </summary>
    public IReadOnlyList<DateTimeOffset> RecentProjectAdds { get; init; } = Array.Empty<DateTimeOffset>();

    /// <summary>
    /// Multi-Project Explorer: when the add-offer toast was last
    /// shown — the re-ask backoff that makes a dismissal mean more than
    /// "not this moment". Null = it has never been shown.
    /// </summary>
    public DateTimeOffset? LastMultiProjectOfferAt { get; init; }

    /// <summary>
    /// A new instance on every access; derived settings are built from it with `with`.
    /// </summary>
    public static AppSettings Default => new();
}

/// <summary>
/// Reads and writes the settings document under the DallazoCode home
/// (<see cref="AppPaths.DataRoot"/>). Load never throws — a missing or
/// corrupt file yields <see cref="AppSettings.Default"/>, the app's own
/// established discipline for its state; Save failures are swallowed for
/// the same reason (the next Save rewrites it anyway).
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    /// <summary>
    /// The user settings file is tooling-owned format you cannot easily
    /// recreate, so it belongs inside the DallazoCode hidden home
    /// (<see cref="AppPaths.DataRoot"/> — one source of truth, shared with
    /// the session state and the project index), not loose in AppData.
    /// Chosen by the OS user at first run, AFTER the user split
    /// (USERPROFILE/APPDATA/LOCALAPPDATA/NORLARIX_HOME, in that
    /// order), so it always lands under the dedicated user's own profile.
    /// </summary>
    private readonly string _path = System.IO.Path.Combine(AppPaths.DataRoot, "settings.json");

    /// <summary>
    /// Guards the read-modify-write cycles against other threads in the
    /// process. It does NOT coordinate two processes sharing the store —
    /// that coordination is the single-instance question, not a file lock.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// No naming policy and default case-sensitive matching: renaming a property makes saved values
    /// under the old name read back as that property's initializer. Keys absent from an older file
    /// also keep their initializers.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true
    };

    public AppSettings Load()
    {
        // Serialises Load against Save within this process only, so a read never sees a
        // half-written file from another thread here.
        lock (_gate)
        {
            try
            {
                // The detected language is returned but not written; it reaches disk only when
                // something calls Save.
                if (!File.Exists(_path))
                {
                    // First run: the UI language comes from the OS, not
                    // from a hardcoded fallback — the one place the app may
                    // ask the system, because nothing has been expressed
                    // yet. Default stays pure; this one instance is the
                    // operating system's opinion. Persisted on the first
                    // implicit save (config window, auto-reindex) under
                    // this very value.
                    return AppSettings.Default with { Language = OperatingSystemLanguage.Detect() };
                }

                var json = File.ReadAllText(_path);
                // A literal JSON null deserialises to null and yields Default. This path and the
                // catch below keep Default's language rather than asking the OS.
                return JsonSerializer.Deserialize<AppSettings>(json, Options) ?? AppSettings.Default;
            }
            catch
            {
                return AppSettings.Default;
            }
        }
    }

    public void Save(AppSettings settings)
    {
        lock (_gate)
        {
            try
            {
                // Needed before the first write on a fresh machine; it does nothing when the
                // folder already exists.
                Directory.CreateDirectory(AppPaths.DataRoot);
                var json = JsonSerializer.Serialize(settings, Options);
                // Replaces the whole document each time, so the caller must pass the complete
                // settings, not a partial change.
                File.WriteAllText(_path, json);
            }
            catch
            {
                // Best-effort persistence; the in-memory settings still rule.
            }
        }
    }
}
