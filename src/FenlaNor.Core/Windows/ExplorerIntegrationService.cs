/*
 * Adds, checks and removes a per-user Explorer menu verb for .iso files that runs the given
 * executable with --mount and the clicked file. IsRegistered is true only when the stored command
 * equals, ignoring case, the one built for that executable, so a verb pointing at an executable
 * elsewhere reads as not registered.
 */
using System.Runtime.Versioning;
using FenlaNor.Core.Services;
using Microsoft.Win32;

namespace FenlaNor.Core.Windows;

/// <summary>
/// Writes under HKEY_CURRENT_USER, so adding the Explorer action needs no administrator rights.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ExplorerIntegrationService : IExplorerIntegrationService
{
    private const string VerbKeyPath = @"Software\Classes\SystemFileAssociations\.iso\shell\FenlaNor.Mount";

    public bool IsRegistered(string executablePath)
    {
        using RegistryKey? command = Registry.CurrentUser.OpenSubKey(VerbKeyPath + @"\command");
        return string.Equals(command?.GetValue(null) as string, CommandFor(executablePath), StringComparison.OrdinalIgnoreCase);
    }

    public void Register(string executablePath)
    {
        using RegistryKey verb = Registry.CurrentUser.CreateSubKey(VerbKeyPath);
        verb.SetValue("MUIVerb", "Mount with FenlaNor");
        verb.SetValue("Icon", executablePath);
        using RegistryKey command = verb.CreateSubKey("command");
        command.SetValue(null, CommandFor(executablePath));
    }

    public void Unregister()
    {
        // Passing throwOnMissingSubKey: false lets Unregister run when nothing was registered, or
        // twice, without throwing.
        Registry.CurrentUser.DeleteSubKeyTree(VerbKeyPath, throwOnMissingSubKey: false);
    }

    // The form App.ParseLaunchMessage reads as a mount request.
    private static string CommandFor(string executablePath) => $"\"{executablePath}\" --mount \"%1\"";
}
