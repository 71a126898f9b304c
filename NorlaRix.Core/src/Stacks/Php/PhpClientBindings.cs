using System.Text.RegularExpressions;

namespace NorlaRix.Core.Stacks.Php;

/// <summary>
/// Which identifiers in a PHP file denote an HTTP-client instance, by declared class. A member
/// call with one of these receivers is an outbound call (HTTP), independent of the external
/// knowledge graph: a <c>$logger->info()</c>/<c>$http->get()</c> can no longer be mistaken for
/// a pivot.
/// </summary>
internal sealed class PhpClientBindings
{
    /// <summary>
    /// Variable and property names are kept without the leading $ and compared case-sensitively, as
    /// PHP variables are.
    /// </summary>
    readonly HashSet<string> _vars;
    readonly HashSet<string> _props;

    PhpClientBindings(HashSet<string> vars, HashSet<string> props)
    {
        _vars = vars;
        _props = props;
    }

    public bool IsClientVar(string name) => _vars.Contains(name);
    public bool IsClientProp(string name) => _props.Contains(name);
    /// <summary>
    /// False when the file binds no client at all, letting callers skip per-call checks.
    /// </summary>
    public bool Any => _vars.Count > 0 || _props.Count > 0;

    static readonly Regex NewAssignedToVar = new(
        @"\$(?<v>\w+)\s*=\s*new\s+\\?(?<cls>[\w\\]+)\s*\(", RegexOptions.Compiled);
    static readonly Regex NewAssignedToProp = new(
        @"\$this->(?<p>\w+)\s*=\s*new\s+\\?(?<cls>[\w\\]+)\s*\(", RegexOptions.Compiled);
    /// <summary>
    /// Also matches parameter hints such as "Client $http", and any word directly followed by a
    /// variable, so clientClasses filters out the noise.
    /// </summary>
    static readonly Regex TypeHinted = new(
        @"\\?(?<cls>[\w\\]+)\s+\$(?<v>\w+)", RegexOptions.Compiled);
    static readonly Regex TypedProperty = new(
        @"(?:private|protected|public|readonly)\s+(?:readonly\s+)?\\?(?<cls>[\w\\]+)\s+\$(?<p>\w+)",
        RegexOptions.Compiled);

    /// <summary>
    /// Strips the namespace, e.g. "\GuzzleHttp\Client" gives "Client"; a name without a backslash
    /// is returned unchanged.
    /// </summary>
    static string Simple(string cls)
    {
        var i = cls.LastIndexOf('\\');
        return i < 0 ? cls : cls[(i + 1)..];
    }

    /// <summary>
    /// clientClasses must hold simple class names; namespaced names never match because only the
    /// last segment is looked up.
    /// </summary>
    public static PhpClientBindings Resolve(string src, IReadOnlySet<string> clientClasses)
    {
        bool IsClientClass(string cls) => clientClasses.Contains(Simple(cls));

        var vars = new HashSet<string>(StringComparer.Ordinal);
        var props = new HashSet<string>(StringComparer.Ordinal);

        // All four patterns run on the whole file, so a name bound as a client anywhere in the
        // file is treated as a client everywhere in it.
        foreach (Match m in NewAssignedToVar.Matches(src))
            if (IsClientClass(m.Groups["cls"].Value)) vars.Add(m.Groups["v"].Value);
        foreach (Match m in NewAssignedToProp.Matches(src))
            if (IsClientClass(m.Groups["cls"].Value)) props.Add(m.Groups["p"].Value);
        foreach (Match m in TypedProperty.Matches(src))
            if (IsClientClass(m.Groups["cls"].Value))
            {
                // Typed properties are later used as $this->name, hence the property set.
                props.Add(m.Groups["p"].Value);
                // A typed PROMOTED CONSTRUCTOR param (`private Client $http`) is also a property.
                vars.Add(m.Groups["p"].Value);
            }
        foreach (Match m in TypeHinted.Matches(src))
            if (IsClientClass(m.Groups["cls"].Value)) vars.Add(m.Groups["v"].Value);

        return new PhpClientBindings(vars, props);
    }
}
