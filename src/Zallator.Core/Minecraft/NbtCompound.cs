namespace Zallator.Core.Minecraft;

/// <summary>Именованные теги в порядке добавления; присвоение null удаляет тег.</summary>
public sealed class NbtCompound : NbtTag
{
    /// <summary>
    /// Ordinal keys keep insertion order, so tags are written back in the order they were first
    /// added.
    /// </summary>
    private readonly OrderedDictionary<string, NbtTag> entries = new(StringComparer.Ordinal);

    public override byte Type => Nbt.Compound;

    public IEnumerable<KeyValuePair<string, NbtTag>> Entries => entries;

    public NbtTag? this[string key]
    {
        get => entries.GetValueOrDefault(key);
        set
        {
            // Assigning null removes the tag, and the getter returns null for a missing key, so a
            // removed tag and an absent one look the same.
            if (value is null) entries.Remove(key);
            else entries[key] = value;
        }
    }

    public string? GetString(string key) => (this[key] as NbtValue)?.Value as string;
}
