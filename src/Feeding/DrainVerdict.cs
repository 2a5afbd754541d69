/*
 * Four drain verdicts; Accepted is first, so it is the zero default.
 */
namespace Vampirizm.Feeding
{
    public enum DrainVerdict
    {
        Accepted,
        Busy,
        Stale,
        Expired
    }
}
