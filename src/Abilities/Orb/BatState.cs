namespace Vampirizm.Abilities.Orb
{
    // The flight phase of one swarm bat. Leave is the swarm's fallback: the bat climbs away and
    // despawns.
    public enum BatState
    {
        Launch,
        Circle,
        Seek,
        Orbit,
        Dive,
        Return,
        Leave
    }
}
