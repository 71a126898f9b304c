/*
 * Caps a process run's duration and captured output sizes; callers override single values via init
 * setters.
 */
using System;

namespace NorlaRix.Semantic.Processes;

public sealed record ProcessLimits
{
    public static ProcessLimits Default { get; } = new();

    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(120);

    /// <summary>
    /// 256 * 1024 = 262,144 bytes.
    /// </summary>
    public int MaxStandardOutputBytes { get; init; } = 256 * 1024;

    public int MaxStandardErrorBytes { get; init; } = 16 * 1024;
}
