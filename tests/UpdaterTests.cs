/*
 * The fixture's feed offers version 1.0.1 without the product signature. DownloadVerifiedAsync
 * must throw with the message signature and leave no MSI in the temp folder.
 */
using Bralalin.Windows.Core;
using Xunit;

namespace Bralalin.Windows.Tests;

[Collection("api")]
public sealed class UpdaterTests
{
    [Fact]
    public async Task An_update_not_signed_with_the_product_key_is_refused_and_removed()
    {
        var info = await Updater.CheckAsync();
        Assert.Equal("1.0.1", info!.Version);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => Updater.DownloadVerifiedAsync(info));
        Assert.Equal("signature", refused.Message);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), $"BRALALIN-update-{info.Version}-{info.Id}.msi")));
    }
}
