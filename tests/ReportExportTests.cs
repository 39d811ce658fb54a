/*
 * Every CSV field is wrapped in quotes with inner quotes doubled, and null becomes an empty quoted
 * field.
 */
using Bralalin.Windows.Views;
using Xunit;

namespace Bralalin.Windows.Tests;

public sealed class ReportExportTests
{
    [Fact]
    public void Csv_fields_are_quoted_with_inner_quotes_doubled()
    {
        Assert.Equal("\"a\"\"b, c\nd\"", ReportView.Quote("a\"b, c\nd"));
        Assert.Equal("\"\"", ReportView.Quote(null));
    }
}
