/*
 * Classifies source paths and callable names as test artifacts for each language, picking the
 * rules by the lowercased file extension. IsTest normalises separators and then combines three
 * checks: a case-sensitive suffix on the file-name stem (EndsWith), a case-insensitive suffix on
 * any path segment (SegmentEndsWith), and case-insensitive directory substrings. IsTestCallable
 * covers only Python and Go naming conventions. Extensions that are not listed return false.
 */
namespace NorlaRix.Core.Stacks;

/// <summary>
/// Single source of truth for what counts as a test artifact across all
/// language stacks.
/// </summary>
internal static class TestFiles
{
    /// <summary>
    /// Returns true if <paramref name="path"/> looks like a test artifact.
    /// Directory matching is case-insensitive and handles both forward and
    /// back slashes (Windows + POSIX).
    /// </summary>
    public static bool IsTest(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        // Converting to forward slashes first lets GetFileName and the "/dir/" checks behave the
        // same for Windows paths on any host.
        string normalised = path.Replace('\\', '/');
        string file = Path.GetFileName(normalised);
        // Only the extension is lowercased, so "Foo.JAVA" still selects the Java rules, but suffix
        // checks on the name stay case-sensitive.
        string ext = Path.GetExtension(normalised).ToLowerInvariant();

        // The directory markers include a leading slash, so a relative path that begins with the
        // directory itself, such as "tests/a.php", does not match that marker. For example,
        // "src\Api.Tests\Foo.cs" becomes "src/Api.Tests/Foo.cs", and it matches because the
        // segment "Api.Tests" ends with ".Tests".
        return ext switch
        {
            ".java" or ".kt" =>
                EndsWith(file, "Test", "Tests", "IT", "ITCase", "TestCase") ||
                normalised.Contains("/src/test/", StringComparison.OrdinalIgnoreCase) ||
                normalised.Contains("/src/androidTest/", StringComparison.OrdinalIgnoreCase) ||
                normalised.Contains("/testFixtures/", StringComparison.OrdinalIgnoreCase) ||
                normalised.Contains("/shared-test/", StringComparison.OrdinalIgnoreCase),

            ".cs" =>
                EndsWith(file, "Test", "Tests", "Spec", "Specs", "Fixture") ||
                SegmentEndsWith(normalised, ".Tests", ".Test", ".UnitTests", ".IntegrationTests"),

            ".ts" or ".js" or ".tsx" or ".jsx" or ".mjs" or ".mts" or ".cjs" or ".cts" =>
                NodeSkip.Any(s => file.Contains(s, StringComparison.OrdinalIgnoreCase)) ||
                normalised.Contains("/__tests__/", StringComparison.OrdinalIgnoreCase),

            ".php" =>
                EndsWith(file, "Test") ||
                normalised.Contains("/tests/", StringComparison.OrdinalIgnoreCase),

            ".dart" =>
                EndsWith(file, "_test") ||
                normalised.Contains("/test/", StringComparison.OrdinalIgnoreCase) ||
                normalised.Contains("/integration_test/", StringComparison.OrdinalIgnoreCase) ||
                normalised.Contains("/test_driver/", StringComparison.OrdinalIgnoreCase),

            ".sc" or ".scala" =>
                EndsWith(file, "Spec", "Test", "Tests", "Suite", "Suites", "Check", "Props") ||
                normalised.Contains("/src/test/", StringComparison.OrdinalIgnoreCase) ||
                normalised.Contains("/src/it/", StringComparison.OrdinalIgnoreCase),

            ".py" =>
                file.StartsWith("test_", StringComparison.OrdinalIgnoreCase) ||
                EndsWith(file, "_test") ||
                file is "tests.py" or "test.py" ||
                normalised.Contains("/tests/", StringComparison.OrdinalIgnoreCase) ||
                normalised.Contains("/test/", StringComparison.OrdinalIgnoreCase),

            ".go" =>
                EndsWith(file, "_test"),

            ".rb" =>
                EndsWith(file, "_spec", "_test") ||
                normalised.Contains("/spec/", StringComparison.OrdinalIgnoreCase) ||
                normalised.Contains("/test/", StringComparison.OrdinalIgnoreCase),

            ".rs" =>
                normalised.Contains("/tests/", StringComparison.OrdinalIgnoreCase),

            ".cc" or ".cpp" or ".cxx" or ".hpp" or ".h" =>
                EndsWith(file, "_test", "_tests", "Test", "Tests", "_unittest"),

            _ => false,
        };
    }

    /// <summary>
    /// Returns true if the given callable name looks like a test entry point.
    /// </summary>
    public static bool IsTestCallable(string name, string path)
    {
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(path)) return false;
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // For example, "TestParse" and "Test_x" match, but "Testify" does not, because 'i' is
        // lowercase.
        return ext switch
        {
            ".py" => name.StartsWith("test_", StringComparison.Ordinal),
            ".go" => StartsWithCapitalised(name, "Test", "Benchmark", "Example", "Fuzz"),
            _ => false,
        };
    }

    private static bool StartsWithCapitalised(string name, params string[] prefixes)
    {
        // The name must be longer than the prefix, so a bare "Test" or "Benchmark" is rejected.
        foreach (string p in prefixes)
            if (name.Length > p.Length && name.StartsWith(p, StringComparison.Ordinal) && (char.IsUpper(name[p.Length]) || name[p.Length] == '_'))
                return true;
        return false;
    }

    private static bool EndsWith(string fileName, params string[] suffixes)
    {
        // The extension is stripped before matching, so "UserServiceTest.java" matches "Test". The
        // comparison is ordinal, so "usertest.php" does not.
        string stem = Path.GetFileNameWithoutExtension(fileName);
        return suffixes.Any(s => stem.EndsWith(s, StringComparison.Ordinal));
    }

    private static bool SegmentEndsWith(string path, params string[] suffixes)
    {
        // The file name is also a segment, but it keeps its extension, so in practice only
        // directory names end with ".Tests" and similar. Empty pieces from leading or doubled
        // slashes are dropped.
        string[] segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (string seg in segments)
            if (suffixes.Any(s => seg.EndsWith(s, StringComparison.OrdinalIgnoreCase)))
                return true;
        return false;
    }

    /// <summary>
    /// These are substrings matched anywhere in a JS/TS file name without regard to case. The list
    /// covers declaration files and minified bundles as well as test and story files.
    /// </summary>
    public static readonly string[] NodeSkip =
        [".d.ts", ".min.", ".test.", ".spec.", ".stories.", ".e2e.", ".cy."];
}
