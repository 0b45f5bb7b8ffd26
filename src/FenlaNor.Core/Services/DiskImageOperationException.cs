/*
 * A mount or eject that Windows refused, with the message worded for the user.
 */
namespace FenlaNor.Core.Services;

public sealed class DiskImageOperationException : Exception
{
    public DiskImageOperationException(string message, Exception? innerException = null) : base(message, innerException)
    {
    }
}
