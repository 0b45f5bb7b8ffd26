/*
 * Async contract for loading and saving the whole application state object.
 */
namespace FenlaNor.Core.Storage;

public interface IAppStateStore
{
    Task<AppState> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AppState state, CancellationToken cancellationToken = default);
}
