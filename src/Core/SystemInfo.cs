/*
 * Reads hardware and Windows details from the registry, the runtime and user32 to build a
 * diagnostic object, a stable device fingerprint and an installed-software list. Every value read
 * goes through Safe, SafeNumber or a try block, so a missing key or a failing read leaves a null
 * or an empty field and never throws. Registry reads share the Reg helper, and the version strings
 * share the rule that relabels builds 22000 and above as Windows 11.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Bralalin.Windows.Core;

// Diagnostica di sistema.
public static class SystemInfo
{
    /// <summary>
    /// Every field except cores is wrapped, so an error becomes null. Strings are also cut to 110
    /// characters. For ram_gb, 17179869184 bytes / 2^30 gives 16.0. For timezone, the sign is added
    /// by hand because the hh\:mm format drops it: an offset of -05:00 becomes "(UTC-05:00)".
    /// </summary>
    public static object Collect() => new
    {
        os_edition = Safe(OsEdition),
        arch = Safe(() => RuntimeInformation.OSArchitecture.ToString()),
        cpu = Safe(() => Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")),
        cores = Environment.ProcessorCount,
        ram_gb = SafeNumber(() => Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1_073_741_824.0, 1)),
        screen = Safe(() => $"{GetSystemMetrics(0)}x{GetSystemMetrics(1)}"),
        model = Safe(Model),
        locale = Safe(() => System.Globalization.CultureInfo.InstalledUICulture.Name),
        timezone = Safe(() => TimeZoneInfo.Local.Id + " (UTC" + (TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.Now) < TimeSpan.Zero ? "-" : "+") + TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.Now).ToString(@"hh\:mm") + ")"),
    };

    // Il ProductName del Registro resta "Windows 10" anche su Windows 11: la
    // soglia è la build 22000.
    static string OsEdition()
    {
        // Example: "Windows 10 Pro", build 22631, DisplayVersion 23H2 and UBR 2861 give "Windows
        // 11 Pro 23H2 (build 22631.2861)".
        var product = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
        if (product is null) return null;
        var build = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber")
                 ?? Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild");
        // A non-numeric build skips the relabel but is still appended below.
        if (int.TryParse(build, out var b) && b >= 22000) product = product.Replace("Windows 10", "Windows 11");
        var parts = new[] { product, Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion") }
            .Where(p => !string.IsNullOrWhiteSpace(p));
        var ubr = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR");
        return string.Join(' ', parts) + (build is null ? "" : " (build " + build + (ubr is null ? "" : "." + ubr) + ")");
    }

    static string Model()
    {
        var parts = new[]
        {
            Reg(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer"),
            Reg(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName"),
        };
        // Distinct drops the product name when it repeats the manufacturer. The result is null
        // when both values are blank.
        var clean = parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).Distinct().ToArray();
        return clean.Length > 0 ? string.Join(' ', clean) : null;
    }

    static string Reg(string key, string value)
    {
        using var k = Registry.LocalMachine.OpenSubKey(key);
        // Returns null when the key or the value is missing. Numeric values come back as their
        // decimal text.
        return k?.GetValue(value)?.ToString()?.Trim();
    }

    static string Safe(Func<string> read)
    {
        try { var s = read(); return string.IsNullOrWhiteSpace(s) ? null : (s.Length > 110 ? s[..110] : s); }
        catch (Exception) { return null; }
    }

    static double? SafeNumber(Func<double> read)
    {
        try { return read(); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Indices 0 and 1 return the width and height of the primary screen in pixels.
    /// </summary>
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);

    // ─── Fingerprint dispositivo ─────────────────────────────────────────
    // SHA-256 (hex) di un insieme stabile di attributi del sistema.
    public static string Fingerprint()
    {
        // This leaves out the display version and build, so Windows updates do not change the
        // hash. Renaming the machine does.
        var parts = new[]
        {
            Safe(OsProduct),
            Safe(() => RuntimeInformation.OSArchitecture.ToString()),
            Safe(() => Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")),
            Environment.ProcessorCount.ToString(),
            Safe(Model),
            Safe(() => Environment.MachineName),
        };
        // A missing part becomes an empty string, which keeps every value in its position. The
        // result is 64 lowercase hex characters.
        var raw = string.Join("\n", parts.Select(p => p ?? ""));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    // Come OsEdition, ma senza l'etichetta di build: è ciò che identifica l'SO.
    static string OsProduct()
    {
        var product = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
        if (product is null) return null;
        var build = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber")
                 ?? Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild");
        if (int.TryParse(build, out var b) && b >= 22000) product = product.Replace("Windows 10", "Windows 11");
        return product;
    }

    // ─── Inventario software ─────────────────────────────────────────────
    // Programmi installati per utente + macchina, presi dal registro di
    // Aggiunta/Rimozione programmi: solo nome/versione/editore, niente percorsi
    // personali né nomi utente.
    const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    public static object[] InstalledApps()
    {
        // The key is the name plus the version, compared without case. The hives are read in this
        // order, and a later duplicate overwrites an earlier one. After sorting by name, the list
        // keeps at most 1000 entries.
        var found = new Dictionary<string, (string, string, string)>(StringComparer.OrdinalIgnoreCase);
        ReadUninstall(RegistryHive.LocalMachine, RegistryView.Registry64, found);
        ReadUninstall(RegistryHive.LocalMachine, RegistryView.Registry32, found);
        ReadUninstall(RegistryHive.CurrentUser, RegistryView.Default, found);
        return [.. found.Values.OrderBy(a => a.Item1, StringComparer.OrdinalIgnoreCase).Take(1000)
            .Select(a => new { name = a.Item1, version = a.Item2, publisher = a.Item3 })];
    }

    static void ReadUninstall(RegistryHive hive, RegistryView view, Dictionary<string, (string, string, string)> into)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var list = baseKey.OpenSubKey(UninstallKey);
            if (list is null) return;
            foreach (var name in list.GetSubKeyNames())
            {
                try
                {
                    using var k = list.OpenSubKey(name);
                    if (k is null) continue;
                    var display = (k.GetValue("DisplayName") as string)?.Trim();
                    if (string.IsNullOrEmpty(display)) continue;                  // voci senza nome: rumore
                    // A value that cannot be converted throws and is caught below, which skips
                    // only this entry.
                    if (Convert.ToInt32(k.GetValue("SystemComponent") ?? 0) == 1) continue; // componenti di sistema nascosti
                    if (k.GetValue("ParentKeyName") != null) continue;            // sotto-voci aggregate sotto un genitore
                    if (k.GetValue("ReleaseType") is "Security Update" or "Update" or "Hotfix") continue; // patch di sistema
                    var version = k.GetValue("DisplayVersion") as string;
                    // The name is capped at 160 characters, the version at 60 and the publisher at
                    // 120. A blank value becomes null.
                    into[display + "\0" + version] = (Cap(display, 160), Cap(version?.Trim(), 60), Cap((k.GetValue("Publisher") as string)?.Trim(), 120));
                }
                catch (Exception) { /* voce illeggibile: si salta */ }
            }
        }
        catch (Exception) { /* vista non disponibile: niente */ }
    }

    /// <summary>
    /// Whitespace-only input gives null. Otherwise the first max characters are kept.
    /// </summary>
    static string Cap(string s, int max) => string.IsNullOrWhiteSpace(s) ? null : (s.Length > max ? s[..max] : s);
}
