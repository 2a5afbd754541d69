/*
 * Five save read results; Loaded is first, so it is the zero default.
 */
namespace Vampirizm.Persistence
{
    public enum SaveReadResult
    {
        Loaded,
        Migrated,
        Missing,
        Invalid,
        UnsupportedVersion
    }
}
