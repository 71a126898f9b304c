namespace NorlaRix.Core.CallGraph;

/// <summary>
/// 调用图热点记录。
/// </summary>
public sealed record CallHotspot
{
    /// <summary>
    /// 方法名
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// 全限定名
    /// </summary>
    public string? FullName { get; init; }

    /// <summary>
    /// 调用计数（入度或出度，取决于查询方向）
    /// </summary>
    public int Count { get; init; }

    /// <summary>
    /// 文件路径（如果是已解析的内部方法）
    /// </summary>
    public string? FilePath { get; init; }

    /// <summary>
    /// 行号
    /// </summary>
    public int Line { get; init; }
}
