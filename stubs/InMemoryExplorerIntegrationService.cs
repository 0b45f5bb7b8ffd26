// Stand-in for the Explorer action's keys in the Windows registry, which is not on this machine.
// It keeps the registered executable path in memory.
using FenlaNor.Core.Services;

namespace FenlaNor.Stubs;

public sealed class InMemoryExplorerIntegrationService : IExplorerIntegrationService
{
    private string? _registeredExecutable;

    public bool IsRegistered(string executablePath)
        => string.Equals(_registeredExecutable, executablePath, StringComparison.OrdinalIgnoreCase);

    public void Register(string executablePath) => _registeredExecutable = executablePath;

    public void Unregister() => _registeredExecutable = null;
}
