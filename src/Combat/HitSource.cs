namespace Vampirizm.Combat;

// Whether the damage being dealt carries the silver effect. The signal is
// recorded where the weapon and its ammunition are visible and consumed by the
// outgoing-damage hook.
internal static class HitSource
{
    private static int _depth;
    private static bool _silver;

    internal static bool IsSilver => _depth > 0 && _silver;

    /// <summary>
    /// Every Enter must be paired with an Exit that receives its return value. That restores the
    /// outer silver flag when hits nest.
    /// </summary>
    internal static bool Enter(ItemDrop.ItemData weapon, ItemDrop.ItemData ammo)
    {
        bool previous = _silver;
        _depth++;
        _silver = SilverRegistry.IsSilver(weapon) || SilverRegistry.IsSilver(ammo);
        return previous;
    }

    internal static void Exit(bool previous)
    {
        if (_depth > 0)
        {
            _depth--;
        }
        // Back at depth 0 the flag is always false, whatever was passed in.
        _silver = _depth > 0 && previous;
    }
}
