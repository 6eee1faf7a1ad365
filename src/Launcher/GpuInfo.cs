using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using Microsoft.Win32;
using Zallator.Core;

namespace Zallator.Launcher;

/// <summary>
/// Видеокарта компьютера и версия её драйвера — для страницы «Системная информация».
/// Берётся из реестра Windows: класс устройств Display — там драйвер показывает себя сам, без запуска
/// утилит опроса.
/// </summary>
public sealed record GpuAdapter(string Name, string? Driver, DateTime? DriverDate, string? Vendor)
{
    /// <summary>
    /// Case-insensitive substring test on the adapter name only.
    /// </summary>
    public bool IsBasicDriver => Name.Contains("Microsoft Basic", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Driver is added only when not blank and the date only when present, e.g. 26 Nov 2024 prints
    /// as "26.11.2024".
    /// </summary>
    public string Describe()
    {
        var text = Name;
        if (!string.IsNullOrWhiteSpace(Driver)) text += " — драйвер " + Driver;
        if (DriverDate is { } date) text += $" от {date:dd.MM.yyyy}";
        return text;
    }
}

internal static class GpuInfo
{
    private const string DisplayClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>
    /// Set once per process, even to an empty list, so adapters added later or a failed first read
    /// are not seen again.
    /// </summary>
    private static IReadOnlyList<GpuAdapter>? cached;

    /// <summary>Видеокарты. Пустой список — не Windows, класс не найден или реестр закрыт.</summary>
    public static IReadOnlyList<GpuAdapter> List()
    {
        if (cached is not null) return cached;

        var adapters = new List<GpuAdapter>();
        try
        {
            using var display = Registry.LocalMachine.OpenSubKey(DisplayClass);
            foreach (var sub in display?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                // Only four-digit subkeys such as "0000" or "0001" are read as adapters; all other
                // subkeys are skipped.
                if (sub.Length != 4 || !sub.All(char.IsDigit)) continue;
                try
                {
                    // display is non-null here, because with a null key the name list is empty.
                    using var key = display!.OpenSubKey(sub);
                    var name = (key?.GetValue("DriverDesc") as string)?.Trim();
                    // DriverDesc бывает пустым или виртуальным: «Microsoft Remote Display Adapter»,
                    // «… Virtual» , «… Indirect» — через них не играют.
                    if (string.IsNullOrEmpty(name)
                        || name.Contains("Remote Display", StringComparison.OrdinalIgnoreCase)
                        || name.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
                        || name.Contains("Indirect", StringComparison.OrdinalIgnoreCase)) continue;

                    // key is non-null here: a null key gives a null name, which was skipped above.
                    var driver = key!.GetValue("DriverVersion") as string;
                    // В реестре дата на американский манер: 11-26-2024. Если не разбирается — не показываем.
                    DateTime? driverDate = DateTime.TryParseExact(key.GetValue("DriverDate") as string, "M-d-yyyy",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : null;

                    // Missing values become empty strings, so VendorOf can concatenate without
                    // null checks.
                    var device = (key.GetValue("MatchingDeviceId") as string ?? "").ToLowerInvariant();
                    var provider = key.GetValue("ProviderName") as string ?? "";
                    adapters.Add(new GpuAdapter(name, driver, driverDate, VendorOf(device, provider, name)));
                }
                catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
                {
                    // Одна карточка с повреждёнными ключами не должна оставлять компьютер без информации
                    // о всех остальных.
                }
            }
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            Log.Warn("Не удалось узнать видеокарту: " + e.Message);
        }

        // Also cached after an exception, so what was collected before the failure is all later
        // calls get.
        return cached = adapters;
    }

    /// <summary>Производитель — по коду в идентификаторе PCI, поставщику драйвера или названию.</summary>
    private static string? VendorOf(string device, string provider, string name)
    {
        // The first match wins in the order nvidia, amd, intel, so a text naming two vendors gets
        // the earlier one.
        var s = (device + ' ' + provider + ' ' + name).ToLowerInvariant();
        if (s.Contains("ven_10de") || s.Contains("nvidia")) return "nvidia";
        // "amd" is a plain substring test, so any word containing those letters counts as AMD.
        if (s.Contains("ven_1002") || s.Contains("ven_1022") || s.Contains("advanced micro devices")
            || s.Contains("radeon") || s.Contains("amd")) return "amd";
        if (s.Contains("ven_8086") || s.Contains("intel")) return "intel";
        return null;
    }
}
