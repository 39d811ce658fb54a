using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Win32;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Bralalin.Windows.Core;

/// <summary>
/// Wires the OS into the app: the <c>bralalin://</c> protocol, links arriving
/// through activation, and toasts.
/// </summary>
public static class Activation
{
    public const string Scheme = "bralalin";

    // Per-user AUMID, registered so an unpackaged app's toasts carry its name and icon.
    private const string AppId = "BRALALIN.Desktop";
    private static ToastNotifier? _notifier;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    /// <summary>Registers the running EXE as the handler for <c>bralalin://</c> links.</summary>
    public static void RegisterProtocol()
    {
        try
        {
            var exePath = Environment.ProcessPath;
            // ",0" points at the first icon resource inside the EXE.
            ActivationRegistrationManager.RegisterForProtocolActivation(Scheme, exePath + ",0", "BRALALIN", exePath);
        }
        catch (Exception)
        {
            // Registration failing must never cost the user anything.
        }
    }

    /// <summary>Protocol URI from protocol activation or from launch arguments.</summary>
    public static Uri? LinkFrom(AppActivationArguments args)
    {
        if (args.Kind == ExtendedActivationKind.Protocol && args.Data is global::Windows.ApplicationModel.Activation.IProtocolActivatedEventArgs protocol)
        {
            return protocol.Uri;
        }

        if (args.Kind == ExtendedActivationKind.Launch && args.Data is global::Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs launch)
        {
            return Parse(launch.Arguments);
        }

        return null;
    }

    /// <summary>Finds a <c>bralalin://</c> URI in a command line, quoted or not.</summary>
    public static Uri? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // The first matching token wins. A URI containing a space is split apart and won't match.
        foreach (var token in text.Split(' ', '"'))
        {
            if (Uri.TryCreate(token.Trim(), UriKind.Absolute, out var uri) && uri.Scheme == Scheme)
            {
                return uri;
            }
        }
        return null;
    }

    /// <summary>GUID out of <c>bralalin://report/&lt;guid&gt;</c>; null for anything else.</summary>
    public static string? ReportId(Uri? uri)
    {
        // Host is lower-cased too, so "REPORT" matches.
        if (uri is null || uri.Scheme != Scheme || uri.Host != "report") return null;
        // Trailing slashes are trimmed. Any form Guid.TryParse accepts comes back hyphenated and
        // lower-case, so IDs compare equal.
        return Guid.TryParse(uri.AbsolutePath.Trim('/'), out var id) ? id.ToString() : null;
    }

    // ---- Notifications -------------------------------------------------

    /// <summary>Registers the AUMID's display name and icon, then creates the notifier.</summary>
    public static void InitToasts()
    {
        try
        {
            // Display name and icon are written before the process claims the AUMID and the
            // notifier is created for that same id.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + AppId))
            {
                key.SetValue("DisplayName", "BRALALIN");
                key.SetValue("IconUri", System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png"));
            }
            SetCurrentProcessExplicitAppUserModelID(AppId);
            _notifier = ToastNotificationManager.CreateToastNotifier(AppId);
        }
        catch (Exception ex)
        {
            // Null leaves toasts off. Toast then returns without doing anything.
            _notifier = null; // tolerate restricted environments: no toast, no crash
            Log("toast setup failed", ex);
        }
    }

    /// <summary>
    /// Every failure is written down: a toast that silently doesn't appear is
    /// the kind of bug that only gets found in the field, days late.
    /// </summary>
    private static void Log(string what, Exception ex)
    {
        // Logging never throws, because a failure here is swallowed.
        try
        {
            System.IO.Directory.CreateDirectory(AppSettings.Folder);
            // The "u" format stamps in UTC. HResult prints as 8 hex digits.
            System.IO.File.AppendAllText(System.IO.Path.Combine(AppSettings.Folder, "app.log"),
                $"{DateTimeOffset.Now:u} {what}: {ex.GetType().Name} 0x{ex.HResult:X8} {ex.Message}{Environment.NewLine}");
        }
        catch (Exception) { }
    }

    public static void Toast(string title, string body, string? reportId = null)
    {
        if (_notifier is null) return;
        try
        {
            // Title, body and link are spliced into XML, so each is escaped, quotes included. A
            // "<" or "&" would otherwise make LoadXml throw.
            Func<string, string> escape = System.Security.SecurityElement.Escape;
            // Clicking the toast opens the app; a report toast opens its report page.
            var launch = reportId is null ? "bralalin://open" : "bralalin://report/" + reportId;
            var doc = new XmlDocument();
            doc.LoadXml($"<toast activationType=\"protocol\" launch=\"{escape(launch)}\"><visual><binding template=\"ToastGeneric\">"
                + $"<text>{escape(title)}</text><text>{escape(body)}</text></binding></visual></toast>");
            _notifier.Show(new ToastNotification(doc));
        }
        catch (Exception ex)
        {
            Log("toast failed", ex);
        }
    }
}
