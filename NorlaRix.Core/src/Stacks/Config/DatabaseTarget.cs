using System.Linq;

namespace NorlaRix.Core.Stacks.Config;

/// <summary>
/// A database the task declares by configuration, with its engine, host,
/// optional port and the source it was read from.
/// </summary>
public sealed record DatabaseTarget(
    string Engine,
    string Host,
    int? Port,
    string Source);
