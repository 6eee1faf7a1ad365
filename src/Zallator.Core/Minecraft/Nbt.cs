using System.Buffers.Binary;
using System.Text;

namespace Zallator.Core.Minecraft;

/// <summary>
/// NBT без сжатия, big-endian, с именованным корневым compound — так игра хранит servers.dat.
/// Читаются и пишутся все типы тегов: то, что игра держит рядом с записями лаунчера, переживает перезапись.
/// </summary>
public static class Nbt
{
    /// <summary>
    /// Tag type ids as written in the data.
    /// </summary>
    public const byte End = 0, Byte = 1, Short = 2, Int = 3, Long = 4, Float = 5, Double = 6,
        ByteArray = 7, String = 8, List = 9, Compound = 10, IntArray = 11, LongArray = 12;

    public static NbtCompound Read(byte[] data)
    {
        var offset = 0;
        // The root must be a compound. Its name is read and discarded.
        if (data.Length == 0 || data[offset++] != Compound) throw new InvalidDataException("NBT: корень не compound");
        ReadString(data, ref offset);
        return (NbtCompound)ReadPayload(data, ref offset, Compound);
    }

    public static byte[] Write(NbtCompound root)
    {
        var output = new MemoryStream();
        output.WriteByte(Compound);
        // The root is always written with an empty name.
        WriteString(output, "");
        WritePayload(output, root);
        return output.ToArray();
    }

    private static NbtTag ReadPayload(byte[] d, ref int o, byte type)
    {
        switch (type)
        {
            // Bytes are kept as unsigned `byte`, which is the CLR type WritePayload matches on.
            case Byte: return new NbtValue(type, d[o++]);
            case Short: return new NbtValue(type, BinaryPrimitives.ReadInt16BigEndian(Take(d, ref o, 2)));
            case Int: return new NbtValue(type, BinaryPrimitives.ReadInt32BigEndian(Take(d, ref o, 4)));
            case Long: return new NbtValue(type, BinaryPrimitives.ReadInt64BigEndian(Take(d, ref o, 8)));
            case Float: return new NbtValue(type, BinaryPrimitives.ReadSingleBigEndian(Take(d, ref o, 4)));
            case Double: return new NbtValue(type, BinaryPrimitives.ReadDoubleBigEndian(Take(d, ref o, 8)));
            // Count rejects negative lengths and lengths above the whole buffer before anything is
            // allocated.
            case ByteArray: return new NbtValue(type, Take(d, ref o, Count(d, ref o)).ToArray());
            case String: return new NbtValue(type, ReadString(d, ref o));
            case IntArray:
                var ints = new int[Count(d, ref o)];
                for (var i = 0; i < ints.Length; i++) ints[i] = BinaryPrimitives.ReadInt32BigEndian(Take(d, ref o, 4));
                return new NbtValue(type, ints);
            case LongArray:
                var longs = new long[Count(d, ref o)];
                for (var i = 0; i < longs.Length; i++) longs[i] = BinaryPrimitives.ReadInt64BigEndian(Take(d, ref o, 8));
                return new NbtValue(type, longs);
            case List:
                // The element type precedes the count. An empty list keeps its declared type so it
                // can be written back unchanged.
                var list = new NbtList { ElementType = d[o++] };
                for (int i = 0, n = Count(d, ref o); i < n; i++) list.Items.Add(ReadPayload(d, ref o, list.ElementType));
                return list;
            case Compound:
                var compound = new NbtCompound();
                // Entries are read until an End tag. Each entry is a type, a name and a payload.
                for (byte tag; (tag = d[o++]) != End;)
                {
                    var name = ReadString(d, ref o);
                    compound[name] = ReadPayload(d, ref o, tag);
                }
                return compound;
            default: throw new InvalidDataException("NBT: неизвестный тег " + type);
        }
    }

    private static void WritePayload(Stream s, NbtTag tag)
    {
        Span<byte> b = stackalloc byte[8];
        switch (tag)
        {
            case NbtList list:
                // A non-empty list takes its element type from the first item, so all items must
                // share that type.
                s.WriteByte(list.Items.Count == 0 ? list.ElementType : list.Items[0].Type);
                WriteInt(s, list.Items.Count);
                foreach (var item in list.Items) WritePayload(s, item);
                break;
            case NbtCompound compound:
                foreach (var (name, value) in compound.Entries)
                {
                    s.WriteByte(value.Type);
                    WriteString(s, name);
                    WritePayload(s, value);
                }
                s.WriteByte(End);
                break;
            // Dispatch is on the CLR type of Value, which must be exactly the type the reader
            // produces for that tag.
            case NbtValue { Value: byte v }: s.WriteByte(v); break;
            case NbtValue { Value: short v }: BinaryPrimitives.WriteInt16BigEndian(b, v); s.Write(b[..2]); break;
            case NbtValue { Value: int v }: WriteInt(s, v); break;
            case NbtValue { Value: long v }: BinaryPrimitives.WriteInt64BigEndian(b, v); s.Write(b); break;
            case NbtValue { Value: float v }: BinaryPrimitives.WriteSingleBigEndian(b, v); s.Write(b[..4]); break;
            case NbtValue { Value: double v }: BinaryPrimitives.WriteDoubleBigEndian(b, v); s.Write(b); break;
            case NbtValue { Value: byte[] v }: WriteInt(s, v.Length); s.Write(v); break;
            case NbtValue { Value: string v }: WriteString(s, v); break;
            case NbtValue { Value: int[] v }: WriteInt(s, v.Length); foreach (var x in v) WriteInt(s, x); break;
            case NbtValue { Value: long[] v }:
                WriteInt(s, v.Length);
                foreach (var x in v) { BinaryPrimitives.WriteInt64BigEndian(b, x); s.Write(b); }
                break;
            default: throw new InvalidDataException("NBT: нельзя записать тег " + tag.Type);
        }
    }

    private static ReadOnlySpan<byte> Take(byte[] d, ref int o, int n)
    {
        // AsSpan throws if fewer than n bytes remain, so truncated data fails here.
        var span = d.AsSpan(o, n);
        o += n;
        return span;
    }

    private static int Count(byte[] d, ref int o)
    {
        var n = BinaryPrimitives.ReadInt32BigEndian(Take(d, ref o, 4));
        // For example, a length of -1, or 10 in a 6-byte buffer, throws.
        return n < 0 || n > d.Length ? throw new InvalidDataException("NBT: неверная длина " + n) : n;
    }

    /// <summary>
    /// The length prefix is an unsigned 16-bit big-endian value.
    /// </summary>
    private static string ReadString(byte[] d, ref int o) =>
        Encoding.UTF8.GetString(Take(d, ref o, BinaryPrimitives.ReadUInt16BigEndian(Take(d, ref o, 2))));

    private static void WriteString(Stream s, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // Writes the byte length as two bytes, big-endian.
        s.WriteByte((byte)(bytes.Length >> 8));
        s.WriteByte((byte)bytes.Length);
        s.Write(bytes);
    }

    private static void WriteInt(Stream s, int value)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(b, value);
        s.Write(b);
    }
}
