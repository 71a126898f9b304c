/*
 * Five receiver kinds, from None to Static; None is the zero default.
 */
namespace NorlaRix.Core.Models;

public enum ReceiverKind
{
    None,
    Self,
    Instance,
    Chained,
    Static
}
