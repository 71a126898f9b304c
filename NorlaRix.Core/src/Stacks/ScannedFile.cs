namespace NorlaRix.Core.Stacks;

/// <summary>One source file read by <see cref="SourceWalk"/>: its path and its text.</summary>
public sealed record ScannedFile(string Path, string Text)
{
    public string Name => System.IO.Path.GetFileName(Path);

    public string Stem => System.IO.Path.GetFileNameWithoutExtension(Path);
}
