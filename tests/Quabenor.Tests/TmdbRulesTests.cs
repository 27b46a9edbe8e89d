using System.Net;
using System.Net.Http;
using FusePlayer;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>The rules the TMDB jobs rest on that hold without a server: token, failures, film ranking.</summary>
public class TmdbRulesTests
{
    [Fact]
    public void The_token_is_kept_in_tmdb_token_dat_under_the_data_root_and_read_back()
    {
        var store = new TmdbCredentialStore(Path.Combine(Directory.CreateTempSubdirectory("quabenor-token-").FullName, "tmdb-token.dat"));
        Assert.False(store.HasToken);

        store.SaveToken("  read-token  ");

        Assert.Equal("read-token", store.LoadToken());
        Assert.Equal(Path.Combine(StorageRootService.Root, "tmdb-token.dat"), new TmdbCredentialStore().FilePath);
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, SourceFailureKind.Authentication)]
    [InlineData(HttpStatusCode.TooManyRequests, SourceFailureKind.RateLimited)]
    [InlineData(HttpStatusCode.BadGateway, SourceFailureKind.SourceTemporary)]
    [InlineData(null, SourceFailureKind.Network)]
    public void A_failed_request_is_recorded_with_its_kind_and_status(HttpStatusCode? status, SourceFailureKind kind)
    {
        var evidence = TmdbHttpTransport.Failure(new HttpRequestException("refused", null, status));

        Assert.Equal((kind, (int?)status, true), (evidence.FailureKind, evidence.HttpStatus, evidence.SynchronizationFailed));
    }

    [Fact]
    public void The_exact_title_of_the_files_year_outranks_a_sequel_of_the_same_saga()
    {
        var input = MovieAssociationMatchingService.Analyze("The Lighthouse Keeper (2010)");

        var exact = MovieAssociationMatchingService.Evaluate(input, "The Lighthouse Keeper", "The Lighthouse Keeper", 1, null, null, "2010-03-12");
        var sequel = MovieAssociationMatchingService.Evaluate(input, "The Lighthouse Keeper Returns", "The Lighthouse Keeper Returns", 2, null, null, "2014-06-20");

        Assert.True(exact.Exact && exact.YearMatches);
        Assert.True(exact.Score - sequel.Score >= 14);
    }
}
