namespace FusePlayer.Services;

/// <summary>
/// Source-data fields of a person that do not depend on the language: their names key the
/// person's SourceData evidence.
/// </summary>
internal enum PersonProfileField
{
    Profile,
    Portrait
}
