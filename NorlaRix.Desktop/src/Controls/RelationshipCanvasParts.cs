using Avalonia;

namespace NorlaRix.Desktop.Controls;

/// <summary>How the relationship canvas places its boxes.</summary>
public enum RelationshipLayout
{
    Grid,
    Constellation,
    Free,
}

/// <summary>The node (or its name label) the pointer has rested on, and where.</summary>
public sealed class NodeHoverEventArgs(string key, Point point) : EventArgs
{
    public string Key { get; } = key;

    public Point Point { get; } = point;
}
