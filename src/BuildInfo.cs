namespace TrayBar;

/// <summary>
/// The build number shown beside the version in the settings footer and the About box; raised
/// with every published build.
/// </summary>
public static class BuildInfo
{
    public const int Number = 1;
}
