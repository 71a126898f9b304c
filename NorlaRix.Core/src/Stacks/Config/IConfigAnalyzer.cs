/*
 * Turns a RepoScan into ConfigFindings through a single Analyze call.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Config;

public interface IConfigAnalyzer
{
    ConfigFindings Analyze(RepoScan scan);
}
