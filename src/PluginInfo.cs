/*
 * Plugin identity constants: unique ID, display name and version.
 */
namespace CapsulePath;

internal static class PluginInfo
{
    public const string GUID = "com.local.capsulepath";
    public const string Name = "Capsule Path";
    public const string Version = "0.5.0";
}
