using NorlaRix.Core.Models;
using TreeSitter;

namespace NorlaRix.Core.Indexing.TreeSitter;

/// <summary>
/// Per-file indexing accumulator + scope tracker for the tree-sitter walker; the counterpart of
/// the Roslyn walker's context.
/// </summary>
internal sealed class FileIndexContext
{
    private readonly string[] _lines;
    private readonly string _language;
    private readonly List<ScopeEntry> _scope = [];
    private bool _moduleEmitted;

    public FileIndexContext(string filePath, string sourceText, string language)
    {
        FilePath = filePath;
        _lines = sourceText.Split('\n');
        _language = language;
    }

    public string FilePath { get; }

    /// <summary>The file's package or namespace, once a prefix declaration names it.</summary>
    public string? Prefix { get; set; }

    public List<CodeSymbol> Symbols { get; } = [];
    public List<SymbolReference> References { get; } = [];
    public List<TypeShape> Types { get; } = [];
    public List<CallFact> CallSites { get; } = [];

    /// <summary>Variable name → declared type, read before the walk.</summary>
    public Dictionary<string, string> VarTypes { get; } = new(StringComparer.Ordinal);

    /// <summary>The enclosing names joined with dots, under the prefix; null at file level.</summary>
    public string? Container
    {
        get
        {
            var parts = _scope.Select(s => s.Name);
            if (Prefix is { Length: > 0 }) parts = parts.Prepend(Prefix);
            var joined = string.Join(".", parts);
            return joined.Length == 0 ? null : joined;
        }
    }

    public Models.SymbolKind? InnerScopeKind => _scope.Count == 0 ? null : _scope[^1].Kind;

    public void PushScope(string name, Models.SymbolKind kind) => _scope.Add(new ScopeEntry(name, kind));

    public void PopScope() => _scope.RemoveAt(_scope.Count - 1);

    /// <summary>The innermost enclosing declaration's full name, else the file's module symbol.</summary>
    public string Owner() => Container is { } container && _scope.Count > 0 ? container : ModuleOwner();

    private string ModuleOwner()
    {
        // Emitted once, only in files with a reference outside any declaration.
        if (!_moduleEmitted)
        {
            _moduleEmitted = true;
            Symbols.Add(ModuleScope.SymbolFor(FilePath, _language));
        }
        return ModuleScope.FullNameFor(FilePath);
    }

    /// <summary>Source text of a 1-based line, trimmed and capped at 200 characters.</summary>
    private string HeaderLine(int line)
    {
        if (line < 1 || line > _lines.Length) return string.Empty;
        var raw = _lines[line - 1].Trim();
        return raw.Length <= 200 ? raw : raw[..200];
    }

    public CodeSymbol MakeSymbol(
        string name, string fullName, Models.SymbolKind kind, string? container, Node node,
        IReadOnlyList<string>? baseTypes, IReadOnlyList<string>? annotations, IReadOnlyList<string>? usedTypes)
    {
        // tree-sitter rows are 0-based; stored lines are 1-based.
        int start = node.StartPosition.Row + 1, end = node.EndPosition.Row + 1;
        return new CodeSymbol
        {
            Name = name,
            FullName = fullName,
            Kind = kind,
            ContainerFullName = container,
            FilePath = FilePath,
            StartLine = start,
            EndLine = end,
            Signature = HeaderLine(start),
            Language = _language,
            Annotations = annotations ?? Array.Empty<string>(),
            BaseTypes = baseTypes ?? Array.Empty<string>(),
            UsedTypes = usedTypes ?? Array.Empty<string>(),
        };
    }

    public void AddSymbol(CodeSymbol symbol) => Symbols.Add(symbol);

    public void AddReference(string name, Node at, Node? referenceNode = null,
        ReceiverKind receiver = ReceiverKind.None, string? receiverType = null)
        => AddReference(name, referenceNode ?? at, Owner(), receiver, receiverType);

    /// <summary>A reference made by the file itself (an import), whatever scope the walk is in.</summary>
    public void AddModuleScopeReference(string name, Node at)
        => AddReference(name, at, ModuleOwner(), ReceiverKind.None, null);

    private void AddReference(string name, Node at, string owner, ReceiverKind receiver, string? receiverType)
    {
        var line = at.StartPosition.Row + 1;
        References.Add(new SymbolReference
        {
            TargetName = name,
            FilePath = FilePath,
            Line = line,
            FromSymbolFullName = owner,
            Snippet = HeaderLine(line),
            ReceiverKind = receiver,
            ReceiverType = receiverType,
        });
    }

    public void AddType(TypeShape shape) => Types.Add(shape);

    public void AddCallSite(CallFact fact) => CallSites.Add(fact);

    public FileIndexResult ToResult() => new()
    {
        FilePath = FilePath,
        Language = _language,
        Symbols = Symbols,
        References = References,
        Types = Types,
        CallSites = CallSites,
    };
}
