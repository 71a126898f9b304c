/*
 * Carries operating system, CPU architecture and runtime version strings together.
 */
namespace NorlaRix.Core.Models;

public sealed record SystemInfo(string OsName, string OsVersion, string Architecture, string RuntimeVersion);
