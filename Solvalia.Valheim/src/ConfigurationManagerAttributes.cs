// The settings tag that BepInEx's configuration manager and Jotunn read by name; each
// plug-in carries its own copy with the members it uses.
internal sealed class ConfigurationManagerAttributes
{
    /// <summary>
    /// The configuration manager and Jotunn find this field by its name, so it must not be renamed.
    /// </summary>
    public bool IsAdminOnly;
}
