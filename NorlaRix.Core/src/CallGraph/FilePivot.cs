using NorlaRix.Core.Models;

namespace NorlaRix.Core.CallGraph;

/// <summary>
/// 文件级枢纽——被其他文件密集依赖的文件。
/// </summary>
public sealed record FilePivot
{
    /// <summary>
    /// 文件全路径
    /// </summary>
    public required string Path { get; init; }

    /// <summary>
    /// 文件名
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// 入度——被多少个不同文件引用
    /// </summary>
    public int FanIn { get; init; }

    /// <summary>
    /// 出度——引用多少个不同文件
    /// </summary>
    public int FanOut { get; init; }

    /// <summary>
    /// 枢纽类型分类
    /// </summary>
    public PivotKind Kind { get; init; }

    /// <summary>
    /// 枢纽得分
    /// </summary>
    public double Score { get; init; }

    /// <summary>
    /// 符号角色
    /// </summary>
    public SymbolRole Role { get; init; }
}
