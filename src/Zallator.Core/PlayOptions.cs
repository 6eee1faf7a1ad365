/*
 * Carries a launch's player-supplied inputs as init-only properties, with defaults for joining the
 * server, memory, JVM arguments, launcher version and output capture.
 */
namespace Zallator.Core;

/// <summary>
/// Inputs to a launch that the player (or the caller) supplies.
/// </summary>
public sealed class PlayOptions
{
    /// <summary>
    /// Marked required, so every object initializer must set it.
    /// </summary>
    public required string Nickname { get; init; }
    public string? AccessToken { get; init; }
    public string? AccountApiUrl { get; init; }
    public string? Uuid { get; init; }
    public bool JoinServer { get; init; } = true;
    public string? SessionUrl { get; init; }
    public bool Verify { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public bool Fullscreen { get; init; }
    public int MemoryMb { get; init; } = 4096;
    /// <summary>
    /// Starts as an empty array rather than null, so an unset list can still be enumerated.
    /// </summary>
    public IReadOnlyList<string> UserJvmArgs { get; init; } = Array.Empty<string>();
    public string LauncherVersion { get; init; } = "1.0.0";
    public bool CaptureOutput { get; init; } = true;
}
