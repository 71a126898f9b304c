using NorlaRix.Core.Stacks.Containers;

namespace NorlaRix.Core.Stacks;

/// <summary>
/// How one consumed URL came apart: the part that names where it points first, and the part left
/// over. Owns reading a URL so the passes that ask "is this this machine's own address, and
/// if not what is the rest of it" cannot disagree about where an authority ends.
/// </summary>
internal static class ConsumedUrl
{
    /// The scheme and authority as written, the lower-cased host (null when there is none), and the
    /// path without query or fragment.
    public readonly record struct Parts(string Prefix, string? Authority, string Path);

    /// Splits a consumed URL. A string with no addressable authority rides through whole to the
    /// path, so an env token or a relative fetch round-trips untouched and the caller leaves that
    /// field alone.
    public static Parts Split(string raw)
    {
        var u = (raw ?? string.Empty).Trim();
        var cut = u.IndexOfAny(new[] { '?', '#' });
        if (cut >= 0) u = u[..cut];
        // Empty input, including a bare "?q=1", gives no prefix, no host and path "/".
        if (u.Length == 0) return new Parts(string.Empty, null, "/");

        // Protocol-relative: inherits whatever scheme its caller asked over.
        int start;
        if (u.StartsWith("//", StringComparison.Ordinal))
            start = 2;
        else
        {
            var hit = u.IndexOf("://", StringComparison.Ordinal);
            // "://" at index 0, or text before it that is not a scheme, leaves the whole string
            // relative.
            if (hit <= 0 || !IsScheme(u.AsSpan(0, hit))) return Relative(u);
            start = hit + 3;
        }

        var slash = u.IndexOf('/', start);
        var authority = slash >= 0 ? u[start..slash] : u[start..];
        var path = slash >= 0 ? u[slash..] : "/";
        if (HostOf(authority) is not { } host) return Relative(u);
        // The prefix keeps the authority as written, with its case, userinfo and port. Only the
        // host is lower-cased.
        return new Parts(u[..start] + authority, host, path);
    }

    private static Parts Relative(string u) => new(string.Empty, null, u);

    private static bool IsScheme(ReadOnlySpan<char> s)
    {
        if (s.Length == 0 || !char.IsAsciiLetter(s[0])) return false;
        foreach (var c in s)
            if (!char.IsAsciiLetterOrDigit(c) && c is not '+' and not '-' and not '.') return false;
        return true;
    }

    private static string? HostOf(string authority)
    {
        if (authority.Length == 0) return null;
        // The last '@' is used, so "u@x@host:1" leaves "host:1".
        var at = authority.LastIndexOf('@');
        var hostPort = at < 0 ? authority : authority[(at + 1)..];
        if (hostPort.Length == 0) return null;

        string host;
        // A bracketed literal ends at ']', so its colons are not a port: "[::1]:80" gives "::1".
        if (hostPort[0] == '[')
        {
            var close = hostPort.IndexOf(']');
            if (close < 0) return null;
            host = hostPort[1..close];
        }
        else
        {
            var port = hostPort.IndexOf(':');
            host = port >= 0 ? hostPort[..port] : hostPort;
        }
        host = host.ToLowerInvariant();
        // A host that Uri cannot classify counts as no host.
        return host.Length > 0 && Uri.CheckHostName(host) != UriHostNameType.Unknown ? host : null;
    }

    /// What this machine calls itself, carried by each container's name and the last segment of its
    /// name and key rather than dialled. The sniffer never supervises, so "is anything actually
    /// listening there" is not its question to answer.
    public sealed class OwnAuthorities
    {
        /// Loopback and the two wildcards are every box's own address before anything else is said.
        private static readonly HashSet<string> Loopback = new(StringComparer.Ordinal)
            { "localhost", "127.0.0.1", "0.0.0.0", "::1" };

        private readonly HashSet<string> _names;
        private OwnAuthorities(HashSet<string> names) => _names = names;

        public static OwnAuthorities From(IReadOnlyList<Container> containers)
        {
            // A null or empty list gets None, which still owns loopback and a null authority.
            if (containers is not { Count: > 0 }) return None;
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c in containers)
            {
                // Container Name "proj/web" and Key "svc/api" admit "web" and "api". The full name
                // fails the DNS check because of its slash.
                Admit(names, c.Name);
                Admit(names, Tail(c.Name));
                Admit(names, Tail(c.Key));
            }
            return names.Count == 0 ? None : new OwnAuthorities(names);
        }

        /// Last segment of a compose service key: the service is what a port's authority spells,
        /// its name can be a role the spelling never uses.
        private static string Tail(string s)
        {
            var i = s.LastIndexOf('/');
            return i < 0 ? s : s[(i + 1)..];
        }

        private static void Admit(HashSet<string> into, string? candidate)
        {
            if (string.IsNullOrEmpty(candidate)) return;
            var host = candidate.ToLowerInvariant();
            // Only dotless DNS names are admitted, so single-label service names get in and dotted
            // public names never do.
            if (!host.Contains('.') && Uri.CheckHostName(host) == UriHostNameType.Dns)
                into.Add(host);
        }

        /// No authority to speak of is nobody else's. Loopback always is. Anything else answers to
        /// whichever name the stack admits under, written bare and never as a suffix of some longer
        /// public name.
        public bool Owns(string? authority)
        {
            if (authority is null) return true;
            if (Loopback.Contains(authority)) return true;
            // Dotted authorities never match, so "api.example.com" is not owned even when "api"
            // is.
            return !authority.Contains('.') && _names.Contains(authority);
        }

        public static readonly OwnAuthorities None = new(new(StringComparer.Ordinal));
    }
}
