namespace NorlaRix.Core.Stacks.Containers;

/// An assembly-free manifest reader: `package.json`, `pnpm-workspace.yaml`, `*.csproj` (+ `.sln` /
/// `.slnx`), `pom.xml`, Gradle (incl. Kotlin DSL), `composer.json`, Python manifests, `go.mod`, `Cargo.toml`.
/// Every member list and role flag comes out of a concrete stack manifest; missing a manifest costs nothing
/// (nothing is declared, nothing is runnable). Deliberately static — it needs no parser package and no state.
internal static class ManifestFactsReader
{
    /// The exact filenames this reader knows; the container scanner's single whole-pass selector.
    public static readonly string[] Globs =
    [
        "package.json", "pnpm-workspace.yaml",
        "*.csproj", "*.fsproj", "*.vbproj", "*.slnx", "*.sln",
        "pom.xml",
        "build.gradle", "build.gradle.kts", "settings.gradle", "settings.gradle.kts",
        "composer.json",
        "pyproject.toml", "setup.py", "setup.cfg",
        "pubspec.yaml",
        "go.mod", "go.work",
        "Cargo.toml"
    ];

    /// Read one manifest's facts, or an empty shell of unknown ecosystem when nothing can be said.
    /// `pluginAliases` maps gradle-catalog plugin aliases (`libs.plugins.x.y`) to the plugin ids they
    /// resolve to, so catalog-backed builds still surface their runtime plugins.
    public static ManifestFacts Read(string path, string text, IReadOnlyDictionary<string, string>? pluginAliases = null)
    {
        // The manifest's directory is the base every relative member, dependency and glob is
        // resolved against; GetFullPath makes it absolute even for a bare filename.
        var root = Path.GetDirectoryName(Path.GetFullPath(path)) ?? path;
        var file = Path.GetFileName(path);
        var ext = Path.GetExtension(path);
        try
        {
            // Filename checks come before extension checks, and each branch returns, so a file
            // matches at most one reader.
            if (file.Equals("package.json", StringComparison.OrdinalIgnoreCase)) return PackageJson(path, root, text);
            if (file.Equals("pnpm-workspace.yaml", StringComparison.OrdinalIgnoreCase)) return PnpmWorkspace(path, root, text);
            if (ext is ".csproj" or ".fsproj" or ".vbproj") return Msbuild(path, root, text);
            if (ext == ".slnx") return Slnx(path, root, text);
            if (ext == ".sln") return Sln(path, root, text);
            if (file.Equals("pom.xml", StringComparison.OrdinalIgnoreCase)) return Pom(path, root, text);
            // StartsWith covers both the Groovy and the Kotlin-DSL name; settings files are tested
            // before build files because they declare members rather than runnable roles.
            if (file.StartsWith("settings.gradle", StringComparison.OrdinalIgnoreCase)) return GradleSettings(path, root, text);
            if (file.StartsWith("build.gradle", StringComparison.OrdinalIgnoreCase)) return GradleBuild(path, root, text, pluginAliases);
            if (file.Equals("composer.json", StringComparison.OrdinalIgnoreCase)) return Composer(path, root);
            // This match is case-sensitive, unlike the other filename checks, so "PyProject.toml"
            // falls through to the Unknown shell.
            if (file is "pyproject.toml" or "setup.py" or "setup.cfg") return Python(path, root, text);
            if (file.Equals("pubspec.yaml", StringComparison.OrdinalIgnoreCase)) return Pubspec(path, root, text);
            if (file.Equals("go.work", StringComparison.OrdinalIgnoreCase)) return GoWork(path, root, text);
            if (file.Equals("go.mod", StringComparison.OrdinalIgnoreCase)) return GoMod(path, root, text);
            if (file.Equals("Cargo.toml", StringComparison.OrdinalIgnoreCase)) return Cargo(path, root, text);
        }
        catch { }
        // Any exception from a reader is swallowed here, so malformed text yields this Unknown
        // shell and never aborts a scan.
        return new ManifestFacts(path, root, ManifestEcosystem.Unknown);
    }

    // --- MSBuild (.csproj) ---------------------------------------------------------------------------

    private static ManifestFacts Msbuild(string path, string root, string text)
    {
        // The file name without its extension is the project name; it stays as the result even
        // when the XML fails to parse.
        var facts = new ManifestFacts(path, root, ManifestEcosystem.DotNet) { Name = Path.GetFileNameWithoutExtension(path) };
        if (!ManifestText.TryParseXml(text, out var doc)) return facts;
        // Only direct children of a PropertyGroup count as properties, so items and targets with
        // the same element name are never read as properties.
        var props = doc.Descendants().Where(e => e.Parent?.Name.LocalName == "PropertyGroup").ToList();
        // The first matching property in document order wins, even if a later PropertyGroup
        // overrides it under another condition.
        string? Prop(string localName) => props.FirstOrDefault(e => e.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase))?.Value.Trim();
        // The null-forgiving operator only holds because callers filter out blank values first.
        string? Dir(string? v) => ResolveDir(root, v!);

        facts = facts with
        {
            // member projects wired in with <ProjectReference>.
            ReferencedRoots = [.. doc.Descendants().Where(e => e.Name.LocalName == "ProjectReference")
                .Select(e => ManifestText.Attr(e, "Include")).Where(v => !string.IsNullOrWhiteSpace(v)).Select(Dir).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase)]
        };

        // test roles: the explicit property, a test SDK (`MSTest.Sdk` sets `IsTestProject` itself; NUnit/xUnit
        // are implied), or a test-framework package reference.
        var sdkIds = SdkIds(doc);
        // An Update item names an existing package just as Include does; entries with neither are
        // dropped, not kept as empty ids.
        var packageRefs = doc.Descendants().Where(e => e.Name.LocalName == "PackageReference")
            .Select(e => ManifestText.Attr(e, "Include") ?? ManifestText.Attr(e, "Update") ?? string.Empty).Where(id => id.Length > 0).ToList();
        // Only the literal "true", in any case, counts; "True" matches but "1" or an MSBuild
        // expression does not.
        var explicitIsTest = string.Equals(Prop("IsTestProject"), "true", StringComparison.OrdinalIgnoreCase);
        var isTestSdk = sdkIds.FirstOrDefault(IsTestSdk);
        var isTestPackage = packageRefs.FirstOrDefault(IsTestPackage);
        // Test detection runs before OutputType, so a test project built as Exe is still reported
        // as a test and never as runnable.
        if (explicitIsTest || isTestSdk is not null || isTestPackage is not null)
        {
            return facts with
            {
                IsTestProject = true,
                TestReason = explicitIsTest ? "<IsTestProject>true</IsTestProject>"
                           : isTestSdk is not null ? $"Sdk=\"{isTestSdk}\""
                           : $"PackageReference {isTestPackage}"
            };
        }

        // An explicit OutputType always decides, even when an Exe-defaulting SDK is present;
        // "Library" here returns the facts with no role.
        var outputType = Prop("OutputType");
        if (outputType is not null)
        {
            return outputType.Equals("Exe", StringComparison.OrdinalIgnoreCase)
                || outputType.Equals("WinExe", StringComparison.OrdinalIgnoreCase)
                ? facts with { Runnable = true, RunnableReason = $"<OutputType>{outputType}</OutputType> in {Path.GetFileName(path)}" }
                : facts;
        }
        // Converged SDK styles default OutputType from the SDK itself — the fact an inventory actually needs.
        var exeSdk = sdkIds.FirstOrDefault(SdkDefaultsToExe);
        // Only reached when no OutputType is declared, so the SDK default is all that is left to
        // go on.
        return exeSdk is not null ? facts with { Runnable = true, RunnableReason = $"Sdk=\"{exeSdk}\" (defaults OutputType to Exe)" } : facts;
    }

    /// Every SDK the project opts into, first `Sdk` (`;`-separated, possibly `x/y`-versioned) then `Sdk` child
    /// elements (`Name` + optional `Version`). The first piece before a `/` is the SDK's id.
    private static List<string> SdkIds(System.Xml.Linq.XDocument doc)
    {
        // SDK ids are collected in declaration order and may repeat; callers only take the first
        // match.
        var ids = new List<string>();
        if (doc.Root is not null)
        {
            // A root attribute such as "Microsoft.NET.Sdk.Web/8.0.0;Other.Sdk" yields
            // "Microsoft.NET.Sdk.Web" and "Other.Sdk".
            foreach (var piece in (ManifestText.Attr(doc.Root, "Sdk") ?? string.Empty).Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                ids.Add(piece.Split('/', 2)[0].Trim());
        }
        // Sdk elements are matched anywhere in the document, not only directly under the root.
        foreach (var element in doc.Descendants().Where(e => e.Name.LocalName == "Sdk"))
        {
            var name = ManifestText.Attr(element, "Name");
            if (name is { Length: > 0 }) ids.Add(name.Split('/', 2)[0].Trim());
        }
        return ids;
    }

    /// The converged .NET SDKs whose default `OutputType` is `Exe` (the project runs as an executable by
    /// default before any property changes it) — Web/Worker/Blazor hosts all default to Exe.
    private static bool SdkDefaultsToExe(string sdkId) =>
        sdkId.Equals("Microsoft.NET.Sdk.Web", StringComparison.OrdinalIgnoreCase)
        || sdkId.Equals("Microsoft.NET.Sdk.Worker", StringComparison.OrdinalIgnoreCase)
        || sdkId.Equals("Microsoft.NET.Sdk.BlazorWebAssembly", StringComparison.OrdinalIgnoreCase);

    /// `MSTest.Sdk`, `<Anything>.Test.Sdk` and `<Anything>.Testing.Sdk` — the test-framework SDK ids.
    private static bool IsTestSdk(string sdkId) =>
        sdkId.Equals("MSTest.Sdk", StringComparison.OrdinalIgnoreCase)
        || sdkId.EndsWith(".Test.Sdk", StringComparison.OrdinalIgnoreCase)
        || sdkId.EndsWith(".Testing.Sdk", StringComparison.OrdinalIgnoreCase);

    /// `xunit`, `xunit.v3`, `NUnit`, `MSTest.*` (`MSTest.TestFramework`, `MSTest.TestAdapter`),
    /// `Microsoft.NET.Test.Sdk`, and `Microsoft.Testing.Platform` — the test-framework package roots that
    /// betray a project's purpose independently of any SDK.
    private static bool IsTestPackage(string id) =>
        id.StartsWith("xunit", StringComparison.OrdinalIgnoreCase)
        || id.StartsWith("nunit", StringComparison.OrdinalIgnoreCase)
        || id.StartsWith("MSTest", StringComparison.OrdinalIgnoreCase)
        || id.Equals("Microsoft.NET.Test.Sdk", StringComparison.OrdinalIgnoreCase)
        || id.StartsWith("Microsoft.Testing.Platform", StringComparison.OrdinalIgnoreCase);

    // --- Solutions -----------------------------------------------------------------------------------

    private static ManifestFacts Slnx(string path, string root, string text)
    {
        // Solutions never carry a name or role; they only contribute declared members.
        var facts = new ManifestFacts(path, root, ManifestEcosystem.DotNetSolution);
        if (!ManifestText.TryParseXml(text, out var doc)) return facts;
        string? Dir(string? v) => ResolveDir(root, v!);
        // Backslashes are normalised before resolving so Windows-authored solution paths work on
        // any OS.
        var members = doc.Descendants().Where(e => e.Name.LocalName == "Project").Select(e => ManifestText.Attr(e, "Path"))
            .Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => Dir(p!.Replace('\\', '/'))).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return facts with { DeclaredMembers = members, MemberSource = Path.GetFileName(path) };
    }

    /// <summary>
    /// Captures the second quoted field of a Project line, the relative project path; solution
    /// folders match too and resolve to a directory or its parent.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SlnProject = new(
        "^Project\\(\"\\{[^}]+\\}\"\\)\\s*=\\s*\"[^\"]*\",\\s*\"([^\"]+)",
        System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Compiled);

    private static ManifestFacts Sln(string path, string root, string text)
    {
        string? Dir(string p) => ResolveDir(root, p.Replace('\\', '/'));
        // Each captured path points at a project file, so ResolveDir falls back to its containing
        // directory, which is the member root.
        var members = SlnProject.Matches(text).Select(m => Dir(m.Groups[1].Value)).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return new ManifestFacts(path, root, ManifestEcosystem.DotNetSolution) { DeclaredMembers = members, MemberSource = Path.GetFileName(path) };
    }

    // --- Node ----------------------------------------------------------------------------------------

    private static ManifestFacts PackageJson(string path, string root, string text)
    {
        var facts = new ManifestFacts(path, root, ManifestEcosystem.Node);
        // A non-object root, such as an array, is treated like unparseable JSON: the Node shell
        // with nothing declared.
        if (!ManifestText.TryParseJson(text, out var json) || json.ValueKind != System.Text.Json.JsonValueKind.Object) return facts;
        if (json.TryGetProperty("name", out var name) && name.ValueKind == System.Text.Json.JsonValueKind.String)
            facts = facts with { Name = name.GetString() };

        // Dependencies: local-path/file specs resolve to a directory (a consumer edge); every other entry is a
        // package name (a consumer edge by name only).
        var localDeps = new List<string>();
        var namedDeps = new List<string>();
        // Only runtime "dependencies" are read; dev and peer blocks never produce consumer edges.
        foreach (var section in new[] { "dependencies" })
        {
            if (!json.TryGetProperty(section, out var deps) || deps.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
            foreach (var dep in deps.EnumerateObject())
            {
                // Non-string specs become empty, are never local, and so are recorded by name
                // only.
                var spec = dep.Value.ValueKind == System.Text.Json.JsonValueKind.String ? dep.Value.GetString() ?? string.Empty : string.Empty;
                if (LocalSpecifier(spec) is { } local)
                {
                    // A local spec whose target does not exist is dropped entirely rather than
                    // recorded by name.
                    if (ResolveDir(root, local) is { } localDir) localDeps.Add(localDir);
                }
                else if (dep.Name.Length > 0) namedDeps.Add(dep.Name);
            }
        }
        // Names compare ordinally because npm package names are case-sensitive; directories
        // compare ignoring case.
        facts = facts with { ReferencedRoots = localDeps.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), ReferencedNames = namedDeps.Distinct(StringComparer.Ordinal).ToList() };

        // Globs that expand to nothing leave DeclaredMembers and MemberSource unset.
        var members = WorkspaceGlobs(json).SelectMany(g => ExpandGlob(root, g)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (members.Count > 0) facts = facts with { DeclaredMembers = members, MemberSource = "package.json \"workspaces\"" };

        // "bin" wins over every other signal; an empty bin object is ignored.
        if (json.TryGetProperty("bin", out var bin) && (bin.ValueKind == System.Text.Json.JsonValueKind.String
            || (bin.ValueKind == System.Text.Json.JsonValueKind.Object && bin.EnumerateObject().Any())))
            return facts with { Runnable = true, RunnableReason = "package.json \"bin\"" };

        // A published surface (`exports`, or `main`+`types`) marks a library even when a build script exists —
        // reported as a consumable-library role, never as runnable.
        if (Consumable(json) is { } consumableReason)
            return facts with { Runnable = false, RunnableReason = null, ConsumableReason = consumableReason };

        // Scripts are only consulted when no bin or consumable surface was found, so a library
        // with a "dev" script stays a library.
        if (json.TryGetProperty("scripts", out var scripts) && scripts.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            // The order start, dev, serve decides which script is quoted when several exist.
            foreach (var key in new[] { "start", "dev", "serve" })
            {
                if (scripts.TryGetProperty(key, out var cmd) && cmd.ValueKind == System.Text.Json.JsonValueKind.String && !string.IsNullOrWhiteSpace(cmd.GetString()))
                    return facts with { Runnable = true, RunnableReason = $"package.json scripts.{key} = \"{Trim(cmd.GetString())}\"" };
            }
        }
        // No bin, surface or run script: the package carries neither role.
        return facts;
    }

    /// Package consumables: the library role — a declared `exports` map (every subpath
    /// import surface), a `peerDependencies` block (meaningful alone: a package consumed by a host), or
    /// the classic `main`+`types` pair (a consumable surface whatever its build scripts say). Any `bin`
    /// still wins as runnable upstream.
    private static string? Consumable(System.Text.Json.JsonElement json)
    {
        // A string exports is a single entry point; an object counts only when it has at least one
        // key.
        if (json.TryGetProperty("exports", out var exports)
            && exports.ValueKind is System.Text.Json.JsonValueKind.Object or System.Text.Json.JsonValueKind.String
            && (exports.ValueKind == System.Text.Json.JsonValueKind.String || exports.EnumerateObject().Any()))
            return "package.json \"exports\" — a published import surface";
        // An empty peerDependencies object is not a library signal.
        if (json.TryGetProperty("peerDependencies", out var peers) && peers.ValueKind == System.Text.Json.JsonValueKind.Object && peers.EnumerateObject().Any())
            return "package.json \"peerDependencies\" — consumed by a host";
        // "types" plus either "main" or "module" counts; the reason text says main+types in both
        // cases.
        if (json.TryGetProperty("types", out var types) && types.ValueKind == System.Text.Json.JsonValueKind.String
            && (json.TryGetProperty("main", out var main) && main.ValueKind == System.Text.Json.JsonValueKind.String
                || json.TryGetProperty("module", out var module) && module.ValueKind == System.Text.Json.JsonValueKind.String))
            return "package.json \"main\"+\"types\" — a published import surface";
        return null;
    }

    /// The relative path behind a local dependency spec; `null` for anything external. `file:` and `link:`
    /// protocols address sibling source directly; `workspace:` always resolves to a workspace member (a monorepo
    /// root), so it is never a copy-edge candidate.
    private static string? LocalSpecifier(string spec)
    {
        // Only file: and link: are local; workspace:, version ranges and URLs all fall through to
        // null.
        foreach (var protocol in new[] { "file:", "link:" })
        {
            if (spec.StartsWith(protocol, StringComparison.OrdinalIgnoreCase))
            {
                var rest = spec[protocol.Length..].Trim();
                // "file:" with nothing after it is treated as external, not as the manifest's own
                // directory.
                return rest.Length > 0 ? rest : null;
            }
        }
        return null;
    }

    /// `package.json` member globs, both shapes npm has ever shipped: a plain array, or Yarn's `{ packages: [...] }`.
    private static IEnumerable<string> WorkspaceGlobs(System.Text.Json.JsonElement json)
    {
        // Missing or wrongly shaped "workspaces" yields no globs rather than failing.
        if (!json.TryGetProperty("workspaces", out var ws)) yield break;
        if (ws.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var item in ws.EnumerateArray()) if (item.ValueKind == System.Text.Json.JsonValueKind.String && item.GetString() is { Length: > 0 } g) yield return g;
        }
        else if (ws.ValueKind == System.Text.Json.JsonValueKind.Object && ws.TryGetProperty("packages", out var pk) && pk.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var item in pk.EnumerateArray()) if (item.ValueKind == System.Text.Json.JsonValueKind.String && item.GetString() is { Length: > 0 } g) yield return g;
        }
    }

    /// <summary>
    /// A line-based reader for the "packages:" list only; it does not parse general YAML.
    /// </summary>
    private static ManifestFacts PnpmWorkspace(string path, string root, string text)
    {
        var globs = new List<string>();
        var inPackages = false;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd();
            // The key must start at column zero; an indented "packages:" is not recognised.
            if (line.StartsWith("packages:", StringComparison.Ordinal)) { inPackages = true; continue; }
            if (inPackages)
            {
                if (line.TrimStart().StartsWith("- ", StringComparison.Ordinal))
                {
                    var g = line.TrimStart()[2..].Trim().Trim('\'', '"');
                    // Negated globs ("!…") are exclusions and are skipped rather than subtracted
                    // from earlier matches.
                    if (g.Length > 0 && !g.StartsWith('!')) globs.AddRange(ExpandGlob(root, g));
                }
                else if (line.Length > 0 && !char.IsWhiteSpace(line[0]) && !line.StartsWith("- ", StringComparison.Ordinal))
                    break;
            }
        }
        // Members from all globs are merged and de-duplicated; the file never sets a name or role.
        return new ManifestFacts(path, root, ManifestEcosystem.NodeWorkspace)
        {
            DeclaredMembers = globs.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            MemberSource = "pnpm-workspace.yaml"
        };
    }

    // --- JVM -----------------------------------------------------------------------------------------

    private static ManifestFacts Pom(string path, string root, string text)
    {
        // Only the project's own artifactId, a direct child of the root, is the name; the parent's
        // artifactId is nested one level deeper and is never picked.
        var facts = new ManifestFacts(path, root, ManifestEcosystem.Jvm);
        if (!ManifestText.TryParseXml(text, out var doc)) return facts;
        var artifact = doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "artifactId")?.Value.Trim();
        // Name may become null when the root has no artifactId.
        facts = facts with { Name = artifact };

        // Runtime-scoped <dependency> artifact ids, except those inside <dependencyManagement>, which only
        // pins versions.
        facts = facts with
        {
            ReferencedNames = doc.Descendants()
                .Where(e => e.Name.LocalName == "artifactId" && e.Parent?.Name.LocalName == "dependency"
                    && !e.Ancestors().Any(a => a.Name.LocalName == "dependencyManagement")
                    && DependencySection.IsRuntimeScope(
                        e.Parent.Elements().FirstOrDefault(s => s.Name.LocalName == "scope")?.Value))
                .Select(e => e.Value.Trim())
                .Where(v => v.Length > 0 && !string.Equals(v, artifact, StringComparison.Ordinal)).Distinct(StringComparer.Ordinal).ToList()
        };

        // Multi-module parent: `<modules><module>a</module></modules>` are the declared members.
        var modules = doc.Descendants().Where(e => e.Name.LocalName == "module" && e.Parent?.Name.LocalName == "modules")
            .Select(e => ResolveDir(root, e.Value.Trim())).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // A pom without modules keeps no members; MemberSource stays null until the packaging
        // check below.
        if (modules.Count > 0) facts = facts with { DeclaredMembers = modules, MemberSource = "pom.xml <modules>" };

        // A parent-only pom is a container, not a program.
        var packaging = doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "packaging")?.Value.Trim();
        // Returns before any runnable check, so a pom-packaged parent is never reported as
        // runnable even with plugins declared.
        if (string.Equals(packaging, "pom", StringComparison.OrdinalIgnoreCase)) return facts with { IsTestProject = false, MemberSource = facts.MemberSource ?? "pom.xml <packaging>pom" };
        // A framework `<packaging>` IS the application type — `quarkus`/`war` build a shippable even without a
        // `mainClass`.
        if (packaging is not null && RunnablePackaging(packaging)) return facts with { Runnable = true, RunnableReason = $"pom.xml <packaging>{packaging}</packaging>" };
        // Any mainClass element anywhere counts, including one inside a plugin configuration.
        if (doc.Descendants().Any(e => e.Name.LocalName == "mainClass"))
            return facts with { Runnable = true, RunnableReason = "pom.xml <mainClass>" };
        // This scans every artifactId, so a listed dependency with one of these names also counts,
        // not only a build plugin.
        var appPlugin = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "artifactId" && AppPackagingPlugin(e.Value));
        return appPlugin is not null ? facts with { Runnable = true, RunnableReason = $"pom.xml {appPlugin.Value.Trim()}" } : facts;
    }

    /// <summary>
    /// Only these two packagings are runnable; "jar" needs mainClass or an application plugin.
    /// </summary>
    private static bool RunnablePackaging(string packaging)
        => packaging.Equals("quarkus", StringComparison.OrdinalIgnoreCase) || packaging.Equals("war", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Compared after trimming because element values may carry surrounding whitespace.
    /// </summary>
    private static bool AppPackagingPlugin(string artifactId)
    {
        var a = artifactId.Trim();
        return a.Equals("spring-boot-maven-plugin", StringComparison.OrdinalIgnoreCase)
            || a.Equals("quarkus-maven-plugin", StringComparison.OrdinalIgnoreCase)
            || a.Equals("micronaut-maven-plugin", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Anchored to a line start so a mention of 'application' inside other text does not count.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ApplicationPlugin = new(
        "(?:^|\\n)\\s*(?:apply\\s+plugin:\\s*['\"]application['\"]|id\\s*\\(?\\s*['\"]application['\"])",
        System.Text.RegularExpressions.RegexOptions.Compiled);
    // Catches: plugins { id("x") }, id 'x', apply plugin: 'x' — Groovy and Kotlin DSL alike.
    private static readonly System.Text.RegularExpressions.Regex PluginId = new(
        "(?:id\\s*\\(?\\s*|apply\\s+plugin:\\s*)['\"]([A-Za-z0-9_.\\-]+)['\"]",
        System.Text.RegularExpressions.RegexOptions.Compiled);
    // Gradle project dependencies: `implementation(project(":libs:core"))`, `api project(':a:b')`,
    // Kotlin's `project(path = ":x")`. The optional receiver name is the dependency configuration.
    private static readonly System.Text.RegularExpressions.Regex ProjectDependency = new(
        "(?:([A-Za-z][A-Za-z0-9_]*)\\s*[\\s(])?\\bproject\\s*\\(\\s*(?:path\\s*[:=]\\s*)?['\"](:[A-Za-z0-9_.\\-:]+)['\"]",
        System.Text.RegularExpressions.RegexOptions.Compiled);
    // Version-catalog plugin aliases in build scripts: `alias(libs.plugins.kotlin.jvm)`, Groovy and Kotlin DSL.
    private static readonly System.Text.RegularExpressions.Regex PluginAlias = new(
        "alias\\s*\\(\\s*libs\\.plugins\\.([A-Za-z0-9_.]+)\\s*\\)",
        System.Text.RegularExpressions.RegexOptions.Compiled);
    // Catalog plugin definitions: `[plugins]` table lines like `spring-boot = { id = "org.springframework.boot", version.ref = "..." }`.
    private static readonly System.Text.RegularExpressions.Regex CatalogPluginId = new(
        "(?:\\bid\\s*=\\s*)?['\"]([A-Za-z0-9_.\\-]+?)(?::[^'\"]*)?['\"]",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    private static ManifestFacts GradleBuild(string path, string root, string text,
        IReadOnlyDictionary<string, string>? pluginAliases)
    {
        // Gradle build files carry no name, so the directory name stands in for the project name.
        var facts = new ManifestFacts(path, root, ManifestEcosystem.Gradle) { Name = Path.GetFileName(root) };
        // Project dependencies by their Gradle path, kept only for runtime configurations.
        // Settings include paths resolve on the settings manifest instead.
        facts = facts with
        {
            ReferencedNames = ProjectDependency.Matches(text)
                .Where(m => DependencySection.IsRuntimeConfiguration(m.Groups[1].Value))
                .Select(m => m.Groups[2].Value.Trim()).Where(v => v.Length > 1).Distinct(StringComparer.Ordinal).ToList()
        };
        // Plugin hits keep document order; the Reason text is what ends up in RunnableReason.
        var plugins = new List<(string Id, string Reason)>();
        foreach (System.Text.RegularExpressions.Match m in PluginId.Matches(text))
            plugins.Add((m.Groups[1].Value, $"plugin {m.Groups[1].Value}"));
        // Catalog aliases are only resolved when a catalog was supplied; otherwise alias() lines
        // are ignored.
        if (pluginAliases is not null)
        {
            foreach (System.Text.RegularExpressions.Match m in PluginAlias.Matches(text))
            {
                // libs.plugins.spring.boot becomes key "spring-boot", matching the catalog's
                // [plugins] key.
                var key = m.Groups[1].Value.Replace('.', '-'); // Gradle maps catalog segments to dashes.
                // The catalog dictionary ignores case, so an alias differing only in case still
                // resolves.
                if (pluginAliases.TryGetValue(key, out var resolved))
                    plugins.Add((resolved, $"plugin {resolved} (via libs.versions.toml alias {m.Groups[1].Value})"));
            }
        }
        // The Android application plugin is preferred over Spring Boot when both appear.
        foreach (var wanted in new[] { "com.android.application", "org.springframework.boot" })
        {
            var hit = plugins.FirstOrDefault(p => p.Id == wanted);
            // A missed FirstOrDefault yields a default tuple whose Id is null.
            if (hit.Id is not null) return facts with { Runnable = true, RunnableReason = $"{Path.GetFileName(path)}: {hit.Reason}" };
        }
        // A plain substring test: "mainClass" anywhere, even in a comment, marks the build
        // runnable.
        if (text.Contains("mainClass", StringComparison.Ordinal)) return facts with { Runnable = true, RunnableReason = $"{Path.GetFileName(path)}: mainClass" };
        // The reason always says build.gradle, even for a Kotlin-DSL script.
        if (ApplicationPlugin.IsMatch(text)) return facts with { Runnable = true, RunnableReason = "build.gradle: the `application` plugin" };
        return facts;
    }

    /// Catalog plugin-alias resolution: `alias → plugin id` from a gradle version catalog's `[plugins]`
    /// table. Empty input yields an empty catalog (the default-readers contract — no file, no aliases).
    public static IReadOnlyDictionary<string, string> ReadPluginCatalog(string text)
    {
        // Keys compare ignoring case so alias lookups match regardless of how the build script
        // spells them.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var inPlugins = false;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // Any table header resets the state, so only lines under [plugins] are read.
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                inPlugins = line.Equals("[plugins]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inPlugins || line.Length == 0 || line.StartsWith('#')) continue;
            var eq = line.IndexOf('=');
            // A line with no '=' or starting with '=' is not a key/value pair and is skipped.
            if (eq <= 0) continue;
            // A quoted key such as "spring-boot" = … is unquoted to match the build-script alias.
            var key = line[..eq].Trim().Trim('"');
            var value = line[(eq + 1)..].Trim();
            var id = CatalogPluginId.Match(value);
            // A later duplicate key overwrites an earlier one.
            if (key.Length > 0 && id.Success) result[key] = id.Groups[1].Value;
        }
        return result;
    }

    /// <summary>
    /// Captures the run of quoted project path arguments after include, with or without parentheses.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex GradleInclude = new(
        "(?:^|\\n)\\s*include\\s*\\(?\\s*((?:['\"]:?[^'\"]+['\"][ \\t]*(?:,\\s*)?)+)",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Includes with or without a leading colon resolve to the same member.
    /// </summary>
    private static ManifestFacts GradleSettings(string path, string root, string text)
    {
        // include ':a', ':b:c' yields two members, a and b/c.
        var members = GradleInclude.Matches(text)
            .SelectMany(m => m.Groups[1].Value.Split(',', StringSplitOptions.RemoveEmptyEntries))
            .Select(s => s.Trim().Trim('\'', '"'))
            .Where(s => s.TrimStart(':').Length > 0)
            // Gradle project paths (`:a:b`) map to directories (`a/b`) under the build root.
            .Select(s => ResolveDir(root, s.TrimStart(':').Replace(':', '/')))
            .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Settings files declare members only; they never carry a name or runnable role.
        return new ManifestFacts(path, root, ManifestEcosystem.GradleSettings) { DeclaredMembers = members, MemberSource = $"{Path.GetFileName(path)} include" };
    }

    // --- Composer ------------------------------------------------------------------------------------

    private static ManifestFacts Composer(string path, string root)
    {
        // Composer packages are libraries, never runnables from structure alone.
        return new ManifestFacts(path, root, ManifestEcosystem.Php) { Name = Path.GetFileName(root) };
    }

    // --- Python --------------------------------------------------------------------------------------

    private static ManifestFacts Python(string path, string root, string text)
    {
        // Python manifests carry no parsed name, so the directory name is used.
        var facts = new ManifestFacts(path, root, ManifestEcosystem.Python) { Name = Path.GetFileName(root) };
        // A package with console_scripts / project.scripts entry points is a runnable shell.
        facts = facts with { ReferencedRoots = PythonPathDependencies(root, text) };
        // A plain substring test; "console_scripts" in a setup.py, setup.cfg or pyproject all
        // count.
        if (text.Contains("console_scripts", StringComparison.Ordinal) || text.Contains("[project.scripts]", StringComparison.Ordinal))
            return facts with { Runnable = true, RunnableReason = $"{Path.GetFileName(path)} console_scripts" };
        return facts;
    }

    /// <summary>
    /// Matches the first path = "…" on a line, e.g. inside an inline table.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TomlPathDep = new(
        "\\bpath\\s*=\\s*['\"]([^'\"]+)['\"]", System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex PythonFileUrlDep = new(
        "@\\s*file://(/?[^'\"\\s,\\]]+)", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Requires indentation, so only nested path keys match, never a top-level one.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex YamlPathDep = new(
        "^\\s+path:\\s*(\\S.*?)\\s*$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// Runtime-declared local path dependencies: TOML relative-path tables (`uv`/Poetry), PEP 508 `file://` URLs.
    private static List<string> PythonPathDependencies(string root, string text)
    {
        var dirs = new List<string>();
        // State stays false until the first runtime table header is seen.
        var inRuntimeTable = false;
        foreach (var raw in text.Split('\n'))
        {
            // Trimming means indented headers still count as table headers.
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // [tool.uv.sources] holds path sources; other tables are runtime only if
                // DependencySection says so.
                var table = line[1..^1].Trim().Trim('"');
                inRuntimeTable = table.Equals("tool.uv.sources", StringComparison.OrdinalIgnoreCase)
                    || DependencySection.IsRuntime(table);
                continue;
            }
            // Blank lines and comments neither match nor change the current table.
            if (line.Length == 0 || line.StartsWith('#')) continue;
            // Unresolvable paths are dropped silently.
            if (inRuntimeTable && TomlPathDep.Match(line) is { Success: true } p && ResolveDir(root, p.Groups[1].Value) is { } local) dirs.Add(local);
            if (PythonFileUrlDep.Match(line) is { Success: true } f && ResolveDir(root, f.Groups[1].Value) is { } url) dirs.Add(url);
        }
        // Duplicates are removed ignoring case, so the same directory reached two ways appears
        // once.
        return dirs.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The name falls back to the directory when no top-level "name:" line exists.
    /// </summary>
    private static ManifestFacts Pubspec(string path, string root, string text)
    {
        // Dart's single-package (or workspace-pub) shell is its pubspec.yaml.
        var name = PubspecName.Match(text);
        // Dart manifests declare no members or runnable role here, only local path edges.
        return new ManifestFacts(path, root, ManifestEcosystem.Dart)
        {
            Name = name.Success ? name.Groups[1].Value.Trim() : Path.GetFileName(root),
            ReferencedRoots = YamlPathDependencies(root, text)
        };
    }

    /// <summary>
    /// Only a name at column zero matches, so nested name keys are ignored.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PubspecName = new(
        "(?:^|\\n)name:\\s*(\\S+)", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// Indented `path:` lines under the top-level `dependencies:` block — the consumer edges Dart has.
    private static List<string> YamlPathDependencies(string root, string text)
    {
        // Only the top-level "dependencies:" block counts; dev_dependencies and overrides reset
        // the state to false.
        var dirs = new List<string>();
        // State only turns on at a column-zero dependencies key.
        var inDeps = false;
        foreach (var raw in text.Split('\n'))
        {
            // Leading whitespace is kept because indentation decides block membership.
            var line = raw.TrimEnd();
            // Comments are skipped before the indentation check so they never end a block.
            if (line.Length == 0 || line.TrimStart().StartsWith('#')) continue;
            // Any unindented line starts a new top-level key.
            if (!char.IsWhiteSpace(line[0]))
            {
                // "dependencies:" sets the state; any other key, including dev_dependencies,
                // clears it.
                inDeps = line.Split(':')[0].Trim() == "dependencies";
                continue;
            }
            if (!inDeps) continue;
            // Quotes around the path value are stripped before resolving.
            if (YamlPathDep.Match(line) is { Success: true } m && ResolveDir(root, m.Groups[1].Value.Trim().Trim('\'', '"')) is { } dir) dirs.Add(dir);
        }
        return dirs.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    // --- Go / Rust -----------------------------------------------------------------------------------

    private static readonly System.Text.RegularExpressions.Regex GoReplace = new(
        "=>\\s*(\\.{1,2}/[^\\s]+)", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Captures either a parenthesised block or a single path after "use".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex GoUse = new(
        "(?:^|\\n)use\\s*(?:\\(([^)]*)\\)|(\\S+))", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// Relative `… => ./dir` replacement targets in go.mod — the local modules a go.mod pins by path.
    private static ManifestFacts GoMod(string path, string root, string text) => new(path, root, ManifestEcosystem.Go)
    {
        Name = Path.GetFileName(root),
        ReferencedRoots = GoReplace.Matches(text).Select(m => ResolveDir(root, m.Groups[1].Value.Trim())).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList()
    };

    /// <summary>
    /// Each use entry is one module directory relative to go.work.
    /// </summary>
    private static ManifestFacts GoWork(string path, string root, string text)
    {
        // go.work use blocks: one bare path per line or a parenthesised block.
        var entries = GoUse.Matches(text).SelectMany(m => m.Groups[1].Success
                ? m.Groups[1].Value.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                : new[] { m.Groups[2].Value })
            .Select(s => s.Trim()).Where(s => s.Length > 0 && !s.StartsWith("//", StringComparison.Ordinal))
            .Select(s => ResolveDir(root, s)).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // go.work only declares members; it never carries a name or role.
        return new ManifestFacts(path, root, ManifestEcosystem.GoWork) { DeclaredMembers = entries, MemberSource = "go.work use" };
    }

    /// <summary>
    /// Takes the first members array in the file; brackets inside entries would cut it short.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex CargoMembers = new(
        "members\\s*=\\s*\\[([^\\]]*)\\]", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Workspace members, path dependencies and [[bin]] are each read independently from the same
    /// text.
    /// </summary>
    private static ManifestFacts Cargo(string path, string root, string text)
    {
        // The crate name is not parsed from [package]; the directory name is used instead.
        var facts = new ManifestFacts(path, root, ManifestEcosystem.Rust) { Name = Path.GetFileName(root) };
        // Only the first members = [...] match is used.
        var m = CargoMembers.Match(text);
        if (m.Success)
        {
            var members = m.Groups[1].Value.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim().Trim('"', '\'')).Where(s => s.Length > 0 && !s.StartsWith('!')).SelectMany(g => ExpandGlob(root, g))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Globs that match nothing leave the workspace members unset.
            if (members.Count > 0) facts = facts with { DeclaredMembers = members, MemberSource = "Cargo.toml [workspace] members" };
        }
        facts = facts with { ReferencedRoots = CargoPathDependencies(root, text) };
        // A [[bin]] table means a runnable crate; a src/main.rs alone is not detected.
        if (text.Contains("[[bin]]", StringComparison.Ordinal)) return facts with { Runnable = true, RunnableReason = "Cargo.toml [[bin]]" };
        return facts;
    }

    /// Runtime-declared local path crates — `path = "../crate"` inside dep tables, regardless of formatting.
    private static List<string> CargoPathDependencies(string root, string text)
    {
        // Only paths inside runtime dependency tables count.
        var dirs = new List<string>();
        // Starts false so path keys before any table header are ignored.
        var inRuntimeTable = false;
        foreach (var raw in text.Split('\n'))
        {
            // Trimming lets indented headers still be recognised.
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // The table name is unquoted before asking DependencySection whether it is a
                // runtime table.
                inRuntimeTable = DependencySection.IsRuntime(
                    line[1..^1].Trim().Trim('"'));
                continue;
            }
            // Non-runtime tables, blanks and comments are skipped.
            if (!inRuntimeTable || line.Length == 0 || line.StartsWith('#')) continue;
            // Unresolvable paths are dropped silently.
            if (TomlPathDep.Match(line) is { Success: true } m && ResolveDir(root, m.Groups[1].Value) is { } dir) dirs.Add(dir);
        }
        // Duplicates are removed ignoring case.
        return dirs.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    // --- Shared --------------------------------------------------------------------------------------

    /// Resolve a manifest-declared member entry (relative, `\`-separated or `/`-separated) to an absolute
    /// directory that exists, or to its existing parent directory; `null` when neither exists.
    internal static string? ResolveDir(string root, string entry)
    {
        // Invalid path characters or overlong paths make this return null instead of throwing.
        try
        {
            // Backslashes become forward slashes, so Windows paths also resolve on Unix.
            var full = Path.GetFullPath(Path.Combine(root, entry.Replace('\\', '/').Trim()));
            // A missing target falls back to its parent, so a file path yields its directory; e.g.
            // "libs/a/a.csproj" gives "libs/a".
            return Directory.Exists(full) ? full
                : Path.GetDirectoryName(full) is { } parent && Directory.Exists(parent) ? parent : null;
        }
        catch { return null; }
    }

    /// Expand one workspace glob the way declared-member resolution wants it: a literal relative path, or
    /// `parent/*` → every immediate subdirectory. Deeper or recursive globs are left alone (no `**` guessing).
    private static IEnumerable<string> ExpandGlob(string root, string glob)
    {
        var g = glob.Replace('\\', '/').Trim().TrimEnd('/');
        // Recursive globs yield nothing rather than a guess.
        if (g.Length == 0 || g.Contains("**", StringComparison.Ordinal)) yield break;
        // Only a trailing single-level star is expanded.
        if (g.EndsWith("/*", StringComparison.Ordinal))
        {
            // The parent is resolved first; a missing parent may fall back to its own parent via
            // ResolveDir.
            var parent = ResolveDir(root, g[..^2]);
            // An unresolvable parent yields no members.
            if (parent is null) yield break;
            // Declared here because yield cannot appear inside a try with a catch.
            string[] kids;
            // An unreadable directory yields nothing rather than failing the whole manifest.
            try { kids = Directory.EnumerateDirectories(parent).ToArray(); } catch { yield break; }
            // Every immediate subdirectory counts, whether or not it holds a manifest.
            foreach (var kid in kids) yield return kid;
        }
        else if (!g.Contains('*'))
        {
            // A literal path becomes a member only if it resolves; other star patterns yield
            // nothing.
            if (ResolveDir(root, g) is { } d) yield return d;
        }
    }

    /// <summary>
    /// Strings over 40 characters are cut to 37 plus an ellipsis; null becomes empty.
    /// </summary>
    private static string Trim(string? s) => s is not null && s.Length > 40 ? s[..37] + "…" : s ?? string.Empty;
}
