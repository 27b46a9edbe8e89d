namespace FusePlayer.Services;

/// <summary>
/// Baseline of an indexed media file: its library, path, media id, length and
/// creation time.
/// </summary>
internal sealed record HealthBaseline(string LibraryKey, string Path, string MediaId, long FileLength, long CreationTicks)
{

	/// <summary>Library key for a library path.</summary>
	public string LibraryKey { get; init; }
		= LibraryKey;

	/// <summary>Absolute media path.</summary>
	public string Path { get; init; }
		= Path;

	/// <summary>Current media id.</summary>
	public string MediaId { get; init; }
		= MediaId;

	/// <summary>File length in bytes.</summary>
	public long FileLength { get; init; } = FileLength;

	/// <summary>File creation time in ticks.</summary>
	public long CreationTicks { get; init; } = CreationTicks;
}

/// <summary>Playlist row and its serialized payload.</summary>
internal sealed record HealthPlaylist(string Id, string Payload)
{

	/// <summary>Playlist id.</summary>
	public string Id { get; init; }
		= Id;

	/// <summary>Serialized playlist payload.</summary>
	public string Payload { get; init; }
		= Payload;
}

/// <summary>Playlist-to-media reference.</summary>
internal sealed record HealthPlaylistMedia(string PlaylistId, string MediaId, string Path)
{

	/// <summary>Playlist id.</summary>
	public string PlaylistId { get; init; }
		= PlaylistId;

	/// <summary>Media id in the playlist.</summary>
	public string MediaId { get; init; }
		= MediaId;

	/// <summary>Media path in the playlist.</summary>
	public string Path { get; init; }
		= Path;
}

/// <summary>Cached movie-cast row.</summary>
internal sealed record HealthCast(string Path, int PersonId, string Name = "", string Character = "", string PortraitPath = null)
{

	/// <summary>Movie media path.</summary>
	public string Path { get; init; }
		= Path;

	/// <summary>Person id.</summary>
	public int PersonId { get; init; } = PersonId;

	/// <summary>Display name.</summary>
	public string Name { get; init; }
		= Name;

	/// <summary>Character or job.</summary>
	public string Character { get; init; }
		= Character;

	/// <summary>Cached portrait path, or null.</summary>
	public string PortraitPath { get; init; } = PortraitPath;
}

/// <summary>Cached person profile row.</summary>
internal sealed record HealthPerson(int PersonId, string Language, string Payload, string Name, long UpdatedTicks = 0L)
{

	/// <summary>Person id.</summary>
	public int PersonId { get; init; } = PersonId;

	/// <summary>Language of the cached row.</summary>
	public string Language { get; init; }
		= Language;

	/// <summary>Profile payload.</summary>
	public string Payload { get; init; }
		= Payload;

	/// <summary>Cached display name.</summary>
	public string Name { get; init; }
		= Name;

	/// <summary>Ticks the cached row was written.</summary>
	public long UpdatedTicks { get; init; } = UpdatedTicks;
}

/// <summary>Person metadata source row.</summary>
internal sealed record HealthPersonSource(int PersonId, string Field, string Language, string Payload)
{

	/// <summary>Person id.</summary>
	public int PersonId { get; init; } = PersonId;

	/// <summary>Metadata field name.</summary>
	public string Field { get; init; }
		= Field;

	/// <summary>Language of the source row.</summary>
	public string Language { get; init; }
		= Language;

	/// <summary>Source payload.</summary>
	public string Payload { get; init; }
		= Payload;
}

/// <summary>Alias from an old media id to the surviving media id.</summary>
internal sealed record HealthMediaAlias(string OldMediaId, string MediaId)
{

	/// <summary>Old source media id.</summary>
	public string OldMediaId { get; init; }
		= OldMediaId;

	/// <summary>Surviving media id.</summary>
	public string MediaId { get; init; }
		= MediaId;
}
