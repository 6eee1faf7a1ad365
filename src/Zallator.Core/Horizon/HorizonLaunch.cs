namespace Zallator.Core.Horizon;

/// <summary>
/// One Horizon launch: the launch options for the client executable.
/// </summary>
public sealed record HorizonLaunch
{
    /// <summary>Instance directory (contains <c>horizon-client</c>, <c>resources</c>, <c>game</c>).</summary>
    public required string Instance { get; init; }

    /// <summary>In-game nickname.</summary>
    public required string Nickname { get; init; }

    /// <summary>Horizon server host:port (empty — singleplayer).</summary>
    public string? Server { get; init; }

    /// <summary>Window size; 0 — the client decides.</summary>
    public int Width { get; init; }

    /// <summary>
    /// Used only together with Width: a size is passed only when both are above 0 and Fullscreen is
    /// off, so 1280×0 passes no size.
    /// </summary>
    public int Height { get; init; }

    /// <summary>Fullscreen instead of the given size.</summary>
    public bool Fullscreen { get; init; }

    /// <summary>
    /// <c>origin/.well-known/horizon-api.json</c> of the authority subdomain.
    /// When set, the session is handed over through stdin.
    /// </summary>
    public string? DiscoveryUrl { get; init; }

    /// <summary>Capture the client's output; off when the game's log belongs to the shell.</summary>
    public bool CaptureOutput { get; init; } = true;
}
