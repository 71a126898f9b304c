namespace NorlaRix.Core.CallGraph;

/// <summary>
/// 调用图统计结果。
/// </summary>
public sealed record CallGraphStats
{
    /// <summary>
    /// 可调用单元总数
    /// </summary>
    public int Callables { get; init; }

    /// <summary>
    /// 类型总数
    /// </summary>
    public int Types { get; init; }

    /// <summary>
    /// 总边数
    /// </summary>
    public int Edges { get; init; }

    /// <summary>
    /// 解析成功的边数（TargetCallableId != null）
    /// </summary>
    public int ResolvedEdges { get; init; }

    /// <summary>
    /// 外部调用边数（IsExternal = true）
    /// </summary>
    public int ExternalEdges { get; init; }

    /// <summary>
    /// 歧义边数（IsAmbiguous = true）
    /// </summary>
    public int AmbiguousEdges { get; init; }

    // === 度数热点 ===

    /// <summary>
    /// 最被调用的方法 Top N
    /// </summary>
    public IReadOnlyList<CallHotspot> MostCalled { get; init; } = Array.Empty<CallHotspot>();

    /// <summary>
    /// 调用最多他人的方法 Top N
    /// </summary>
    public IReadOnlyList<CallHotspot> MostCalling { get; init; } = Array.Empty<CallHotspot>();

    /// <summary>
    /// 最常调用的外部目标 Top N
    /// </summary>
    public IReadOnlyList<CallHotspot> ExternalTargets { get; init; } = Array.Empty<CallHotspot>();

    // === 派生指标 ===

    /// <summary>
    /// 根节点数（无调用者）
    /// </summary>
    public int RootCount { get; init; }

    /// <summary>
    /// 叶节点数（无被调用者）
    /// </summary>
    public int LeafCount { get; init; }

    /// <summary>
    /// 平均扇出度
    /// </summary>
    public double AvgFanOut { get; init; }

    /// <summary>
    /// 解析比例（ResolvedEdges / Edges）
    /// </summary>
    public double ResolvedRatio => Edges != 0 ? (double)ResolvedEdges / Edges : 0;
}
