namespace Vampirizm.Abilities.Orb
{
    // What the orb's swarm is doing; None, the default, means no swarm is out.
    public enum SwarmMode
    {
        None,
        Shield,
        Attack
    }
}
