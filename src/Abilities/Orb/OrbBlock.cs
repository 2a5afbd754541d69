namespace Vampirizm.Abilities.Orb
{
    // Why an orb cast is refused; Allowed means it goes ahead.
    public enum OrbBlock
    {
        Allowed,
        NotVampire,
        SwarmBusy,
        Broken,
        NoEitrBar,
        NoEitr,
        Busy
    }
}
