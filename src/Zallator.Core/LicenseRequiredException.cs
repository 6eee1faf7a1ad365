namespace Zallator.Core;

/// <summary>Для сборки нужна лицензия, а игрок не вошёл аккаунтом сайта: лаунчер ведёт ко входу.</summary>
public sealed class LicenseRequiredException : GameSetupException
{
    public LicenseRequiredException(string message) : base(message) { }
}
