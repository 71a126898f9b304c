using System.Linq;

namespace NorlaRix.Core.Relationships.Flow;

/// <summary>
/// One app's request flow reconstructed from <c>TransmissionDailyLogs</c> — which services
/// it receives traffic from, which it reports outbound to, and what it logged locally. The
/// shape is always incoming → this app → outgoing; three tabs (All / Incoming / Outgoing)
/// simply pick how many lanes to render. Pure view response.
/// </summary>
internal sealed record FlowGraph {
  /// <summary>
  /// The app the whole graph centres on: Incoming lanes lead into it and Outgoing lanes lead out of
  /// it. It defaults to an empty string, so a graph built without it still serializes a string
  /// rather than null.
  /// </summary>
  public string App { get; init; } = "";

  /// <summary>Apps that sent transmissions to us — the left swimlane. "Incoming" tab fills only this.</summary>
  public IReadOnlyList<FlowLane> Incoming { get; init; } = [];

  /// <summary>Apps we reported transmissions to — the right swimlane. "Outgoing" tab fills only this.</summary>
  public IReadOnlyList<FlowLane> Outgoing { get; init; } = [];

  /// <summary>Count of rows with no Source and no Destination — logged locally, never left the process. Noted as a caption, never an edge.</summary>
  public int SelfCount { get; init; }

  /// <summary>
  /// Time-bracketed contracts that can PROVE they matched calls — every call travels with a
  /// usable source timestamp, so <c>FirstSeen</c>/<c>LastSeen</c> aren't fraud. Empty for
  /// browser-only apps, app-to-app rows, and unbracketed proximity contracts — we never label
  /// something we can't substantiate. One per endpoint, most recently seen first.
  /// </summary>
  public IReadOnlyList<AppContract> Contracts { get; init; } = [];

  /// <summary>The most recent calls in the corpus (source's FindingAt, falling back to the collector's tsIngest), most recent first. Capped by the query's per-app budget.</summary>
  public IReadOnlyList<FlowRow> RecentRows { get; init; } = [];

  /// <summary>True when the corpus held more rows than the per-app budget let us pull.</summary>
  public bool Truncated { get; init; }

  /// <summary>Total distinct rows in the corpus naming this app, outside the sample.</summary>
  public int TotalRows { get; init; }

  /// <summary>Most recent source-reported event, across the whole corpus.</summary>
  public DateTimeOffset? LastInteraction { get; init; }

  /// <summary>Most recent row of any kind — a self-only app has no other axis the "quiet" state could read.</summary>
  public DateTimeOffset? LastRow { get; init; }

  /// <summary>True when there were rows but none could ever receive a spine dot — every sampled row lacked/corrupt FindingAt AND tsIngest. Lands us on the same old dead-end card we're here to replace, so the UI tells the truth instead.</summary>
  public bool Undated { get; init; }

  /// <summary>Days the app has been silent, anchored on its most recent event of ANY kind — a self-only app's newest row is just as much "activity" as a transmission. Null when there are no rows at all OR when rows exist but none are dated (<see cref="Undated"/>): honest "no data" beats a fabricated "quiet for -19677 days".</summary>
  public int? QuietDays => LastRow is { } t && !Undated
    ? (int)Math.Max(0, (DateTimeOffset.UtcNow - t).TotalDays)
    : null;
}

/// <summary>
/// One row of the flow spine (ADR-325): the pair GROUP is the time unit — one <c>(Source, kind,
/// Destination)</c> collapsed to its latest event, carried with its own count and its full
/// endpoint list. One dot per GROUP at its latest time (or one per <em>distinct</em> event time
/// when the group is dense — see <see cref="AppFlowSwimlane.dotTimes"/>), so a tight cluster
/// means exactly what a half-dozen listed below it do. <c>FirstSeen</c> is WHEN THIS PAIR FIRST
/// APPEARED IN THE LOADED PAGE (≡ <see cref="LastSeen"/> for a group of one) — NOT
/// <c>DateTimeOffset.MinValue</c>, which is a placeholder the old code leaked into the tooltip's
/// "First seen" column and the detail page's dead date range. <c>LastSeen</c> is a real vendor
/// clock minus future skew — never a collector timestamp.
///
/// HONEST RANGE CAVEAT (ADR-338): because the window loads one page at a time, <c>FirstSeen</c>/
/// <c>LastSeen</c> are the earliest/latest of the EVENTS WE HOLD — a group that actually spans
/// earlier pages reads as shorter than it is, identical to what <see cref="RelationshipRowGroup.FirstSeen/LastSeen"/>
/// has always said on the table view. The detail page's load-more-and-patch is what extends the
/// real range on that view; the flow rows here don't.
/// </summary>
internal sealed record FlowRow {
  /// <summary>FindingAt when it was a real vendor clock (± skew), else tsIngest (a true UTC fallback) — whichever this row actually carries. Does NOT look up cross-row info: see <see cref="RowTime"/> for that.</summary>
  public DateTimeOffset? At { get; init; }

  /// <summary>True when <c>At</c> carries no real vendor clock — every sighting of this pair was the collector's observation time, or the group's only sighting was (<see cref="FindingClock"/>). <see cref="At"/> is still present (best-available fallback), but <see cref="RowTime"/> discounts this row.</summary>
  public bool FindingClockUnknown { get; init; }

  /// <summary>For each contract in the same response that matches this row, the most favourable verdict that contract could earn it (<see cref="RowFit.Explained"/> > <see cref="RowFit.Questioned"/> > <see cref="RowFit.Neutral"/>). Lets <see cref="FlowAnalyzer.RowTime"/>/<see cref="FlowAnalyzer.EstimatedRange"/> swap in a vetted group-mate's real clock in place of a row that couldn't prove its own.</summary>
  public IReadOnlyList<RowContractFit> RowFits { get; init; } = [];

  /// <summary>The responsible call's internal serial (<c>Id</c>) — the DESTINATION row's key: what an EXPLAINING contract must prove it's <em>one</em> row narrating, not merely a group that happens to share an endpoint with it (ADR-323). Null on the detail page's grouped table; the flow builder preserves the row's identity arithmetically (<c>ADR-338</c>).</summary>
  public long? SourceRowId { get; init; }

  /// <summary>The responsible call's <c>PayloadHash</c> — same identity role as <see cref="SourceRowId"/>, for rows that carry one.</summary>
  public string SourceRowHash { get; init; } = "";

  /// <summary>The responsible call's origin-reported clock — the OTHER destination-row key. A transmission can reach a type-D archive receipt-only day later (<c>ADR-236</c>), and backfill lands it on a DIFFERENT day while its clock over dates from the original event — never prove "one event, one call" in that case. <c>DateTimeOffset.MinValue</c> is the ordinary <c>vendor_ts</c> convention for "no real clock", never a value anywhere near the day a real event lands on.</summary>
  public DateTimeOffset SourceVendorTs { get; init; }

  /// <summary>
  /// If this is left unset, it takes the enum's zero value, so a row built without an outcome still
  /// carries one member of RelationshipMatchKind rather than failing.
  /// </summary>
  public RelationshipMatchKind Outcome { get; init; }

  /// <summary>The concrete answer(s) — the collected data is the high-order bit, so the visible copy is never a bare "didn't connect" / "bare neighbour". Equally true of every row grouped on this page.</summary>
  public IReadOnlyList<RowReason> Reasons { get; init; } = [];

  /// <summary>
  /// Source, Kind and Destination together are the pair key that a group collapses on. Changing how
  /// any of them is filled changes which rows merge into one dot. An empty Source and empty
  /// Destination is the local-only shape that FlowGraph.SelfCount describes.
  /// </summary>
  public string Source { get; init; } = "";
  public string Kind { get; init; } = "";
  public string Destination { get; init; } = "";
  /// <summary>
  /// Only this field is nullable, so a row with no recorded status stays distinct from one whose
  /// status is an empty string.
  /// </summary>
  public string? StatusCode { get; init; }

  /// <summary>How many calls this row stands for on the detail page's grouped table — always <c>>= 1</c>. ALIGNED with <see cref="FlowSwimlane.DotCount"/>'s definition (ADR-324): <c>EventCount</c> SUMS across every day the relationship recurred — a 7-day run of hourly transmissions is ~119, not just the newest day's batch — so a card can't say "(2) Last seen in the past hour" while its detail page says "1 event". The detail page's grouped table counts DZ-internal <c>vendor_ts</c> traffic every day too — the same cross-check.</summary>
  public int EventCount { get; init; }

  /// <summary>How many of this pair's sightings carry a usable event clock (<see cref="RowContractFit.Is_real_event_clock"/> — real, or aligned under the group's morning/evening two-band memory split). The "latest" headline over a LIST of sightings (the flow GROUP / detail page GROUP, <c>FlowAnalyzer.CollapseToPair</c>): "latest 30 Dec` should never win over "latest 17 May" just because the single day with no evidence was the loosest guessed one — a day that couldn't prove its own clock is exactly the one with the least right to set the headline. Managers' dates are the truth: this filter only ever decides which sighting is PICKED AS THE HEADLINE over a list, never as a per-row downgrade.</summary>
  public int RealStampedCount { get; init; }

  /// <summary>Every endpoint this group collapsed (truncation, never a third tab). Populated only when <c>EventCount &gt; 1</c> — a singleton's one endpoint is already in Destination.</summary>
  public IReadOnlyList<string> Endpoints { get; init; } = [];

  /// <summary>Widest origin-clock span across every sighting in the group — null when no sighting carry a usable origin clock.</summary>
  public DateTimeOffset? VendorFirstSeen { get; init; }

  /// <summary>
  /// This is the upper end of the span that VendorFirstSeen opens. It is null under the same
  /// condition, when no sighting carries a usable origin clock. Read the two together, never one
  /// alone.
  /// </summary>
  public DateTimeOffset? VendorLastSeen { get; init; }

  /// <summary>
  /// True when <c>At</c>/<c>VendorFirstSeen</c>/<c>VendorLastSeen</c> span strictly more than a
  /// single day across consecutive calendar days — read out beside the ± range rather than left
  /// implicit, so the month-wide drag on the compressed timeline explains itself. "Dates are the
  /// truth": same-day spread reads as an ordinary timeline with no caveat at all; multi-day
  /// spread is named plainly.
  /// </summary>
  public bool SpansMultipleDays { get; init; }

  /// <summary>
  /// How the estimated range's dependability tag is EARNED — one of <c>"gap-fits"</c> (carried by
  /// contracts whose own model fits this row's CLAIM — routinely covers the calendar span it drags),
  /// <c>"clock-vouches"</c> (no contract speaks, but this row's OWN sighting personally carries a
  /// usable origin clock whose range is narrow and close to its arrival time — the row says so
  /// itself), or <c>"real-clock"</c> (no contract speaks and no usable origin clock of its own: a
  /// real but non-matching time vouches for the row instead). Never conflated on the wire: a pair
  /// vouched by its own real origin clock must keep stamping as vendor-reported truth (ADR-327).
  /// </summary>
  public string EstimationBasis { get; init; } = "";

  /// <summary>The contracts that corroborated this row, so the page can link to evaluate each one's own reliability doubt.</summary>
  public IReadOnlyList<RowContractHit> ContractHits { get; init; } = [];

  /// <summary>
  /// The FINER, unchained form of the reliability reading: for EVERY contract that corroborated this
  /// row, whether THAT contract's own span also covers it (<c>CoveredByIt</c>) or it deviant —
  /// completely independent of every other contract. Deliberately NOT an all/any roll-up: two
  /// contracts can disagree about the same row (removing "XYZ" leaves a row only "ABC" covers, while
  /// still covered by ABC), and a single aggregate would conflate that into one all-or-nothing label
  /// neither contract on its own deserves. Always populated whenever <see cref="ContractHits"/> is
  /// non-empty; has nothing to add (and is left empty) when there are no contracts at all — the
  /// result/caption already states that case. Doubt is EVALUATED and displayed, never listed directly
  /// — the process of reading the rows in context is the point, not the deliverable.
  /// </summary>
  public IReadOnlyList<RowContractDoubt> RowDoubts { get; init; } = [];
}

/// <summary>
/// One contract's own, independent reading of a specific flow row: whether THAT contract's time range
/// also covers this row's own reported time, without consulting (or being chained to) any other
/// contract — bringing in another contract can change whether a row looks suspicious, but never the
/// fact that it can also stand on its own under this one.
/// </summary>
internal sealed record RowContractDoubt {
  /// <summary>
  /// The contract is identified only by its From/To app pair, matching AppContract.From/To. Join on
  /// both fields: one app alone can match contracts in either direction.
  /// </summary>
  public string ContractFrom { get; init; } = "";
  /// <summary>
  /// Paired with ContractFrom above. Swapping the two names a different contract, since a contract
  /// runs from one app to another.
  /// </summary>
  public string ContractTo { get; init; } = "";

  /// <summary>
  /// True when this contract's own span also covers this row — its deliberate, best-effort inference
  /// supports it. False when the row is off this contract's own model: a real exception, not a
  /// problem to resolve.
  /// </summary>
  public bool CoveredByIt { get; init; }
}

/// <summary>
/// One contract's own verdict about one specific flow row — the unit the grouping's "most
/// favourable across contracts" rolls up into <see cref="FlowRow.RowFits"/>, and what the
/// grouped-log row markup renders as a swatch when there's more than one contract in scope.
/// </summary>
internal sealed record RowContractFit {
  /// <summary>
  /// The contract is identified by the same From/To pair that AppContract carries. This is how a
  /// swatch is tied back to the contract that produced it when more than one contract is in scope.
  /// </summary>
  public string ContractFrom { get; init; } = "";
  /// <summary>
  /// Paired with ContractFrom. The direction matters: the To app is the one being called.
  /// </summary>
  public string ContractTo { get; init; } = "";
  /// <summary>
  /// The verdict this one contract gives the row. When several contracts' verdicts are rolled up
  /// into FlowRow.RowFits, Explained beats Questioned, which beats Neutral. A Questioned fit never
  /// gets an estimated span, so Is_real_event_clock below is false whenever this is Questioned.
  /// </summary>
  public RowFit Fit { get; init; }

  /// <summary>
  /// Whether THIS row's own reported clock actually falls within the estimated span assigned to
  /// it right now (always false for <see cref="RowFit.Questioned"/>, which never gets an
  /// estimated span at all) — a single row can't be weighted the way <see cref="FitPercent"/> is
  /// (that's the share of a whole contract's evenly-spaced sightings), it either landed inside
  /// its own honest band or didn't.
  /// </summary>
  public bool Is_real_event_clock { get; init; }
}

/// <summary>
/// One contract's share of grouped sightings whose own clock actually lands inside the estimated
/// span assigned to that row — an honest tri-state, never a mute "0%": "calculation confirmed
/// inflow" still has SOME genuine event-clock sightings vouching for the cluster (just not enough
/// to defend it as the whole truth), while "no clock confirmed by the calculation" has none at all.
/// Independent of the binary explained/exception verdict: far-off outliers can make a contract
/// mostly questioned by count while the in-cluster sightings still individually give the cluster
/// credibility, and this exposes that honest split instead of collapsing it into the coarse
/// verdict alone. Never applies to an "Exception to the standard" verdict at all (those rows never
/// get an estimated span) — the caller leaves it null there, for the grouped-log's swatch AND the
/// expanded-cluster's per-call swatch alike, so blacked-out rows disappear from both.
/// </summary>
internal enum FitConfidence {
  /// <summary>Most (not all) of the contract's sightings confirmed — the contract reads as fit, but not unconditionally.</summary>
  Calculation_confirmed_the_date,

  /// <summary>Some — but fewer than most — of the contract's sightings confirmed.</summary>
  Calculation_did_not_confirm_the_date,

  /// <summary>None of the contract's sightings confirmed it.</summary>
  No_clock_confirmed_the_date,
}

/// <summary>The endpoints one app calls on another, possibly trimmed to the ones pulled.</summary>
internal sealed record AppContract(string From, string To, IReadOnlyList<ContractCall> Calls, int TotalCalls) {
  /// <summary>"N endpoint(s)", or "N of M endpoints" when this contract was trimmed.</summary>
  public string Label => TotalCalls <= Calls.Count
    ? $"{Calls.Count} endpoint{(Calls.Count == 1 ? "" : "s")}"
    : $"{Calls.Count} of {TotalCalls:N0} endpoints";

  /// <summary>Footer note when this contract had more endpoints than were pulled.</summary>
  public string? Truncation => TotalCalls <= Calls.Count
    ? null
    : $"… {TotalCalls - Calls.Count:N0} more";
}
