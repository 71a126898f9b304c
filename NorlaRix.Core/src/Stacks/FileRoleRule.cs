using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks;

/// <summary>
/// One grouper rule — a file whose name matches <see cref="Pattern"/> asserts that every
/// symbol it declares carries <see cref="Role"/>.
///
/// This is a file-structure vote, a second <i>file-structure</i> line beside
/// <see cref="FrameworkEntryPoints.EntryFiles"/>. It is not language grammar:
/// <c>server.ts</c> is the Node boot file by npm's own law, but <c>rule-pipeline.ts</c>
/// names nobody's standard — the library's shape is declared to its consumer. Language
/// stacks therefore return an empty list, and <see cref="Mandated"/> defaults <c>false</c> —
/// a rule opts <i>in</i>, because libraries name their internal grouping every way at once
/// and some file names carry no assertion.
/// </summary>
/// <param name="Pattern">
/// An anchored directory-globstar pattern: a literal basename, a single <c>*</c> wildcard,
/// or a directory <c>**</c>/ prefix. Never a fragment — a fragment would also match
/// unrelated names such as <c>Xrule-checker.ts</c> and <c>websocket.ts</c>.
/// </param>
/// <param name="Mandated">
/// An <i>assertion</i> rule: <c>Handlers.cs</c> must BE a handler. A <i>vote</i> rule:
/// <c>rule-checker.ts</c> speaks for the library, names nothing.
/// </param>
public sealed record FileRoleRule(string Pattern, SymbolRole Role, bool Mandated = false);
