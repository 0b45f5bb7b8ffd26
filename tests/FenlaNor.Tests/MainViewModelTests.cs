/*
 * Drives MainViewModel end to end with the in-memory mount service, the Stubs Explorer integration
 * and a real JsonAppStateStore in a per-test temp folder. Most tests seed state first, through the
 * shared mount service or a separate store on the same file, before StartAsync runs
 * InitializeAsync. Each test then checks the view model's lists, status text and error flag, and
 * reopens the file to see what was saved.
 */
using FenlaNor.App.ViewModels;
using FenlaNor.Core.Models;
using FenlaNor.Core.Services;
using FenlaNor.Core.Storage;
using FenlaNor.Core.Validation;
using FenlaNor.Stubs;

namespace FenlaNor.Tests;

public sealed class MainViewModelTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("fenlanor-").FullName;
    private readonly InMemoryIsoMountService _mountService = new();
    private readonly InMemoryExplorerIntegrationService _explorerIntegration = new();

    private string StatePath => Path.Combine(_folder, "state.json");

    public void Dispose() => Directory.Delete(_folder, true);

    private async Task<MainViewModel> StartAsync(IIsoMountService? mountService = null)
    {
        // A new store on the shared file, so the view model reads whatever the helpers saved
        // before it started.
        var viewModel = new MainViewModel(mountService ?? _mountService, new JsonAppStateStore(StatePath), _explorerIntegration);
        await viewModel.InitializeAsync();
        return viewModel;
    }

    private string CreateIso(string name)
    {
        string path = Path.Combine(_folder, name);
        // One byte is enough, because both the policy and the in-memory service only check that
        // the file exists.
        File.WriteAllBytes(path, [0]);
        return path;
    }

    private Task SaveRecentAsync(params string[] paths)
        => new JsonAppStateStore(StatePath).SaveAsync(new AppState { RecentIsoPaths = [.. paths] });

    private async Task<List<string>?> LoadRecentAsync()
        => (await new JsonAppStateStore(StatePath).LoadAsync()).RecentIsoPaths;

    [Fact]
    public async Task StartShowsSavedRecentListMountedImagesAndExplorerState()
    {
        string saved = CreateIso("saved.iso");
        await SaveRecentAsync(saved);
        // Mounted behind the view model's back before it starts, so InitializeAsync has to read
        // the list from the service.
        await _mountService.MountAsync(IsoPathPolicy.ValidateExistingLocalIso(CreateIso("already.iso")));
        // The same path ToggleExplorerAction registers, so starting should report the action as
        // enabled.
        _explorerIntegration.Register(Environment.ProcessPath!);

        using MainViewModel viewModel = await StartAsync();

        Assert.Equal([saved], viewModel.RecentIsoPaths);
        Assert.Equal("already.iso", Assert.Single(viewModel.MountedIsos).DisplayName);
        Assert.True(viewModel.ExplorerActionEnabled);
    }

    [Fact]
    public async Task MountListsTheImageAndSavesItFirstInTheRecentList()
    {
        string older = CreateIso("older.iso");
        string path = CreateIso("a.iso");
        await SaveRecentAsync(older);
        using MainViewModel viewModel = await StartAsync();

        await viewModel.MountAsync(path);

        Assert.False(viewModel.HasError);
        // D: because the in-memory service hands out the first free letter from D, and nothing
        // else is mounted.
        Assert.Equal("Mounted a.iso as D:\\.", viewModel.StatusMessage);
        Assert.Equal(path, Assert.Single(viewModel.MountedIsos).ImagePath);
        Assert.Equal([path, older], viewModel.RecentIsoPaths);
        Assert.Equal([path, older], await LoadRecentAsync());
    }

    [Fact]
    public async Task MountOfAMissingPathShowsThePolicyMessageAndMountsAndSavesNothing()
    {
        string missing = Path.Combine(_folder, "missing.iso");
        using MainViewModel viewModel = await StartAsync();

        await viewModel.MountAsync(missing);

        Assert.True(viewModel.HasError);
        Assert.Equal(
            Assert.Throws<IsoPathValidationException>(() => IsoPathPolicy.ValidateExistingLocalIso(missing)).Message,
            viewModel.StatusMessage);
        Assert.Empty(await _mountService.GetMountedAsync());
        // No state file at all, so a rejected path must not even trigger a save.
        Assert.False(File.Exists(StatePath));
    }

    [Fact]
    public async Task EjectRemovesTheImageAndSaysSo()
    {
        using MainViewModel viewModel = await StartAsync();
        await viewModel.MountAsync(CreateIso("a.iso"));

        await viewModel.EjectAsync(viewModel.MountedIsos[0]);

        Assert.Empty(viewModel.MountedIsos);
        Assert.Empty(await _mountService.GetMountedAsync());
        Assert.Equal("Ejected a.iso.", viewModel.StatusMessage);
    }

    [Fact]
    public async Task RefreshShowsAnImageMountedBehindTheViewModelsBack()
    {
        using MainViewModel viewModel = await StartAsync();
        await _mountService.MountAsync(IsoPathPolicy.ValidateExistingLocalIso(CreateIso("elsewhere.iso")));

        await viewModel.RefreshAsync();

        Assert.Equal("elsewhere.iso", Assert.Single(viewModel.MountedIsos).DisplayName);
    }

    [Fact]
    public async Task RecentListKeepsTheFifteenNewestWithoutCaseDuplicates()
    {
        // x.iso is saved but never created. X.ISO is the same path ignoring case, so mounting it
        // must replace that entry, not add a second one.
        await SaveRecentAsync(Path.Combine(_folder, "x.iso"));
        string upper = CreateIso("X.ISO");
        using MainViewModel viewModel = await StartAsync();

        await viewModel.MountAsync(upper);
        Assert.Equal([upper], viewModel.RecentIsoPaths);

        // The stub's letters run from D to Z, so these 16 mounts plus X.ISO still fit.
        string[] paths = [.. Enumerable.Range(0, 16).Select(number => CreateIso($"n{number}.iso"))];
        foreach (string path in paths)
        {
            await viewModel.MountAsync(path);
        }

        // X.ISO plus 16 mounts make 17 paths, newest first. Keeping 15 drops n0 and X.ISO, leaving
        // n15 down to n1.
        Assert.Equal(paths.Skip(1).Reverse(), viewModel.RecentIsoPaths);
        Assert.Equal(paths.Skip(1).Reverse(), await LoadRecentAsync());
    }

    [Fact]
    public async Task ClearRecentEmptiesTheListAlsoInANewStore()
    {
        using MainViewModel viewModel = await StartAsync();
        await viewModel.MountAsync(CreateIso("a.iso"));

        await viewModel.ClearRecentAsync();

        Assert.False(viewModel.HasRecentIsos);
        // The ?? [] lets the test pass whether the cleared list was saved as null or as empty.
        Assert.Empty((await LoadRecentAsync()) ?? []);
    }

    [Fact]
    public async Task ExplorerActionRegistersTheRunningExecutableAndTogglesBack()
    {
        using MainViewModel viewModel = await StartAsync();

        viewModel.ToggleExplorerAction();
        Assert.True(viewModel.ExplorerActionEnabled);
        // Checked with Environment.ProcessPath because IsRegistered only matches the executable
        // that was registered.
        Assert.True(_explorerIntegration.IsRegistered(Environment.ProcessPath!));

        viewModel.ToggleExplorerAction();
        Assert.False(viewModel.ExplorerActionEnabled);
        Assert.False(_explorerIntegration.IsRegistered(Environment.ProcessPath!));
    }

    [Fact]
    public async Task PartialMountKeepsTheImageListedAndShowsItsMessage()
    {
        using MainViewModel viewModel = await StartAsync(new PartialMountService(_mountService));

        await viewModel.MountAsync(CreateIso("a.iso"));

        Assert.True(viewModel.HasError);
        Assert.Equal("No drive letter yet. Use Refresh.", viewModel.StatusMessage);
        Assert.Equal("a.iso", Assert.Single(viewModel.MountedIsos).DisplayName);
    }

    private sealed class PartialMountService(InMemoryIsoMountService inner) : IIsoMountService
    {
        public Task<IReadOnlyList<MountedIso>> GetMountedAsync(CancellationToken cancellationToken = default)
            => inner.GetMountedAsync(cancellationToken);

        public async Task<MountedIso> MountAsync(ValidatedIsoPath imagePath, CancellationToken cancellationToken = default)
        {
            MountedIso mounted = await inner.MountAsync(imagePath, cancellationToken);
            // Copies the mounted entry with only DriveLetter blanked, like the partial entry
            // WindowsIsoMountService builds after its wait.
            throw new PartialMountException(mounted with { DriveLetter = "" }, "No drive letter yet. Use Refresh.");
        }

        public Task EjectAsync(MountedIso image, CancellationToken cancellationToken = default)
            => inner.EjectAsync(image, cancellationToken);
    }
}
