namespace Zallator.Core;

/// <summary>
/// Step keys shared between the launch flow and every frontend.
/// </summary>
public static class Stages
{
    /// <summary>
    /// The string values are the keys themselves. Renaming a constant is harmless, but changing its
    /// value changes the key every frontend sees.
    /// </summary>
    public const string Prepare = "prepare";

    /// <summary>Choosing or downloading the Java runtime.</summary>
    public const string Java = "java";

    /// <summary>The vanilla client.</summary>
    public const string Client = "client";

    /// <summary>The game assets.</summary>
    public const string Assets = "assets";

    /// <summary>The mod loader.</summary>
    public const string Loader = "loader";

    /// <summary>The modpack.</summary>
    public const string Pack = "pack";

    /// <summary>Starting the game.</summary>
    public const string Launch = "launch";

    /// <summary>The Horizon client and its resources.</summary>
    public const string Horizon = "horizon";
}
