using NorlaRix.Core.Models;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using SymbolKind = NorlaRix.Core.Models.SymbolKind;

namespace NorlaRix.Core.Indexing.Roslyn;

/// <summary>
/// Per-file indexing accumulator + scope tracker for the Roslyn C# walker.
/// </summary>
internal sealed class CSharpIndexContext
{
    private const string CSharp = "C#";

    private readonly string _filePath;
    private readonly SourceText _text;
    private bool _moduleEmitted;

    // Parent scope stack: used to compute ContainerFullName (enclosing type/namespace chain).
    private readonly List<string> _scope = [];

    // Member scope stack: used to compute Owner() (references attributed to enclosing member).
    private readonly Stack<string> _memberScope = new();

    public List<CodeSymbol> Symbols { get; } = [];
    public List<SymbolReference> References { get; } = [];
    public List<TypeShape> Types { get; } = [];
    public List<CallFact> CallSites { get; } = [];

    public CSharpIndexContext(string filePath, SourceText text)
    {
        _filePath = filePath;
        _text = text;
    }

    public string FilePath => _filePath;

    // ---- scope helpers ------------------------------------------------

    public string Container => string.Join(".", _scope);

    /// <summary>
    /// With scope ["App", "Svc"], FullNameOf("Run") gives "App.Svc.Run"; with an empty scope it
    /// gives "Run" without a leading dot.
    /// </summary>
    public string FullNameOf(string name) => _scope.Count == 0 ? name : Container + "." + name;

    /// <summary>
    /// Execute <paramref name="body"/> with <paramref name="name"/> pushed onto the
    /// parent-scope stack (used to compute ContainerFullName for child symbols).
    /// </summary>
    public void PushScope(string name, Action body)
    {
        _scope.Add(name);
        // The finally keeps the stack balanced even when body throws, so later siblings are not
        // nested under this name.
        try { body(); }
        finally { _scope.RemoveAt(_scope.Count - 1); }
    }

    /// <summary>
    /// Execute <paramref name="body"/> with <paramref name="fullName"/> pushed onto the
    /// member-scope stack (used as Owner() for attributing references inside).
    /// </summary>
    public void PushMember(string fullName, Action body)
    {
        _memberScope.Push(fullName);
        try { body(); }
        finally { _memberScope.Pop(); }
    }

    /// <summary>Returns the enclosing member's FullName, or the module pseudo-symbol FullName when none.</summary>
    public string Owner()
    {
        if (_memberScope.Count > 0) return _memberScope.Peek();
        return ModuleOwner();
    }

    /// <summary>Returns the file's module pseudo-symbol FullName, emitting the pseudo-symbol once per file.</summary>
    private string ModuleOwner()
    {
        // The module pseudo-symbol is added lazily, only in files with a reference outside any
        // member, at the point in Symbols where that first reference occurred.
        if (!_moduleEmitted)
        {
            _moduleEmitted = true;
            Symbols.Add(ModuleScope.SymbolFor(_filePath, CSharp));
        }
        return ModuleScope.FullNameFor(_filePath);
    }

    // ---- position helpers ---------------------------------------------

    public (int Start, int End) LinesOf(SyntaxNode node)
    {
        var span = node.GetLocation().GetLineSpan();
        // Roslyn lines are 0-based; stored lines are 1-based, so the first line of a file is 1.
        return (span.StartLinePosition.Line + 1, span.EndLinePosition.Line + 1);
    }

    public int LineOf(SyntaxNode node) => node.GetLocation().GetLineSpan().StartLinePosition.Line + 1;

    /// <summary>Returns the source text of the given 1-based line, capped at 200 chars.</summary>
    public string HeaderLine(int startLine1Based)
    {
        var idx = startLine1Based - 1;
        // An out-of-range line yields an empty signature instead of throwing.
        if (idx < 0 || idx >= _text.Lines.Count) return string.Empty;
        // Trimmed before the cap, so indentation does not count toward the 200 characters.
        var raw = _text.Lines[idx].ToString().Trim();
        return raw.Length <= 200 ? raw : raw[..200];
    }

    // ---- emit helpers -------------------------------------------------

    public void Emit(
        string name,
        SymbolKind kind,
        SyntaxNode node,
        IReadOnlyList<string>? annotations = null,
        IReadOnlyList<string>? baseTypes = null,
        IReadOnlyList<string>? usedTypes = null)
    {
        // The node span includes attribute lists, so for an attributed member StartLine and
        // Signature point at the first attribute line, e.g. "[Fact]" rather than the method
        // header.
        var (start, end) = LinesOf(node);
        Symbols.Add(new CodeSymbol
        {
            Name = name,
            FullName = FullNameOf(name),
            Kind = kind,
            ContainerFullName = _scope.Count == 0 ? null : Container,
            FilePath = _filePath,
            StartLine = start,
            EndLine = end,
            Signature = HeaderLine(start),
            Language = CSharp,
            Annotations = annotations ?? Array.Empty<string>(),
            BaseTypes = baseTypes ?? Array.Empty<string>(),
            UsedTypes = usedTypes ?? Array.Empty<string>(),
        });
    }

    public void AddReference(
        string targetName, SyntaxNode at,
        IReadOnlyList<CallCondition>? conditions = null,
        ReceiverKind receiverKind = ReceiverKind.None, string? receiverType = null)
    {
        var line = LineOf(at);
        References.Add(new SymbolReference
        {
            TargetName = targetName,
            FilePath = _filePath,
            Line = line,
            FromSymbolFullName = Owner(),
            Snippet = HeaderLine(line),
            Conditions = conditions ?? Array.Empty<CallCondition>(),
            ReceiverKind = receiverKind,
            ReceiverType = receiverType,
        });
    }

    public void AddType(TypeShape shape) => Types.Add(shape);

    public void AddCallSite(CallFact fact) => CallSites.Add(fact);

    // ---- finalize -----------------------------------------------------

    public FileIndexResult ToResult() => new()
    {
        FilePath = _filePath,
        Language = CSharp,
        Symbols = Symbols,
        References = References,
        Types = Types,
        CallSites = CallSites,
    };
}
