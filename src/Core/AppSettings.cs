/*
 * Holds per-PC preferences in settings.json under local app data, plus API and web base URLs fixed
 * at build time through assembly metadata. Current is loaded once; a missing or unreadable file
 * yields defaults, with the language taken from the OS UI culture when Loc supports it. Changes
 * reach disk only when Save is called.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bralalin.Windows.Core;

/// <summary>Build-time endpoints read from assembly metadata.</summary>
public static class BuildConfig
{
    private static string Meta(string key, string fallback)
    {
        var v = System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value;
        return string.IsNullOrWhiteSpace(v) ? fallback : v.TrimEnd('/');
    }

    public static string ApiBaseUrl { get; } = Meta("ApiBaseUrl", "https://api.reports.example");
    public static string WebBaseUrl { get; } = Meta("WebBaseUrl", "https://reports.example");
}

/// <summary>Non-secret preferences, one file per PC.</summary>
public sealed class AppSettings
{
    public string Lang { get; set; } = "en";
    public bool StartWithWindows { get; set; } = true;
    public List<string> PendingReports { get; set; } = new();

    [JsonIgnore] public string ApiBaseUrl => BuildConfig.ApiBaseUrl;
    [JsonIgnore] public string WebBaseUrl => BuildConfig.WebBaseUrl;

    public static string Folder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRALALIN");

    public static AppSettings Current { get; private set; } = Load();

    private static string FilePath => Path.Combine(Folder, "settings.json");

    private static AppSettings Load()
    {
        try
        {
            // An existing file missing Lang gets "en", not the OS language, because only the
            // branch below reads the culture.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch (Exception) { }
        var s = new AppSettings();
        var os = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        s.Lang = Loc.IsSupported(os) ? os : "en";
        return s;
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        // Default options write PascalCase names, the same ones Load reads back; the base URLs are
        // excluded by JsonIgnore.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
