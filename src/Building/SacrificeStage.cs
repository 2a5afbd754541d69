namespace Vampirizm.Building
{
    // Saved as a number in the altar record, so the order is the offering's lifecycle.
    public enum SacrificeStage
    {
        Preparing,
        AwaitingGold,
        AwaitingBlood,
        RitualPlaying,
        RewardPending,
        Refunding,
        Complete
    }
}
