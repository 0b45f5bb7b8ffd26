/*
 * Async contract to list mounted images, mount one from an already validated path, and eject a
 * previously returned MountedIso; every call accepts cancellation.
 */
using FenlaNor.Core.Models;
using FenlaNor.Core.Validation;

namespace FenlaNor.Core.Services;

public interface IIsoMountService
{
    Task<IReadOnlyList<MountedIso>> GetMountedAsync(CancellationToken cancellationToken = default);
    Task<MountedIso> MountAsync(ValidatedIsoPath imagePath, CancellationToken cancellationToken = default);
    Task EjectAsync(MountedIso image, CancellationToken cancellationToken = default);
}
