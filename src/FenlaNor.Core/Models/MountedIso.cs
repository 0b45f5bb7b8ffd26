/*
 * Immutable record of one mounted image, plus two strings for display.
 */
namespace FenlaNor.Core.Models;

public sealed record MountedIso(
    string ImagePath,
    string DevicePath,
    string DriveLetter,
    string VolumeLabel)
{
    public string DisplayName => Path.GetFileName(ImagePath);
    /// <summary>
    /// A blank letter shows a placeholder; "E:" and "E:\" both render as "E:\".
    /// </summary>
    public string DriveDisplay => string.IsNullOrWhiteSpace(DriveLetter)
        ? "Drive letter pending"
        : $"{DriveLetter.TrimEnd('\\')}\\";
}
