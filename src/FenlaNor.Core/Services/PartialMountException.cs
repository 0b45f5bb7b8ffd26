/*
 * Exception that keeps the affected MountedIso with its message, so handlers can still reach that
 * image.
 */
using FenlaNor.Core.Models;

namespace FenlaNor.Core.Services;

public sealed class PartialMountException : Exception
{
    public PartialMountException(MountedIso image, string message, Exception? innerException = null) : base(message, innerException)
    {
        Image = image;
    }

    public MountedIso Image { get; }
}
