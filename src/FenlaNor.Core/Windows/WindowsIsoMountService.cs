/*
 * Lists, mounts and ejects ISO images through WMI, running each blocking call on the thread pool.
 * Mount opens the image's MSFT_DiskImage object by path, calls Mount read-only, then polls the
 * mounted list until its volume has a drive letter. Eject reopens the object by path and calls
 * Dismount. A nonzero method result becomes a DiskImageOperationException, and an image still
 * without a letter after the wait becomes a PartialMountException.
 */
using System.Management;
using System.Runtime.Versioning;
using FenlaNor.Core.Models;
using FenlaNor.Core.Services;
using FenlaNor.Core.Validation;

namespace FenlaNor.Core.Windows;

/// <summary>
/// Mounts through the storage service's WMI classes (Windows 8 and later). A ManagementException
/// passes through unchanged, so callers can word its status for the user.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsIsoMountService : IIsoMountService
{
    private const int CdRomDriveType = 5;
    private const int IsoStorageType = 1;
    private const ushort ReadOnlyAccess = 3;
    /// <summary>
    /// With a 250 ms poll, MountAsync checks once right away and then roughly every quarter second,
    /// at most about 21 times in all.
    /// </summary>
    private static readonly TimeSpan DriveLetterWait = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    private readonly ManagementScope _scope = new(@"\\.\ROOT\Microsoft\Windows\Storage");

    /// <summary>
    /// The token only stops a run that hasn't started; once running, GetMounted checks it for each
    /// volume.
    /// </summary>
    public Task<IReadOnlyList<MountedIso>> GetMountedAsync(CancellationToken cancellationToken = default)
        => Task.Run(() => GetMounted(cancellationToken), cancellationToken);

    public Task<MountedIso> MountAsync(ValidatedIsoPath imagePath, CancellationToken cancellationToken = default)
        => Task.Run(async () =>
        {
            string path = imagePath.Value;
            using ManagementObject image = GetDiskImage(path);
            using ManagementBaseObject parameters = image.GetMethodParameters("Mount");
            parameters["Access"] = ReadOnlyAccess;
            parameters["NoDriveLetter"] = false;
            uint result = ReturnValue(image.InvokeMethod("Mount", parameters, null));
            if (result != 0)
            {
                throw new DiskImageOperationException($"Windows could not mount {Path.GetFileName(path)} (error {result}).");
            }

            // Windows attaches the image before its volume and drive letter appear.
            MountedIso? FindMounted() => GetMounted(cancellationToken)
                .FirstOrDefault(item => string.Equals(item.ImagePath, path, StringComparison.OrdinalIgnoreCase));
            DateTime deadline = DateTime.UtcNow + DriveLetterWait;
            MountedIso? mounted = FindMounted();
            // Loops until this path's entry has a nonempty letter or the deadline passes. A
            // cancelled delay throws OperationCanceledException and leaves the image attached.
            while (mounted is not { DriveLetter.Length: > 0 } && DateTime.UtcNow < deadline)
            {
                await Task.Delay(PollInterval, cancellationToken);
                mounted = FindMounted();
            }

            if (mounted is { DriveLetter.Length: > 0 })
            {
                return mounted;
            }

            // Reloads the object, which was read before mounting, so DevicePath is current.
            image.Get();
            // When the volume never showed up, the entry is built from the image's DevicePath with
            // an empty letter and label; EjectAsync only needs ImagePath, so it can still eject
            // this entry.
            throw new PartialMountException(
                mounted ?? new MountedIso(path, image["DevicePath"] as string ?? "", "", ""),
                $"Windows attached {Path.GetFileName(path)}, but no drive letter has appeared yet. Use Refresh to check again.");
        }, cancellationToken);

    public Task EjectAsync(MountedIso image, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            using ManagementObject diskImage = GetDiskImage(image.ImagePath);
            uint result = ReturnValue(diskImage.InvokeMethod("Dismount", null, null));
            if (result != 0)
            {
                throw new DiskImageOperationException($"Windows could not eject {image.DisplayName} (error {result}).");
            }
        }, cancellationToken);

    /// <summary>
    /// Goes from each CD-ROM volume to its associated disk images and keeps only the ISO ones, so a
    /// volume with no associated ISO adds nothing.
    /// </summary>
    private IReadOnlyList<MountedIso> GetMounted(CancellationToken cancellationToken)
    {
        List<MountedIso> images = [];
        foreach (ManagementObject volume in Query($"SELECT * FROM MSFT_Volume WHERE DriveType = {CdRomDriveType}"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The triple braces print literal braces around the volume's relative path, as the
            // ASSOCIATORS OF form requires.
            foreach (ManagementObject diskImage in Query($"ASSOCIATORS OF {{{volume.Path.RelativePath}}} WHERE AssocClass = MSFT_DiskImageToVolume"))
            {
                if (Convert.ToInt32(diskImage["StorageType"]) != IsoStorageType)
                {
                    continue;
                }

                // A null or '\0' letter gives an empty string; for example, 'E' becomes "E:".
                string driveLetter = volume["DriveLetter"] is char letter && letter != '\0' ? $"{letter}:" : "";
                images.Add(new MountedIso(
                    diskImage["ImagePath"] as string ?? "",
                    diskImage["DevicePath"] as string ?? "",
                    driveLetter,
                    volume["FileSystemLabel"] as string ?? ""));
            }
        }

        return images;
    }

    // Each result is disposed once the caller's loop moves past it.
    private IEnumerable<ManagementObject> Query(string wql)
    {
        // Both usings sit inside the iterator, so the searcher and collection stay open until the
        // caller's foreach ends or leaves early.
        using var searcher = new ManagementObjectSearcher(_scope, new ObjectQuery(wql));
        using ManagementObjectCollection results = searcher.Get();
        foreach (ManagementObject result in results)
        {
            using (result)
            {
                // The disposal happens after the caller's step, so GetMounted copies values into
                // MountedIso before advancing, even while the outer volume feeds the inner query.
                yield return result;
            }
        }
    }

    private ManagementObject GetDiskImage(string imagePath)
    {
        // MSFT_DiskImage can't be enumerated; it is opened by its keys, ImagePath and StorageType.
        string escapedPath = imagePath.Replace(@"\", @"\\", StringComparison.Ordinal);
        // Backslashes are doubled for the quoted key. For example, C:\a.iso becomes C:\\a.iso.
        var diskImage = new ManagementObject(
            _scope,
            new ManagementPath($"MSFT_DiskImage.ImagePath=\"{escapedPath}\",StorageType={IsoStorageType}"),
            null);
        // Fetches the instance now, so a bad path fails here as a ManagementException rather than
        // at the method call.
        diskImage.Get();
        return diskImage;
    }

    private static uint ReturnValue(ManagementBaseObject output)
    {
        using (output)
        {
            return Convert.ToUInt32(output["ReturnValue"]);
        }
    }
}
