/*
 * Describes one process launch: executable, argument list, and optional working directory,
 * standard input text and environment variables.
 */
using System;
using System.Collections.Generic;

namespace NorlaRix.Semantic.Processes;

public sealed record ProcessRequest(
    string Executable,
    IReadOnlyList<string> Arguments,
    string? WorkingDirectory = null,
    string? StandardInput = null,
    IReadOnlyDictionary<string, string>? Environment = null);
