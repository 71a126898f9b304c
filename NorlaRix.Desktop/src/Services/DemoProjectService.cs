using System.IO.Compression;
using Avalonia.Platform;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Demo;
using NorlaRix.Core.Semantic;
using NorlaRix.Core.Settings;
using NorlaRix.Core.Storage;
using Microsoft.Extensions.Logging;

namespace NorlaRix.Desktop.Services;

/// <summary>
/// Keeps the bundled demo project present or absent exactly as the setting dictates.
/// </summary>
public sealed class DemoProjectService
{
    private static readonly Uri PayloadUri = new("avares://NorlaRix.Desktop/Assets/Demo/dallazo-demo-shop.zip");

    private readonly IProjectManager _projects;
    private readonly ISettingsStore _settings;
    private readonly IndexSweeper _sweeper;
    private readonly ISemanticStore _semantic;
    private readonly ILogger<DemoProjectService> _log;

    /// <summary>
    /// Reconciliation can be started from more than one place and thread; one at a time keeps a
    /// withdrawal from deleting the folder out from under an extraction still in progress.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DemoProjectService(
        IProjectManager projects,
        ISettingsStore settings,
        IndexSweeper sweeper,
        ISemanticStore semantic,
        ILogger<DemoProjectService> log)
    {
        _projects = projects;
        _settings = settings;
        _sweeper = sweeper;
        _semantic = semantic;
        _log = log;
    }

    public bool IsEnabled => _settings.Load().ShowDemoProject;

    /// <summary>Brings the demo into line with the setting, whatever state it is found in.</summary>
    public async Task ReconcileAsync()
    {
        // Every entry point takes the same gate, so provisioning and withdrawal never overlap.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_settings.Load().ShowDemoProject)
            {
                Provision();
            }
            else
            {
                Withdraw();
            }
        }
        catch (Exception ex)
        {
            // Failing to restore a sample must not stop the caller's own work.
            _log.LogWarning(ex, "Demo project could not be reconciled");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Provisions the demo project if the setting allows it and reports whether its folder exists.</summary>
    public async Task<bool> EnsureAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_settings.Load().ShowDemoProject)
            {
                return false;
            }

            Provision();
            // Provision can pass without an extraction, so the folder's presence is what gets
            // reported, not that the call ran.
            return Directory.Exists(DemoProject.Path);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Demo project could not be restored");
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Flips the setting, then brings the filesystem into line with it.</summary>
    public async Task SetEnabledAsync(bool enabled)
    {
        // Saved only on a real change, but reconciliation always runs, so a disk state that
        // drifted from an unchanged setting is still repaired.
        var current = _settings.Load();
        if (current.ShowDemoProject != enabled)
        {
            _settings.Save(current with { ShowDemoProject = enabled });
        }

        await ReconcileAsync().ConfigureAwait(false);
    }

    private void Provision()
    {
        var destination = DemoProject.Path;

        // The marker holds the payload version rather than being an action flag, so a future app
        // carrying a changed bundle replaces the old copy exactly as it does for anyone starting
        // afresh. Deciding instead by whether the folder exists would ignore that update entirely.
        var markerPath = DemoProject.MarkerPath;
        // Re-extract when the folder is gone, the marker is gone, or the marker names a payload
        // other than the current one.
        var needsExtract = !Directory.Exists(destination)
            || !File.Exists(markerPath)
            || File.ReadAllText(markerPath).Trim() != DemoProject.Version;

        if (needsExtract)
        {
            Extract(destination);
            // Written only after the swap succeeded; a failed extraction throws first and leaves
            // the old marker, so the next run tries again.
            File.WriteAllText(markerPath, DemoProject.Version);
            _log.LogInformation(
                "Demo project extracted to {Path} (payload v{Version})",
                destination,
                DemoProject.Version);
        }

        // Registered on every provision, so a demo dropped from the project list comes back even
        // when its files were already there.
        _projects.AddDemo(destination, "dallazo-demo-shop");

        // Seeding runs on every provision and not only after a fresh extraction.
        try
        {
            if (DemoSemanticSeed.Apply(_semantic, destination))
            {
                _log.LogInformation("Demo semantic answers seeded for {Path}", destination);
            }
        }
        catch (Exception ex)
        {
            // Unseeded, the demo still opens and still reports, which is why this is not rethrown.
            _log.LogDebug(ex, "Demo semantic answers could not be seeded");
        }
    }

    private void Withdraw()
    {
        // Keyed on the fixed id, not the path, so a real project that happens to be the same folder
        // is not taken for the demo project.
        var existing = _projects.Get(DemoProject.Id);
        if (existing is not null)
        {
            _projects.Remove(existing.Id);
        }

        try
        {
            // The index goes before the folder; failure here is logged and withdrawal still
            // removes the files.
            _sweeper.ForgetProject(DemoProject.Path);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Demo index could not be removed");
        }

        if (Directory.Exists(DemoProject.Path))
        {
            Delete(DemoProject.Path);
            _log.LogInformation("Demo project removed from {Path}", DemoProject.Path);
        }

        if (File.Exists(DemoProject.MarkerPath))
        {
            // Removed last so a half-finished withdrawal leaves no marker claiming a current copy.
            File.Delete(DemoProject.MarkerPath);
        }
    }

    /// <summary>Unpacks into a staging sibling and swaps, so nothing is deleted before the new one
    /// exists: a failed extraction leaves the working copy where it was.</summary>
    private static void Extract(string destination)
    {
        Directory.CreateDirectory(AppPaths.DemoRoot);
        // The process id keeps two running instances from unpacking into the same staging folder.
        var staging = destination + ".unpacking-" + Environment.ProcessId;

        if (Directory.Exists(staging))
        {
            // A leftover from an earlier crashed run of this process id would make the extraction
            // fail on existing files.
            Delete(staging);
        }

        try
        {
            using (var payload = AssetLoader.Open(PayloadUri))
            using (var buffered = new MemoryStream())
            {
                // The archive is read from a seekable in-memory copy of the asset.
                payload.CopyTo(buffered);
                buffered.Position = 0;
                using var zip = new System.IO.Compression.ZipArchive(buffered, System.IO.Compression.ZipArchiveMode.Read);
                zip.ExtractToDirectory(staging);
            }

            if (Directory.Exists(destination))
            {
                // The old copy is deleted only once the new tree is fully unpacked, just before
                // the move.
                Delete(destination);
            }

            Directory.Move(staging, destination);
        }
        finally
        {
            // If extraction or the swap failed, the staging copy is abandoned; if either succeeded
            // it no longer exists and this is a no-op.
            if (Directory.Exists(staging))
            {
                Delete(staging);
            }
        }
    }

    /// <summary>Removes a tree whose files may be read-only: git marks its objects that way, and
    /// <see cref="Directory.Delete(string,bool)"/> refuses on them on Windows, which is why the
    /// attribute is cleared first.</summary>
    private static void Delete(string path)
    {
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            try
            {
                var attributes = File.GetAttributes(file);
                if (attributes.HasFlag(FileAttributes.ReadOnly))
                {
                    File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
                }
            }
            catch
            {
                // Proceed and let the delete report the real problem rather than a guard failing first.
            }
        }

        // Any file that still cannot be deleted throws from here up to the caller's catch.
        Directory.Delete(path, recursive: true);
    }
}
