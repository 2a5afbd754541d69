/*
 * Six ritual outcome values; Ok is first, so it is the zero default.
 */
namespace Vampirizm.Conversion
{
    public enum RitualResult
    {
        Ok,
        Unavailable,
        AlreadyVampire,
        NotNight,
        BadWeather,
        NoOpenSky
    }
}
