using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Zallator.Core.Minecraft;

/// <summary>Игра без аккаунта Mojang: ник и UUID, который Minecraft выводит из него сам.</summary>
public static partial class OfflineAccount
{
    [GeneratedRegex("^[A-Za-z0-9_]{3,16}$")]
    private static partial Regex Nickname();

    public static bool IsValidNickname(string? nickname) => nickname is not null && Nickname().IsMatch(nickname);

    /// <summary>UUID версии 3 от «OfflinePlayer:» + ник (MD5) — 32 шестнадцатеричные цифры строчными.</summary>
    public static string Uuid(string nickname)
    {
        var hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + nickname));
        // These two lines set the version nibble to 3 and the variant bits to 10xx, which makes
        // this a name-based MD5 UUID under RFC 4122.
        hash[6] = (byte)((hash[6] & 0x0F) | 0x30);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return Convert.ToHexStringLower(hash);
    }
}
