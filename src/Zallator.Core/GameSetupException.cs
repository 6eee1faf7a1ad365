namespace Zallator.Core;

/// <summary>
/// Thrown when game setup fails. The message is meant to be shown to the user.
/// </summary>
public class GameSetupException : Exception
{
    public GameSetupException(string message) : base(message) { }
}
