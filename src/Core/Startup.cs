namespace Bralalin.Windows.Core;

using Microsoft.Win32;
using System;
using System.Linq;

// Avvio automatico con Windows.
public static class Startup
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "BRALALIN";
    public const string Flag = "--startup";

    // Avviato da quella registrazione.
    public static bool IsStartupLaunch { get; } =
        Environment.GetCommandLineArgs().Skip(1).Any(a => string.Equals(a, Flag, StringComparison.OrdinalIgnoreCase));

    // Avvio automatico senza sessione o senza misurazioni in corso: nulla da fare.
    public static bool NothingToDoAtStartup =>
        IsStartupLaunch && (!Api.IsSignedIn || AppSettings.Current.PendingReports.Count == 0);

    public static void Apply()
    {
        try
        {
            // Opens the key under HKCU, creating it if absent, so no machine-wide write is needed.
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so a space in it doesn't split the command; the flag lets
            // IsStartupLaunch recognise this launch.
            if (AppSettings.Current.StartWithWindows)
                key.SetValue(ValueName, $"\"{Environment.ProcessPath}\" {Flag}");
            else
                key.DeleteValue(ValueName, false);
        }
        catch (Exception) { /* opzione accessoria */ }
    }
}
