namespace Zallator.Core;

using Zallator.Core.Manifest;
using Zallator.Core.Minecraft;

/// <summary>
/// The result of the prepare phase: a game ready to launch — resolved
/// version, a Java runtime, and the on-disk directories the game runs in.
/// </summary>
public sealed record PreparedGame(
    ResolvedVersion Version,
    JavaInstallation Java,
    string InstanceDir,
    string NativesDir,
    PackInfo? Pack,
    ServerInfo? Server);
