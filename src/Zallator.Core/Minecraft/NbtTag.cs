/*
 * Models tags as objects that each report a type byte taken from Nbt constants. NbtValue boxes a
 * scalar together with its type, NbtList holds child tags with a separately stored element type,
 * and NbtEnd carries only its type.
 */
using Zallator.Core.Util;

namespace Zallator.Core.Minecraft;

public abstract class NbtTag
{
    public abstract byte Type { get; }
}

public sealed class NbtEnd : NbtTag
{
    public override byte Type => Nbt.End;
}

public sealed class NbtValue : NbtTag
{
    public NbtValue(byte type, object value) { Type = type; Value = value; }
    public override byte Type { get; }
    public object Value { get; }
    public static NbtValue String(string value) => new(Nbt.String, value);
    public static NbtValue Byte(byte value) => new(Nbt.Byte, value);
}

public sealed class NbtList : NbtTag
{
    public override byte Type => Nbt.List;
    /// <summary>
    /// Set independently of Items; nothing here checks it against the items' own types.
    /// </summary>
    public byte ElementType { get; set; }
    public List<NbtTag> Items { get; } = [];
}
