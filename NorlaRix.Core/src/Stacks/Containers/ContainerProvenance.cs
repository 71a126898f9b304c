using System;
using System.Collections.Generic;
using System.Linq;

namespace NorlaRix.Core.Stacks.Containers;

/// <summary>
/// How the answer to <em>"what apps does this repo have?"</em> was arrived at — counted by the kind of
/// evidence the adjudication rests on, so the breakdown says <em>why</em> the verdict is what it is rather
/// than presenting it as bare conclusion.
/// </summary>
/// <remarks>
/// <para>
/// Render it as one plain line, and only when it carries something worth saying:
/// <c>3 apps — 2 declared in solution.sln, 1 grouped by you</c>. A single application with no user edits
/// says nothing beyond what was already shown, so <see cref="Summary"/> is empty in that case. A single
/// application grouped by the user reads simply <em>"grouped by you"</em>.
/// </para>
/// </remarks>
/// <param name="Total">Every real container — the declared and detected applications, plus the user's own.</param>
/// <param name="Declared">Containers a solution or workspace manifest lists.</param>
/// <param name="Structural">Applications found from a runnable artifact — a launch profile, <c>output_type</c>, a task entry, ….</param>
/// <param name="Convention">Applications found only by a standard entry-point convention.</param>
/// <param name="UserDefined">Containers the user edited into existence.</param>
/// <param name="DeclaredBy">The file that declared them, when there is exactly one (<c>"solution.sln"</c>); empty when several declaring files were found, or none.</param>
public sealed record ContainerProvenance(
   int Total,
   int Declared,
   int Structural,
   int Convention,
   int UserDefined,
   string DeclaredBy
) {
   /// <summary>
   /// Apps the resolver found <em>without</em> the user's help — declared, structural, or convention.
   /// </summary>
   public int Detected => Declared + Structural + Convention;

   /// <summary>Whether the user defined at least one container.</summary>
   public bool HasUserEdits => UserDefined > 0;

   /// <summary>
   /// The breakdown as one plain line, or empty when it would say nothing beyond the headline it sits
   /// under — see the type's remarks on what earns it a place.
   /// </summary>
   public string Summary() {
      // Zero or one app with no user edits adds nothing to the headline, so no line is rendered. A
      // single user-grouped app still gets one.
      if (Total < 2 && !HasUserEdits) {
         return string.Empty;
      }

      var parts = new List<string>(4);
      if (Declared > 0) {
         // DeclaredBy is empty when zero or several declaring files were seen, so a file name
         // appears only when it is unambiguous.
         parts.Add(DeclaredBy.Length > 0 ? $"{Declared} declared in {DeclaredBy}" : $"{Declared} declared");
      }

      if (Structural > 0) {
         parts.Add($"{Structural} from a runnable artifact");
      }

      if (Convention > 0) {
         parts.Add($"{Convention} by an entry-point convention");
      }

      if (UserDefined > 0) {
         // When there is one app in total, it is the user's own, so repeating its count would only
         // echo the headline.
         parts.Add(Total == 1 ? "grouped by you" : $"{UserDefined} grouped by you");
      }

      // Total 3, Declared 2 with DeclaredBy "solution.sln", and UserDefined 1 gives "3 apps — 2
      // declared in solution.sln, 1 grouped by you".
      return $"{Total} app{(Total == 1 ? "" : "s")} — {string.Join(", ", parts)}";
   }

   /// <summary>
   /// Count the real containers in <paramref name="set"/> and say what was declared. Only real ones are
   /// counted — synthetic containers never say anything factual.
   /// </summary>
   public static ContainerProvenance Of(ContainerSet set) => Of(set.Real.ToList());

   /// <summary>
   /// Count the non-synthetic entries in <paramref name="containers"/> and say what was declared — the
   /// list form of <see cref="Of(ContainerSet)"/>.
   /// </summary>
   public static ContainerProvenance Of(IReadOnlyList<Container> containers) {
      // Synthetic containers are left out here too, so Total agrees with ContainerSet.Real and
      // IsMultiApp.
      var apps = containers.Where(c => !c.IsSynthetic).ToList();
      var declared = apps.Where(c => c.Evidence == ContainerEvidence.Declared).ToList();
      // Reasons without a source prefix are dropped before Distinct, so they cannot make one
      // declaring file look like several.
      var declaringSource = declared
         .Select(c => DeclaringSource(c.Reason))
         .Where(s => s.Length > 0)
         .Distinct(StringComparer.Ordinal)
         .ToList();
      return new ContainerProvenance(
         apps.Count,
         declared.Count,
         apps.Count(c => c.Evidence == ContainerEvidence.Structural),
         apps.Count(c => c.Evidence == ContainerEvidence.Convention),
         apps.Count(c => c.Evidence == ContainerEvidence.UserDefined),
         declaringSource.Count == 1 ? declaringSource[0] : string.Empty);
   }

   /// <summary>
   /// The source is the trimmed text before the first ';', so "solution.sln; listed" yields
   /// "solution.sln". No ';' at all, or one at index 0, yields empty.
   /// </summary>
   private static string DeclaringSource(string reason) {
      var separator = reason.IndexOf(';');
      return separator <= 0 ? string.Empty : reason[..separator].Trim();
   }
}
