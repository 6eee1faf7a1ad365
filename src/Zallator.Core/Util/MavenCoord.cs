/*
 * Parses and formats Maven library coordinates: Parse splits a coordinate string into its parts,
 * Key identifies an artifact without its version, and Path builds the repository-relative file
 * path.
 */
using System;

namespace Zallator.Core.Util;

/// <summary>
/// Maven-координаты: group:artifact:version[:classifier][@extension]
/// </summary>
public readonly record struct MavenCoord(
    string Group,
    string Artifact,
    string Version,
    string? Classifier = null,
    string Extension = "jar")
{
    public static MavenCoord Parse(string coords)
    {
        var ext = "jar";
        // The extension is split off at the first '@' before the colon split, so "g:a:1.0@zip"
        // gives extension "zip".
        var atIdx = coords.IndexOf('@');
        if (atIdx >= 0)
        {
            ext = coords[(atIdx + 1)..];
            coords = coords[..atIdx];
        }

        var parts = coords.Split(':');
        if (parts.Length < 3)
            throw new FormatException("Неверные координаты библиотеки: " + coords);

        // Segments after the fourth are ignored.
        return new MavenCoord(parts[0], parts[1], parts[2], parts.Length > 3 ? parts[3] : null, ext);
    }

    /// <summary>
    /// The key leaves out Version, so different versions of one artifact share a key.
    /// </summary>
    public string Key => Classifier is null ? $"{Group}:{Artifact}" : $"{Group}:{Artifact}:{Classifier}";

    public string Path
    {
        get
        {
            var file = Classifier is null
                ? $"{Artifact}-{Version}.{Extension}"
                : $"{Artifact}-{Version}-{Classifier}.{Extension}";
            // For example, "org.foo:bar:1.2:natives" gives "org/foo/bar/1.2/bar-1.2-natives.jar".
            return $"{Group.Replace('.', '/')}/{Artifact}/{Version}/{file}";
        }
    }

    public MavenCoord WithClassifier(string classifier) => this with { Classifier = classifier };
}
