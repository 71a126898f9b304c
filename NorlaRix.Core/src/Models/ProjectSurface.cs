namespace NorlaRix.Core.Models;

/// <summary>
/// Which kinds of software a project is, observed from what it depends on.
///
/// Several can be set at once: an application that serves pages <i>is</i> a web UI and a web
/// API in one process. Single-choice would make the archetype do that question's job, and it
/// already is this system's one answer to "what is this".
/// </summary>
[Flags]
public enum ProjectSurface
{
    /// <summary>
    /// Flag values; combine with bitwise or, and None means no surface was observed.
    /// </summary>
    None = 0,
    DesktopUi = 1 << 0,
    WebUi = 1 << 1,
    ApiServer = 1 << 2,
    ApiClient = 1 << 3,
    Database = 1 << 4,
    Cli = 1 << 5,
    MessageQueue = 1 << 6,
    Cache = 1 << 7,
    ObjectStorage = 1 << 8,
    Auth = 1 << 9,
    Jobs = 1 << 10,
    /// <summary>
    /// Each value is a distinct bit, so adding one takes the next shift up.
    /// </summary>
    MobileUi = 1 << 11,
}
