namespace Vampirizm.Controls
{
    // The bindable actions; each name builds its button name and localization tokens.
    public enum VampireAction
    {
        Dash,
        Invisibility,
        BatForm,
        BloodRage
    }
}
