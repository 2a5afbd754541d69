// Stand-in for the configuration-manager tag Jotunn ships (marks a config entry as set by server admins only).
public sealed partial class ConfigurationManagerAttributes
{
    /// <summary>Only an admin may change the entry; the server's value is the one in effect.</summary>
    public bool? IsAdminOnly;
}
