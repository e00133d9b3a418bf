/// <summary>The build number, one value that the update check, its label and the check runs all read.</summary>
public static class GameVersion
{
    public const int Build = 40;
}
