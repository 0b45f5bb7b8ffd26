/*
 * Tests the path policy and the JSON store against real files in a fresh temp folder. xUnit builds
 * a new instance per test, so each test gets its own folder, which Dispose deletes along with its
 * contents.
 */
using FenlaNor.Core.Storage;
using FenlaNor.Core.Validation;

namespace FenlaNor.Tests;

public sealed class CoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("fenlanor-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void ValidationRejectsEachRuleWithItsOwnMessage()
    {
        (string Path, string Message)[] cases =
        [
            ("  ", "Choose an ISO file"),
            (@"\\server\share\a.iso", "network shares"),
            ("a.iso", "full path"),
            (Path.Combine(_folder, "a.txt"), "Only .iso files"),
            (Path.Combine(_folder, "missing.iso"), "could not be found")
        ];

        // Each case passes every earlier rule. For example, missing.iso is full, local and .iso,
        // so only the existence check can reject it.
        foreach ((string path, string message) in cases)
        {
            var exception = Assert.Throws<IsoPathValidationException>(() => IsoPathPolicy.ValidateExistingLocalIso(path));
            Assert.Contains(message, exception.Message);
        }
    }

    [Fact]
    public void ValidationReturnsTheFullPathOfAnExistingIso()
    {
        string path = Path.Combine(_folder, "a.ISO");
        File.WriteAllBytes(path, [0]);

        // sub never exists, yet GetFullPath collapses sub\.. without touching the disk, and the
        // upper-case extension still passes.
        ValidatedIsoPath validated = IsoPathPolicy.ValidateExistingLocalIso(Path.Combine(_folder, "sub", "..", "a.ISO"));

        Assert.Equal(path, validated.Value);
    }

    [Fact]
    public async Task StoreReadsBackWhatAnotherStoreSaved()
    {
        string statePath = Path.Combine(_folder, "nested", "state.json");
        using (var store = new JsonAppStateStore(statePath))
        {
            // The nested folder doesn't exist yet, so this also checks that SaveAsync creates it.
            await store.SaveAsync(new AppState { RecentIsoPaths = ["C:\\b.iso", "C:\\a.iso"] });
        }

        using var reopened = new JsonAppStateStore(statePath);
        Assert.Equal(["C:\\b.iso", "C:\\a.iso"], (await reopened.LoadAsync()).RecentIsoPaths);
    }

    [Fact]
    public async Task StoreLoadsMissingOrBrokenFileAsEmpty()
    {
        string statePath = Path.Combine(_folder, "state.json");
        using var store = new JsonAppStateStore(statePath);
        Assert.Null((await store.LoadAsync()).RecentIsoPaths);

        // The unfinished array makes deserializing throw JsonException, which LoadAsync turns into
        // an empty state.
        await File.WriteAllTextAsync(statePath, "{ \"RecentIsoPaths\": [");
        Assert.Null((await store.LoadAsync()).RecentIsoPaths);
    }
}
