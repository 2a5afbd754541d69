namespace Vampirizm.Abilities
{
    // Why an ability cannot start now; None means it can.
    public enum AbilityBlock
    {
        None,
        NotVampire,
        Locked,
        Busy,
        Cooldown,
        NoBlood,
        NoRoom
    }
}
