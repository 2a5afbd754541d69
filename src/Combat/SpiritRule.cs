namespace Vampirizm.Combat
{
    // WholeHit: any spirit damage multiplies the whole hit. SpiritOnly: only the spirit part is
    // multiplied. A config entry, stored by name.
    public enum SpiritRule
    {
        WholeHit,
        SpiritOnly
    }
}
