// Stand-in for the config-manager attributes Jotunn reads from a ConfigDescription's tags: an entry
// marked IsAdminOnly is a server setting that only an admin may change.
public sealed class ConfigurationManagerAttributes
{
    public bool IsAdminOnly;
}
