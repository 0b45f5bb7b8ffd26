/*
 * Saved app state; RecentIsoPaths stays null when no list was ever loaded.
 */
namespace FenlaNor.Core.Storage;

public sealed class AppState
{
    public List<string>? RecentIsoPaths { get; init; }
}
