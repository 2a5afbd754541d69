namespace Vampirizm.Feeding
{
    // The server's answer to one drink tick, sent over RPC as an int.
    public enum DrainStatus
    {
        Ok,
        Dead,
        TooFar,
        Rejected,
        NotDonor,
        Busy,
        Stale,
        Expired
    }
}
