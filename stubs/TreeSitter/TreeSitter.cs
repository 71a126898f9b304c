// Stand-in for a .NET tree-sitter binding (no NuGet package serves one): just the members that
// NorlaRix's tree-sitter indexer calls, over the real tree-sitter C library, which does the
// parsing. build-native.sh compiles the runtime and the grammars into native/.
using System.Runtime.InteropServices;
using System.Text;

namespace TreeSitter;

internal static class Native
{
    private const string Lib = "tree-sitter";

    [StructLayout(LayoutKind.Sequential)]
    public struct TSNode
    {
        public uint C0, C1, C2, C3;
        public IntPtr Id;
        public IntPtr Tree;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct TSPoint
    {
        public uint Row, Column;
    }

    [DllImport(Lib)] public static extern IntPtr ts_parser_new();
    [DllImport(Lib)] public static extern void ts_parser_delete(IntPtr parser);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.I1)] public static extern bool ts_parser_set_language(IntPtr parser, IntPtr language);
    [DllImport(Lib)] public static extern IntPtr ts_parser_parse_string(IntPtr parser, IntPtr oldTree, byte[] text, uint length);
    [DllImport(Lib)] public static extern void ts_tree_delete(IntPtr tree);
    [DllImport(Lib)] public static extern TSNode ts_tree_root_node(IntPtr tree);
    [DllImport(Lib)] public static extern IntPtr ts_node_type(TSNode node);
    [DllImport(Lib)] public static extern uint ts_node_start_byte(TSNode node);
    [DllImport(Lib)] public static extern uint ts_node_end_byte(TSNode node);
    [DllImport(Lib)] public static extern TSPoint ts_node_start_point(TSNode node);
    [DllImport(Lib)] public static extern TSPoint ts_node_end_point(TSNode node);
    [DllImport(Lib)] public static extern uint ts_node_child_count(TSNode node);
    [DllImport(Lib)] public static extern TSNode ts_node_child(TSNode node, uint index);
    [DllImport(Lib)] public static extern uint ts_node_named_child_count(TSNode node);
    [DllImport(Lib)] public static extern TSNode ts_node_named_child(TSNode node, uint index);
    [DllImport(Lib)] public static extern TSNode ts_node_parent(TSNode node);
    [DllImport(Lib)] public static extern TSNode ts_node_prev_named_sibling(TSNode node);
    [DllImport(Lib)] public static extern TSNode ts_node_child_by_field_name(TSNode node, byte[] name, uint length);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.I1)] public static extern bool ts_node_is_null(TSNode node);
}

/// <summary>A grammar, loaded from <c>libtree-sitter-&lt;name&gt;</c> beside this assembly.</summary>
public sealed class Language : IDisposable
{
    internal IntPtr Handle { get; }

    public string Name { get; }

    public unsafe Language(string name)
    {
        Name = name;
        var dir = Path.GetDirectoryName(typeof(Language).Assembly.Location) ?? AppContext.BaseDirectory;
        var file = Path.Combine(dir, (OperatingSystem.IsMacOS() ? "libtree-sitter-" + name + ".dylib" : "libtree-sitter-" + name + ".so"));
        var library = NativeLibrary.Load(File.Exists(file) ? file : "tree-sitter-" + name);
        var entry = (delegate* unmanaged<IntPtr>)NativeLibrary.GetExport(library, "tree_sitter_" + name);
        Handle = entry();
    }

    /// <summary>Grammars are static tables in their library: nothing to free.</summary>
    public void Dispose() { }
}

public sealed class Parser : IDisposable
{
    private IntPtr _handle;

    public Parser(Language language)
    {
        _handle = Native.ts_parser_new();
        if (!Native.ts_parser_set_language(_handle, language.Handle))
            throw new InvalidOperationException($"tree-sitter: the {language.Name} grammar's version is not supported by this runtime");
    }

    public Tree? Parse(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var tree = Native.ts_parser_parse_string(_handle, IntPtr.Zero, bytes, (uint)bytes.Length);
        return tree == IntPtr.Zero ? null : new Tree(tree, bytes);
    }

    public void Dispose()
    {
        if (_handle != IntPtr.Zero) Native.ts_parser_delete(_handle);
        _handle = IntPtr.Zero;
    }
}

public sealed class Tree : IDisposable
{
    private IntPtr _handle;

    internal byte[] Source { get; }

    internal Tree(IntPtr handle, byte[] source)
    {
        _handle = handle;
        Source = source;
    }

    public Node RootNode => new(Native.ts_tree_root_node(_handle), this);

    public void Dispose()
    {
        if (_handle != IntPtr.Zero) Native.ts_tree_delete(_handle);
        _handle = IntPtr.Zero;
    }
}

/// <summary>A zero-based row and column.</summary>
public readonly record struct Point(int Row, int Column);

/// <summary>A syntax node; valid while its <see cref="Tree"/> is.</summary>
public sealed class Node
{
    private readonly Native.TSNode _node;
    private readonly Tree _tree;

    internal Node(Native.TSNode node, Tree tree)
    {
        _node = node;
        _tree = tree;
    }

    private Node? Wrap(Native.TSNode node) => Native.ts_node_is_null(node) ? null : new Node(node, _tree);

    public string Type => Marshal.PtrToStringUTF8(Native.ts_node_type(_node)) ?? string.Empty;

    public string Text
    {
        get
        {
            int start = (int)Native.ts_node_start_byte(_node), end = (int)Native.ts_node_end_byte(_node);
            return end > start ? Encoding.UTF8.GetString(_tree.Source, start, end - start) : string.Empty;
        }
    }

    public Point StartPosition => ToPoint(Native.ts_node_start_point(_node));

    public Point EndPosition => ToPoint(Native.ts_node_end_point(_node));

    private static Point ToPoint(Native.TSPoint p) => new((int)p.Row, (int)p.Column);

    public IReadOnlyList<Node> NamedChildren
    {
        get
        {
            uint count = Native.ts_node_named_child_count(_node);
            var children = new Node[count];
            for (uint i = 0; i < count; i++) children[i] = new Node(Native.ts_node_named_child(_node, i), _tree);
            return children;
        }
    }

    public IReadOnlyList<Node> Children
    {
        get
        {
            uint count = Native.ts_node_child_count(_node);
            var children = new Node[count];
            for (uint i = 0; i < count; i++) children[i] = new Node(Native.ts_node_child(_node, i), _tree);
            return children;
        }
    }

    public Node? Parent => Wrap(Native.ts_node_parent(_node));

    public Node? PreviousNamedSibling => Wrap(Native.ts_node_prev_named_sibling(_node));

    public Node? GetChildForField(string field)
    {
        var name = Encoding.UTF8.GetBytes(field);
        return Wrap(Native.ts_node_child_by_field_name(_node, name, (uint)name.Length));
    }
}
