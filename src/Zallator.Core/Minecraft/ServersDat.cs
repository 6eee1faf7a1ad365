namespace Zallator.Core.Minecraft;

public sealed record ServerListEntry(string Name, string Address);

/// <summary>
/// Инъекция серверов лаунчера в список multiplayer официального клиента
/// (servers.dat, NBT).
/// </summary>
public static class ServersDat
{
    public static void Upsert(string gameDirectory, IReadOnlyList<ServerListEntry> entries)
    {
        string path = Path.Combine(gameDirectory, "servers.dat");

        NbtCompound root;
        try
        {
            // An unreadable file is replaced with an empty root, and its previous entries are
            // lost.
            root = File.Exists(path) ? Nbt.Read(File.ReadAllBytes(path)) : new NbtCompound();
        }
        catch (Exception ex) when (ex is InvalidDataException or IndexOutOfRangeException or ArgumentOutOfRangeException)
        {
            Log.Warn("servers.dat повреждён, создаю заново: " + ex.Message);
            root = new NbtCompound();
        }

        var existing = (root["servers"] as NbtList)?.Items.OfType<NbtCompound>().ToList()
            ?? new List<NbtCompound>();

        var result = new List<NbtCompound>();
        foreach (var entry in entries)
        {
            // A match is found by address, ignoring case. A matched compound keeps its other tags.
            var match = existing.FirstOrDefault(c =>
                string.Equals(c.GetString("ip"), entry.Address, StringComparison.OrdinalIgnoreCase));
            var server = match ?? new NbtCompound();
            server["name"] = NbtValue.String(entry.Name);
            server["ip"] = NbtValue.String(entry.Address);
            server["acceptTextures"] = NbtValue.Byte(1);
            // Removing "hidden" keeps injected servers visible in the list.
            server["hidden"] = null;
            result.Add(server);
            // Removing the match means a second entry with the same address creates a new
            // compound.
            if (match is not null) existing.Remove(match);
        }

        var list = new NbtList { ElementType = Nbt.Compound };
        // Launcher servers go first in the given order, followed by the user's remaining entries
        // in their old order.
        list.Items.AddRange(result);
        list.Items.AddRange(existing);
        root["servers"] = list;

        string temp = path + ".tmp";
        Directory.CreateDirectory(gameDirectory);
        // Writing to a temp file and then replacing keeps a crash from leaving a half-written
        // servers.dat.
        File.WriteAllBytes(temp, Nbt.Write(root));
        File.Move(temp, path, true);
    }
}
