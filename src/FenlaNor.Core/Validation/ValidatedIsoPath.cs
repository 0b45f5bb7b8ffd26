/*
 * Full path of an ISO, made by IsoPathPolicy once all its checks pass.
 */
namespace FenlaNor.Core.Validation;

public sealed class ValidatedIsoPath
{
    internal ValidatedIsoPath(string value)
    {
        Value = value;
    }

    public string Value { get; }
}
