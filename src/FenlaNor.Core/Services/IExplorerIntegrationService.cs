/*
 * Contract for checking, adding and removing Explorer registration of an executable path.
 */
namespace FenlaNor.Core.Services;

public interface IExplorerIntegrationService
{
    bool IsRegistered(string executablePath);
    void Register(string executablePath);
    void Unregister();
}
