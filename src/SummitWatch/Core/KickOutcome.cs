/*
 * A byte-backed kick result where None is explicitly zero, so a default value means no outcome.
 */
namespace SummitWatch.Core
{
    public enum KickOutcome : byte
    {
        None = 0,
        Kicked,    // 1
        Ignored,
        Unkicked
    }
}
