using System;
using System.Diagnostics.CodeAnalysis;
using NorlaRix.Core.Semantic;

namespace NorlaRix.Semantic.Tasks.AppGuidance
{
    /// <summary>
    /// Result of one app-guidance attempt.
    ///
    /// Holds on to <see cref="Plan"/> regardless of success, which is the
    /// reason this is its own type rather than a raw
    /// <see cref="NorlaRix.Core.Semantic.AppGuidance"/> plus failure code.
    ///
    /// <para>
    /// On failure <see cref="Failure"/> is non-<see cref="SemanticFailure.None"/>
    /// and <see cref="Guidance"/> is null; <see cref="Detail"/> says what went
    /// wrong in human words. On success it's the inverse. The constructor
    /// doesn't try to enforce that.
    /// </para>
    ///
    /// <para>
    /// Cost fields mirror <c>SemanticOutcome</c>'s.
    /// </para>
    /// </summary>
    public sealed record GuidanceOutcome(
        GuidancePlan Plan,
        NorlaRix.Core.Semantic.AppGuidance? Guidance,
        SemanticFailure Failure,
        string Detail,
        decimal? CostUsd,
        bool CostIsNotional,
        TimeSpan Duration)
    {
        /// <summary>
        /// Whether any change was actually produced: no failure and guidance present.
        /// </summary>
        public bool Changed => Failure == SemanticFailure.None && Guidance != null;
    }
}
