namespace Zallator.Core.Horizon;

/// <summary>
/// Сведения об одном Horizon-моде.
/// </summary>
public sealed record HorizonModInfo(
    string Id,
    string Name,
    string Version,
    string Side,
    bool HasContent,
    bool HasNative,
    bool Registries)
{
    /// <summary>
    /// Можно ли загрузить мод: есть контент и слой регистрации.
    /// </summary>
    public bool Loadable => HasContent && Registries;

    /// <summary>
    /// Заголовок для показа: имя, если оно есть, иначе id.
    /// </summary>
    public string Title => !string.IsNullOrWhiteSpace(Name) ? Name : Id;
}
