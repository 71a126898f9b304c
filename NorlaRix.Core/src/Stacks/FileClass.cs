/*
 * Classifies a file as code, test, config or generated; Code is the default.
 */
namespace NorlaRix.Core.Stacks;

public enum FileClass
{
    Code,
    Test,
    Config,
    Generated,
}
