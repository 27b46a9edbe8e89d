using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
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

    [Fact]
    public void A_relay_file_with_a_refused_origin_gives_no_relay()
    {
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=Quabenor", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        var path = Path.Combine(StorageRootService.AppDataRoot, "mobile-relay.json");
        Directory.CreateDirectory(StorageRootService.AppDataRoot);
        File.WriteAllText(path, """{ "origin": "http://relais.example", "key": "" }""");
        try
        {
            // The phone server then starts on the local network only.
            Assert.Null(QuabenorMobileRelay.TryCreate(certificate));
        }
        finally { File.Delete(path); }
    }
}
