using NorlaRix.Core.Models;

namespace NorlaRix.Core.CallGraph;

/// <summary>
/// 代码枢纽——调用图中的关键方法/类型。
/// </summary>
public sealed record CodePivot
{
    /// <summary>
    /// 方法名或类型名
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// 全限定名
    /// </summary>
    public required string FullName { get; init; }

    /// <summary>
    /// 文件路径
    /// </summary>
    public string? FilePath { get; init; }

    /// <summary>
    /// 定义行号
    /// </summary>
    public int Line { get; init; }

    /// <summary>
    /// 入度——被多少个不同方法调用
    /// </summary>
    public int FanIn { get; init; }

    /// <summary>
    /// 出度——调用多少个不同方法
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
