/*
 * Checks a user-given path against rules in a fixed order and throws an IsoPathValidationException
 * carrying the message of the first rule it breaks. Only a path that passes every rule is returned
 * as a ValidatedIsoPath, whose constructor is internal.
 */
namespace FenlaNor.Core.Validation;

public static class IsoPathPolicy
{
    public static ValidatedIsoPath ValidateExistingLocalIso(string candidatePath)
    {
        if (string.IsNullOrWhiteSpace(candidatePath))
        {
            throw new IsoPathValidationException("Choose an ISO file to mount.");
        }

        // This runs before the fully-qualified check, which accepts \\server\share paths, so UNC
        // paths in either slash form get the network message.
        if (candidatePath.StartsWith(@"\\", StringComparison.Ordinal) || candidatePath.StartsWith("//", StringComparison.Ordinal))
        {
            throw new IsoPathValidationException("ISO files on network shares can't be mounted. Copy the file to a local drive first.");
        }

        if (!Path.IsPathFullyQualified(candidatePath))
        {
            throw new IsoPathValidationException("Use the full path of the ISO file, including its drive.");
        }

        // Only normalizes here. For example, C:\f\sub\..\a.ISO becomes C:\f\a.ISO.
        string fullPath = Path.GetFullPath(candidatePath);
        if (!string.Equals(Path.GetExtension(fullPath), ".iso", StringComparison.OrdinalIgnoreCase))
        {
            throw new IsoPathValidationException("Only .iso files can be mounted.");
        }

        string? root = Path.GetPathRoot(fullPath);
        // Catches a mapped letter such as Z:\ that points to a share, which the UNC check above
        // can't see.
        if (!string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Network)
        {
            throw new IsoPathValidationException("ISO files on network drives can't be mounted. Copy the file to a local drive first.");
        }

        if (!File.Exists(fullPath))
        {
            throw new IsoPathValidationException($"The ISO file {Path.GetFileName(fullPath)} could not be found.");
        }

        return new ValidatedIsoPath(fullPath);
    }
}
