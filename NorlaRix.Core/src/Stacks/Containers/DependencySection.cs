namespace NorlaRix.Core.Stacks.Containers;

/// <summary>
/// Вспомогательные правила для runtime-зависимостей контейнеров.
/// </summary>
internal static class DependencySection
{
    /// <summary>
    /// Возвращает true, если секция описывает runtime-зависимости.
    /// </summary>
    public static bool IsRuntime(string header)
    {
        // A header counts when it is exactly "dependencies" or ends in ".dependencies", unless a
        // dev or group marker appears anywhere in it; "a.group.b.dependencies" is rejected.
        return (header.Equals("dependencies", StringComparison.OrdinalIgnoreCase)
                || header.EndsWith(".dependencies", StringComparison.OrdinalIgnoreCase))
               && !IsDevScoped(header);
    }

    /// <summary>
    /// Проверяет, что Maven scope не указывает на test/provided зависимость.
    /// </summary>
    public static bool IsRuntimeScope(string? scope)
    {
        // A missing scope counts as runtime. Surrounding whitespace is ignored, and any value
        // other than test or provided, including an empty one, is accepted.
        return scope is null
               || !scope.Trim().Equals("test", StringComparison.OrdinalIgnoreCase)
                  && !scope.Trim().Equals("provided", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Проверяет, что Gradle configuration относится к runtime/API, а не test/build/annotation processing.
    /// </summary>
    public static bool IsRuntimeConfiguration(string configuration)
    {
        string normalized = configuration.Trim();
        // The prefix check ignores case, but the inner "Test" match is case-sensitive, so
        // "androidTestImplementation" is excluded while "latestApi" is kept.
        return !normalized.StartsWith("test", StringComparison.OrdinalIgnoreCase)
               && !normalized.Contains("Test", StringComparison.Ordinal)
               && !normalized.Equals("kapt", StringComparison.OrdinalIgnoreCase)
               && !normalized.Equals("ksp", StringComparison.OrdinalIgnoreCase)
               && !normalized.Equals("annotationProcessor", StringComparison.OrdinalIgnoreCase)
               && !normalized.Equals("compileOnly", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDevScoped(string header)
    {
        return header.Contains("dev-dependencies", StringComparison.OrdinalIgnoreCase)
               || header.Contains("build-dependencies", StringComparison.OrdinalIgnoreCase)
               || header.Contains(".group.", StringComparison.OrdinalIgnoreCase)
               || header.Contains(".dev.", StringComparison.OrdinalIgnoreCase);
    }
}
