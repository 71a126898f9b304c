namespace NorlaRix.Core.Common;

/// <summary>
/// The running server's on-disk record, written next to the index so every tool can find the
/// instance already holding it.
/// </summary>
public sealed record AppSession(int Pid, int Port, string Token, DateTime StartedUtc)
{
    /// <summary>
    /// The loopback address the server answers on. A client resolves this out of the session file
    /// instead of carrying its own copy, so port and address can never disagree.
    /// </summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}";
}
