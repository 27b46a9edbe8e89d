using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

public sealed class MobileTests
{
    [Fact]
    public void The_phone_may_not_ask_for_an_unbounded_or_malformed_library_scan()
    {
        Assert.False(new MobileLibrarySearchQuery { Search = null }.IsValid);
        Assert.False(new MobileLibrarySearchQuery { Search = "  a " }.IsValid);
        Assert.False(new MobileLibrarySearchQuery { Search = new string('x', 101) }.IsValid);
        Assert.False(new MobileLibrarySearchQuery { Search = "dune", Offset = 1_000_001 }.IsValid);
        Assert.True(new MobileLibrarySearchQuery { Search = "du" }.IsValid);

        Assert.True(new MobileCatalogQuery().IsValid);
        Assert.True(new MobileCatalogQuery { Type = "series", Sort = "saga", Descending = true }.IsValid);
        Assert.False(new MobileCatalogQuery { Type = "Movie" }.IsValid);
        Assert.False(new MobileCatalogQuery { Search = null! }.IsValid);
    }
}
