/*
 * Once the app is started with exactly the setup argument, it shuts down with exit code 0 or 1,
 * reporting whether its shortcut in the user's Programs folder ended up pinned to Start. The
 * shortcut must exist, must not be a reparse point, and must point at this executable with no
 * arguments, which is checked through WScript.Shell. Two verb labels are loaded from shell32 and
 * compared with the shortcut's verbs through Shell.Application. If the unpin label is already
 * offered, the shortcut counts as pinned; otherwise the pin verb is invoked and the verbs are
 * polled again. COM objects are released in finally blocks.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows;

namespace FusePlayer.Services;

internal static class SetupStartMenuPin
{
    internal const string Argument = "--setup-pin-start";
    private const int PinStartResource = 51201;
    private const int UnpinStartResource = 51394;

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHLoadIndirectString(
        string source,
        StringBuilder output,
        uint capacity,
        nint reserved);

    /// <summary>
    /// Returns true when the argument was handled and the app has been asked to shut down.
    /// Otherwise it returns false and does nothing.
    /// </summary>
    internal static bool Configure(string[]? arguments, bool installed, string appName)
    {
        // A null array gives null != 1, which is true, so the method returns before arguments[0]
        // is read.
        if (arguments?.Length != 1 || arguments[0] != Argument)
        {
            return false;
        }

        // If installed is false, TryPin is never called and the exit code is 1.
        Application.Current.Shutdown(installed && TryPin(appName) ? 0 : 1);
        return true;
    }

    private static bool TryPin(string appName)
    {
        try
        {
            var executable = Environment.ProcessPath;
            var programs = Environment.GetFolderPath(
                Environment.SpecialFolder.Programs);
            if (string.IsNullOrEmpty(executable)
                || string.IsNullOrEmpty(programs))
            {
                return false;
            }

            var linkName = appName + ".lnk";
            var shortcut = Path.Combine(programs, linkName);
            if (!File.Exists(shortcut)
                || File.GetAttributes(shortcut)
                    .HasFlag(FileAttributes.ReparsePoint)
                || !OwnsShortcut(shortcut, executable))
            {
                return false;
            }

            // The labels named by these constants are loaded at run time rather than hard-coded,
            // so they match the shell's own verb names.
            var pin = LoadShellLabel(PinStartResource);
            var unpin = LoadShellLabel(UnpinStartResource);
            // If either label is missing, or both normalize to the same text, the unpin check
            // could not tell the two states apart, so pinning is abandoned.
            if (pin is null || unpin is null || LabelEquals(pin, unpin))
            {
                return false;
            }

            // An existing unpin verb means the shortcut is already pinned, and nothing is invoked.
            if (ReadShellAction(programs, linkName, unpin, invoke: false))
            {
                return true;
            }

            if (!ReadShellAction(programs, linkName, pin, invoke: true))
            {
                return false;
            }

            // The check runs up to 12 times with 150 ms between attempts, so 11 sleeps wait about
            // 1650 ms in total before failure is reported.
            for (var attempt = 0; attempt < 12; attempt++)
            {
                if (attempt > 0)
                {
                    Thread.Sleep(150);
                }

                if (ReadShellAction(programs, linkName, unpin, invoke: false))
                {
                    return true;
                }
            }
        }
        catch (Exception exception)
            when (exception is COMException
                or InvalidOperationException or IOException
                or UnauthorizedAccessException or ArgumentException
                or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // Pinning is best-effort.
        }

        return false;
    }

    /// <summary>
    /// Returns null when the ProgID is not registered, and callers treat that as failure.
    /// </summary>
    private static object? CreateShellObject(string progId)
    {
        var type = Type.GetTypeFromProgID(progId);
        return type is null ? null : Activator.CreateInstance(type);
    }

    /// <summary>
    /// CreateShortcut on an existing path opens that .lnk for reading. Ownership needs a fully
    /// qualified target that resolves, ignoring case, to executable, and empty arguments.
    /// </summary>
    private static bool OwnsShortcut(string shortcut, string executable)
    {
        var shell = CreateShellObject("WScript.Shell");
        if (shell is null)
        {
            return false;
        }

        dynamic? link = null;
        try
        {
            link = ((dynamic)shell).CreateShortcut(shortcut);
            if (link is null)
            {
                return false;
            }

            string target = (string)link.TargetPath;
            return Path.IsPathFullyQualified(target)
                && string.Equals(
                    Path.GetFullPath(target),
                    executable,
                    StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrEmpty((string)link.Arguments);
        }
        finally
        {
            Release(link);
            Release(shell);
        }
    }

    /// <summary>
    /// Walks the item's verbs for one whose normalized name matches action. It calls DoIt only when
    /// invoke is true, and returns false if the folder, the item or the verb list is unavailable.
    /// </summary>
    private static bool ReadShellAction(
        string folderPath,
        string shortcutName,
        string action,
        bool invoke)
    {
        var shell = CreateShellObject("Shell.Application");
        if (shell is null)
        {
            return false;
        }

        dynamic? folder = null;
        dynamic? item = null;
        dynamic? verbs = null;

        try
        {
            folder = ((dynamic)shell).NameSpace(folderPath);
            if (folder is null)
            {
                return false;
            }

            item = folder.ParseName(shortcutName);
            if (item is null)
            {
                return false;
            }

            verbs = item.Verbs();
            if (verbs is null)
            {
                return false;
            }

            var count = (int)verbs.Count;
            for (var index = 0; index < count; index++)
            {
                dynamic? verb = verbs.Item(index);
                if (verb is null)
                {
                    continue;
                }

                try
                {
                    if (!LabelEquals((string)verb.Name, action))
                    {
                        continue;
                    }

                    if (invoke)
                    {
                        verb.DoIt();
                    }

                    return true;
                }
                finally
                {
                    // Each verb is released whether it matched, was skipped or threw.
                    Release(verb);
                }
            }

            return false;
        }
        finally
        {
            Release(verbs);
            Release(item);
            Release(folder);
            Release(shell);
        }
    }

    /// <summary>
    /// Removing '&amp;' accelerator markers and trimming lets "P&amp;in " match "Pin" under an
    /// ordinal comparison.
    /// </summary>
    private static bool LabelEquals(string first, string second)
    {
        static string Normalize(string value)
        {
            return value.Replace("&", string.Empty).Trim();
        }

        return string.Equals(
            Normalize(first),
            Normalize(second),
            StringComparison.Ordinal);
    }

    private static string? LoadShellLabel(int id)
    {
        var shell32 = Path.Combine(Environment.SystemDirectory, "shell32.dll");
        var output = new StringBuilder(256);
        // Builds an indirect resource string of the form @path,-id, which SHLoadIndirectString
        // resolves into a 256-character buffer.
        var source = $"@{shell32},-{id}";
        if (SHLoadIndirectString(
            source,
            output,
            (uint)output.Capacity,
            nint.Zero) != 0)
        {
            // A nonzero HRESULT, or an empty result on the next line, gives null.
            return null;
        }

        return output.Length > 0 ? output.ToString() : null;
    }

    /// <summary>
    /// Null values and non-COM objects are ignored, so callers can pass whatever they hold.
    /// </summary>
    private static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
        {
            Marshal.ReleaseComObject(value);
        }
    }
}
