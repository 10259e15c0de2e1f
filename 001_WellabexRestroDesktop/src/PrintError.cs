/*
 * A sealed exception that carries nothing beyond the message given to its constructor.
 */
namespace Wellabex.Restro.Desktop;

public sealed class PrintError : Exception
{
    public PrintError(string message) : base(message)
    {
    }
}
