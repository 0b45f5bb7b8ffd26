/*
 * A forwarded request. Show carries a null Path and Mount carries a path, and records compare by
 * value, which the tests rely on.
 */
namespace FenlaNor.App.Infrastructure;

public sealed record IpcMessage(IpcCommand Command, string? Path)
{
    public static IpcMessage Show() => new(IpcCommand.Show, null);

    public static IpcMessage Mount(string path) => new(IpcCommand.Mount, path);
}
