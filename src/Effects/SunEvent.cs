/*
 * Three sun event values; None is first, so it is the zero default.
 */
namespace Vampirizm.Effects
{
    public enum SunEvent
    {
        None,
        Warning,
        Damage
    }
}
