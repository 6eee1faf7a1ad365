namespace Zallator.Core;

/// <summary>Отказ или сбой API аккаунтов сайта; сообщение — слова сайта.</summary>
public sealed class AccountApiException : Exception
{
    public AccountApiException(string message) : base(message) { }
}
