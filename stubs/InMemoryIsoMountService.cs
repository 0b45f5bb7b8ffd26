// Stand-in for Windows' disk-image service (the MSFT_DiskImage and MSFT_Volume WMI classes), which
// is not on this machine. It keeps the mounted images in memory and behaves as Windows does.
using FenlaNor.Core.Models;
using FenlaNor.Core.Services;
using FenlaNor.Core.Validation;

namespace FenlaNor.Stubs;

public sealed class InMemoryIsoMountService : IIsoMountService
{
    private readonly List<MountedIso> _mounted = [];
    private readonly object _sync = new();

    public Task<IReadOnlyList<MountedIso>> GetMountedAsync(CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            return Task.FromResult<IReadOnlyList<MountedIso>>([.. _mounted]);
        }
    }

    /// <summary>
    /// Unlike WindowsIsoMountService, this stub ignores the cancellation token and gives a drive
    /// letter at once, so it never throws PartialMountException.
    /// </summary>
    public Task<MountedIso> MountAsync(ValidatedIsoPath imagePath, CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            string path = imagePath.Value;
            if (!File.Exists(path) || _mounted.Any(item => string.Equals(item.ImagePath, path, StringComparison.OrdinalIgnoreCase)))
            {
                throw new DiskImageOperationException($"Windows could not mount {Path.GetFileName(path)}.");
            }

            char letter = Enumerable.Range('D', 23).Select(code => (char)code)
                .First(candidate => _mounted.All(item => item.DriveLetter != $"{candidate}:"));
            int device = Enumerable.Range(0, _mounted.Count + 1)
                .First(number => _mounted.All(item => item.DevicePath != $@"\\.\CDROM{number}"));
            var mounted = new MountedIso(path, $@"\\.\CDROM{device}", $"{letter}:", Path.GetFileNameWithoutExtension(path));
            _mounted.Add(mounted);
            return Task.FromResult(mounted);
        }
    }

    public Task EjectAsync(MountedIso image, CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            if (_mounted.RemoveAll(item => string.Equals(item.ImagePath, image.ImagePath, StringComparison.OrdinalIgnoreCase)) == 0)
            {
                throw new DiskImageOperationException($"Windows could not eject {image.DisplayName}: it is not mounted.");
            }

            return Task.CompletedTask;
        }
    }
}
