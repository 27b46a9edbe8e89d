namespace FusePlayer.Services;

internal sealed partial class QuabenorHealthCenterService
{
    /// <summary>
    /// The text goes to a sibling ".tmp" file that then replaces the target, so a reader sees either
    /// the old file or the whole new one.
    /// </summary>
    private static void WriteAtomically(string path, string contents)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var pending = path + ".tmp";
        File.WriteAllText(pending, contents);
        File.Move(pending, path, overwrite: true);
    }
}
