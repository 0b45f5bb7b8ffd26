/*
 * Carries one rule's user-facing message, which the view model shows unchanged as its status.
 */
namespace FenlaNor.Core.Validation;

public sealed class IsoPathValidationException : Exception
{
    public IsoPathValidationException(string message) : base(message)
    {
    }
}
