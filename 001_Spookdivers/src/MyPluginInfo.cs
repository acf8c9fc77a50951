namespace Spookdivers;

// What the BepInEx build template generates from the project's name and version.
public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "Spookdivers";
    public const string PLUGIN_NAME = "Spookdivers";
    public const string PLUGIN_VERSION = "1.0.0";
}
