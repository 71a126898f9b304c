/*
 * Declares the contract that turns an AdviceContext into an AdviceReport.
 */
using NorlaRix.Core.Advice;

namespace NorlaRix.Core.Abstractions;

public interface IAdviceService
{
    AdviceReport Analyze(AdviceContext context);
}
