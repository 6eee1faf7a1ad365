namespace Zallator.Core.Minecraft;

/// <summary>Файл из JSON версии: адрес, SHA-1 и размер (-1 — неизвестен).</summary>
public sealed record FileRef(string Url, string? Sha1, long Size);
