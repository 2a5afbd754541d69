namespace Vampirizm.Core
{
    // Arrays are indexed by (int)kind and the names are saved, so the order is fixed from 0;
    // the first four have body visuals.
    public enum BloodEssenceKind
    {
        Bear,
        Serpent,
        Ulv,
        Berserker,
        Asksvin,
        Moose
    }
}
