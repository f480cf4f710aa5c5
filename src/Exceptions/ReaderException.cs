/*
 * Exception that carries only a message, raised for reader failures.
 */
namespace Agent.Plugins.Tail.Exceptions;

public class ReaderException : Exception
{
    public ReaderException(string message) : base(message)
    {
    }
}
