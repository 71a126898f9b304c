namespace NorlaRix.Core.Abstractions;

/// <summary>A chunk of terminal output: a buffer and the number of valid bytes in it.</summary>
public sealed class TerminalOutputEventArgs : EventArgs
{
    /// <summary>
    /// The buffer may be larger than the valid data; only the first count bytes belong to this
    /// chunk.
    /// </summary>
    public TerminalOutputEventArgs(byte[] data, int count)
    {
        Data = data;
        Count = count;
    }

    public byte[] Data { get; }

    public int Count { get; }

    /// <summary>
    /// Throws if Count is negative or exceeds Data.Length.
    /// </summary>
    public ReadOnlySpan<byte> Span => Data.AsSpan(0, Count);
}
