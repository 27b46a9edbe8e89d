using System.Text.Json;
using FusePlayer.Models;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

public sealed class PlayerSettingsTransferTests
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    [Theory]
    [InlineData("""{ "Format": "Other", "Version": 1, "Settings": { "RewindSeconds": 30 } }""")]
    [InlineData("""{ "Format": "Quabenor.PlayerSettings", "Version": 2, "Settings": { "RewindSeconds": 30 } }""")]
    public void A_foreign_or_newer_document_changes_nothing(string json)
    {
        var target = new PlayerSession { RewindSeconds = 5 };
        Assert.Equal(0, PlayerSettingsTransfer.Apply(json, target, Options));
        Assert.Equal(5, target.RewindSeconds);
    }
}
