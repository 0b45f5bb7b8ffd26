/*
 * Two coordinators with the same random version string run in one process. The first is primary,
 * the second forwards a mount and a show, and both messages arrive in order. After both are
 * disposed, a new coordinator with that string is primary again.
 */
using FenlaNor.App.Infrastructure;

namespace FenlaNor.Tests;

public sealed class SingleInstanceCoordinatorTests
{
    [Fact]
    public async Task SecondLaunchHandsItsRequestsToThePrimaryInOrder()
    {
        string version = Guid.NewGuid().ToString("N")[..12];
        // The space and accented letter check that the path arrives unchanged.
        string path = Path.Combine(Path.GetTempPath(), "a folder", "é.iso");
        List<IpcMessage> received = [];
        using (var first = new SingleInstanceCoordinator(version))
        using (var second = new SingleInstanceCoordinator(version))
        {
            Assert.True(first.IsPrimary);
            Assert.False(second.IsPrimary);
            first.StartListening(message =>
            {
                received.Add(message);
                return Task.CompletedTask;
            });

            await second.ForwardAsync(IpcMessage.Mount(path));
            await second.ForwardAsync(IpcMessage.Show());
            await first.StopAsync();
        }

        Assert.Equal([IpcMessage.Mount(path), IpcMessage.Show()], received);
        using var next = new SingleInstanceCoordinator(version);
        Assert.True(next.IsPrimary);
    }
}
