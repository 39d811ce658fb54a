/*
 * Checks how Activation turns a launch command line into a link, and a link into a report id. The
 * id comes back in lowercase, and any other scheme, host or malformed id gives null.
 */
using Bralalin.Windows.Core;
using Xunit;

namespace Bralalin.Windows.Tests;

public sealed class ActivationTests
{
    private const string Id = "0f8fad5b-d9cb-469f-a165-70867728950e";

    [Fact]
    public void A_report_link_in_a_command_line_gives_its_id()
    {
        // The executable path is quoted and contains spaces. The link carries an uppercase id and
        // a trailing slash.
        var link = Activation.Parse($"\"C:\\Program Files\\BRALALIN\\app.exe\" \"bralalin://report/{Id.ToUpperInvariant()}/\"");
        Assert.Equal(Id, Activation.ReportId(link));
        Assert.Equal(Id, Activation.ReportId(Activation.Parse($"app.exe bralalin://REPORT/{Id}")));
    }

    [Fact]
    public void Other_links_give_no_report()
    {
        Assert.Null(Activation.Parse("app.exe --startup"));
        Assert.Null(Activation.Parse($"https://report/{Id}"));
        Assert.Null(Activation.ReportId(new Uri($"https://report/{Id}")));
        Assert.Null(Activation.ReportId(new Uri($"bralalin://open/{Id}")));
        Assert.Null(Activation.ReportId(new Uri("bralalin://report/not-a-guid")));
    }
}
