/*
 * Licence tiers: Free, the zero default, and Pro.
 */
namespace NorlaRix.Core.Models;

public enum Tier
{
    Free,
    Pro
}
