using System.Text.RegularExpressions;

namespace Zallator.Core.Minecraft;

/// <summary>Раннее окно загрузки Forge выключается в config/fml.toml экземпляра; остальное в файле не трогается.</summary>
public static partial class ForgeEarlyWindow
{
    [GeneratedRegex(@"^(\s*)earlyWindowControl\s*=.*$")]
    private static partial Regex Key();

    public static void Apply(string instance)
    {
        var path = Path.Combine(instance, "config", "fml.toml");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : [];
        var index = lines.FindIndex(l => Key().IsMatch(l));
        // Ключ верхнего уровня TOML: новый ставится в начало, до любых [таблиц].
        if (index < 0) lines.Insert(0, "earlyWindowControl = false");
        else lines[index] = Key().Replace(lines[index], "${1}earlyWindowControl = false");
        File.WriteAllLines(path, lines);
    }
}
