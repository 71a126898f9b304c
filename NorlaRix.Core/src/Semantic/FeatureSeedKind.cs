namespace NorlaRix.Core.Semantic;

/// <summary>What grounds a feature's claim to be a feature, in the source itself.</summary>
public enum FeatureSeedKind
{
    /// <summary>A route a user navigates to — the strongest signal there is.</summary>
    Route,
    /// <summary>A route it is seen from, not one it owns.</summary>
    ConsumedRoute,
    /// <summary>A view or page, when no route names it.</summary>
    Page,
    /// <summary>A persistent thing it acts on — a user, an order.</summary>
    Entity,
    /// <summary>A screen, for a Windows Forms application.</summary>
    Screen,
}
