/*
 * Collects the conditions that decide whether a call runs by walking up from the call through its
 * ancestors. It picks up if/else branches, ternary arms, loops, switch sections, short-circuit
 * operands, `?.` null checks and catch clauses. The walk stops at the nearest method, accessor,
 * property, local function or lambda, or once 8 guards are found. `child` always holds the
 * ancestor directly below `node`, so each case can tell which branch contains the call. The list
 * is reversed at the end so the outermost guard comes first.
 */
using NorlaRix.Core.Models;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace NorlaRix.Core.Indexing.Roslyn.Capture;

internal static class CallGuardCapture
{
    private const int MaxGuards = 8;

    public static List<CallCondition> Collect(SyntaxNode call)
    {
        List<CallCondition> guards = [];
        SyntaxNode child = call;
        SyntaxNode? node = child.Parent;

        while (node is not null && !IsExecutableBoundary(node))
        {
            switch (node)
            {
                case IfStatementSyntax iff:
                {
                    // A call in the else arm is recorded with kind "else" and marked negated; any
                    // other position under the if counts as "if".
                    bool inElse = iff.Else is not null && Within(child, iff.Else);
                    guards.Add(Cond(iff.Condition.ToString(), inElse ? "else" : "if", inElse));
                    break;
                }

                case ConditionalExpressionSyntax cond when !Within(child, cond.Condition):
                    // Negated when the call sits in the false arm; a call inside the condition
                    // itself adds nothing.
                    guards.Add(Cond(cond.Condition.ToString(), "ternary", Within(child, cond.WhenFalse)));
                    break;
                case WhileStatementSyntax wh:
                    guards.Add(Cond(wh.Condition.ToString(), "while"));
                    break;
                case DoStatementSyntax dw:
                    guards.Add(Cond(dw.Condition.ToString(), "while"));
                    break;
                case ForStatementSyntax fo when fo.Condition is not null:
                    // A `for(;;)` with no condition adds no guard.
                    guards.Add(Cond(fo.Condition.ToString()!, "for"));
                    break;
                case ForEachStatementSyntax fe:
                    // Recorded as loop variable and source, e.g. "item in items".
                    guards.Add(Cond($"{fe.Identifier.Text} in {fe.Expression}", "foreach"));
                    break;
                // Only sections of switch statements match; the text is the switch value and the
                // section's labels, e.g. "kind → 1, 2".
                case SwitchSectionSyntax ss when ss.Parent is SwitchStatementSyntax sw:
                    string labels = string.Join(", ", ss.Labels.Select(LabelText));
                    guards.Add(Cond($"{sw.Expression} → {labels}", "switch"));
                    break;

                // Only a call in the right operand is guarded: `a && Call()` adds "a" as "and",
                // while `a || Call()` adds "a" negated, since the right side runs only when a is
                // false.
                case BinaryExpressionSyntax bin
                    when (bin.IsKind(SyntaxKind.LogicalAndExpression) || bin.IsKind(SyntaxKind.LogicalOrExpression))
                         && Within(child, bin.Right):
                {
                    bool or = bin.IsKind(SyntaxKind.LogicalOrExpression);
                    guards.Add(Cond(bin.Left.ToString(), or ? "or" : "and", or));
                    break;
                }

                // `x?.Call()` adds the guard "x != null".
                case ConditionalAccessExpressionSyntax ca when Within(child, ca.WhenNotNull):
                    guards.Add(Cond($"{ca.Expression} != null", "null"));
                    break;

                case CatchClauseSyntax cc:
                    // A catch with no declared type reads "exception".
                    guards.Add(Cond(cc.Declaration?.Type.ToString() ?? "exception", "catch"));
                    break;
            }

            // Each ancestor adds at most one guard, so the list never exceeds 8.
            if (guards.Count >= MaxGuards)
            {
                break;
            }

            child = node;
            node = node.Parent;
        }

        guards.Reverse();
        return guards;
    }

    private static CallCondition Cond(string text, string kind, bool negated = false)
    {
        // Line breaks become spaces, and text over 80 characters is cut to 80 plus an ellipsis.
        string clean = text.Replace("\r", " ").Replace("\n", " ").Trim();
        return new CallCondition
        {
            Text = clean.Length > 80 ? clean[..80] + "…" : clean,
            Kind = kind,
            Negated = negated
        };
    }

    /// <summary>
    /// Compares spans, so both nodes must come from the same syntax tree.
    /// </summary>
    private static bool Within(SyntaxNode node, SyntaxNode container) => node == container || container.Span.Contains(node.Span);

    // Lambdas and local functions run later; walking into them would mis-attribute
    // checks that never guard the call site itself.
    private static bool IsExecutableBoundary(SyntaxNode node) => node is
        BaseMethodDeclarationSyntax or AccessorDeclarationSyntax or
        LocalFunctionStatementSyntax or AnonymousFunctionExpressionSyntax or PropertyDeclarationSyntax;

    private static string LabelText(SwitchLabelSyntax label) => label switch
    {
        CaseSwitchLabelSyntax c => c.Value.ToString(),
        CasePatternSwitchLabelSyntax p => p.Pattern.ToString(),
        DefaultSwitchLabelSyntax => "default",
        _ => label.ToString().TrimEnd(':')
    };
}
