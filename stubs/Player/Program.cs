// Stand-in for the Unity player: the host's part of a built game. It names the build's scenes (index 0 is the
// boot scene) and runs the engine stand-in's frame loop until the game calls Application.Quit. The game reads
// its switches from the command line itself (Environment.GetCommandLineArgs).
using UnityEngine;

public static class Player
{
    /// <summary>The player's settings: the version the game reports, and its scenes in build order.</summary>
    public const string Version = "0.6.14.1";

    public static Engine.SceneDef[] Scenes => new[]
    {
        new Engine.SceneDef("Boot", SceneBuilder.Boot),
        new Engine.SceneDef("Speyer1084", SceneBuilder.Town),
        new Engine.SceneDef("Worms1060", SceneBuilder.Town),
    };

    public static int Main(string[] args)
    {
        Engine.Version = Version;
        Engine.Boot(Scenes);
        Engine.Run();
        Engine.Shutdown();
        return System.Environment.ExitCode;
    }
}
