/*
 * An Exception subtype with only a message constructor, so callers can catch it by type.
 */
namespace Welrodex.Model.Exceptions;

public class WelrodexException : Exception
{
    public WelrodexException(string message) : base(message)
    {
    }
}
