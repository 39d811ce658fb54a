using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace Bralalin.Windows.Tests;

/// <summary>
/// Every screen casts its application resources by key (U.Res, U.B, U.S, U's colours), and on
/// Windows a missing key or another type throws at the first lookup: App.xaml must hold each key
/// that src/ reads, with the type it is read as, and nothing else.
/// </summary>
public sealed class AppResourcesTests
{
    [Fact]
    public void App_xaml_holds_each_key_the_code_looks_up_with_its_type()
    {
        var src = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(src.FullName, "src", "App.xaml"))) src = src.Parent!;
        var dir = Path.Combine(src.FullName, "src");
        var code = string.Join("\n", Directory.GetFiles(dir, "*.cs", SearchOption.AllDirectories)
            .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .Select(File.ReadAllText));

        var wanted = new Dictionary<string, string>();
        foreach (Match m in Regex.Matches(code, "\"(\\w+Brush|BrandGradientSoft)\""))
            wanted[m.Groups[1].Value] = m.Groups[1].Value == "BrandGradientSoft" ? "LinearGradientBrush" : "SolidColorBrush";
        foreach (Match m in Regex.Matches(code, "\\bS\\(\"(\\w+)\"\\)")) wanted[m.Groups[1].Value] = "Style";
        foreach (Match m in Regex.Matches(code, "\\bC\\(\"(\\w+)\"\\)")) wanted[m.Groups[1].Value] = "Color";
        foreach (Match m in Regex.Matches(code, "Res<([\\w.:]+)>\\(\"(\\w+)\"\\)"))
        {
            var type = m.Groups[1].Value.Split('.', ':')[^1];
            if (type is "Brush") continue;   // U.B, counted above
            wanted[m.Groups[2].Value] = type == "Colors" ? "Color" : type;
        }

        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        var held = XDocument.Load(Path.Combine(dir, "App.xaml")).Descendants()
            .Where(e => e.Attribute(x + "Key") != null)
            .ToDictionary(e => e.Attribute(x + "Key")!.Value, e => e.Name.LocalName);

        Assert.Equal(wanted.OrderBy(p => p.Key), held.OrderBy(p => p.Key));
        Assert.True(File.Exists(Path.Combine(dir, "Assets", "bralalin.ico")));
        Assert.True(File.Exists(Path.Combine(dir, "Assets", "logo.png")));
    }
}
