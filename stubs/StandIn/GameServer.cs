// Stand-in for a Minecraft server's status (Server List Ping over TCP on 127.0.0.1): handshake, status
// request answered with a status JSON built from its GameStatus, then ping answered with the same payload.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Zallator.StandIn;

public sealed record GameStatus(string Motd, string VersionName, int Protocol, int Online, int Max, IReadOnlyList<string> Players);

public sealed class GameServer : IDisposable
{
    private readonly TcpListener listener;
    private readonly GameStatus status;

    public GameServer(int port, GameStatus status)
    {
        this.status = status;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptAsync);
    }

    public int Port { get; }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var handshake = await ReadPacketAsync(stream);
                // Only the packet id is checked and the handshake's next-state field is ignored,
                // so even a login handshake gets the status answer, unlike a real server, which
                // switches to login on next state 2.
                if (handshake[0] != 0x00) return;
                if ((await ReadPacketAsync(stream))[0] != 0x00) return;
                var json = new JsonObject
                {
                    ["version"] = new JsonObject { ["name"] = status.VersionName, ["protocol"] = status.Protocol },
                    ["players"] = new JsonObject
                    {
                        ["online"] = status.Online,
                        ["max"] = status.Max,
                        ["sample"] = new JsonArray(status.Players.Select(p => (JsonNode)new JsonObject
                        {
                            ["name"] = p,
                            ["id"] = new Guid(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(p))).ToString(),
                        }).ToArray()),
                    },
                    ["description"] = new JsonObject { ["text"] = status.Motd },
                }.ToJsonString();
                var text = Encoding.UTF8.GetBytes(json);
                var body = new MemoryStream();
                WriteVarInt(body, 0x00);
                WriteVarInt(body, text.Length);
                body.Write(text);
                await WritePacketAsync(stream, body.ToArray());
                var ping = await ReadPacketAsync(stream);
                if (ping[0] == 0x01) await WritePacketAsync(stream, ping);
            }
            catch (Exception e) when (e is IOException or SocketException or InvalidDataException or EndOfStreamException) { }
        }
    }

    private static async Task<byte[]> ReadPacketAsync(NetworkStream stream)
    {
        int length = 0, shift = 0;
        var one = new byte[1];
        do
        {
            if (shift > 28) throw new InvalidDataException("VarInt too long");
            await stream.ReadExactlyAsync(one);
            length |= (one[0] & 0x7F) << shift;
            shift += 7;
        } while ((one[0] & 0x80) != 0);
        if (length <= 0 || length > 1 << 20) throw new InvalidDataException("bad packet length");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body);
        return body;
    }

    private static async Task WritePacketAsync(NetworkStream stream, byte[] body)
    {
        var packet = new MemoryStream();
        WriteVarInt(packet, body.Length);
        packet.Write(body);
        await stream.WriteAsync(packet.ToArray());
    }

    private static void WriteVarInt(Stream stream, int value)
    {
        var v = (uint)value;
        while ((v & ~0x7Fu) != 0)
        {
            stream.WriteByte((byte)((v & 0x7F) | 0x80));
            v >>= 7;
        }
        stream.WriteByte((byte)v);
    }

    public void Dispose() => listener.Stop();
}
