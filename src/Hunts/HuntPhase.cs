namespace Vampirizm.Hunts
{
    // Saved as a number and compared in order.
    public enum HuntPhase
    {
        Assigned,
        Active,
        Finished
    }
}
