namespace FusePlayer.Services;

/// <summary>
/// What a paired device may do. Stored in quabenor_accounts.permissions, which holds at most ten
/// bits (0..1023); bits outside All are ignored when a session is authenticated.
/// </summary>
[Flags]
internal enum AccountPermission
{
    None = 0,
    BrowseLibrary = 1,
    Browse = BrowseLibrary,
    ControlPlayback = 2,
    EditOwnProgress = 4,
    TakeOverPlayback = 8,
    Administer = 16,
    All = BrowseLibrary | ControlPlayback | EditOwnProgress | TakeOverPlayback | Administer
}
