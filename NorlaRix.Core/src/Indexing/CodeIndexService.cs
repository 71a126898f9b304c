using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Indexing;

/// <summary>Walks a repository and dispatches each source file to the indexers registered for its
/// extension. Symbols and references go into the symbol store. Type shapes and call sites are collected
/// for the AST-wide checks.</summary>
public sealed class CodeIndexService : ICodeIndexService
{
    /// <summary>Files larger than this many characters are treated as generated/bundled and are not
    /// indexed.</summary>
    private const int MaxSourceBytes = 2_000_000;
    /// <summary>Average characters per line above which a file of at least 50 000 characters is treated
    /// as minified and is not indexed.</summary>
    private const int MinifiedAvgLineLength = 2000;
    /// <summary>
    /// This counts UTF-16 characters of the decoded text, not raw bytes, so the NUL check runs
    /// after File.ReadAllText has already decoded the file.
    /// </summary>
    private const int BinarySniffChars = 8000;

    /// <summary>Build/vendor directories skipped wholesale during the source walk.</summary>
    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "bin", "obj", "node_modules", "dist", "build", "target", "out", "vendor", "venv",
        "Pods", "bower_components", "coverage", "__pycache__", "DerivedData"
    };

    /// <summary>Minified-bundle suffixes skipped regardless of directory. They are build output, not
    /// code a person edits.</summary>
    private static readonly string[] GeneratedFileSuffixes =
        { ".min.js", ".min.mjs", ".min.cjs", ".min.ts" };

    private readonly Dictionary<string, List<ILanguageIndexer>> _byExtension;

    public CodeIndexService(IEnumerable<ILanguageIndexer> indexers)
    {
        _byExtension = new Dictionary<string, List<ILanguageIndexer>>(StringComparer.OrdinalIgnoreCase);
        foreach (var indexer in indexers)
        foreach (var ext in indexer.Extensions)
        {
            // Several indexers may claim the same extension; registration order is kept, and
            // indexers[0] later names the file's language.
            if (!_byExtension.TryGetValue(ext, out var list)) _byExtension[ext] = list = [];
            list.Add(indexer);
        }
    }

    public IReadOnlyCollection<string> SupportedExtensions => _byExtension.Keys;

    /// <summary>Index the whole repository inside a single rebuild. The new generation only replaces the
    /// previous one when <see cref="ISymbolRebuild.Commit"/> is reached.</summary>
    public IndexSummary IndexRepository(
        string rootPath, ISymbolStore store, IProgress<IndexProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The walk is materialized up front so files.Count can serve as the progress total; files
        // added during the run are not picked up.
        var files = EnumerateSourceFiles(rootPath).ToList();
        // Disposing the rebuild without Commit leaves the earlier generation in place, including
        // when an exception escapes the loop.
        using var rebuild = store.BeginRebuild();
        var processed = 0;
        var symbolCount = 0;
        var referenceCount = 0;
        foreach (var filePath in files)
        {
            // Checked once per file — callers that don't pass a token (tests, ad-hoc rebuilds) see the old
            // behaviour because CancellationToken.None can never be canceled.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new IndexProgress(processed, files.Count, filePath));
            // The extension is looked up without any case change, yet the dictionary compares
            // ignoring case, so ".CS" and ".cs" reach the same indexers. A file with no registered
            // extension still counts toward processed so progress reaches files.Count.
            if (! _byExtension.TryGetValue(System.IO.Path.GetExtension(filePath), out var indexers)) { processed++; continue; }
            try
            {
                var sourceText = File.ReadAllText(filePath);
                var symbols = new List<CodeSymbol>();
                var references = new List<SymbolReference>();
                // Generated content is detected only after the whole file has been read, so the
                // size ceiling limits what gets parsed, not what gets loaded into memory.
                if (! LooksGenerated(sourceText))
                    foreach (var indexer in indexers)
                    {
                        var result = indexer.Index(filePath, sourceText);
                        symbols.AddRange(result.Symbols);
                        references.AddRange(result.References);
                    }

                // Every indexer for the extension contributes to one combined symbol and reference
                // list per file, but the language recorded is the first registered indexer's.
                // Generated or binary files are still written with empty lists and a hash, so any
                // previous entries for that path are cleared.
                rebuild.ReplaceFile(filePath, indexers[0].Language, symbols, references, ContentHash(sourceText));
                symbolCount += symbols.Count;
                referenceCount += references.Count;
            }
            catch
            {
                // An unreadable or unparseable file must not abort the whole index. Skip it and keep going;
                // the rest of the repo still indexes.
            }

            processed++;
        }

        // Cancelled mid-walk: the rebuild is disposed without a commit, so the previous index keeps serving
        // instead of being half-replaced.
        cancellationToken.ThrowIfCancellationRequested();
        rebuild.Commit();
        progress?.Report(new IndexProgress(processed, files.Count, string.Empty));
        return new IndexSummary(files.Count, symbolCount, referenceCount);
    }

    /// <summary>Content hash stored per file: the first 16 hex characters of the SHA-256 of the UTF-8
    /// text.</summary>
    private static string ContentHash(string text)
    {
        // 64 bits is plenty: this is a changed-file detector, not a security boundary.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16];
    }

    /// <summary>Every declared type shape across the repo, taken from <see cref="CollectAstFacts"/>.
    /// Read-only; nothing is written to a store.</summary>
    public IReadOnlyList<TypeShape> CollectTypeShapes(
        string rootPath, IProgress<IndexProgress>? progress = null, CancellationToken cancellationToken = default)
        => CollectAstFacts(rootPath, progress, cancellationToken).Types;

    /// <summary>Same indexer walk as <see cref="IndexRepository"/>, collecting the type shapes, the
    /// <see cref="CallFact"/>s and the set of walked paths in one pass.</summary>
    public AstFacts CollectAstFacts(
        string rootPath, IProgress<IndexProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var files = EnumerateSourceFiles(rootPath).ToList();
        var types = new List<TypeShape>();
        var calls = new List<CallFact>();
        var processed = 0;
        foreach (var filePath in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new IndexProgress(processed, files.Count, filePath));
            if (! _byExtension.TryGetValue(System.IO.Path.GetExtension(filePath), out var indexers)) { processed++; continue; }
            try
            {
                var sourceText = File.ReadAllText(filePath);
                if (! LooksGenerated(sourceText))
                    foreach (var indexer in indexers)
                    {
                        var result = indexer.Index(filePath, sourceText);
                        types.AddRange(result.Types);
                        calls.AddRange(result.CallSites);
                    }
            }
            catch
            {
                // Unreadable/unparseable — skip like IndexRepository does.
            }

            processed++;
        }

        progress?.Report(new IndexProgress(processed, files.Count, string.Empty));
        // Files lists every walked path, including ones skipped as generated or that failed to
        // read.
        return new AstFacts(types, calls) { Files = files };
    }

    /// <summary>Re-index one file by absolute path, replacing its symbols and references in the
    /// store.</summary>
    public void IndexFile(string filePath, ISymbolStore store)
    {
        // Unlike the repository walk, this path has no catch, so read and indexer exceptions reach
        // the caller. It also skips the directory, suffix and gitignore filters.
        if (! _byExtension.TryGetValue(System.IO.Path.GetExtension(filePath), out var indexers)) return;
        var sourceText = File.ReadAllText(filePath);
        var symbols = new List<CodeSymbol>();
        var references = new List<SymbolReference>();
        if (! LooksGenerated(sourceText))
            foreach (var indexer in indexers)
            {
                var result = indexer.Index(filePath, sourceText);
                symbols.AddRange(result.Symbols);
                references.AddRange(result.References);
            }

        // This writes straight to the store rather than through a rebuild, so the replacement is
        // not tied to a commit.
        store.ReplaceFile(filePath, indexers[0].Language, symbols, references, ContentHash(sourceText));
    }

    /// <summary>Binary content has no place in a line-oriented index. A NUL character anywhere in the
    /// first 8000 characters marks the text as binary.</summary>
    private static bool LooksBinary(string text)
    {
        var end = Math.Min(text.Length, BinarySniffChars);
        for (var i = 0; i < end; i++)
            if (text[i] == '\0') return true;
        return false;
    }

    /// <summary>True for generated/minified content, which is never indexed. Three signals: the hard size
    /// ceiling, binary content, and the average line length of large files.</summary>
    private static bool LooksGenerated(string text)
    {
        if (text.Length > MaxSourceBytes) return true;    // generated/bundled, not hand-written
        if (LooksBinary(text)) return true;               // (NUL heuristic)
        // Example: a 60 000-character file with 20 lines averages 3000 characters per line, which
        // is over 2000, so it counts as minified. The same file with 100 lines averages 600 and is
        // indexed.
        if (text.Length < 50_000) return false;           // short files are never minified — skip the scan
        var lines = 1;
        // Lines are counted as newlines plus one, so the divisor is never zero, even for text with
        // no line breaks.
        foreach (var c in text) if (c == '\n') lines++;
        // Average line length well past hand-written limits is the dominant signal on a one-liner asset.
        return text.Length / lines > MinifiedAvgLineLength;
    }

    /// <summary>Enumerate indexable source files under <paramref name="rootPath"/>. Skips build/vendor
    /// directories, hidden directories, vendored package directories, gitignored paths, files without a
    /// registered extension and the <c>GeneratedFileSuffixes</c>.</summary>
    public IEnumerable<string> EnumerateSourceFiles(string rootPath)
    {
        var root = Path.GetFullPath(rootPath);
        var rootIgnore = GitIgnoreScope.Empty.ForDirectory(root, string.Empty);
        var stack = new Stack<(string Dir, string Rel, GitIgnoreScope Ignore)>();
        stack.Push((root, string.Empty, rootIgnore));
        while (stack.Count > 0)
        {
            var (dir, rel, ignore) = stack.Pop();
            string[] subdirs;
            // An unreadable directory is skipped whole: neither its subdirectories nor its files
            // are walked.
            try { subdirs = Directory.GetDirectories(dir); } catch { continue; }
            foreach (var sub in subdirs)
            {
                var name = Path.GetFileName(sub);
                // Hidden directories, meaning any name beginning with '.', are skipped, along with
                // the fixed build/vendor names matched without regard to case.
                if (SkipDirs.Contains(name) || name.StartsWith('.')
                    || VendorDirs.IsVendoredPackagesDir(sub)) continue;
                // A gitignored directory is wholly out of scope (build output, generated source, IDE
                // caches) — skipping it here keeps those files out of the index entirely, which the
                // per-file extension-set gate can't do because their extensions are also source extensions.
                var relChild = rel.Length == 0 ? name : rel + "/" + name;
                // Ignore rules match on the forward-slash relative path, whatever the platform's
                // separator, and each child scope is layered on its parent's rules.
                if (ignore.IsIgnored(relChild, isDir: true)) continue;
                stack.Push((sub, relChild, ignore.ForDirectory(sub, relChild)));
            }

            string[] files;
            try { files = Directory.GetFiles(dir); } catch { continue; }
            foreach (var f in files)
            {
                var fileName = Path.GetFileName(f);
                // Files are filtered here by registered extension, so the TryGetValue miss in the
                // index loops only happens if the registered set changes between enumeration and
                // lookup.
                if (! _byExtension.ContainsKey(Path.GetExtension(f))) continue;
                if (IsGeneratedArtifact(fileName)) continue;
                var relFile = rel.Length == 0 ? fileName : rel + "/" + fileName;
                if (ignore.IsIgnored(relFile, isDir: false)) continue;
                yield return f;
            }
        }
    }

    private static bool IsGeneratedArtifact(string fileName)
    {
        // Suffix matching ignores case, so ".MIN.JS" is skipped too.
        foreach (var suffix in GeneratedFileSuffixes)
            if (fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
