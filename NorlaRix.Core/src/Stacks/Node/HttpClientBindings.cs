using System.Text.RegularExpressions;

namespace NorlaRix.Core.Stacks.Node;

/// <summary>
/// HTTP-client receiver identification — resolved through each file's own imports, so an
/// endpoint is attributed to its consumer by the file that proves the receiver a client.
///
/// <para>Identity is <i>imported alias</i>: a local bound by an import from a known
/// HTTP-client package is a client receiver in that file. The set then propagates through
/// derived bindings (<c>api = client.create(...)</c>), the file's exports, and the relative
/// imports of other files, up to a fixed number of rounds. No spelling lists: the client
/// library is declared (<c>got</c>, …), project clients are proven by their import edge.</para>
/// </summary>
internal sealed class HttpClientBindings
{
    /// <summary>
    /// At most four rounds, so a client reached only through a longer chain of derivations and
    /// imports is not found.
    /// </summary>
    private const int PropagationRounds = 4;   // fixed-point cap on import + derivation hops

    private readonly Dictionary<string, HashSet<string>> _clients;   // file path → client-valued identifiers

    private HttpClientBindings(Dictionary<string, HashSet<string>> clients) => _clients = clients;

    public bool IsClient(string filePath, string identifier) =>
        _clients.TryGetValue(filePath, out var s) && s.Contains(identifier);

    /// <param name="clientPackages">The project's declared HTTP-client packages (got,
    /// axios, superagent, node-fetch, undici, …) — imports from these seed the bindings.</param>
    public static HttpClientBindings Resolve(IReadOnlyList<SourceFile> files, IReadOnlySet<string> clientPackages)
    {
        // Keyed by the path as given, while the resolver's lookup is keyed by the absolute path; a
        // resolved module is read back through its own path.
        var clients = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);   // per file
        var exported = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);  // per file: exported client names
        var byPath = new Dictionary<string, SourceFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
        {
            byPath[ModuleBindings.Abs(f.Path)] = f;
            clients[f.Path] = new HashSet<string>(StringComparer.Ordinal);
            exported[f.Path] = new HashSet<string>(StringComparer.Ordinal);
        }

        // Only imports whose specifier exactly equals a declared package seed the set; a subpath
        // import of that package does not.
        foreach (var f in files)                                    // seeds: `import * as got from "got"`
            foreach (Match m in ModuleBindings.ImportFrom.Matches(f.Text))
            {
                // Every local bound by the import clause becomes a client, whatever name it
                // imports.
                if (!clientPackages.Contains(m.Groups["spec"].Value)) continue;
                foreach (var (_, local) in ModuleBindings.ParseClause(m.Groups["clause"].Value))
                    clients[f.Path].Add(local);
            }

        for (var round = 0; round < PropagationRounds; round++)
        {
            var grew = false;
            foreach (var f in files)
            {
                // Binding kinds, each one local hop:
                //   - derived:  api = client.create("x")     (create / extend / createInstance off a client)
                //   - exported: export const users = …       (a client-valued binding)
                //   - export-clause: const c=…; export { c } / export { c as users }
                foreach (Match m in DerivedClient.Matches(f.Text))
                    if (clients[f.Path].Contains(m.Groups["recv"].Value) && clients[f.Path].Add(m.Groups["name"].Value))
                        grew = true;
                foreach (Match m in ExportedBinding.Matches(f.Text))
                {
                    var name = m.Groups["name"].Value;
                    // An export counts only once the name is a client in this file, so an export
                    // can trail the derivation by a round.
                    if (clients[f.Path].Contains(name) && exported[f.Path].Add(name))
                        grew = true;
                }
                foreach (Match m in ExportClause.Matches(f.Text))
                    foreach (var (local, exp) in ModuleBindings.ParseNames(m.Groups["names"].Value))
                        if (clients[f.Path].Contains(local) && exported[f.Path].Add(exp))
                            grew = true;
            }

            foreach (var f in files)                                // named imports of exported clients
                foreach (Match m in ModuleBindings.ImportFrom.Matches(f.Text))
                {
                    var spec = m.Groups["spec"].Value;
                    // Package imports never reach the resolver; only relative and project modules
                    // can carry exported clients.
                    if (clientPackages.Contains(spec)) continue;    // handled in the seed pass
                    if (ModuleBindings.ResolveModule(f.Path, spec, byPath) is not { } dep) continue;
                    foreach (var (imported, local) in ModuleBindings.ParseClause(m.Groups["clause"].Value))
                        if (exported[dep.Path].Contains(imported) && clients[f.Path].Add(local))
                            grew = true;
                }

            // Stops early once a full round adds no binding or export anywhere.
            if (!grew) break;
        }

        // Diagnostic output to stderr only when the variable is exactly "1"; it does not change
        // the result.
        if (Environment.GetEnvironmentVariable("HTTP_DEBUG") == "1")
        {
            foreach (var kv in clients.Where(c => c.Value.Count > 0))
                Console.Error.WriteLine($"HTTP-CLIENTS {Path.GetFileName(kv.Key)}: [{string.Join(", ", kv.Value)}]  exported=[{string.Join(", ", exported[kv.Key])}]");
            Console.Error.WriteLine($"HTTP-CLIENTS: {clients.Count(c => c.Value.Count > 0)}/{files.Count} files have a client binding");
        }
        return new HttpClientBindings(clients);
    }

    // `= <recv>.create|extend|createInstance(` — a client derived from a client
    // (`axios.create(...)`, `got.extend(...)`).
    private static readonly Regex DerivedClient = new(
        @"\b(?:const|let|var)\s+(?<name>\w+)\s*(?::[^=;]+?)?=\s*(?<recv>\w+)\s*\.\s*(?:create|extend|createInstance)\s*\(",
        RegexOptions.Compiled);

    // Exports: a binding marked for the module system — export const x = …, and an
    // export { local … } / export { local as expo … } clause.
    private static readonly Regex ExportedBinding = new(@"\bexport\s+(?:const|let|var)\s+(?<name>\w+)", RegexOptions.Compiled);
    /// <summary>
    /// The clause stops at the first closing brace, so a clause with nested braces is cut short.
    /// </summary>
    private static readonly Regex ExportClause = new(@"\bexport\s*\{(?<names>[^}]*)\}", RegexOptions.Compiled);
}
