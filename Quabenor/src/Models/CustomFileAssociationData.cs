namespace FusePlayer.Models;

/// <summary>
/// A file extension the user added to the ones Quabenor opens.
/// </summary>
public sealed class CustomFileAssociationData
{
    public string Extension { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public bool IsAudio { get; set; }
    public bool Enabled { get; set; } = true;
}
