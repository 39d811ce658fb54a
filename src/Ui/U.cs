/*
 * Builds WinUI controls for screens, with brushes, styles, colors and fonts looked up by key in
 * the application resources. The layout helpers (V, H, Row, Columns, Page) compose the element
 * builders into panels and grids. Brand and Ghost route clicks through Busy, which disables the
 * button while the async action runs and turns any exception into a message in
 * App.Window.ShowError.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;

namespace Bralalin.Windows.Ui;

/// <summary>
/// Small builders keep screens terse, and named styles mean a screen never
/// recolors the brand — every one points at an application resource.
/// </summary>
public static class U
{
    /// <summary>
    /// The resource is cast without a check, so each key must exist and hold the requested type, or
    /// the cast throws.
    /// </summary>
    public static T Res<T>(string key) => (T)Application.Current.Resources[key];

    public static Brush B(string key) => Res<Brush>(key);
    public static Style S(string key) => Res<Style>(key);

    /// <summary>
    /// The brush argument is a resource key, not a Brush, and is resolved through B; by default the
    /// text is 14pt, normal weight and wrapping.
    /// </summary>
    public static TextBlock Text(string text, double size = 14, string brush = "TextBrush",
        FontWeight? fontWeight = null, bool selectable = false, bool wrap = true) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = B(brush),
        FontWeight = fontWeight ?? FontWeights.Normal,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        IsTextSelectionEnabled = selectable
    };

    /// <summary>
    /// These builders take their look from named styles; Muted sets FontSize after Style, so the
    /// local size overrides whatever size the style gives.
    /// </summary>
    public static TextBlock Title(string text) => new() { Text = text, Style = S("PageTitle") };
    public static TextBlock Section(string text) => new() { Text = text, Style = S("SectionTitle") };
    public static TextBlock Muted(string text, double size = 14) => new() { Text = text, Style = S("Muted"), FontSize = size };
    /// <summary>
    /// Invariant-culture uppercasing keeps the eyebrow the same whatever the user's locale casing
    /// rules are.
    /// </summary>
    public static TextBlock Eyebrow(string text) => new() { Text = text.ToUpperInvariant(), Style = S("Eyebrow") };

    public static TextBlock Mono(string text) => new()
    {
        Text = text,
        FontFamily = Res<FontFamily>("MonoFont"),
        FontSize = 12.5,
        Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xB3, 0x8F)),
        TextWrapping = TextWrapping.Wrap,
        IsTextSelectionEnabled = true,
        // Keep monospaced text left-to-right even in right-to-left layouts.
        FlowDirection = FlowDirection.LeftToRight
    };

    public static StackPanel V(double spacing, params UIElement[] children)
    {
        var panel = new StackPanel { Spacing = spacing };
        // Null children are skipped, so callers can pass conditional elements such as cond ? x :
        // null without building the list by hand.
        foreach (var child in children)
        {
            if (child is not null) panel.Children.Add(child);
        }
        return panel;
    }

    public static StackPanel H(double spacing, params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var child in children)
        {
            // As in V, null children are dropped rather than added.
            if (child is not null) panel.Children.Add(child);
        }
        return panel;
    }

    /// <summary>The last child takes the slack, so an icon sits beside its label.</summary>
    public static Grid Row(double spacing, params UIElement[] children)
    {
        var grid = new Grid { ColumnSpacing = spacing };
        // Each child gets its own column: every column but the last is Auto, and the last is Star.
        // For example, three children give Auto, Auto, Star.
        for (var i = 0; i < children.Length; i++)
        {
            var fill = i == children.Length - 1;
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = fill ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
            });
            // Unlike V and H, no null check is made, so every child must be a non-null
            // FrameworkElement or this cast throws.
            var child = (FrameworkElement)children[i];
            // Top alignment keeps fixed-size items such as icons level with the first line of a
            // wrapping label in the fill column.
            if (!fill) child.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(child, i);
            grid.Children.Add(child);
        }
        return grid;
    }

    public static Border Card(UIElement child, double padding = 22) => new()
    {
        Style = S("Card"),
        Padding = new Thickness(padding),
        Child = child
    };

    public static ScrollViewer Page(UIElement content)
    {
        var scroll = new ScrollViewer();
        // The Border pads the content (left 36, top 28, right 36, bottom 40) and caps its width at
        // 1180, so pages stay readable on wide windows.
        scroll.Content = new Border
        {
            Padding = new Thickness(36, 28, 36, 40),
            MaxWidth = 1180,
            Child = content
        };
        // Pages scroll vertically only.
        scroll.HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled;
        return scroll;
    }

    public static Grid Columns(double spacing, params UIElement[] children)
    {
        var grid = new Grid { ColumnSpacing = spacing };
        for (var i = 0; i < children.Length; i++)
        {
            // All columns are Star with weight 1, so n children split the width equally after
            // spacing; three children each get a third.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn((FrameworkElement)children[i], i);
            grid.Children.Add(children[i]);
        }
        return grid;
    }

    public static Button Brand(string text, Func<Task>? onClick = null)
    {
        var button = new Button { Content = text, Style = S("BrandButton") };
        // The task from Busy is discarded on purpose, because Busy catches its own exceptions and
        // re-enables the button itself.
        if (onClick is not null) button.Click += (_, _) => _ = Busy(button, onClick);
        return button;
    }

    public static Button Ghost(string text, Func<Task>? onClick = null, string? glyph = null, bool mirror = false)
    {
        var button = new Button { Style = S("GhostButton") };
        // With a glyph, the content becomes an icon-plus-label panel; mirror passes through to the
        // icon for direction-sensitive glyphs.
        button.Content = glyph is null
            ? text
            : H(8, Icon(glyph, 14, mirror: mirror), Text(text, 14));
        // The automation name is set from the plain text, so screen readers announce the label
        // even when the content is a panel.
        AutomationProperties.SetName(button, text);
        if (onClick is not null) button.Click += (_, _) => _ = Busy(button, onClick);
        return button;
    }

    /// <summary>
    /// The font family string is a fallback list: Segoe Fluent Icons first, then Segoe MDL2 Assets
    /// where the first is not installed.
    /// </summary>
    public static FontIcon Icon(string glyph, double size = 16, string brush = "TextBrush", bool mirror = false) => new()
    {
        Glyph = glyph,
        FontSize = size,
        Foreground = B(brush),
        FontFamily = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets"),
        MirroredWhenRightToLeft = mirror
    };

    public static TextBox Field(string header, string? text = null, string? placeholder = null) => new()
    {
        Header = header,
        Text = text ?? "",
        PlaceholderText = placeholder ?? "",
        Style = S("Field")
    };

    /// <summary>
    /// One color drives the whole badge: background at alpha 0x26 (about 15%), border at 0x66
    /// (40%), and text at full strength. The 999 corner radius rounds it into a pill.
    /// </summary>
    public static Border Badge(string text, global::Windows.UI.Color color) => new()
    {
        Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(0x26, color.R, color.G, color.B)),
        BorderBrush = new SolidColorBrush(global::Windows.UI.Color.FromArgb(0x66, color.R, color.G, color.B)),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(999),
        Padding = new Thickness(10, 2, 10, 3),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(color)
        }
    };

    private static global::Windows.UI.Color C(string key) => Res<global::Windows.UI.Color>(key);

    /// <summary>
    /// Any severity outside the four known values gets a fixed grey, the same grey ScoreColor uses
    /// for a missing score.
    /// </summary>
    public static global::Windows.UI.Color SeverityColor(string severity) => severity switch
    {
        "critical" => C("Rose"),
        "high" => C("A1"),
        "medium" => C("Amber"),
        "low" => C("Blue"),
        _ => global::Windows.UI.Color.FromArgb(0xFF, 0x6B, 0x72, 0x85)
    };

    /// <summary>90+ strong, 60+ good, 40+ fair, below that weak; no score is grey.</summary>
    public static global::Windows.UI.Color ScoreColor(int? score) => score switch
    {
        >= 90 => C("Green"),
        >= 60 => C("Amber"),
        >= 40 => C("A1"),
        null => global::Windows.UI.Color.FromArgb(0xFF, 0x6B, 0x72, 0x85),
        _ => C("Rose")
    };

    /// <summary>
    /// Any status other than done or failed, including unrecognised ones, shows as Cyan.
    /// </summary>
    public static global::Windows.UI.Color StatusColor(string status) => status switch
    {
        "done" => C("Green"),
        "failed" => C("Rose"),
        _ => C("Cyan")
    };

    /// <summary>
    /// The label is localized through Loc.Status, while the color is chosen from the raw status
    /// string.
    /// </summary>
    public static Border StatusBadge(string status) => Badge(Core.Loc.Status(status), StatusColor(status));

    /// <summary>
    /// Runs an action behind a brief lock so impatient clicks can't pile up requests.
    /// Failures reach the user rather than dying silently — collapsing to nothing
    /// looks exactly like the app being broken.
    /// </summary>
    public static async Task Busy(Control? control, Func<Task> action)
    {
        // The control is disabled before the await, so a second click can't start a second action
        // while the first is still running.
        if (control is not null) control.IsEnabled = false;
        try
        {
            await action();
        }
        catch (Core.ApiException ex)
        {
            // ApiException messages are shown as they are, since they describe the service's
            // rejection.
            App.Window.ShowError(ex.Message);
        }
        catch (Exception)
        {
            // Any other exception shows only the generic localized message, not its internal text.
            App.Window.ShowError(Core.Loc.T("err.generic"));
        }
        finally
        {
            // The finally block re-enables the control even after a failure, so a failed action
            // never leaves the button stuck disabled.
            if (control is not null) control.IsEnabled = true;
        }
    }

    /// <summary>Hands a URL off to the default browser.</summary>
    public static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute must be true on .NET Core and later for a URL to open in the shell's
            // default handler; without it, Process.Start tries to run the URL as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
            App.Window.ShowError(Core.Loc.T("err.generic"));
        }
    }

    /// <summary>Host part of a URL, for compact list rows.</summary>
    public static string Host(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : url;
}
