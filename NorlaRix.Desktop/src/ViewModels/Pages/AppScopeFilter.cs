using System;
using System.Collections.Generic;
using NorlaRix.Core.Stacks.Containers;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// Conditionally narrows architecture results to the app a file belongs to. It returns "shared"
/// as a third category rather than forcing a choice between apps.
/// </summary>
public sealed class AppScopeFilter
{
    private readonly ContainerSet? _set;

    private AppScopeFilter(ContainerSet? set, string? appKey)
    {
        _set = set;
        // An empty key is stored as null, so IsScoped is false for "" as well as null.
        Key = string.IsNullOrEmpty(appKey) ? null : appKey;
    }

    /// <summary>No app context at all — the filter is inert and keeps everything.</summary>
    public static AppScopeFilter Whole() => new(null, null);

    /// <summary>
    /// Both a set and a non-empty key are needed to scope; either missing gives the inert
    /// whole-repo filter, which keeps _set non-null whenever IsScoped is true.
    /// </summary>
    public static AppScopeFilter For(ContainerSet? set, string? appKey) =>
        set is null || string.IsNullOrEmpty(appKey) ? Whole() : new AppScopeFilter(set, appKey);

    /// <summary>The app being scoped to, or null for the whole repo.</summary>
    public string? Key { get; }

    public bool IsScoped => Key is not null;

    /// <summary>
    /// These counters are never reset, so calling Keep twice on one filter adds to the totals.
    /// </summary>
    public int DroppedForeign { get; private set; }
    public int DroppedUnattributed { get; private set; }
    public int SharedKept { get; private set; }

    /// <summary>
    /// Whether a row belongs to this app, for panels that match by path rather than walking rows
    /// with <see cref="Keep{T}"/>. <c>false</c> only for a confidently <i>other</i> app's file —
    /// unattributed and shared files stay.
    /// </summary>
    public bool Owns(string absolutePath)
    {
        if (!IsScoped || string.IsNullOrEmpty(absolutePath))
            return true;
        // A null owner means the path is shared infrastructure, which this treats as owned.
        string? owner = _set!.AppOf(absolutePath!);
        return owner is null || string.Equals(owner, Key, StringComparison.Ordinal);
    }

    /// <summary>Whether a path sits on shared infrastructure under the active app.</summary>
    public bool IsShared(string absolutePath) =>
        IsScoped && !string.IsNullOrEmpty(absolutePath) && _set!.AppOf(absolutePath) is null;

    /// <summary>
    /// The rows to show for this scope. Whole-repo keeps every row; rows without a path to test
    /// follow the page's policy. Each file is classified exactly once.
    /// </summary>
    public IReadOnlyList<T> Keep<T>(IReadOnlyList<T> rows, NoFilePolicy noFile)
        where T : IAppAttributed
    {
        // The same list instance is returned unscoped, and no row is marked shared.
        if (!IsScoped)
            return rows;

        var kept = new List<T>(rows.Count);
        foreach (T row in rows)
        {
            string path = row.AbsolutePath;
            // A null AbsolutePath would throw here; only an empty one counts as having no file.
            if (path.Length == 0)
            {
                // Whether a result with no file (a route, a handler) is ours cannot be said
                // confidently. The page decides, because only it knows its own shape.
                if (noFile == NoFilePolicy.KeepAsWholeRepo)
                    kept.Add(row);
                else
                    DroppedUnattributed++;
                continue;
            }

            string? owner = _set!.AppOf(path);
            if (owner is null)
            {
                // Infrastructure shared by every app. Keep it, but label it rather than leaving it
                // to masquerade as this app's own.
                row.IsShared = true;
                SharedKept++;
                kept.Add(row);
            }
            else if (string.Equals(owner, Key, StringComparison.Ordinal))
            {
                kept.Add(row);
            }
            else
            {
                DroppedForeign++;
            }
        }
        return kept;
    }
}
