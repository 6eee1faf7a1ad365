using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zallator.Core.Minecraft;

/// <summary>
/// Опрос сервера в реальном времени — протокол Server List Ping.
/// TCP: Handshake → Status Request → Ping. Выполняется прямо вашим лаунчером,
/// без запуска игры и без сторонних API.
/// </summary>
public static class ServerPing
{
    /// <summary>
    /// The timeout, 6 s by default, covers connect, status and ping together.
    /// </summary>
    public static async Task<ServerStatus> PingAsync(string host, int port,
        int protocol = 763, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // A linked token lets the caller's cancellation propagate, while the local timeout is
        // turned into "нет ответа" by the filter below.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout ?? TimeSpan.FromSeconds(6));
        try
        {
            using var tcp = new TcpClient { NoDelay = true };
            var sw = System.Diagnostics.Stopwatch.StartNew();
            await tcp.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            // Connect time is kept as the latency when the ping step fails or the server is still
            // starting.
            long connectMs = sw.ElapsedMilliseconds;

            var stream = tcp.GetStream();

            // Handshake.
            var hs = new MemoryStream();
            // Packet id 0, then the protocol, the host, the port as a big-endian unsigned short,
            // and next state 1, which means status.
            WriteVarInt(hs, 0);
            WriteVarInt(hs, protocol);
            WriteString(hs, host);
            hs.WriteByte((byte)(port >> 8));
            hs.WriteByte((byte)port);
            WriteVarInt(hs, 1);
            await SendPacketAsync(stream, hs.ToArray(), cts.Token).ConfigureAwait(false);

            // Status Request (пустой пакет id=0).
            await SendPacketAsync(stream, [0x00], cts.Token).ConfigureAwait(false);

            var status = await ReadPacketAsync(stream, cts.Token).ConfigureAwait(false);
            int p = 0;
            // The response is packet id 0 followed by a VarInt length and UTF-8 JSON.
            if (ReadVarInt(status, ref p) != 0x00)
                throw new InvalidDataException("Неожиданный ответ сервера");
            int len = ReadVarInt(status, ref p);
            // The uint cast makes a negative length fail the same bounds check.
            if ((uint)len > status.Length - p)
                throw new InvalidDataException("Обрыв ответа сервера");
            var json = JsonNode.Parse(Encoding.UTF8.GetString(status, p, len)) as JsonObject
                ?? throw new InvalidDataException("Пустой ответ сервера");

            // Ответ без version и players: сервер ещё запускается.
            if (json["version"] is null && json["players"] is null)
            {
                return new ServerStatus
                {
                    Online = false,
                    Starting = true,
                    Error = "сервер запускается",
                    Description = json.DeepClone(),
                    PingMs = connectMs,
                };
            }

            long pingRtt = connectMs;

            // Ping / Pong: оценка задержки по открытому соединению;
            // сбой здесь не валит опрос.
            try
            {
                var payload = new byte[9];
                // Packet id 0x01 followed by an 8-byte value. The reply's content is not checked;
                // only the round trip is timed.
                payload[0] = 0x01;
                BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(1), Environment.TickCount64);
                var rtt = System.Diagnostics.Stopwatch.StartNew();
                await SendPacketAsync(stream, payload, cts.Token).ConfigureAwait(false);
                await ReadPacketAsync(stream, cts.Token).ConfigureAwait(false);
                pingRtt = rtt.ElapsedMilliseconds;
            }
            catch (Exception ex) when (
                ex is IOException or InvalidDataException or SocketException) { }

            var players = json["players"] as JsonObject;
            return new ServerStatus
            {
                Online = true,
                Players = players?["online"]?.GetValue<int>() ?? 0,
                MaxPlayers = players?["max"]?.GetValue<int>() ?? 0,
                VersionName = json["version"]?["name"]?.GetValue<string>(),
                Protocol = json["version"]?["protocol"]?.GetValue<int>() ?? 0,
                Description = json["description"]?.DeepClone(),
                Favicon = json["favicon"]?.GetValue<string>()
                    is string fv && fv.StartsWith("data:image/", StringComparison.Ordinal) ? fv : null,
                PingMs = pingRtt,
                Modded = json["forgeData"] is not null || json["modinfo"] is not null,
                Sample = (players?["sample"] as JsonArray)?.Select(p => p?["name"]?.GetValue<string>())
                    .OfType<string>().Take(12).ToList() ?? [],
            };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new ServerStatus { Online = false, Error = "нет ответа" };
        }
        catch (Exception ex) when (ex is SocketException or IOException or InvalidDataException
            or JsonException or FormatException or InvalidOperationException)
        {
            return new ServerStatus
            {
                Online = false,
                Error = ex is SocketException se ? SocketMessage(se) : ex.Message,
            };
        }
    }

    // Понятное описание частых ошибок сокета.
    private static string SocketMessage(SocketException ex) => ex.SocketErrorCode switch
    {
        SocketError.ConnectionRefused => "сервер выключен",
        SocketError.HostNotFound or SocketError.NoData => "адрес не найден",
        SocketError.TimedOut => "нет ответа",
        _ => ex.SocketErrorCode.ToString(),
    };

    private static async Task SendPacketAsync(NetworkStream stream, byte[] payload, CancellationToken ct)
    {
        var packet = new MemoryStream();
        WriteVarInt(packet, payload.Length);
        packet.Write(payload);
        await stream.WriteAsync(packet.ToArray(), ct).ConfigureAwait(false);
    }

    private static async Task<byte[]> ReadPacketAsync(NetworkStream stream, CancellationToken ct)
    {
        int length = 0, shift = 0;
        while (true)
        {
            // shift above 28 means a sixth byte, so VarInts longer than 5 bytes are rejected.
            if (shift > 28) throw new InvalidDataException("Слишком длинный VarInt");
            var one = new byte[1];
            await stream.ReadExactlyAsync(one, ct).ConfigureAwait(false);
            length |= (one[0] & 0x7F) << shift;
            if ((one[0] & 0x80) == 0) break;
            shift += 7;
        }
        // Zero and overflowed negative lengths are rejected, and the 4 MiB cap bounds the
        // allocation taken from the peer's length.
        if (length <= 0 || length > 4 * 1024 * 1024)
            throw new InvalidDataException("Некорректный размер пакета");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        return body;
    }

    private static void WriteVarInt(Stream stream, int value)
    {
        // The uint cast makes negative values encode as 5 bytes. A signed shift of a negative
        // value never reaches zero. For example, 300 encodes as 0xAC 0x02.
        uint v = (uint)value;
        while (true)
        {
            if ((v & ~0x7Fu) == 0) { stream.WriteByte((byte)v); return; }
            stream.WriteByte((byte)((v & 0x7F) | 0x80));
            v >>= 7;
        }
    }

    private static void WriteString(Stream stream, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        WriteVarInt(stream, bytes.Length);
        stream.Write(bytes);
    }

    private static int ReadVarInt(byte[] data, ref int offset)
    {
        int value = 0, shift = 0;
        while (true)
        {
            // Reading past the end or beyond 5 bytes throws InvalidDataException rather than
            // IndexOutOfRangeException.
            if (offset >= data.Length || shift > 28) throw new InvalidDataException("Обрыв VarInt");
            byte b = data[offset++];
            value |= (b & 0x7F) << shift;
            if ((b & 0x80) == 0) break;
            shift += 7;
        }
        return value;
    }
}
