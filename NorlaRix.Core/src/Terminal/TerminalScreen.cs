/*
 * Holds the character grid that terminal output is drawn into, together with the cursor, the
 * current pen, a scroll region, tab stops and mode flags. Two line lists back the display: the
 * main list keeps scrollback above the visible rows, with _mainTop marking where the visible
 * screen starts, while the alternate list holds one screen. Editing methods work on whichever list
 * is active through Buffer and Top, and visible changes bump Revision so readers can detect
 * updates. No method takes SyncRoot itself, so locking is left to the callers.
 */
using System;
using System.Collections.Generic;

namespace NorlaRix.Core.Terminal;

/// <summary>
/// The terminal display model: a cell grid with a cursor, a primary buffer
/// (with scrollback) and an alternate buffer.
///
/// <see cref="SyncRoot"/> is the lock shared by writers and readers.
/// </summary>
public sealed class TerminalScreen
{
    public const int DefaultScrollbackLimit = 5000;

    public object SyncRoot { get; } = new();

    private int _columns;
    private int _rows;
    /// <summary>
    /// Scrollback lines come first, then the visible rows; _main[_mainTop] is visible row 0.
    /// </summary>
    private List<TerminalCell[]> _main = [];
    private List<TerminalCell[]> _alt = [];
    /// <summary>
    /// This is both the number of scrollback lines and the index of visible row 0 in _main.
    /// </summary>
    private int _mainTop;
    private bool _usingAlt;
    private readonly int _scrollbackLimit;

    // Cursor.
    public int Revision { get; private set; }
    public int CursorRow { get; private set; }
    public int CursorCol { get; private set; }
    public bool CursorVisible { get; set; } = true;

    /// <summary>
    /// Written only by SaveCursor; if RestoreCursor runs before any save, these fields still hold
    /// their type defaults.
    /// </summary>
    private int _savedRow;
    private int _savedCol;
    private TerminalColor _savedFg;
    private TerminalColor _savedBg;
    private CellAttributes _savedAttrs;

    /// <summary>The xterm "last column" pending-wrap flag.</summary>
    private bool _pendingWrap;

    // Scroll region (inclusive, 0-based).
    public int ScrollTop { get; private set; }
    public int ScrollBottom { get; private set; }

    public bool AutoWrap { get; set; } = true;
    public bool UsingAlternateBuffer => _usingAlt;

    // Current pen.
    public TerminalColor Foreground { get; set; } = TerminalColor.Default;
    public TerminalColor Background { get; set; } = TerminalColor.Default;
    public CellAttributes Attributes { get; set; }

    public string? Title { get; set; }

    /// <summary>
    /// Columns whose default every-8 stop has been cleared; Tab skips them, and only Reset or
    /// ClearTab(3) rebuild the set.
    /// </summary>
    private readonly HashSet<int> _clearedTabs = new();

    public bool BracketedPaste { get; set; }
    public bool ApplicationCursorKeys { get; set; }

    /// <param name="scrollbackLimit">
    /// How many lines the primary buffer keeps above the visible screen.
    /// The alternate buffer never has scrollback.
    /// </param>
    public TerminalScreen(int columns, int rows, int scrollbackLimit = DefaultScrollbackLimit)
    {
        // Zero or negative sizes still give a 1x1 grid, and a negative scrollback limit becomes 0.
        _columns = Math.Max(1, columns);
        _rows = Math.Max(1, rows);
        _scrollbackLimit = Math.Max(0, scrollbackLimit);

        for (int i = 0; i < _rows; i++)
        {
            _main.Add(BlankLine());
            _alt.Add(BlankLine());
        }

        ScrollTop = 0;
        ScrollBottom = _rows - 1;
    }

    public int Columns => _columns;
    public int Rows => _rows;

    /// <summary>
    /// Every row access indexes this list as Buffer[Top + row].
    /// </summary>
    private List<TerminalCell[]> Buffer => _usingAlt ? _alt : _main;

    /// <summary>First absolute index of the visible screen.</summary>
    private int Top => _usingAlt ? 0 : _mainTop;

    /// <summary>Lines retained above the visible screen.</summary>
    public int ScrollbackCount => _usingAlt ? 0 : _mainTop;

    /// <summary>Scrollback plus the visible screen.</summary>
    public int TotalLines => ScrollbackCount + _rows;

    private TerminalCell[] BlankLine()
    {
        var line = new TerminalCell[_columns];
        // Blank cells take the current Background, so erased and scrolled-in lines are filled with
        // the pen's background colour.
        var blank = TerminalCell.Empty with { Background = Background };
        for (int i = 0; i < line.Length; i++)
        {
            line[i] = blank;
        }
        return line;
    }

    /// <summary>A visible row, 0..Rows-1.</summary>
    public TerminalCell[] Line(int row)
    {
        var buffer = Buffer;
        int index = Top + row;
        // Out-of-range rows are clamped to the nearest existing line rather than throwing.
        return buffer[Math.Clamp(index, 0, buffer.Count - 1)];
    }

    /// <summary>
    /// A line by absolute index: 0 is the oldest scrollback line,
    /// scrollback through to TotalLines-1 at the bottom of the screen.
    /// </summary>
    public TerminalCell[] AbsoluteLine(int index)
    {
        var buffer = Buffer;
        // With the alternate buffer active there is no scrollback, so index 0 is the top visible
        // row.
        return buffer[Math.Clamp(index, 0, buffer.Count - 1)];
    }

    /// <summary>
    /// Setters such as Title and the mode flags do not bump Revision, so callers use this after
    /// changing them.
    /// </summary>
    public void Touch()
    {
        Revision++;
    }

    public void SetCursor(int row, int col)
    {
        // Any explicit cursor move also cancels a pending wrap.
        CursorRow = Math.Clamp(row, 0, _rows - 1);
        CursorCol = Math.Clamp(col, 0, _columns - 1);
        _pendingWrap = false;
        Revision++;
    }

    public void MoveCursor(int dRow, int dCol)
    {
        SetCursor(CursorRow + dRow, CursorCol + dCol);
    }

    /// <summary>
    /// Only position and pen are saved; AutoWrap and the pending-wrap flag are not.
    /// </summary>
    public void SaveCursor()
    {
        _savedRow = CursorRow;
        _savedCol = CursorCol;
        _savedFg = Foreground;
        _savedBg = Background;
        _savedAttrs = Attributes;
    }

    public void RestoreCursor()
    {
        Foreground = _savedFg;
        Background = _savedBg;
        Attributes = _savedAttrs;
        // SetCursor clamps again, so a position saved before a shrink still lands on the grid.
        SetCursor(_savedRow, _savedCol);
    }

    /// <summary>Writes one character at the cursor with the current pen.</summary>
    public void Write(int rune)
    {
        // A width of 0 is treated as a combining mark and a width of 2 as a double-width
        // character; other widths advance the cursor by that amount.
        int width = CharWidth.Of(rune);

        if (width == 0)
        {
            // Combining mark: dropped rather than merged into the
            // previous cell.
            int prev = CursorCol > 0 ? CursorCol - 1 : 0;
            var line = Line(CursorRow);
            if (prev < line.Length && line[prev].Rune != 0)
            {
                Revision++;
            }
            return;
        }

        // Deferred wrap: filling the last column only sets _pendingWrap, and the next printable
        // character performs the CR+LF, so a full-width line followed by CR LF adds no blank line.
        if (_pendingWrap && AutoWrap)
        {
            CursorCol = 0;
            LineFeed();
            _pendingWrap = false;
        }

        if (width == 2 && CursorCol == _columns - 1)
        {
            // Wide char doesn't fit on the last column; wrap first.
            if (AutoWrap)
            {
                CursorCol = 0;
                LineFeed();
            }
            else
            {
                // With wrapping disabled, a wide character in the last column is dropped rather
                // than split.
                return;
            }
        }

        var row = Line(CursorRow);
        row[CursorCol] = new TerminalCell
        {
            Rune = rune,
            Foreground = Foreground,
            Background = Background,
            Attributes = Attributes,
        };

        // The right half gets rune 0 and the WideTrailer flag, marking it as part of the character
        // on its left.
        if (width == 2 && CursorCol + 1 < _columns)
        {
            row[CursorCol + 1] = new TerminalCell
            {
                Rune = 0,
                Foreground = Foreground,
                Background = Background,
                Attributes = Attributes | CellAttributes.WideTrailer,
            };
        }

        int advance = width;
        // With 80 columns, a narrow character at column 79 (79+1 >= 80) or a wide one at 78 (78+2
        // >= 80) leaves the cursor at 79 with the wrap pending.
        if (CursorCol + advance >= _columns)
        {
            CursorCol = _columns - 1;
            _pendingWrap = true;
        }
        else
        {
            CursorCol += advance;
        }

        Revision++;
    }

    /// <summary>IND: move down one row, scrolling the region at the bottom.</summary>
    public void LineFeed()
    {
        // Scrolling happens only on the region's bottom row; below the region the cursor moves
        // down to the last screen row and then stays there.
        if (CursorRow == ScrollBottom)
        {
            ScrollUp(1);
        }
        else if (CursorRow < _rows - 1)
        {
            CursorRow++;
        }
        _pendingWrap = false;
        Revision++;
    }

    /// <summary>RI: move up one row, scrolling the region at the top.</summary>
    public void ReverseLineFeed()
    {
        // Mirrors LineFeed: this scrolls only on the region's top row and otherwise stops at row
        // 0.
        if (CursorRow == ScrollTop)
        {
            ScrollDown(1);
        }
        else if (CursorRow > 0)
        {
            CursorRow--;
        }
        Revision++;
    }

    public void CarriageReturn()
    {
        CursorCol = 0;
        _pendingWrap = false;
        Revision++;
    }

    public void Backspace()
    {
        if (CursorCol > 0)
        {
            CursorCol--;
        }
        _pendingWrap = false;
        Revision++;
    }

    /// <summary>Scroll the region up by N lines (content moves up).</summary>
    public void ScrollUp(int count)
    {
        // Counts below 1 are treated as 1.
        count = Math.Max(1, count);
        var buffer = Buffer;

        // For the full primary screen, blank lines are appended and _mainTop advances, so top rows
        // become scrollback instead of being discarded; for example, with count 2, _mainTop goes
        // from 10 to 12 before trimming.
        if (ScrollTop == 0 && ScrollBottom == _rows - 1 && !_usingAlt)
        {
            // Whole primary screen: push into scrollback instead of deleting.
            for (int i = 0; i < count; i++)
            {
                buffer.Add(BlankLine());
                _mainTop++;
            }
            TrimScrollback();
        }
        else
        {
            for (int i = 0; i < count; i++)
            {
                // Removing at the region top before inserting keeps the list length fixed and
                // lands the blank line exactly at the region bottom, leaving rows outside the
                // region in place.
                buffer.RemoveAt(Top + ScrollTop);
                buffer.Insert(Top + ScrollBottom, BlankLine());
            }
        }

        Revision++;
    }

    /// <summary>Scroll the region down by N lines (content moves down).</summary>
    public void ScrollDown(int count)
    {
        count = Math.Max(1, count);
        var buffer = Buffer;

        for (int i = 0; i < count; i++)
        {
            // Mirrors ScrollUp: removing the bottom line first keeps Top + ScrollTop pointing at
            // the region top.
            buffer.RemoveAt(Top + ScrollBottom);
            buffer.Insert(Top + ScrollTop, BlankLine());
        }

        Revision++;
    }

    private void TrimScrollback()
    {
        // For example, with a limit of 5000 and _mainTop at 5003, the oldest 3 lines are removed
        // and _mainTop drops to 5000.
        int excess = _mainTop - _scrollbackLimit;
        if (excess <= 0)
        {
            return;
        }

        _main.RemoveRange(0, excess);
        _mainTop -= excess;
    }

    public void SetScrollRegion(int top, int bottom)
    {
        top = Math.Clamp(top, 0, _rows - 1);
        bottom = Math.Clamp(bottom, 0, _rows - 1);

        // A region whose top is not above its bottom falls back to the full screen; for example,
        // with 24 rows, (10,5) and (7,7) both become 0..23.
        if (top >= bottom)
        {
            top = 0;
            bottom = _rows - 1;
        }

        ScrollTop = top;
        ScrollBottom = bottom;
        // The cursor homes to absolute (0,0), not to the region top.
        SetCursor(0, 0);
    }

    /// <summary>
    /// The range is clamped to the line, so callers may pass ends past the edge; for example, 100
    /// cells from column 75 on 80 columns fills 75..79.
    /// </summary>
    private void Fill(TerminalCell[] line, int from, int toInclusive)
    {
        var blank = TerminalCell.Empty with { Background = Background };
        for (int i = Math.Max(0, from); i <= Math.Min(toInclusive, line.Length - 1); i++)
        {
            line[i] = blank;
        }
    }

    public void EraseInDisplay(int mode)
    {
        switch (mode)
        {
            case 0: // cursor to end
                Fill(Line(CursorRow), CursorCol, _columns - 1);
                for (int r = CursorRow + 1; r < _rows; r++)
                {
                    Fill(Line(r), 0, _columns - 1);
                }
                break;
            case 1: // start to cursor
                for (int r = 0; r < CursorRow; r++)
                {
                    Fill(Line(r), 0, _columns - 1);
                }
                Fill(Line(CursorRow), 0, CursorCol);
                break;
            case 2: // whole display
                for (int r = 0; r < _rows; r++)
                {
                    Fill(Line(r), 0, _columns - 1);
                }
                break;
            case 3: // scrollback
                // Removes all scrollback from the primary buffer and leaves visible rows
                // unchanged; it does nothing in the alternate buffer. Unknown modes only bump
                // Revision.
                if (!_usingAlt && _mainTop > 0)
                {
                    _main.RemoveRange(0, _mainTop);
                    _mainTop = 0;
                }
                break;
        }
        Revision++;
    }

    public void EraseInLine(int mode)
    {
        var line = Line(CursorRow);
        switch (mode)
        {
            case 0:
                Fill(line, CursorCol, _columns - 1);
                break;
            case 1:
                Fill(line, 0, CursorCol);
                break;
            case 2:
                Fill(line, 0, _columns - 1);
                break;
        }
        Revision++;
    }

    public void EraseCharacters(int count)
    {
        Fill(Line(CursorRow), CursorCol, CursorCol + Math.Max(1, count) - 1);
        Revision++;
    }

    public void InsertLines(int count)
    {
        // Insert and delete lines only act when the cursor is inside the scroll region.
        if (CursorRow < ScrollTop || CursorRow > ScrollBottom)
        {
            return;
        }

        var buffer = Buffer;
        for (int i = 0; i < Math.Max(1, count); i++)
        {
            // Each pass drops the region's bottom line and puts a blank at the cursor row, so
            // lines below the cursor shift down within the region.
            buffer.RemoveAt(Top + ScrollBottom);
            buffer.Insert(Top + CursorRow, BlankLine());
        }
        Revision++;
    }

    public void DeleteLines(int count)
    {
        if (CursorRow < ScrollTop || CursorRow > ScrollBottom)
        {
            return;
        }

        var buffer = Buffer;
        for (int i = 0; i < Math.Max(1, count); i++)
        {
            // Each pass removes the cursor row and adds a blank at the region bottom, pulling the
            // lines below upward.
            buffer.RemoveAt(Top + CursorRow);
            buffer.Insert(Top + ScrollBottom, BlankLine());
        }
        Revision++;
    }

    public void InsertCharacters(int count)
    {
        var line = Line(CursorRow);
        // The count is limited to the cells from the cursor to the edge; for example, with 80
        // columns, cursor 78 and count 5, it becomes 2.
        count = Math.Clamp(count, 1, _columns - CursorCol);

        // Copying from the right end backwards reads each source cell before it is overwritten.
        for (int i = _columns - 1; i >= CursorCol + count; i--)
        {
            line[i] = line[i - count];
        }
        Fill(line, CursorCol, CursorCol + count - 1);
        Revision++;
    }

    public void DeleteCharacters(int count)
    {
        var line = Line(CursorRow);
        count = Math.Clamp(count, 1, _columns - CursorCol);

        // Copying forwards shifts cells left, and the freed tail is blanked afterwards.
        for (int i = CursorCol; i < _columns - count; i++)
        {
            line[i] = line[i + count];
        }
        Fill(line, _columns - count, _columns - 1);
        Revision++;
    }

    public void Tab()
    {
        int col = CursorCol;
        do
        {
            // The cursor moves at least one column, to the next multiple of 8 not in _clearedTabs,
            // and stops at the last column; for example, column 3 goes to 8, and column 75 on 80
            // columns goes to 79.
            col++;
        }
        while (col < _columns - 1 && (col % 8 != 0 || _clearedTabs.Contains(col)));

        SetCursor(CursorRow, col);
    }

    public void ClearTab(int mode)
    {
        // Mode 3 removes every stop by marking all columns cleared; any other mode clears only the
        // stop at the cursor column.
        if (mode == 3)
        {
            _clearedTabs.Clear();
            for (int c = 0; c < _columns; c++)
            {
                _clearedTabs.Add(c);
            }
        }
        else
        {
            _clearedTabs.Add(CursorCol);
        }
    }

    public void UseAlternateBuffer(bool alternate)
    {
        if (alternate == _usingAlt)
        {
            return;
        }

        _usingAlt = alternate;
        if (alternate)
        {
            // Entering the alternate screen always starts it blank; leaving keeps the main lines
            // and _mainTop, and neither direction moves the cursor.
            _alt = new List<TerminalCell[]>(_rows);
            for (int i = 0; i < _rows; i++)
            {
                _alt.Add(BlankLine());
            }
        }

        ScrollTop = 0;
        ScrollBottom = _rows - 1;
        Revision++;
    }

    /// <summary>RIS: full reset to power-on state, clearing scrollback.</summary>
    public void Reset()
    {
        _usingAlt = false;
        // The pen is reset before the blank lines are built, so they use the default background;
        // the saved cursor and Title are left as they were.
        _main = new List<TerminalCell[]>();
        _alt = new List<TerminalCell[]>();
        _mainTop = 0;

        Foreground = TerminalColor.Default;
        Background = TerminalColor.Default;
        Attributes = CellAttributes.None;

        for (int i = 0; i < _rows; i++)
        {
            _main.Add(BlankLine());
            _alt.Add(BlankLine());
        }

        ScrollTop = 0;
        ScrollBottom = _rows - 1;
        AutoWrap = true;
        CursorVisible = true;
        ApplicationCursorKeys = false;
        BracketedPaste = false;
        _clearedTabs.Clear();

        SetCursor(0, 0);
    }

    /// <summary>
    /// Resizes the grid, keeping existing content top-left aligned.
    /// Growing the screen pulls lines back out of the scrollback.
    /// </summary>
    public void Resize(int columns, int rows)
    {
        columns = Math.Max(1, columns);
        rows = Math.Max(1, rows);

        // A resize to the same size returns without bumping Revision.
        if (columns == _columns && rows == _rows)
        {
            return;
        }

        int oldRows = _rows;
        _columns = columns;
        _rows = rows;

        // Column changes truncate or pad every line in both buffers, including scrollback, without
        // rewrapping.
        ResizeBuffer(_main, columns);
        ResizeBuffer(_alt, columns);

        // Alt screen holds exactly one screen's worth of lines.
        while (_alt.Count > rows)
        {
            _alt.RemoveAt(_alt.Count - 1);
        }
        while (_alt.Count < rows)
        {
            _alt.Add(BlankLine());
        }

        if (rows > oldRows)
        {
            // Growing pulls up to the added row count out of scrollback onto the top of the
            // screen; for example, going from 24 to 30 rows with 4 scrollback lines pulls 4, sets
            // _mainTop to 0 and appends 2 blank lines.
            int pulled = Math.Min(rows - oldRows, _mainTop);
            _mainTop -= pulled;
            if (!_usingAlt)
            {
                // Moving the cursor down by the pulled count keeps it on the same main-buffer
                // text; in the alternate screen it stays where it was.
                CursorRow += pulled;
            }
            for (int i = 0; i < rows - oldRows - pulled; i++)
            {
                _main.Add(BlankLine());
            }
        }
        else
        {
            // Shrinking: drop lines off the bottom.
            for (int i = 0; i < oldRows - rows; i++)
            {
                // Lines are removed from the bottom only while more than rows lines remain after
                // _mainTop, so scrollback is not touched when shrinking.
                if (_main.Count - _mainTop > rows)
                {
                    _main.RemoveAt(_main.Count - 1);
                }
            }
        }

        // This ensures the main buffer has a full screen of lines after _mainTop.
        while (_main.Count < _mainTop + rows)
        {
            _main.Add(BlankLine());
        }

        ScrollTop = 0;
        ScrollBottom = rows - 1;
        SetCursor(Math.Min(CursorRow, rows - 1), Math.Min(CursorCol, columns - 1));
        Revision++;
    }

    private void ResizeBuffer(List<TerminalCell[]> buffer, int columns)
    {
        // Padding uses TerminalCell.Empty unchanged, not the pen background that BlankLine
        // applies.
        var blank = TerminalCell.Empty;

        for (int r = 0; r < buffer.Count; r++)
        {
            var line = buffer[r];
            if (line.Length == columns)
            {
                continue;
            }

            var resized = new TerminalCell[columns];
            for (int c = 0; c < columns; c++)
            {
                resized[c] = c < line.Length ? line[c] : blank;
            }
            buffer[r] = resized;
        }
    }
}
