namespace Zallator.Core.Horizon;

/// <summary>Моды сборки Horizon включаются в папке игры: game/mods повторяет mods/ сборки.</summary>
public static class HorizonMods
{
    public static void PrepareGameDir(string instance)
    {
        var source = Path.Combine(instance, "mods");
        var target = Path.Combine(HorizonRunner.GameDir(instance), "mods");
        Directory.CreateDirectory(target);
        var wanted = new HashSet<string>(StringComparer.Ordinal);
        if (Directory.Exists(source))
        {
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(source, file);
                wanted.Add(relative);
                var copy = Path.Combine(target, relative);
                var from = new FileInfo(file);
                var to = new FileInfo(copy);
                if (to.Exists && to.Length == from.Length && to.LastWriteTimeUtc == from.LastWriteTimeUtc) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(file, copy, true);
                File.SetLastWriteTimeUtc(copy, from.LastWriteTimeUtc);
            }
        }
        foreach (var file in Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories).ToList())
            if (!wanted.Contains(Path.GetRelativePath(target, file)))
                File.Delete(file);
        foreach (var dir in Directory.EnumerateDirectories(target, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length).ToList())
            if (!Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
    }
}
