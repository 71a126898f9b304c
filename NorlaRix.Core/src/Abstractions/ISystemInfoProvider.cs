/*
 * Supplies SystemInfo through a single parameterless Get call.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Abstractions;

public interface ISystemInfoProvider
{
    SystemInfo Get();
}
