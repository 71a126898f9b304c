/*
 * Reads dependency manifests from a RepoScan (package.json, composer.json, pubspec.yaml,
 * .csproj/.props, pom.xml and Gradle scripts) and reduces each ecosystem to a ManifestInfo. Each
 * ManifestInfo holds a runtime set, a dev set and one newline-separated text. Each public method
 * fetches files through ReadEach and parses JSON or XML through ManifestText's non-throwing
 * helpers. A file that fails to parse has its raw content appended after the extracted names, so
 * matching still sees it. Name sets ignore case, so a package listed in several files is recorded
 * once per set.
 */
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace NorlaRix.Core.Stacks;

/// <summary>
/// Turns a repository's dependency manifests into one labelled, newline-split
/// blob each detector's <c>Match</c> runs over — <c>"react"</c> regardless
/// of JSON punctuation, a NuGet name in any attribute form, one package per
/// dependency entry a line. XML goes through <see cref="XDocument"/> (elements and
/// attributes are compared by local name so namespaces don't matter);
/// JSON through <see cref="JsonDocument"/>; pubspec.yaml line-wise — none of it
/// rigorous parsing, all of it enough to not match package names against READMEs,
/// comments and docs the way a raw file scan did.
/// </summary>
internal static class ManifestParser
{
    public static ManifestInfo PackageJson(RepoScan scan)
    {
        var deps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var devDeps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unparsed = new StringBuilder();
        foreach (var (rel, content) in scan.ReadEach("package.json", 16))
        {
            // Content that fails to parse, or whose root is not an object, is kept verbatim in the
            // text instead of being dropped.
            if (!TryParseJson(content, out var root) || root.ValueKind != JsonValueKind.Object)
            {
                unparsed.Append(content).Append('\n');
                continue;
            }
            // Peer and optional dependencies count as runtime deps; only devDependencies feed the
            // dev set.
            CollectJsonKeys(root, "dependencies", deps);
            CollectJsonKeys(root, "peerDependencies", deps);
            CollectJsonKeys(root, "optionalDependencies", deps);
            CollectJsonKeys(root, "devDependencies", devDeps);
        }
        var labelled = new StringBuilder();
        // Names are written quoted, one per line, deps before devDeps, so react becomes "react" on
        // its own line; a name present in both sets is written twice.
        foreach (var d in deps.Concat(devDeps)) labelled.Append('"').Append(d).Append('"').Append('\n');
        labelled.Append(unparsed);
        return new ManifestInfo(labelled.ToString(), deps, devDeps);
    }

    public static ManifestInfo Composer(RepoScan scan)
    {
        var deps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var devDeps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unparsed = new StringBuilder();
        foreach (var (rel, content) in scan.ReadEach("composer.json", 16))
        {
            if (!TryParseJson(content, out var root) || root.ValueKind != JsonValueKind.Object)
            {
                unparsed.Append(content).Append('\n');
                continue;
            }
            CollectJsonKeys(root, "require", deps);
            CollectJsonKeys(root, "require-dev", devDeps);
        }
        var labelled = new StringBuilder();
        // Composer names go out unquoted, so a require key such as laravel/framework is written
        // as-is, including platform keys like php.
        foreach (var d in deps.Concat(devDeps)) labelled.Append(d).Append('\n');
        labelled.Append(unparsed);
        return new ManifestInfo(labelled.ToString(), deps, devDeps);
    }

    public static ManifestInfo Pubspec(RepoScan scan)
    {
        var deps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var devDeps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (rel, content) in scan.ReadEach("pubspec.yaml", 16))
        {
            // section is the set the current top-level block feeds, or null outside dependency
            // blocks; entryIndent is -1 outside a block, 0 when a block has started but no entry
            // is seen, then the first entry's indent.
            HashSet<string>? section = null;
            int entryIndent = -1;
            foreach (var raw in content.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                // Blank lines and comment lines neither start nor end a block.
                if (line.Length == 0 || line.TrimStart().StartsWith('#')) continue;
                int indent = line.Length - line.TrimStart().Length;
                var trimmed = line.Trim();
                // Any unindented line starts a new block, so a dependencies: block ends at the
                // next top-level key.
                if (indent == 0)
                {
                    section = trimmed switch
                    {
                        "dependencies:" or "dependency_overrides:" => deps,
                        "dev_dependencies:" => devDeps,
                        _ => null,
                    };
                    entryIndent = section == null ? -1 : 0;
                    continue;
                }
                if (section == null) continue;
                int colon = trimmed.IndexOf(':');
                // Lines with no colon, or a colon in first position, are not keys.
                if (colon <= 0) continue;
                var name = trimmed[..colon].Trim();
                if (name.Length == 0 || name.StartsWith('-')) continue;
                // The first entry fixes the block's entry indent, and deeper lines are skipped.
                // For example, with entries at two spaces, flutter: at indent 2 is added and sdk:
                // flutter at indent 4 is not.
                if (entryIndent == 0) entryIndent = indent;
                if (indent == entryIndent) section.Add(name);
            }
        }
        var labelled = new StringBuilder();
        // Each name is wrapped as :name: on its own line; there is no raw fallback because this
        // line-wise reading cannot fail.
        foreach (var d in deps.Concat(devDeps)) labelled.Append(':').Append(d).Append(":\n");
        return new ManifestInfo(labelled.ToString(), deps, devDeps);
    }

    public static ManifestInfo DotNet(RepoScan scan)
    {
        var deps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unparsed = new StringBuilder();
        foreach (var (rel, content) in scan.ReadEach("*.csproj", 16)
                                            .Concat(scan.ReadEach("*.props", 16)))
        {
            // Malformed XML is kept raw and its elements are not searched.
            if (!TryParseXml(content, out var doc)) { unparsed.Append(content).Append('\n'); continue; }
            foreach (var el in doc!.Descendants())
            {
                var name = el.Name.LocalName;
                // Package entries name the package through Include, falling back to Update;
                // attribute lookup goes through Attr, so case does not matter.
                if (name is "PackageReference" or "PackageVersion" or "FrameworkReference")
                    AddIfSet(deps, Attr(el, "Include") ?? Attr(el, "Update"));
                else if (name == "Sdk")
                    AddSdk(deps, Attr(el, "Name"));
                else if (el.Parent?.Name.LocalName == "PropertyGroup"
                         && string.Equals(el.Value.Trim(), "true", StringComparison.OrdinalIgnoreCase))
                    deps.Add(name); // <UseWPF>true</UseWPF>
            }
            // A second pass reads an Sdk attribute on any element, and AddSdk drops versions, so
            // Microsoft.NET.Sdk.Web/1.0 adds Microsoft.NET.Sdk.Web.
            foreach (var el in doc.Descendants())
                AddSdk(deps, Attr(el, "Sdk")); // <Project Sdk="Microsoft.NET.Sdk.Web">
        }
        // Project files have no dev section, so every name lands in the runtime set.
        return Bare(deps, unparsed);
    }

    public static ManifestInfo Jvm(RepoScan scan)
    {
        var deps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var devDeps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unparsed = new StringBuilder();
        foreach (var (rel, content) in scan.ReadEach("pom.xml", 16))
        {
            if (!TryParseXml(content, out var doc)) { unparsed.Append(content).Append('\n'); continue; }
            // maven: <dependency><groupId/><artifactId/><scope>test</scope></dependency>
            foreach (var dep in doc!.Descendants().Where(e => e.Name.LocalName == "dependency"))
            {
                // Only a direct scope child equal to test marks a dependency as dev; a missing
                // scope gives null and counts as runtime.
                bool test = string.Equals(
                    dep.Elements().FirstOrDefault(e => e.Name.LocalName == "scope")?.Value.Trim(),
                    "test", StringComparison.OrdinalIgnoreCase);
                // groupId and artifactId are added as separate names, such as org.junit.jupiter
                // and junit-jupiter, never joined as group:artifact.
                foreach (var id in dep.Elements()
                                      .Where(e => e.Name.LocalName is "groupId" or "artifactId")
                                      .Select(e => e.Value.Trim()))
                    (test ? devDeps : deps).Add(id);
            }
            // parent, plugin and project coordinates outside <dependency> count as deps too
            foreach (var id in doc.Descendants()
                                  .Where(e => e.Name.LocalName is "groupId" or "artifactId"
                                             && e.Parent?.Name.LocalName != "dependency"
                                             && e.Parent?.Name.LocalName != "exclusion")
                                  .Select(e => e.Value.Trim()))
                deps.Add(id);
        }
        // Gradle scripts are not parsed; their text is appended raw after any unparsed pom
        // content.
        unparsed.Append(scan.Read("*.gradle", 16)).Append(scan.Read("build.gradle.kts", 16));
        var labelled = new StringBuilder();
        foreach (var d in deps.Concat(devDeps)) labelled.Append(d).Append('\n');
        labelled.Append(unparsed);
        return new ManifestInfo(labelled.ToString(), deps, devDeps);
    }

    /// <summary>A manifest with no separate dev section: the deps are the deps.</summary>
    private static ManifestInfo Bare(HashSet<string> deps, StringBuilder raw)
    {
        var labelled = new StringBuilder();
        foreach (var d in deps) labelled.Append(d).Append('\n');
        labelled.Append(raw);
        return new ManifestInfo(labelled.ToString(), deps, new HashSet<string>());
    }

    private static void CollectJsonKeys(JsonElement root, string section, HashSet<string> into)
    {
        // A missing section, or one whose value is not an object such as null, adds nothing.
        if (root.TryGetProperty(section, out var obj) && obj.ValueKind == JsonValueKind.Object)
            foreach (var p in obj.EnumerateObject())
                into.Add(p.Name);
    }

    /// <summary>"Foo/1.2;Bar" → Foo, Bar.</summary>
    private static void AddSdk(HashSet<string> into, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        // Parts are trimmed and empty ids skipped, so "A; ;B" yields A and B.
        foreach (var part in value.Split([';', ','], StringSplitOptions.RemoveEmptyEntries))
        {
            var id = part.Split('/')[0].Trim();
            if (id.Length > 0) into.Add(id);
        }
    }

    private static void AddIfSet(HashSet<string> into, string? value)
    {
        // Values are trimmed before insertion, so " Foo " and "Foo" are one entry.
        if (!string.IsNullOrWhiteSpace(value)) into.Add(value.Trim());
    }

    private static string? Attr(XElement el, string name) => ManifestText.Attr(el, name);

    private static bool TryParseJson(string text, out JsonElement root)
        => ManifestText.TryParseJson(text, out root);

    private static bool TryParseXml(string text, out XDocument? doc)
        => ManifestText.TryParseXml(text, out doc);
}

/// <summary>
/// The manifest parsers' text substrate. Returning false instead of throwing
/// lets callers pass their own fallback.
/// </summary>
internal static class ManifestText
{
    /// <summary>JSON with // comments and trailing commas tolerated — package.json, composer.json.</summary>
    public static bool TryParseJson(string text, out JsonElement root)
    {
        try
        {
            // Comments are skipped and trailing commas allowed, so hand-edited manifests with them
            // still parse.
            using var doc = JsonDocument.Parse(text, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            // Clone copies the root out of the document so the element stays usable after the
            // using disposes doc.
            root = doc.RootElement.Clone();
            return true;
        }
        catch { root = default; return false; }
    }

    /// <summary>Malformed XML yields false instead of an exception.</summary>
    public static bool TryParseXml(string text, out XDocument? doc)
    {
        try
        {
            doc = XDocument.Parse(text);
            return true;
        }
        catch { doc = null; return false; }
    }

    /// <summary>
    /// Matches by local name ignoring case, so include= and Include= both hit; returns null when no
    /// attribute matches.
    /// </summary>
    public static string? Attr(XElement el, string name)
        => el.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, name,
            StringComparison.OrdinalIgnoreCase))?.Value;
}
