using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// The paginated, filterable row list behind every "one result per section" view.
///
/// What it owns:
/// <list type="bullet">
/// <item>the page-size dropdown — 10 / 25 / 50 / 100 / All, default 10 —
/// <see cref="SelectedPageSize"/> and its derived <see cref="PageSize"/></item>
/// <item>the filter and paging state that the host's search box drives</item>
/// <item>the row partition — <see cref="VisibleRows"/>, <see cref="VisibleRowsAll"/>
/// and every count / label / CanPrev / CanNext alike</item>
/// <item>the two pager commands every instance wires the same way</item>
/// </list>
///
/// The host keeps what genuinely differs: its rows, its section header and copy.
/// </summary>
public abstract partial class PagedSectionViewModel : ObservableObject
{
    /// <summary>The page size shown before anything is chosen on the dropdown.</summary>
    private const int DefaultPageSizeIndex = 0;

    /// <summary>
    /// Index 0 is the 10-row option.
    /// </summary>
    [ObservableProperty]
    private PageSizeOption _selectedPageSize = PageSizeOptions[DefaultPageSizeIndex];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MatchText), nameof(HasMatches))]
    private bool _isFiltered;

    [ObservableProperty]
    private int _page;

    /// <summary>
    /// _all is the scoped set and stays fixed until the next SetRows. _filtered is a fresh copy, so
    /// filtering never changes _all. Rows are stored as object so this base class can stay
    /// non-generic.
    /// </summary>
    private IReadOnlyList<object> _all = [];
    private List<object> _filtered = [];
    private Func<object, string> _searchText = _ => string.Empty;

    /// <summary>The key that identifies this section.</summary>
    public abstract string Key { get; }

    /// <summary>The section's heading and the card line. Host-owned copy.</summary>
    public string Title { get; protected init; } = string.Empty;

    /// <summary>The same name as <see cref="Title"/>, set independently for code
    /// that reads it as a label rather than a heading.</summary>
    public string ShortTitle { get; protected init; } = string.Empty;

    public string Subtitle { get; protected init; } = string.Empty;

    /// <summary>The pictogram the card shows.</summary>
    public string Icon { get; protected init; } = string.Empty;

    public IBrush Fill { get; protected init; } = Brushes.Transparent;

    public IBrush Accent { get; protected init; } = Brushes.Transparent;

    /// <summary>
    /// The folder chips shown below the header. Empty when the section has none.
    /// </summary>
    public IReadOnlyList<FolderChipViewModel> FolderChips { get; protected init; }
        = Array.Empty<FolderChipViewModel>();

    /// <summary>
    /// A single sentence standing in for the folder chips on sections whose rule is
    /// not a set of folders. Empty everywhere else.
    /// </summary>
    public string ScopeNote { get; protected init; } = string.Empty;

    /// <summary>The page-size dropdown's content. Shared and ordered: 10/25/50/100/All.</summary>
    public static readonly IReadOnlyList<PageSizeOption> PageSizeOptions =
    [
        new("10", 10),
        new("25", 25),
        new("50", 50),
        new("100", 100),
        new("All", int.MaxValue),
    ];

    /// <summary>The value the dropdown opens on until something is picked.</summary>
    public static PageSizeOption DefaultPageSize => PageSizeOptions[DefaultPageSizeIndex];

    /// <summary>The dropdown's content, for the view to bind.</summary>
    public IReadOnlyList<PageSizeOption> PageSizes => PageSizeOptions;

    /// <summary>Fires when the page changes or the page size changes.</summary>
    public event Action? PageChanged;

    /// <summary>
    /// The page size the dropdown selects — 10 by default, then 25/50/100/All.
    /// <see cref="int.MaxValue"/> is "All".
    /// </summary>
    public int PageSize => SelectedPageSize.Value;

    /// <summary>The page-size control shows once the rows exceed the smallest page size.</summary>
    public bool ShowPageSize => TotalCount > PageSizeOptions[DefaultPageSizeIndex].Value;

    /// <summary>Whether the folder chip row has anything to draw.</summary>
    public bool HasFolderChips => FolderChips.Count > 0;

    /// <summary>Whether the scope note has anything to draw.</summary>
    public bool HasScopeNote => ScopeNote.Length > 0;

    /// <summary>
    /// Installs a freshly loaded row set: applies the scope rule, records the kept
    /// rows, resets the filtered list and paging, and re-partitions. Returns the
    /// post-scope set.
    /// </summary>
    protected IReadOnlyList<TRow> SetRows<TRow>(
        IReadOnlyList<TRow> rows,
        Func<TRow, string> searchText,
        AppScopeFilter scope,
        NoFilePolicy noFile)
        where TRow : IAppAttributed
    {
        // Scoping happens here, before search. TotalCount therefore counts only kept rows, and
        // searching can only narrow that set.
        var kept = scope.Keep(rows, noFile);

        _all = kept.Cast<object>().ToList();
        // The cast back to TRow holds because _all only ever contains rows from this same call.
        _searchText = o => searchText((TRow)o);
        _filtered = _all.ToList();
        // Page is reset before Refresh, so the new partition never starts past the end of a
        // smaller row set.
        Page = 0;
        Refresh();

        return kept;
    }

    /// <summary>Every row the section holds — untouched by the search box.</summary>
    public int TotalCount => _all.Count;

    /// <summary>Rows surviving the current search.</summary>
    public int MatchCount => _filtered.Count;

    public string CountText => TotalCount.ToString();

    /// <summary>"20 / 500" while a search is active, else the bare total.</summary>
    public string MatchText => IsFiltered ? $"{MatchCount} / {TotalCount}" : CountText;

    public bool HasMatches => MatchCount > 0;

    public bool HasRows => TotalCount > 0;

    /// <summary>The active page's rows.</summary>
    public IEnumerable VisibleRows =>
        _filtered.Skip(Page * PageSize).Take(PageSize);

    /// <summary>
    /// Every filter-surviving row in one undivided list, regardless of paging.
    /// </summary>
    internal IReadOnlyList<object> VisibleRowsAll => _filtered;

    /// <summary>
    /// Pages of <see cref="PageSize"/>, clamped to at least one even when empty.
    /// <c>PageSize</c> can be <see cref="int.MaxValue"/> (the "All" option), so
    /// the ceiling is only computed when the page size is below the match count,
    /// where the sum cannot overflow.
    /// </summary>
    public int PageCount => PageSize < MatchCount
        ? Math.Max(1, (MatchCount + PageSize - 1) / PageSize)
        : 1;

    public bool HasPaging => PageCount > 1;

    /// <summary>The pager shows when there is more than one page OR the page-size control.</summary>
    public bool ShowPager => HasPaging || ShowPageSize;

    /// <summary>1-based inclusive window of what is on screen.</summary>
    public string RangeLabel
    {
        get
        {
            if (MatchCount == 0)
            {
                return "0";
            }

            // Example: Page 2 with PageSize 10 and 45 matches gives first 21 and last 30, shown as
            // "21–30 of 45". With "All", PageSize is at least MatchCount, so last is MatchCount,
            // and since first + PageSize - 1 is never computed it cannot overflow.
            var first = (Page * PageSize) + 1;
            var last = Math.Min(MatchCount, PageSize >= MatchCount ? MatchCount : first + PageSize - 1);

            // When one page holds every match, only the bare count is shown.
            return first == 1 && last == MatchCount ? $"{MatchCount}" : $"{first}–{last} of {MatchCount}";
        }
    }

    public string PageLabel => $"{Page + 1} / {PageCount}";

    public bool CanPrev => Page > 0;

    public bool CanNext => Page < PageCount - 1;

    [RelayCommand]
    private void PrevPage() { if (CanPrev) { Page--; Refresh(); PageChanged?.Invoke(); } }

    [RelayCommand]
    private void NextPage() { if (CanNext) { Page++; Refresh(); PageChanged?.Invoke(); } }

    internal void Filter(string query)
    {
        // A null query, or one that is only whitespace, clears the filter. Matching is an ordinal,
        // case-insensitive substring test against each row's search text.
        var q = query?.Trim() ?? string.Empty;
        IsFiltered = q.Length > 0;
        _filtered = q.Length == 0
            ? _all.ToList()
            : _all.Where(r => _searchText(r).Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        // Any change to the filter returns to page one, because the old page may now be past the
        // end.
        Page = 0;
        Refresh();
    }

    /// <summary>
    /// A new page size restarts paging at page one — picking "All" must never
    /// strand the user on a page that no longer exists.
    /// </summary>
    partial void OnSelectedPageSizeChanged(PageSizeOption value)
    {
        Page = 0;
        Refresh();
        PageChanged?.Invoke();
    }

    private void Refresh()
    {
        // Every derived member is raised, because all of them read Page, PageSize or _filtered and
        // none has its own backing field.
        OnPropertyChanged(nameof(VisibleRows));
        OnPropertyChanged(nameof(PageCount));
        OnPropertyChanged(nameof(HasPaging));
        OnPropertyChanged(nameof(ShowPager));
        OnPropertyChanged(nameof(ShowPageSize));
        OnPropertyChanged(nameof(PageSize));
        OnPropertyChanged(nameof(PageLabel));
        OnPropertyChanged(nameof(RangeLabel));
        OnPropertyChanged(nameof(CanPrev));
        OnPropertyChanged(nameof(CanNext));
        OnPropertyChanged(nameof(MatchCount));
        OnPropertyChanged(nameof(MatchText));
        OnPropertyChanged(nameof(HasMatches));
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(HasRows));
    }
}
