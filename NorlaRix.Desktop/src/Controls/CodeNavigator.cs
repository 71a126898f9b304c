using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace NorlaRix.Desktop.Controls;

/// <summary>
/// The editor's always-available navigation affordance: hold Command and hover a word →
/// blue underline + pointing-hand cursor; Command+click reports which word was activated
/// so the host can run a jump. Word-granular only.
/// </summary>
public sealed class CodeNavigator : IDisposable
{
    private readonly TextEditor _editor;
    private readonly WordUnderlineRenderer _underline;
    private readonly WordUnderlineRenderer _mark;
    private ISegment? _hover;
    private bool _disposed;

    // The word-cursor underline.
    private static readonly ImmutablePen HoverPen = new(
        new ImmutableSolidColorBrush(Color.FromRgb(109, 140, 255)));

    // The quiet mark of the word whose placement list is shown. No background, no
    // box — just the same underline rendered thicker.
    private static readonly ImmutablePen MarkPen = new(
        new ImmutableSolidColorBrush(Color.FromRgb(109, 140, 255)), thickness: 2);

    public CodeNavigator(TextEditor editor)
    {
        _underline = new WordUnderlineRenderer(HoverPen);
        _mark = new WordUnderlineRenderer(MarkPen);

        _editor = editor;
        _editor.TextArea.TextView.BackgroundRenderers.Add(_underline);
        _editor.TextArea.TextView.BackgroundRenderers.Add(_mark);

        _editor.TextArea.TextView.PointerMoved += OnPointerMoved;
        _editor.TextArea.TextView.PointerPressed += OnPointerPressed;
        // Leaving the view drops the hover underline even while Command is still held.
        _editor.TextArea.TextView.PointerExited += (_, _) => ClearHover();
        _editor.KeyUp += (_, e) =>
        {
            // Letting go of Command drops the hover. Releasing any other key while Command is held
            // keeps it.
            if (!e.KeyModifiers.HasFlag(CommandModifier))
            {
                ClearHover();
            }
        };
    }

    /// <summary>
    /// This is the platform's command key from its hotkey settings, with Control used when the
    /// editor has no top level yet.
    /// </summary>
    private KeyModifiers CommandModifier =>
        Avalonia.Controls.TopLevel.GetTopLevel(_editor)?.PlatformSettings?.HotkeyConfiguration.CommandModifiers
        ?? KeyModifiers.Control;

    public bool IsEnabled { get; set; }

    /// <summary>Command+click began a navigation (jump or references query) here.</summary>
    public event Action<CodeWord>? Activated;

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!IsEnabled || !e.KeyModifiers.HasFlag(CommandModifier))
        {
            ClearHover();
            return;
        }

        var word = WordAt(e.GetPosition(_editor.TextArea.TextView));
        if (word is null)
        {
            ClearHover();
            return;
        }

        // If the pointer is still on the same word, the repaint and cursor update are skipped.
        if (_hover is { } currentHover && currentHover.Offset == word.Value.Segment.Offset &&
            currentHover.Length == word.Value.Segment.Length)
        {
            return;
        }

        _hover = word.Value.Segment;
        _underline.Segment = _hover;
        _editor.TextArea.TextView.Cursor = new Cursor(StandardCursorType.Hand);
        // Both underline renderers sit in the Selection layer, so each change to a segment must
        // invalidate that layer or the old line stays on screen.
        _editor.TextArea.TextView.InvalidateLayer(KnownLayer.Selection);
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press with Command held counts; other presses fall through to the
        // editor's normal handling.
        if (!IsEnabled || !e.KeyModifiers.HasFlag(CommandModifier) ||
            e.GetCurrentPoint(_editor.TextArea.TextView).Properties.IsLeftButtonPressed != true)
        {
            return;
        }

        var word = WordAt(e.GetPosition(_editor.TextArea.TextView));
        if (word is null)
        {
            return;
        }

        // The press is marked handled so the editor does not also move the caret or start a
        // selection at the click.
        e.Handled = true;
        // The hover underline is cleared first, so after the click only the thicker mark is left.
        ClearHover();
        var codeWord = new CodeWord(word.Value.Word, word.Value.Line, word.Value.Column);
        MarkClickedWord(codeWord);
        Activated?.Invoke(codeWord);
    }

    /// <summary>
    /// Places the quiet mark over a word the user activated with a plain click — the
    /// placement popup anchors at it, the way a menu stays open beside its trigger.
    /// Rejected when the clicked offset no longer reads as the expected word (the
    /// document moved between the click and the selection round-trip). Exposed so
    /// verification can exercise the mechanism without synthesizing a pointer gesture.
    /// </summary>
    public bool MarkClickedWord(CodeWord word)
    {
        var document = _editor.Document;
        if (document is null || word.Word.Length == 0 || word.Line < 1 || word.Line > document.LineCount)
        {
            return false;
        }

        var line = document.GetLineByNumber(word.Line);
        // Column is 1-based. A column below 1 is clamped to the line start, and the length is
        // clipped at the line end, so a stale position cannot read past the line.
        var offset = line.Offset + Math.Max(0, word.Column - 1);
        var length = Math.Min(word.Word.Length, line.EndOffset - offset);
        // An ordinal text comparison at that offset rejects the mark when edits have shifted the
        // word since it was reported.
        if (length <= 0 || !string.Equals(document.GetText(offset, length), word.Word, StringComparison.Ordinal))
        {
            return false;
        }

        _mark.Segment = new SimpleSegment(offset, length);
        _editor.TextArea.TextView.InvalidateLayer(KnownLayer.Selection);
        return true;
    }

    public bool HasClickMark => _mark.Segment is not null;

    /// <summary>Clears the quiet mark (popup dismissed, or the query came up empty/failed).</summary>
    public void ClearMark()
    {
        if (_mark.Segment is null)
        {
            return;
        }

        _mark.Segment = null;
        _editor.TextArea.TextView.InvalidateLayer(KnownLayer.Selection);
    }

    /// <summary>The word at a point in view coordinates: its offset segment, text, and 1-based position.</summary>
    private (string Word, int Line, int Column, ISegment Segment)? WordAt(Point point)
    {
        var view = _editor.TextArea.TextView;
        var document = _editor.Document;
        if (document is null || !view.VisualLinesValid)
        {
            return null;
        }

        // GetPosition takes document-visual coordinates, so the scroll offset is added to the
        // point given in view coordinates.
        var position = view.GetPosition(point + view.ScrollOffset);
        if (position is not { } viewPosition)
        {
            return null;
        }

        var offset = document.GetOffset(viewPosition.Location);
        var line = document.GetLineByOffset(offset);
        var text = document.GetText(line);
        var index = offset - line.Offset;
        if (index < 0 || index > text.Length)
        {
            return null;
        }

        // A point just past a word's last character still counts.
        if (index == text.Length || !IsWordChar(text[index]))
        {
            if (index == 0 || !IsWordChar(text[index - 1]))
            {
                return null;
            }

            index--;
        }

        var start = index;
        while (start > 0 && IsWordChar(text[start - 1]))
        {
            start--;
        }

        var end = index;
        while (end + 1 < text.Length && IsWordChar(text[end + 1]))
        {
            end++;
        }

        var word = text[start..(end + 1)];
        // Single characters and tokens that begin with a digit, such as "42" or "0x1F", are not
        // offered as words.
        if (word.Length < 2 || char.IsDigit(word[0]))
        {
            return null;
        }

        // The column is start + 1 so it matches the 1-based Column that MarkClickedWord expects.
        return (word, viewPosition.Location.Line, start + 1, new SimpleSegment(line.Offset + start, word.Length));
    }

    /// <summary>
    /// '$' counts as part of a word, so identifiers such as $value are treated as one word.
    /// </summary>
    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '$';

    private void ClearHover()
    {
        if (_hover is null)
        {
            return;
        }

        _hover = null;
        _underline.Segment = null;
        _editor.TextArea.TextView.Cursor = null;
        _editor.TextArea.TextView.InvalidateLayer(KnownLayer.Selection);
    }

    /// <summary>
    /// Only the named handlers are detached here. The PointerExited and KeyUp lambdas stay attached
    /// to the editor.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _editor.TextArea.TextView.BackgroundRenderers.Remove(_underline);
        _editor.TextArea.TextView.BackgroundRenderers.Remove(_mark);
        _editor.TextArea.TextView.PointerMoved -= OnPointerMoved;
        _editor.TextArea.TextView.PointerPressed -= OnPointerPressed;
    }

    /// <summary>Strokes one word's text geometry bottom-aligned on the baseline.</summary>
    private sealed class WordUnderlineRenderer(ImmutablePen pen) : IBackgroundRenderer
    {
        public ISegment? Segment { get; set; }

        public KnownLayer Layer => KnownLayer.Selection;

        public void Draw(TextView textView, DrawingContext drawingContext)
        {
            if (Segment is not { } segment || !textView.VisualLinesValid)
            {
                return;
            }

            foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, segment))
            {
                // Half the pen thickness is taken off the rounded bottom, so the stroke sits
                // inside the line box; the 2-pixel mark pen is centred 1 pixel above the bottom
                // edge.
                var y = Math.Round(rect.Bottom) - pen.Thickness / 2;
                drawingContext.DrawLine(pen, new Point(rect.Left, y), new Point(rect.Right, y));
            }
        }
    }
}
